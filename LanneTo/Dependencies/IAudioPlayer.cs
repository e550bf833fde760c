using System;

namespace LanneTo.Dependencies
{
    /// <summary>
    /// Plays one in-memory audio clip at a time; positions are in milliseconds.
    /// </summary>
    public interface IAudioPlayer
    {
        event EventHandler<PositionChangedEventArgs> PositionChanged;
        void PlayAudioFile(byte[] audio);
        void ResumePlay();
        void Stop();
        void SeekTo(int milliseconds);
        int GetCurrentPosition();
        void Pause();
        TimeSpan GetDuration();
        bool IsPlaying();
    }

    /// <summary>
    /// The playback position in milliseconds; -1 when playback has stopped or paused.
    /// </summary>
    public class PositionChangedEventArgs : EventArgs
    {
        public int Position { get; }
        public PositionChangedEventArgs(int position) { Position = position; }
    }
}
