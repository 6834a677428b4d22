using System;
using org.symefen.lumos.Kernel.Command;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Exceptions {
    /// <summary>
    /// Thrown when a project can't be loaded (Error ERROR) or loads with warnings (Error WARN).
    /// </summary>
    [Serializable, ValidCommandException]
    public class ProjectLoadException : Exception {
        public ProjectLoadException(string message) : base(message) {
            Error = EErrorType.ERROR;
            IOErrors = new IOError[0];
        }

        protected ProjectLoadException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {
        }

        public EErrorType Error { get; set; }

        public IEnumerable<IOError> IOErrors { get; set; }
    }
}
