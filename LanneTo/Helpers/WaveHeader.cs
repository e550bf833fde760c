/*
 * Builds and reads the 44-byte canonical RIFF/WAVE header: a RIFF chunk, a 16-byte fmt chunk and
 * the data chunk's tag and size. Two static helpers write a PCM header, either over the start of
 * an existing file or in front of a byte array. An instance holds format, channels, sample rate
 * and bit depth; FromBytes fills it from header bytes, and ToBytes turns it back into a header.
 * FindIndexOfData returns the first offset of a byte pattern. Numbers are written in
 * BitConverter's machine byte order, which WAVE expects to be little-endian.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;


namespace LanneTo.Helpers
{
    /// <summary>
    /// Wave Header Writer
    /// </summary>
    public class WaveHeader
    {
        public enum AudioFormat
        {
            PCM = 0x0001, // WAVE_FORMAT_PCM
            FLOATING_POINT = 0x0003 // WAVE_FORMAT_IEEE_FLOAT
        }
        /// <summary>
        /// The defaults describe mono 8000 Hz 8-bit PCM, and FromBytes overwrites all four.
        /// </summary>
        public ushort Channels { get; set; } = 1;
        public int SampleRate { get; set; } = 8000;
        public ushort BitDepth { get; set; } = 8;
        public AudioFormat Format { get; set; } = AudioFormat.PCM;

        /// <summary>
        /// Overwrites the file's first 44 bytes in place, so those bytes must already be set aside
        /// ahead of the samples. The format tag is always PCM.
        /// </summary>
        public static void WriteWaveHeaderToAudio(string filePath, int sampleRate, short bitsPerSample, short channels)
        {
            using (FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite))
            {

                using (BinaryWriter writer = new BinaryWriter(fs, Encoding.UTF8))
                {

                    writer.Seek(0, SeekOrigin.Begin);
                    //RIFF header
                    writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                    // The header takes the place of the file's first 44 bytes, so the chunk is the
                    // whole file less the 8 bytes of the "RIFF" tag and this size field.
                    writer.Write(BitConverter.GetBytes((int)(fs.Length - 8)), 0, 4);  //Chunk Size = file size - 8 bytes

                    writer.Write(Encoding.ASCII.GetBytes("WAVE"));

                    // 'fmt ' chunk
                    writer.Write(Encoding.ASCII.GetBytes("fmt "));

                    //SubChunk1Size is 16
                    writer.Write(BitConverter.GetBytes(16), 0, 4);

                    //Audio Format 1=PCM (accepts only PCM data)
                    writer.Write(BitConverter.GetBytes((short)AudioFormat.PCM), 0, 2);

                    writer.Write(BitConverter.GetBytes(channels), 0, 2);
                    writer.Write(BitConverter.GetBytes(sampleRate)); //Sample Rate

                    // Bytes per second, e.g. 44100 Hz stereo 16-bit gives 44100 * 2 * 2 = 176400.
                    // The integer division rounds a depth like 12 bits down to 1 byte.
                    int byteRate = sampleRate * channels * (bitsPerSample / 8);
                    writer.Write(BitConverter.GetBytes(byteRate), 0, 4);

                    // Bytes per sample frame, e.g. stereo 16-bit gives 4.
                    int blockAlign = channels * (bitsPerSample / 8);
                    writer.Write(BitConverter.GetBytes((short)blockAlign), 0, 2);

                    // bitsPerSample is a short, so GetBytes yields exactly the 2 bytes the field
                    // needs.
                    writer.Write(BitConverter.GetBytes(bitsPerSample), 0, 2);

                    writer.Write(Encoding.ASCII.GetBytes("data"));

                    // The data is what follows the 44 header bytes.
                    writer.Write(BitConverter.GetBytes((int)(fs.Length - 44)), 0, 4);
                }
            }

        }

        /// <summary>
        /// Returns a new array holding 44 header bytes followed by a copy of wavData. For example,
        /// 1000 data bytes give a RIFF size of 1036 and a data size of 1000.
        /// </summary>
        public static byte[] WriteWaveHeaderToStream(byte[] wavData, int sampleRate, short bitsPerSample, short channels)
        {

            List<byte> byteList = new List<byte>();

            //RIFF header
            byteList.AddRange(Encoding.ASCII.GetBytes("RIFF"));
            byteList.AddRange(BitConverter.GetBytes(wavData.Length + 36).Take(4));  //Chunk Size = file size + (44 bytes - 8 bytes)

            byteList.AddRange(Encoding.ASCII.GetBytes("WAVE"));

            // 'fmt ' chunk
            byteList.AddRange(Encoding.ASCII.GetBytes("fmt "));

            //SubChunk1Size is 16
            byteList.AddRange(BitConverter.GetBytes(16).Take(4));

            //Audio Format 1=PCM (accepts only PCM data)
            byteList.AddRange(BitConverter.GetBytes((short)AudioFormat.PCM).Take(2));

            byteList.AddRange(BitConverter.GetBytes(channels).Take(2));
            byteList.AddRange(BitConverter.GetBytes(sampleRate)); //Sample Rate

            int byteRate = sampleRate * channels * (bitsPerSample / 8);
            byteList.AddRange(BitConverter.GetBytes(byteRate).Take(4));

            int blockAlign = channels * (bitsPerSample / 8);
            byteList.AddRange(BitConverter.GetBytes((short)blockAlign).Take(2));

            byteList.AddRange(BitConverter.GetBytes(bitsPerSample).Take(2));

            byteList.AddRange(Encoding.ASCII.GetBytes("data"));

            byteList.AddRange(BitConverter.GetBytes(wavData.Length).Take(4));
            byteList.AddRange(wavData);

            return byteList.ToArray();
        }

        /// <summary>
        /// Reads fields at fixed offsets (format 20, channels 22, rate 24, bits 34), so it assumes
        /// fmt follows the RIFF header and checks no tags. An array shorter than 36 bytes makes
        /// BitConverter throw.
        /// </summary>
        public static WaveHeader FromBytes(byte[] wavData)
        {
            var binaryData = new WaveHeader();
            binaryData.Format = (AudioFormat)BitConverter.ToUInt16(wavData, 20);
            binaryData.Channels = BitConverter.ToUInt16(wavData, 22);
            binaryData.SampleRate = BitConverter.ToInt32(wavData, 24);
            binaryData.BitDepth = BitConverter.ToUInt16(wavData, 34);

            return binaryData;
        }

        /// <summary>
        /// Tries each start offset and compares byte by byte, returning the first match or -1. An
        /// empty pattern matches at 0.
        /// </summary>
        public static int FindIndexOfData(byte[] arrayToSearchThrough, byte[] patternToFind)
        {
            if (patternToFind.Length > arrayToSearchThrough.Length)
                return -1;
            // The <= bound lets a match end exactly on the last byte.
            for (int i = 0; i <= arrayToSearchThrough.Length - patternToFind.Length; i++)
            {
                bool found = true;
                for (int j = 0; j < patternToFind.Length; j++)
                {
                    if (arrayToSearchThrough[i + j] != patternToFind[j])
                    {
                        found = false;
                        break;
                    }
                }
                if (found)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns only the 44 header bytes, using the instance's Format. Sizes count BitDepth / 8
        /// bytes per sample without multiplying by Channels, so sampleCount is the total over all
        /// channels. For example, 200 at 16 bits gives a data size of 400 and a RIFF size of 436.
        /// </summary>
        public byte[] ToBytes(int sampleCount)
        {
            List<byte> byteList = new List<byte>();

            //RIFF header
            byteList.AddRange(Encoding.ASCII.GetBytes("RIFF"));
            byteList.AddRange(BitConverter.GetBytes(((BitDepth / 8) * sampleCount) + 36));  //Chunk Size = file size + (44 bytes - 8 bytes)

            byteList.AddRange(Encoding.ASCII.GetBytes("WAVE"));

            // 'fmt ' chunk
            byteList.AddRange(Encoding.ASCII.GetBytes("fmt "));

            //SubChunk1Size is 16
            byteList.AddRange(BitConverter.GetBytes(16));

            // The ushort casts keep the format tag and blockAlign at 2 bytes each.
            byteList.AddRange(BitConverter.GetBytes((ushort)Format));

            byteList.AddRange(BitConverter.GetBytes(Channels));
            byteList.AddRange(BitConverter.GetBytes(SampleRate)); //Sample Rate
            byteList.AddRange(BitConverter.GetBytes(SampleRate * Channels * (BitDepth / 8))); //byteRate
            byteList.AddRange(BitConverter.GetBytes((ushort)(Channels * (BitDepth / 8)))); //blockAlign
            byteList.AddRange(BitConverter.GetBytes(BitDepth));

            byteList.AddRange(Encoding.ASCII.GetBytes("data"));

            byteList.AddRange(BitConverter.GetBytes((BitDepth / 8) * sampleCount));

            return byteList.ToArray();
        }
    }
}
