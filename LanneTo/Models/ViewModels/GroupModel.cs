/*
 * Menu entry that pairs a member ID with a comms group's ID, name and byte group type. The
 * parameters share the property names, so this. is required.
 */
using Xamarin.Forms.Internals;

namespace LanneTo.Models.ViewModels
{
    [Preserve(AllMembers = true)]
    public class GroupModel : MenuViewModel
    {
        public long MemberID { get; set; }
        public long ID { get; set; }
        public string Name { get; set; }
        public byte GroupType { get; set; }
        public GroupModel()
        {
        }

        public GroupModel(long MemberID, long ID, string Name, byte GroupType)
        {
            this.MemberID = MemberID;
            this.ID = ID;
            this.Name = Name;
            this.GroupType = GroupType;
        }
    }
}
