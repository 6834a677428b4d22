using System;

namespace org.symefen.lumos.Kernel.PropertyValue.Attachable
{
    /// <summary>
    /// Additional requirements for the processing of values.
    /// </summary>
    [Flags]
    public enum EProcessingRequirements
    {
        /// <summary>
        /// No extra processing is required; being zero, it is the empty flag set.
        /// </summary>
        None = 0,
        /// <summary>
        /// A power of two, so it can be combined with further flags.
        /// </summary>
        BitmapTransformation = 1,
    }
}
