namespace org.symefen.lumos.Kernel.Scene.Fade {
    /// <summary>
    /// UNKNOWN is 0 and so is the default value.
    /// </summary>
    public enum EFadeType { UNKNOWN, FADE_IN, FADE_OUT, AUTOPREPARE, PAUSE }
}
