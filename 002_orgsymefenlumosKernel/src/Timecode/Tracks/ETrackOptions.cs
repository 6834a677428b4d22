using System;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Timecode.Tracks
{
    /// <summary>
    /// Option flags of a timecode track.
    /// </summary>
    [ParameterName("Options")]
    [Flags]
    public enum ETrackOptions
    {
        None = 0
    }
}
