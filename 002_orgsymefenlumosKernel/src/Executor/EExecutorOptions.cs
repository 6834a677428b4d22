/*
 * Bit flags for executor options. Each member is its own power of two, so they combine:
 * TOGGLE_FLASH | FADER_CAN_STOP is 9.
 */
using System;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Executor
{
    /// <summary>
    /// Option flags of an executor.
    /// </summary>
    [ParameterName("Options")]
    [Flags]
    public enum EExecutorOptions
    {
        NONE = 0,
        TOGGLE_FLASH = 1,
        FLASH_CAN_GO_TO = 2,
        FADER_CAN_GO_TO = 4,
        FADER_CAN_STOP = 8,
        TOP_FADE = 16
    }
}
