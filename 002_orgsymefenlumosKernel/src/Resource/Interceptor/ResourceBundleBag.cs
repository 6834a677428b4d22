using System.Reflection;
using System.Resources;

namespace org.symefen.lumos.Kernel.Resource.Interceptor {
    /// <summary>
    /// Resources embedded in an assembly (a .resx bundle); found by their name unless the name is
    /// excluded.
    /// </summary>
    public class ResourceBundleBag {
        private readonly System.Resources.ResourceManager bundle;
        private readonly string[] excludedNames;

        public ResourceBundleBag(string baseName, Assembly assembly, string[] excludedNames) {
            bundle = new System.Resources.ResourceManager(baseName, assembly);
            this.excludedNames = excludedNames ?? new string[0];
        }

        /// <summary>
        /// The bytes of the resource (strings as UTF-8), or null.
        /// </summary>
        public byte[] GetResource(string name) {
            if (string.IsNullOrEmpty(name) || System.Array.IndexOf(excludedNames, name) >= 0) return null;
            try {
                object o = bundle.GetObject(name);
                if (o is byte[]) return (byte[])o;
                if (o is string) return System.Text.Encoding.UTF8.GetBytes((string)o);
            } catch (MissingManifestResourceException) {
            }
            return null;
        }
    }
}
