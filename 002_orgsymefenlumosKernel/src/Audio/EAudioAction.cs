namespace org.symefen.lumos.Kernel.Audio
{
    /// <summary>
    /// What an audio scene does with its clip when it is played.
    /// </summary>
    public enum EAudioAction
    {
        Play,
        Pause,
        Stop
    }
}
