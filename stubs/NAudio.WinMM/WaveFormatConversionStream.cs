// Stand-in for NAudio's WinMM WaveFormatConversionStream (ACM codecs are absent here): only turns PCM and 32-bit float into PCM.
using System;

namespace NAudio.Wave
{
    public class WaveFormatConversionStream
    {
        /// <summary>
        /// PCM comes back as it is; 32-bit IEEE float (the MP3 decoder's output) becomes 16-bit
        /// PCM. Any other encoding would need an ACM codec.
        /// </summary>
        public static WaveStream CreatePcmStream(WaveStream sourceStream)
        {
            if (sourceStream == null)
                throw new ArgumentNullException(nameof(sourceStream));
            var format = sourceStream.WaveFormat;
            if (format.Encoding == WaveFormatEncoding.Pcm)
                return sourceStream;
            if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
                return new Wave32To16Stream(sourceStream);
            throw new InvalidOperationException("No codec available to convert " + format.Encoding + " to PCM");
        }
    }
}
