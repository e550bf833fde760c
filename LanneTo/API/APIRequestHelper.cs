using System.Threading.Tasks;
using LanneTo.Helper;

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

    /// <summary>
    /// The communicator's state reports to the server, made through ApiHelper.
    /// </summary>
    public static class APIRequestHelper
    {
        public static Task UpdateCommunication(string type, string action, long communicationID)
        {
            return ApiHelper.Current.UpdateCommunication(type, action, communicationID);
        }

        public static Task UpdateVoicePost(string type, string action, long speechFileID)
        {
            return ApiHelper.Current.UpdateVoicePost(type, action, speechFileID);
        }
    }
}
