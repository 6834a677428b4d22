// Stand-in for the maker's shared library (LumosLIB): reads the waveform files AudioTools.GetWAVE writes.
using System;
using System.IO;
using System.Text;

namespace LumosLIB.Tools.AudioTools
{
    public sealed class WAVEReader : IDisposable
    {
        private readonly float[] minima;
        private readonly float[] maxima;

        public WAVEReader(string wavePath)
        {
            using (var r = new BinaryReader(File.OpenRead(wavePath), Encoding.ASCII))
            {
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != AudioTools.WAVE_MAGIC)
                    throw new InvalidDataException(wavePath + " is no waveform file");
                int bins = r.ReadInt32();
                minima = new float[bins];
                maxima = new float[bins];
                for (int i = 0; i < bins; i++)
                {
                    minima[i] = r.ReadSingle();
                    maxima[i] = r.ReadSingle();
                }
            }
        }

        public int Bins => minima.Length;

        /// <summary>
        /// The bin's extent as fractions (0 = top, 1 = bottom) of the drawing height: Left is the
        /// edge of the highest sample, Right the edge of the lowest.
        /// </summary>
        public Pair<float, float> ReadBin(int index)
        {
            return Pair.Create((1f - maxima[index]) / 2f, (1f - minima[index]) / 2f);
        }

        public void Dispose()
        {
        }
    }
}
