/*
 * Plays audio held in memory through Android's MediaPlayer, which reads the bytes through
 * StreamMediaDataSource. It also reports the playback position once a second through
 * PositionChanged, driven by a System.Timers timer. PlayAudioFile releases any earlier player,
 * prepares a new one asynchronously, and starts both playback and the timer once preparation is
 * done. ResumePlay and seeking restart the timer. The timer callback and Stop lock on the timer
 * object, so the callback never reads a player that Stop is releasing.
 */
using System;
using LanneTo.Dependencies;
using Android.Media;
using System.IO;
using System.Timers;
using Xamarin.Essentials;
using Xamarin.Forms.PlatformConfiguration;
using System.Drawing;

namespace LanneTo.Droid.Dependencies
{
    public class AudioPlayer : IAudioPlayer
    {
        /// <summary>
        /// Null before the first PlayAudioFile and after Stop; each call of PlayAudioFile releases
        /// the old player and creates a new one.
        /// </summary>
        MediaPlayer currentPlayer;
        /// <summary>
        /// Shared by playback, resuming and seeking, and also the lock object that Stop and
        /// ReportPosition take turns on.
        /// </summary>
        private Timer myTimer = new Timer();

        /// <summary>
        /// Carries the playback position in milliseconds, or -1 on the tick that finds the player
        /// no longer playing.
        /// </summary>
        public event EventHandler<PositionChangedEventArgs> PositionChanged;

        public void PlayAudioFile(byte[] audio)
        {
            try
            {
                if (currentPlayer != null)
                {
                    currentPlayer.Release();
                    currentPlayer = null;
                }
                currentPlayer = new MediaPlayer();
                currentPlayer.SetDataSource(new StreamMediaDataSource(new MemoryStream(audio)));

                // Start is only valid once the player is prepared, so playback and the timer begin
                // in this handler, which runs after PrepareAsync finishes.
                currentPlayer.Prepared += (sender, e) => {

                    currentPlayer.Start();
                    // The handler is taken off before it is added, so however often playback
                    // starts, each tick raises one position event.
                    myTimer.Elapsed -= ReportPosition;
                    myTimer.Elapsed += ReportPosition;
                    myTimer.Interval = 1000; // 1000 ms is one second
                    myTimer.Start();
                };
                currentPlayer.PrepareAsync();
            }
            catch (Exception) { }
        }

        public void ResumePlay()
        {
            try
            {
                if (currentPlayer == null) { return; }
                currentPlayer.Start();
                myTimer.Elapsed -= ReportPosition;
                myTimer.Elapsed += ReportPosition;
                myTimer.Interval = 1000; // 1000 ms is one second
                myTimer.Start();
            }
            catch
            { }
        }

        /// <summary>
        /// Takes turns with the timer's callback, so that never reads a released player.
        /// </summary>
        public void Stop()
        {
            lock (myTimer)
            {
                if (currentPlayer == null) { return; }
                currentPlayer.Stop();
                currentPlayer.Release();
                currentPlayer.Dispose();
                currentPlayer = null;
            }
        }
        public void SeekTo(int milliseconds)
        {
            seekTo(milliseconds);
        }

        /// <summary>
        /// Runs on a timer thread each second; after Pause or the end of the audio it sends -1 once
        /// and stops the timer, which ResumePlay or a seek starts again.
        /// </summary>
        private void ReportPosition(object source, ElapsedEventArgs e)
        {
            lock (myTimer)
            {
                if (currentPlayer != null)
                {
                    if (currentPlayer.IsPlaying)
                    {
                        // Method to be called when timer expires
                        PositionChanged?.Invoke(this, new PositionChangedEventArgs(currentPlayer.CurrentPosition));

                    }
                    else
                    {
                        PositionChanged?.Invoke(this, new PositionChangedEventArgs(-1));
                        myTimer.Stop();
                    }
                }
                else { myTimer.Stop(); }
            }

        }
      

    public int GetCurrentPosition()
        {
            if (currentPlayer == null) { return 0; }
            return currentPlayer.CurrentPosition;
        }

        /// <summary>
        /// A paused player's timer has stopped, so it is restarted here before playback resumes; a
        /// seek therefore always leaves the audio playing.
        /// </summary>
        void seekTo(int mseconds)
        {
            if (currentPlayer == null) { return; }
            currentPlayer.SeekTo(mseconds);
            if (!currentPlayer.IsPlaying)
            {
                myTimer.Elapsed -= ReportPosition;
                myTimer.Elapsed += ReportPosition;
                myTimer.Interval = 1000; // 1000 ms is one second
                myTimer.Start();
            }
            currentPlayer.Start();
        }
        public void Pause()
        {
            if (currentPlayer == null) { return; }
            currentPlayer.Pause();
        }
        public TimeSpan GetDuration()
        {
            return TimeSpan.FromMilliseconds(currentPlayer.Duration);
        }
        public bool IsPlaying()
        {
            if (currentPlayer == null) { return false; }
            return currentPlayer.IsPlaying;
        }
    }

    /// <summary>
    /// MediaPlayer pulls bytes by absolute offset through ReadAt and learns the total length from
    /// Size, so the wrapped stream has to support seeking.
    /// </summary>
    public class StreamMediaDataSource : MediaDataSource
    {
        private Stream data;

        public StreamMediaDataSource(Stream data)
        {
            this.data = data;
        }

        public override long Size
        {
            get { return data.Length; }
        }

        public override int ReadAt(long position, byte[] buffer, int offset, int size)
        {
            // At or past the end, -1 tells the player that the stream has ended.
            if (position >= data.Length) { return -1; }
            data.Seek(position, SeekOrigin.Begin);
            // Returns the byte count read.
            return data.Read(buffer, offset, size);
        }

        /// <summary>
        /// Close and Dispose both dispose the stream and clear the field, so whichever runs second
        /// does nothing.
        /// </summary>
        public override void Close()
        {
            if (data != null)
            {
                data.Dispose();
                data = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (data != null)
            {
                data.Dispose();
                data = null;
            }
        }
    }
}
