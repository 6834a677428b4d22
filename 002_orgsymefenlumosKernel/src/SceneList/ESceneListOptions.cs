/*
 * Bit flags combined into one options value of a scene list. Each member is its own power of two,
 * so any set of options can be combined and tested with bitwise operators.
 */
using System;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.SceneList
{
    /// <summary>
    /// Option flags of a scene list.
    /// </summary>
    [ParameterName("Options")]
    [Flags]
    public enum ESceneListOptions
    {
        NONE = 0,
        AUTOSTART_AFTER_GO = 1,
        AUTOPREPARE = 2,
        RESET_ON_STOP = 4,
        GOTO_TAKE_FADES = 8,
        GOBACK_TAKE_FADES = 16,
        TRACK_CUES = 32,
        DefaultDelayActive = 64,
        DelayDownActive = 128,
        FadeDownActive = 256,
        TriggerActive = 512,
        Visible = 1024
    }
}
