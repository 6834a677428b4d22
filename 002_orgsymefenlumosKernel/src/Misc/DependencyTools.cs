using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.Misc
{
    /// <summary>
    /// Helpers for dependency metadata.
    /// </summary>
    public static class DependencyTools
    {
        /// <summary>
        /// Keeps only the dependent objects whose ID is in ids, in the whole metadata tree.
        /// Null metadata is left alone.
        /// </summary>
        public static void FilterDependencyObjects(DependencyMetadata metadata, ISet<string> ids)
        {
            if (metadata == null) return;
            metadata.RemoveDependencys(o => !ids.Contains(o.ID));
        }
    }
}
