/*
 * Request body that carries audio as a string, together with the sender's member ID and the target
 * comms group ID.
 */
namespace LanneTo.Models
{
    public class SendAudioBody
    {
        public string Audio { get; set; }
        public int SenderCommsGroupMemberID { get; set; }
        public int CommsGroupID { get; set; }
    }
}
