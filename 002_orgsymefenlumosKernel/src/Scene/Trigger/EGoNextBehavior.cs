using System;

namespace org.symefen.lumos.Kernel.Scene.Trigger
{
    /// <summary>
    /// What a GO does besides going to the next scene: START also starts a stopped list,
    /// STOP_AT_LAST stops instead of wrapping at the last scene.
    /// </summary>
    [Flags]
    public enum EGoNextBehavior
    {
        GoToNextScene = 0,
        START = 1,
        STOP_AT_LAST = 2
    }
}
