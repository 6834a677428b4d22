using System;
using System.Collections.Generic;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Resource;

namespace LumosLIB.Tools.Saving {
    /// <summary>
    /// Saves parameters as "Parameter" child items (Name, Value) of a ManagedTreeItem and reads
    /// them back. Kernel-side because it works on the kernel's ManagedTreeItem.
    /// </summary>
    public static class ParameterStoreUtil {
        private const string PARAMETER = "Parameter";
        private const string NAME = "Name";
        private const string VALUE = "Value";
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(ParameterStoreUtil));

        public static IEnumerable<ManagedTreeItem> SaveParameters<T>(this IEnumerable<T> parameters, Func<T, object> getValue) where T : ParameterBase {
            List<ManagedTreeItem> result = new List<ManagedTreeItem>();
            foreach (T p in parameters) {
                ManagedTreeItem item = new ManagedTreeItem(PARAMETER);
                item.setValue(NAME, p.Name);
                try {
                    item.setValue(VALUE, getValue(p));
                } catch (Exception e) {
                    log.Warn("Unable to save Parameter {0}: {1}", p.Name, e.Message);
                    continue;
                }
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Calls setValue with name and value of every "Parameter" item; other items and parameters
        /// saved without a value (null, e.g. a device without device colour) are skipped.
        /// </summary>
        public static void LoadParameters(this IEnumerable<ManagedTreeItem> items, Action<string, object> setValue) {
            foreach (ManagedTreeItem item in items) {
                if (item.Name != PARAMETER || !item.hasValue<string>(NAME) || item.getValue(VALUE) == null) continue;
                setValue(item.getValue<string>(NAME), item.getValue<object>(VALUE));
            }
        }
    }
}
