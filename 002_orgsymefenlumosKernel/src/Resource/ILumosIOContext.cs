using System;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// The progress and errors of loading or saving a project, as shown to the user.
    /// </summary>
    public interface ILumosIOContext {
        event EventHandler<ContextChangedEventArgs> ContextChanged;

        string Picture { get; set; }
        string ActualMessage { get; set; }
        string ActualProgress { get; set; }
        IEnumerable<IOError> Errors { get; }
    }
}
