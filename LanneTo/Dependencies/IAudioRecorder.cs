namespace LanneTo.Dependencies
{
    /// <summary>
    /// Records raw 8 kHz mono 16-bit PCM from the microphone.
    /// </summary>
    public interface IAudioRecorder
    {
        void RecordAudio();
        byte[] StopRecording();
        void CancelRecording();
        bool IsRecording();
    }
}
