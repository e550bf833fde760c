/*
 * Declares only MemberType, which tells USER members from VEHCOMM members.
 */
namespace LanneTo.Models
{
    public class CommsGroupMemberDbModel
    {
        public enum MemberType
        {
            USER = 1,
            VEHCOMM = 2
        }
    }
}
