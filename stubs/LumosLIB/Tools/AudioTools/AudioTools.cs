// Stand-in for the maker's shared library (LumosLIB): waveform and spectrum files of audio resources (decoded with NAudio).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NAudio.Wave;

namespace LumosLIB.Tools.AudioTools
{
    /// <summary>
    /// Writes the files the GUI draws audio from: a waveform file (read by WAVEReader) and a
    /// spectrum file. Decodes WAV and MP3; other formats throw NotSupportedException.
    /// </summary>
    public static class AudioTools
    {
        /// <summary>
        /// Waveform bins per second of audio.
        /// </summary>
        private const int BINS_PER_SECOND = 100;

        private const int FFT_SIZE = 2048;
        private const int FFT_FRAMES_PER_SECOND = 20;
        private const int FFT_BANDS = 64;

        internal const string WAVE_MAGIC = "LWAV";
        private const string FFT_MAGIC = "LFFT";

        internal static WaveStream OpenReader(Stream data, string extension)
        {
            switch ((extension ?? string.Empty).ToLowerInvariant())
            {
                case ".wav":
                    return new WaveFileReader(data);
                case ".mp3":
                    return new Mp3FileReader(data);
                default:
                    throw new NotSupportedException("No decoder for audio files of type " + extension);
            }
        }

        /// <summary>
        /// The decoded audio as mono samples (-1..1) and its sample rate.
        /// </summary>
        private static float[] ReadMono(byte[] data, string extension, out int sampleRate)
        {
            using (var reader = OpenReader(new MemoryStream(data), extension))
            {
                ISampleProvider provider = reader.ToSampleProvider();
                int channels = provider.WaveFormat.Channels;
                sampleRate = provider.WaveFormat.SampleRate;
                var mono = new List<float>();
                var buffer = new float[sampleRate * channels];
                int read;
                while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
                    for (int i = 0; i + channels <= read; i += channels)
                    {
                        float sum = 0;
                        for (int c = 0; c < channels; c++) sum += buffer[i + c];
                        mono.Add(sum / channels);
                    }
                return mono.ToArray();
            }
        }

        private static string NewFile(string tmpDirectory, string suffix)
        {
            Directory.CreateDirectory(tmpDirectory);
            return Path.Combine(tmpDirectory, Guid.NewGuid().ToString("N") + suffix);
        }

        /// <summary>
        /// Writes the waveform of the audio (per bin the lowest and highest sample) and returns
        /// the file's path.
        /// </summary>
        public static string GetWAVE(byte[] data, string extension, string tmpDirectory)
        {
            int sampleRate;
            float[] samples = ReadMono(data, extension, out sampleRate);
            int perBin = Math.Max(1, sampleRate / BINS_PER_SECOND);
            int bins = (samples.Length + perBin - 1) / perBin;
            string path = NewFile(tmpDirectory, ".wave");
            using (var w = new BinaryWriter(File.Create(path), Encoding.ASCII))
            {
                w.Write(Encoding.ASCII.GetBytes(WAVE_MAGIC));
                w.Write(bins);
                for (int b = 0; b < bins; b++)
                {
                    float min = 0, max = 0;
                    for (int i = b * perBin; i < Math.Min(samples.Length, (b + 1) * perBin); i++)
                    {
                        if (samples[i] < min) min = samples[i];
                        if (samples[i] > max) max = samples[i];
                    }
                    w.Write(Math.Max(-1f, min));
                    w.Write(Math.Min(1f, max));
                }
            }
            return path;
        }

        /// <summary>
        /// Writes the spectrum of the audio (FFT_FRAMES_PER_SECOND frames per second, FFT_BANDS
        /// logarithmic bands, each level 0..255 over 60 dB) and returns the file's path.
        /// </summary>
        public static string GetFFT(byte[] data, string extension, string tmpDirectory)
        {
            int sampleRate;
            float[] samples = ReadMono(data, extension, out sampleRate);
            int hop = Math.Max(1, sampleRate / FFT_FRAMES_PER_SECOND);
            int frames = (samples.Length + hop - 1) / hop;
            var window = new double[FFT_SIZE];
            for (int i = 0; i < FFT_SIZE; i++)
                window[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (FFT_SIZE - 1));
            // lowest FFT bin of each band (logarithmic from bin 1 to FFT_SIZE / 2)
            var bandStart = new int[FFT_BANDS + 1];
            for (int b = 0; b <= FFT_BANDS; b++)
                bandStart[b] = (int)Math.Round(Math.Pow(FFT_SIZE / 2.0, (double)b / FFT_BANDS));
            string path = NewFile(tmpDirectory, ".fft");
            var re = new double[FFT_SIZE];
            var im = new double[FFT_SIZE];
            using (var w = new BinaryWriter(File.Create(path), Encoding.ASCII))
            {
                w.Write(Encoding.ASCII.GetBytes(FFT_MAGIC));
                w.Write(sampleRate);
                w.Write(frames);
                w.Write(FFT_BANDS);
                for (int f = 0; f < frames; f++)
                {
                    for (int i = 0; i < FFT_SIZE; i++)
                    {
                        int s = f * hop + i;
                        re[i] = s < samples.Length ? samples[s] * window[i] : 0;
                        im[i] = 0;
                    }
                    Fft(re, im);
                    for (int b = 0; b < FFT_BANDS; b++)
                    {
                        double peak = 0;
                        for (int k = bandStart[b]; k < Math.Max(bandStart[b] + 1, bandStart[b + 1]) && k < FFT_SIZE / 2; k++)
                            peak = Math.Max(peak, Math.Sqrt(re[k] * re[k] + im[k] * im[k]) * 4 / FFT_SIZE);
                        double db = 20 * Math.Log10(Math.Max(peak, 1e-6));
                        w.Write((byte)Math.Max(0, Math.Min(255, (db + 60) / 60 * 255)));
                    }
                }
            }
            return path;
        }

        /// <summary>
        /// In-place radix-2 FFT (length a power of two).
        /// </summary>
        private static void Fft(double[] re, double[] im)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                j ^= bit;
                if (i < j)
                {
                    double t = re[i]; re[i] = re[j]; re[j] = t;
                    t = im[i]; im[i] = im[j]; im[j] = t;
                }
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                double angle = -2 * Math.PI / len;
                double wr = Math.Cos(angle), wi = Math.Sin(angle);
                for (int i = 0; i < n; i += len)
                {
                    double cr = 1, ci = 0;
                    for (int k = 0; k < len / 2; k++)
                    {
                        int a = i + k, b = i + k + len / 2;
                        double xr = re[b] * cr - im[b] * ci, xi = re[b] * ci + im[b] * cr;
                        re[b] = re[a] - xr; im[b] = im[a] - xi;
                        re[a] += xr; im[a] += xi;
                        double ncr = cr * wr - ci * wi;
                        ci = cr * wi + ci * wr;
                        cr = ncr;
                    }
                }
            }
        }
    }
}
