namespace LanneTo.API
{
    /// <summary>
    /// A listen-in between a group member (the listener) and the group's vehicle communicator.
    /// </summary>
    public class Communication
    {
        public long communication_id { get; set; }
        /// <summary>
        /// "pending" once requested, "active" while listening, "stopped" after.
        /// </summary>
        public string status { get; set; }
        public long user_id { get; set; }
        public long recipient_user_id { get; set; }
    }
}
