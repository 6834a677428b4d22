// Stand-in for NAudio's WinMM Mp3FileReader: decodes MP3 through NLayer's MpegFile into 32-bit float samples.
using System;
using System.IO;
using NLayer;

namespace NAudio.Wave
{
    public class Mp3FileReader : WaveStream
    {
        private readonly MpegFile mpegFile;
        private readonly WaveFormat waveFormat;
        private readonly object sync = new object();

        public Mp3FileReader(Stream inputStream)
        {
            if (inputStream == null)
                throw new ArgumentNullException(nameof(inputStream));
            mpegFile = new MpegFile(inputStream);
            // NAudio's reader reports 16-bit PCM; this stub reports 32-bit IEEE float, so PCM
            // comes only after a conversion such as WaveFormatConversionStream.CreatePcmStream.
            waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(mpegFile.SampleRate, mpegFile.Channels);
        }

        public override WaveFormat WaveFormat => waveFormat;

        /// <summary>Length and Position count bytes of decoded float samples.</summary>
        public override long Length => mpegFile.Length;

        public override long Position
        {
            get { return mpegFile.Position; }
            set
            {
                lock (sync)
                {
                    value = Math.Max(0, Math.Min(value, Length));
                    mpegFile.Position = value - value % waveFormat.BlockAlign;
                }
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (sync)
            {
                count -= count % waveFormat.BlockAlign;
                return mpegFile.ReadSamples(buffer, offset, count);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                mpegFile.Dispose();
            base.Dispose(disposing);
        }
    }
}
