using System;

namespace LanneTo.Models
{
    /// <summary>
    /// A group member, either a user or a vehicle communicator, as Type tells.
    /// </summary>
    public class MemberModel
    {
        public long MemberId { get; set; }
        public string DisplayName { get; set; }
        public long TypeId { get; set; }
        //For User type
        public string Username { get; set; }
        //For VehicleComm type
        public string Registration { get; set; }
        public string FleetNum { get; set; }
        /// <summary>
        /// Used for the vehicle communicator type only.
        /// </summary>
        public long CommunicatorId { get; set; }
        public int VehicleId { get; set; }
        //Is it VehicleComm or user
        public CommsGroupMemberDbModel.MemberType Type { get; set; }
    }
}
