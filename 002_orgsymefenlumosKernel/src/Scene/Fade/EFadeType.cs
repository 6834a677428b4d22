namespace org.symefen.lumos.Kernel.Scene.Fade {
    /// <summary>
    /// UNKNOWN is 0 and so is the default value. WAITING and RELEASE mark the wait before a scene
    /// and the release of a scene list in a FadeChangedMessage.
    /// </summary>
    public enum EFadeType { UNKNOWN, FADE_IN, FADE_OUT, AUTOPREPARE, PAUSE, WAITING, RELEASE }
}
