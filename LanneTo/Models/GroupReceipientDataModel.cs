/*
 * A flat row that ties a comms group's ID and name to one member ID and one payload ID.
 */
namespace LanneTo.Models
{
    public class GroupReceipientDataModel
    {
        public long CommsGroup_ID { get; set; }
        public string Name { get; set; }
        public long CommsGroupMember_ID { get; set; }
        public long CommsData_ID { get; set; }
    }
}
