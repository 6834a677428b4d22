using System;

namespace org.symefen.lumos.Kernel.Naming {
    /// <summary>
    /// An object that can be looked up by its fully qualified name (FQN) and tells about changes
    /// of its properties and its disposal.
    /// </summary>
    public interface ILookupable {
        event PropertyChangedEvent PropertyChanged;
        event EventHandler Disposed;

        string FQN { get; }
        bool IsDisposed { get; }
    }
}
