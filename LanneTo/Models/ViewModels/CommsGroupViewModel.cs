/*
 * Menu entry for a comms group, with its ID, name and byte group type. The constructor parameters
 * share the property names, so this. selects the properties.
 */
using Xamarin.Forms.Internals;

namespace LanneTo.Models.ViewModels
{
	[Preserve(AllMembers = true)]
	public class CommsGroupViewModel : MenuViewModel
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public byte GroupType { get; set; }
        public CommsGroupViewModel()
        { }
        public CommsGroupViewModel(long ID, string Name, byte GroupType)
        {
            this.ID = ID;
            this.Name = Name;
            this.GroupType = GroupType;
        }
    }
}
