namespace LanneTo.Models
{
    /// <summary>
    /// A message row of the communicator; the page tracks which one is playing.
    /// </summary>
    public class VoicePost : MessageDetails
    {
        public bool isPlaying { get; set; }

        /// <summary>
        /// The stored clip's id on the server.
        /// </summary>
        public long speech_file_id => dataID;
    }
}
