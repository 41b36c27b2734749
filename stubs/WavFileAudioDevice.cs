// Stand-in for the sound card: these machines have no audio device, so the samples the sound unit
// produces are written to a WAV file instead of being played.
using System;
using System.IO;
using Core.Interfaces;

namespace Desktop
{
    /// <summary>
    /// Writes every sample it is given, as given, to a mono 44.1 kHz 32-bit float WAV file. The
    /// header sizes are unknown until the last sample, so they are filled in on Dispose.
    /// </summary>
    public class WavFileAudioDevice : IAudioDevice, IDisposable
    {
        private const int SampleRate = 44100;
        private const int HeaderSize = 46;

        private readonly BinaryWriter _writer;

        public WavFileAudioDevice(string filePath)
        {
            _writer = new BinaryWriter(new FileStream(filePath, FileMode.Create));
            WriteHeader(0);
        }

        public void AddSample(float sample)
        {
            _writer.Write(sample);
        }

        public void Dispose()
        {
            _writer.Seek(0, SeekOrigin.Begin);
            WriteHeader((int)_writer.BaseStream.Length - HeaderSize);
            _writer.Dispose();
        }

        /// <summary>
        /// Format 3 is IEEE float; one channel of 4-byte samples makes the block 4 bytes. A
        /// non-PCM format chunk ends with an extension size, here 0, making it 18 bytes.
        /// </summary>
        private void WriteHeader(int dataSize)
        {
            _writer.Write("RIFF".ToCharArray());
            _writer.Write(HeaderSize - 8 + dataSize);
            _writer.Write("WAVEfmt ".ToCharArray());
            _writer.Write(18);
            _writer.Write((short)3);
            _writer.Write((short)1);
            _writer.Write(SampleRate);
            _writer.Write(SampleRate * 4);
            _writer.Write((short)4);
            _writer.Write((short)32);
            _writer.Write((short)0);
            _writer.Write("data".ToCharArray());
            _writer.Write(dataSize);
        }
    }
}
