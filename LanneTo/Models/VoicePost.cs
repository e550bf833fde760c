namespace LanneTo.Models
{
    /// <summary>
    /// A message row of the communicator; the page tracks which one is playing.
    /// </summary>
    public class VoicePost : MessageDetails
    {
        public bool isPlaying { get; set; }
    }
}
