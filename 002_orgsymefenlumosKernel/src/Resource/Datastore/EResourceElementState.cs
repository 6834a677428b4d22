using System;

namespace org.symefen.lumos.Kernel.Resource.Datastore {
    /// <summary>
    /// Marked as Flags, but the members keep their implicit sequential values, so test them with
    /// equality and not with HasFlag.
    /// </summary>
    [Flags]
    public enum EResourceElementState {
        /// <summary>
        /// The resource is new and not has has bne serialized yet.
        /// </summary>
        NEW,

        /// <summary>
        /// The resource is new and has been serialized already.
        /// </summary>
        FINALIZED,

        /// <summary>
        /// The resource has been saved prior and is in a usable state.
        /// </summary>
        SERIALIZED
    }
}
