using System;
using System.Collections.Generic;
using System.Linq;

namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// An error (or warning) of loading or saving; may hold the errors of its parts as children.
    /// </summary>
    [Serializable]
    public class IOError {
        private readonly List<IOError> children = new List<IOError>();

        public IOError(string message, string source) : this(EErrorType.ERROR, message, source, null) {
        }

        public IOError(EErrorType type, string message, string source) : this(type, message, source, null) {
        }

        public IOError(EErrorType type, string message, string source, Exception exception) {
            Type = type;
            Message = message;
            Source = source;
            Exception = exception;
        }

        public EErrorType Type { get; private set; }
        public string Message { get; private set; }
        /// <summary>
        /// What the error is about, e.g. the name of the item.
        /// </summary>
        public string Source { get; private set; }
        public Exception Exception { get; private set; }
        /// <summary>
        /// What caused the error, e.g. ItemLoadException.MISSING_DDF_CAUSE and a file name.
        /// </summary>
        public string ErrorCause { get; set; }

        public IEnumerable<IOError> Children {
            get { lock (children) return children.ToList(); }
        }

        public void PushIOError(IOError error) {
            if (error == null) return;
            lock (children) children.Add(error);
        }

        public void PushIOError(IEnumerable<IOError> errors) {
            if (errors == null) return;
            lock (children) children.AddRange(errors.Where(c => c != null));
        }

        /// <summary>
        /// True when the error holds errors of its parts.
        /// </summary>
        public bool NotEmpty() {
            lock (children) return children.Count > 0;
        }

        /// <summary>
        /// True when this error or one of its parts has the type.
        /// </summary>
        public bool HasErrorsWithType(EErrorType type) {
            return Type == type || Children.Any(c => c.HasErrorsWithType(type));
        }

        public IEnumerable<IOError> ToEnumerable() {
            return new[] { this };
        }

        public override string ToString() {
            string s = Type + " [" + Source + "]: " + Message;
            if (ErrorCause != null) s += " (" + ErrorCause + ")";
            foreach (IOError c in Children)
                s += Environment.NewLine + "  " + c.ToString().Replace(Environment.NewLine, Environment.NewLine + "  ");
            return s;
        }
    }
}
