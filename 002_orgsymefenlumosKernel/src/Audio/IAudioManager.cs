namespace org.symefen.lumos.Kernel.Audio
{
    /// <summary>
    /// Manager that plays the project's audio resources and works out their waveform and FFT data.
    /// </summary>
    public interface IAudioManager
    {
    }
}
