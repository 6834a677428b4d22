using System;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Kernel.Log;

namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// Helpers for lists of IOErrors.
    /// </summary>
    public static class IOErrorTools {
        /// <summary>
        /// Logs every error with the level of its type.
        /// </summary>
        public static void Log(this IEnumerable<IOError> errors, ILumosLog log) {
            if (errors == null) return;
            foreach (IOError e in errors) {
                if (e.Type >= EErrorType.ERROR) log.Error("{0}", e, cause(e));
                else if (e.Type >= EErrorType.USER_FIXABLE) log.Warn("{0}", e);
                else log.Info("{0}", e);
            }
        }

        /// <summary>
        /// The exception of the error, or else the first one of its parts (a root error such as
        /// "Loading Devices" holds the error that carries it).
        /// </summary>
        private static Exception cause(IOError e) {
            return e.Exception ?? e.Children.Select(cause).FirstOrDefault(c => c != null);
        }
    }
}
