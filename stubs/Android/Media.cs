// Stand-in for the Android host: Android.Media. MediaPlayer plays WAV data silently in real time
// (state machine, position, completion); AudioRecord delivers 16-bit PCM of a 440 Hz tone, paced
// like a real microphone.
using System;
using System.IO;
using System.Threading;
using Android.OS;
using Android.StandIn;
using Android.Util;

namespace Android.Media;

/// <summary>A RIFF/WAVE file with 16-bit mono PCM data; the data length is clamped to the bytes present.</summary>
internal sealed class Wav
{
    public int Rate, DataLength;

    public static Wav Parse(byte[] d)
    {
        string Tag(int at) => System.Text.Encoding.ASCII.GetString(d, at, 4);
        if (d == null || d.Length < 12 || Tag(0) != "RIFF" || Tag(8) != "WAVE") return null;
        Wav w = null;
        for (long p = 12; p + 8 <= d.Length; p += 8 + (uint)BitConverter.ToInt32(d, (int)p + 4) + (BitConverter.ToInt32(d, (int)p + 4) & 1))
        {
            int at = (int)p, len = BitConverter.ToInt32(d, at + 4);
            if (Tag(at) == "fmt " && at + 24 <= d.Length)
                w = BitConverter.ToUInt16(d, at + 8) == 1 && BitConverter.ToUInt16(d, at + 10) == 1 && BitConverter.ToUInt16(d, at + 22) == 16
                    ? new Wav { Rate = BitConverter.ToInt32(d, at + 12) } : null;
            else if (Tag(at) == "data" && w != null)
            {
                w.DataLength = (int)Math.Min((uint)len, (uint)(d.Length - at - 8));
                return w.Rate > 0 ? w : null;
            }
        }
        return null;
    }
}

public abstract class MediaDataSource : Java.Lang.Object
{
    public abstract long Size { get; }
    public abstract int ReadAt(long position, byte[] buffer, int offset, int size);
    public abstract void Close();
}

/// <summary>
/// Android's MediaPlayer state machine over WAV data; nothing is heard. Prepared is
/// raised on the looper of the thread that made the player (else the main looper). A call in a
/// wrong state throws Java.Lang.IllegalStateException, as on Android.
/// </summary>
public class MediaPlayer : Java.Lang.Object
{
    enum St { Idle, Initialized, Preparing, Prepared, Started, Paused, Stopped, Completed, Error, End }

    readonly object gate = new object();
    readonly Handler handler;
    St state;
    byte[] data;
    MediaDataSource source;
    int duration = -1, generation;
    long position, startedAt;

    public event EventHandler Prepared;

    public MediaPlayer()
    {
        if ((Looper.MyLooper() ?? Looper.MainLooper) is { } looper) handler = new Handler(looper);
    }

    void Require(string call, params St[] valid)
    {
        if (Array.IndexOf(valid, state) < 0) throw new Java.Lang.IllegalStateException($"{call} called in state {state}");
    }

    /// <summary>Reads the whole source through Size and ReadAt.</summary>
    public void SetDataSource(MediaDataSource dataSource)
    {
        lock (gate) Require("setDataSource", St.Idle);
        var buffer = new MemoryStream();
        var chunk = new byte[65536];
        for (long size = (dataSource ?? throw new Java.Lang.IllegalArgumentException("null MediaDataSource")).Size; size < 0 || buffer.Length < size;)
        {
            int n = dataSource.ReadAt(buffer.Length, chunk, 0, size < 0 ? chunk.Length : (int)Math.Min(chunk.Length, size - buffer.Length));
            if (n <= 0) break;
            buffer.Write(chunk, 0, n);
        }
        lock (gate) { data = buffer.ToArray(); source = dataSource; state = St.Initialized; }
    }

    /// <summary>Parses the WAV header on the looper, then raises Prepared (unplayable data: error state).</summary>
    public void PrepareAsync()
    {
        lock (gate) { Require("prepareAsync", St.Initialized, St.Stopped); state = St.Preparing; }
        handler?.Post(() =>
        {
            lock (gate)
            {
                if (state != St.Preparing) return;
                var wav = Wav.Parse(data);
                // Only the state changes and a log line is written here, with no callback, whereas
                // Android also reports the failure through the player's error listener.
                if (wav == null) { state = St.Error; Log.Error("MediaPlayer", "error (1, -1010): unsupported or malformed media"); return; }
                duration = (int)(wav.DataLength * 1000L / (2L * wav.Rate));
                position = 0;
                state = St.Prepared;
            }
            Prepared?.Invoke(this, EventArgs.Empty);
        });
    }

    long Position => state switch
    {
        St.Started => Math.Min(duration, position + (Looper.Now - startedAt)),
        St.Prepared or St.Paused => position,
        St.Completed => duration,
        _ => 0,
    };

    public void Start()
    {
        lock (gate)
        {
            Require("start", St.Prepared, St.Started, St.Paused, St.Completed);
            if (state == St.Started) return;
            if (state == St.Completed) position = 0;
            state = St.Started;
            Schedule();
        }
    }

    void Schedule()
    {
        startedAt = Looper.Now;
        int gen = ++generation;
        handler?.PostDelayed(() => CheckEnd(gen), duration - position);
    }

    void CheckEnd(int gen)
    {
        lock (gate)
        {
            if (gen != generation || state != St.Started) return;
            long left = duration - Position;
            if (left > 0) { handler.PostDelayed(() => CheckEnd(gen), left); return; }
            // Completion raises no event here, whereas Android's MediaPlayer calls its completion
            // listener at this point.
            state = St.Completed;
            position = duration;
        }
    }

    public void Pause()
    {
        lock (gate)
        {
            Require("pause", St.Started, St.Paused, St.Completed);
            if (state != St.Started) return;
            position = Position;
            state = St.Paused;
            generation++;
        }
    }

    public void SeekTo(int msec)
    {
        lock (gate)
        {
            Require("seekTo", St.Prepared, St.Started, St.Paused, St.Completed);
            position = Math.Clamp(msec, 0, duration);
            if (state == St.Completed) state = St.Paused;
            // Seeking takes effect at once and no seek-complete callback follows, whereas on
            // Android seekTo is asynchronous.
            if (state == St.Started) Schedule();
        }
    }

    public void Stop()
    {
        lock (gate)
        {
            Require("stop", St.Prepared, St.Started, St.Stopped, St.Paused, St.Completed);
            state = St.Stopped;
            position = 0;
            generation++;
        }
    }

    public void Release()
    {
        MediaDataSource old;
        lock (gate)
        {
            if (state == St.End) return;
            old = source; source = null; data = null; generation++;
            state = St.End;
        }
        Prepared = null;
        old?.Close();
    }

    T Read<T>(string call, Func<T> get) { lock (gate) { if (state == St.End) throw new Java.Lang.IllegalStateException(call + " after release"); return get(); } }
    public bool IsPlaying => Read("isPlaying", () => state == St.Started && Position < duration);
    public int CurrentPosition => Read("getCurrentPosition", () => (int)Position);
    public int Duration => Read("getDuration", () => state is St.Prepared or St.Started or St.Paused or St.Stopped or St.Completed ? duration : -1);

    protected override void Dispose(bool disposing)
    {
        if (disposing) Release();
        base.Dispose(disposing);
    }
}

public enum AudioSource { Default = 0, Mic = 1, Camcorder = 5, VoiceRecognition = 6, VoiceCommunication = 7 }
public enum ChannelIn { Default = 1, Stereo = 12, Mono = 16 }
public enum Encoding { Invalid = 0, Default = 1, Pcm16bit = 2, Pcm8bit = 3, PcmFloat = 4 }
public enum State { Uninitialized = 0, Initialized = 1 }
public enum RecordState { Stopped = 1, Recording = 3 }

/// <summary>The microphone (16-bit PCM). Initialized only while RECORD_AUDIO is granted; Read blocks to pace real time.</summary>
public class AudioRecord : Java.Lang.Object
{
    public const int Success = 0, Error = -1, ErrorBadValue = -2, ErrorInvalidOperation = -3;

    readonly object gate = new object();
    readonly int channels;
    long startedAt, delivered;

    static int ChannelsOf(ChannelIn c) => c switch { ChannelIn.Default or ChannelIn.Mono => 1, ChannelIn.Stereo => 2, _ => 0 };
    static bool Supported(int rate, ChannelIn c, Encoding e) => rate >= 4000 && rate <= 192000 && ChannelsOf(c) > 0 && e is Encoding.Pcm16bit or Encoding.Default;

    /// <summary>Bytes for 40 ms of audio; ErrorBadValue for an unsupported configuration.</summary>
    public static int GetMinBufferSize(int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat) =>
        Supported(sampleRateInHz, channelConfig, audioFormat) ? sampleRateInHz * 40 / 1000 * ChannelsOf(channelConfig) * 2 : ErrorBadValue;

    /// <summary>
    /// audioSource is ignored here, so every source yields the same tone, whereas Android uses it
    /// to choose the input.
    /// </summary>
    public AudioRecord(AudioSource audioSource, int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat, int bufferSizeInBytes)
    {
        if (!Supported(sampleRateInHz, channelConfig, audioFormat)) throw new Java.Lang.IllegalArgumentException($"Unsupported configuration: {sampleRateInHz} Hz, {channelConfig}, {audioFormat}");
        SampleRate = sampleRateInHz;
        channels = ChannelsOf(channelConfig);
        if (!Device.IsGranted(Android.Manifest.Permission.RecordAudio))
            Log.Error("AudioRecord", "AudioFlinger could not create record track, status: -1 (RECORD_AUDIO not granted)");
        else if (bufferSizeInBytes < GetMinBufferSize(sampleRateInHz, channelConfig, audioFormat))
            Log.Error("AudioRecord", $"Invalid buffer size {bufferSizeInBytes}");
        else State = State.Initialized;
    }

    public State State { get; private set; }
    public RecordState RecordingState { get; private set; } = RecordState.Stopped;
    public int SampleRate { get; }

    public void StartRecording()
    {
        if (State != State.Initialized) throw new Java.Lang.IllegalStateException("startRecording() called on an uninitialized AudioRecord.");
        lock (gate)
        {
            if (RecordingState == RecordState.Recording) return;
            startedAt = Looper.Now;
            delivered = 0;
            RecordingState = RecordState.Recording;
        }
    }

    /// <summary>Blocks until sizeInBytes of audio has been heard (less if stopped meanwhile); ErrorInvalidOperation when not recording.</summary>
    public int Read(byte[] audioData, int offsetInBytes, int sizeInBytes)
    {
        if (audioData == null || offsetInBytes < 0 || sizeInBytes < 0 || offsetInBytes + sizeInBytes > audioData.Length) return ErrorBadValue;
        int frames = sizeInBytes / (2 * channels);
        long first;
        lock (gate)
        {
            if (State != State.Initialized || RecordingState != RecordState.Recording) return ErrorInvalidOperation;
            long heard;
            while ((heard = (Looper.Now - startedAt) * SampleRate / 1000 - delivered) < frames && RecordingState == RecordState.Recording)
                Monitor.Wait(gate, (int)Math.Max(1, (frames - heard) * 1000 / SampleRate));
            frames = (int)Math.Max(0, Math.Min(frames, heard));
            first = delivered;
            delivered += frames;
        }
        for (long f = first, at = offsetInBytes; f < first + frames; f++)
        {
            var s = (short)(Math.Sin(2 * Math.PI * 440 * f / SampleRate) * 0.3 * 32767);
            for (int c = 0; c < channels; c++) { audioData[at++] = (byte)s; audioData[at++] = (byte)(s >> 8); }
        }
        return frames * 2 * channels;
    }

    public void Stop()
    {
        if (State != State.Initialized) throw new Java.Lang.IllegalStateException("stop() called on an uninitialized AudioRecord.");
        lock (gate) { RecordingState = RecordState.Stopped; Monitor.PulseAll(gate); }
    }

    public void Release()
    {
        lock (gate) { RecordingState = RecordState.Stopped; State = State.Uninitialized; Monitor.PulseAll(gate); }
    }
}
