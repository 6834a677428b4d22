using org.symefen.lumos.Kernel.Resource;
using System;

namespace org.symefen.lumos.Kernel.Audio
{
    /// <summary>
    /// An audio resource of the project. Duration, Details and the WAVE and FFT paths are filled in
    /// by the audio manager's background calculation and stay empty until it has run.
    /// </summary>
    public class AudioMetadata
    {
        /// <summary>
        /// No audio file; its empty name matches none.
        /// </summary>
        public static readonly AudioMetadata DEFAULT = new AudioMetadata(string.Empty);

        public AudioMetadata(LumosDataMetadata resource) : this(resource.Name)
        {
        }

        private AudioMetadata(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Name of the audio resource.
        /// </summary>
        public string Name { get; private set; }

        public TimeSpan Duration { get; set; }

        /// <summary>
        /// Description of the file's format.
        /// </summary>
        public string Details { get; set; }

        /// <summary>
        /// File holding the precomputed waveform.
        /// </summary>
        public string WAVEPath { get; set; }

        /// <summary>
        /// File holding the precomputed FFT.
        /// </summary>
        public string FFTPath { get; set; }

        /// <summary>
        /// The name, so a value holding this object reads as the file's name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
