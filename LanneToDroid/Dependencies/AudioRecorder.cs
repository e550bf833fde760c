using LanneTo.Dependencies;
using Android.Media;
using System.Linq;
using System.Threading;

namespace LanneTo.Droid.Dependencies
{
    /// <summary>
    /// Records 8 kHz mono 16-bit PCM from the microphone on a background thread, collecting raw
    /// samples in memory.
    /// </summary>
    public class AudioRecorder : IAudioRecorder
    {
        Thread recordingThread;
        // Written by the caller's thread and read by the recording thread.
        volatile bool isRecording = false;
        public void RecordAudio()
        {
            var myAudioSource = AudioSource.Mic;
            var myRecordingSampleRate = 8000;
            var myChannelConfig = ChannelIn.Mono;
            var myAudioEncoding = Android.Media.Encoding.Pcm16bit;
            bufferSizeInBytes = AudioRecord.GetMinBufferSize(myRecordingSampleRate, myChannelConfig, myAudioEncoding);
            // A zero or negative minimum buffer size means the device does not support this
            // configuration, so recording is not started.
            if (bufferSizeInBytes < 1) return;
            AudioData = null;
            _recorder = new AudioRecord(myAudioSource, myRecordingSampleRate, myChannelConfig, myAudioEncoding, bufferSizeInBytes);
            // A recorder that could not be set up, for example because the microphone is busy or
            // not allowed, is released and nothing is recorded.
            if (_recorder.State != State.Initialized)
            {
                _recorder.Release();
                _recorder = null;
                return;
            }
            _recorder.StartRecording();
            isRecording = true;
            recordingThread = new Thread(CollectAudioData);
            recordingThread.Start();

        }

        void CollectAudioData()
        {

            byte[] myBuffer = new byte[bufferSizeInBytes];
            int read = 0;
          
            // Each chunk is appended by copying the whole array, so memory and time grow with
            // recording length.
            while (isRecording)
            {
               
                read = _recorder.Read(myBuffer, 0, bufferSizeInBytes);
                // Failed reads are skipped; other negative error codes are not checked here.
                if (AudioRecord.ErrorInvalidOperation != read)
                {
                    if (AudioData == null)
                    {
                        AudioData = myBuffer.Take(read).ToArray();
                    }
                    else
                    {
                        AudioData = AudioData.Concat(myBuffer.Take(read)).ToArray();
                    }
                }

            }

        }

        /// <summary>
        /// Returns raw PCM with no header, or null if nothing was read, as when the microphone
        /// could not be used. The recording thread's last read is waited for, so it is included.
        /// </summary>
        public byte[] StopRecording()
        {
            isRecording = false;
            recordingThread?.Join();
            _recorder?.Stop();
            _recorder?.Release();
            _recorder = null;
            recordingThread = null;
            return AudioData;
        }

        public void CancelRecording()
        {
            if (_recorder != null)
            {
                isRecording = false;
                recordingThread?.Join();
                _recorder.Stop();
                _recorder.Release();
                _recorder = null;
                recordingThread = null;
            }
        }

        public bool IsRecording()
        {
            if (_recorder?.RecordingState == RecordState.Recording)
            {
                return true;
            }
            return false;
        }

        AudioRecord _recorder;
        int bufferSizeInBytes;
        byte[] AudioData;
    }


}
