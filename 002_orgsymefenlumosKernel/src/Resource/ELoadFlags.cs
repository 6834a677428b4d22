using System;

namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// How a managed tree is loaded: with Managed, values written by a resource serializer are
    /// turned back into their objects, otherwise they stay as their tree items.
    /// </summary>
    [Flags]
    public enum ELoadFlags {
        NONE = 0,
        Managed = 1
    }
}
