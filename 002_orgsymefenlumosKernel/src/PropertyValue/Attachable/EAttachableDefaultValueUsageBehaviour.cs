using System;

namespace org.symefen.lumos.Kernel.PropertyValue.Attachable
{
    /// <summary>
    /// This enum reflects the DefaultValueUsageMode enum.
    /// </summary>
    [Flags]
    public enum EAttachableDefaultValueUsageBehaviour
    {
        /// <summary>
        /// None
        /// </summary>
        None,
        /// <summary>
        /// Only the parent device or device group
        /// </summary>
        ForParent,
        /// <summary>
        /// Only the subdevices or groups
        /// </summary>
        ForSubs,
        /// <summary>
        /// Both
        /// </summary>
        Both
    }
}
