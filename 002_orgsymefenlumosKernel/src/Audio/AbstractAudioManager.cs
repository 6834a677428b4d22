using org.symefen.lumos.Kernel.Run;
using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.Audio
{
    /// <summary>
    /// Base of the audio manager: the name prefixes of the visual resources it serves for each
    /// audio file, and what its background calculation has done so far.
    /// </summary>
    public abstract class AbstractAudioManager : AbstractManagerAndService
    {
        /// <summary>
        /// Prefix of a small waveform picture, followed by the audio file's name.
        /// </summary>
        public const string SOUND_FILE_WAVE_SMALL = "SoundFileWaveSmall:";
        /// <summary>
        /// Prefix of a large waveform picture, followed by the audio file's name.
        /// </summary>
        public const string SOUND_FILE_WAVE_LARGE = "SoundFileWaveLarge:";
        /// <summary>
        /// Prefix of the precomputed FFT file of an audio file.
        /// </summary>
        public const string FFT = "FFT:";
        /// <summary>
        /// Prefix of the precomputed WAVE file of an audio file.
        /// </summary>
        public const string WAVE = "WAVE:";

        /// <summary>
        /// Progress text of the background calculation, null while none is running.
        /// </summary>
        public abstract string CalculateThreadState { get; }

        /// <summary>
        /// Every audio file of the project known to the manager.
        /// </summary>
        public abstract ReadOnlyCollection<AudioMetadata> AudioMetadata { get; }
    }
}
