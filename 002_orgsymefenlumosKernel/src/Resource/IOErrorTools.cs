using System.Collections.Generic;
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
                if (e.Type >= EErrorType.ERROR) log.Error("{0}", e, e.Exception);
                else if (e.Type >= EErrorType.USER_FIXABLE) log.Warn("{0}", e);
                else log.Info("{0}", e);
            }
        }
    }
}
