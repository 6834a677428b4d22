using System;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.SceneList
{
    /// <summary>
    /// Columns the GUI shows for a scene list.
    /// </summary>
    [ParameterName("ColumnsVisible")]
    [Flags]
    public enum ESceneListColumnsVisible
    {
        None = 0,
        CueName = 1,
        Fade = 2,
        Delay = 4,
        Trigger = 8
    }
}
