/*
 * Combinable output result bits 1, 2, 4 and 8; NONE is 0.
 */
using System;

namespace org.symefen.lumos.Kernel.Scene {
    [Flags]
    public enum EOutputResult {
        NONE =  0,
        VALUE_SET = 1,
        CONTINUE_OUTPUT = 2,
        DELAY_DONE = 4,
        FADE_DONE = 8
    }
}
