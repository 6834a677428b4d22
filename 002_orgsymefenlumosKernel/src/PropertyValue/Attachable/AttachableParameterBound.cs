using System;

namespace org.symefen.lumos.Kernel.PropertyValue.Attachable
{
    /// <summary>
    /// One bound of an attachable parameter. OnlyFader marks a bound that limits only the fader
    /// of the GUI, so typed values may go beyond it.
    /// </summary>
    [Serializable]
    public sealed class AttachableParameterBound
    {
        public object Value { get; set; }

        public bool OnlyFader { get; set; }
    }
}
