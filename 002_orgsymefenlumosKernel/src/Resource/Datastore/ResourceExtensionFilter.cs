/*
 * Decides by file extension whether a resource name fits its data type. A table maps each type to
 * its allowed extensions, IsValid checks a single name, and Filter and FilterList apply IsValid to
 * items, reading each item's name through a supplied function.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace org.symefen.lumos.Kernel.Resource.Datastore {
    /// <summary>
    /// Keeps only the resources whose file extension fits their data type (e.g. .xml for DDFs);
    /// types without extensions let every name pass.
    /// </summary>
    public class ResourceExtensionFilter {
        private readonly Dictionary<EResourceDataType, HashSet<string>> extensions = new Dictionary<EResourceDataType, HashSet<string>>();

        /// <summary>
        /// LumosImageR, FileBytestream and other unlisted types get no entry, so every name passes
        /// for them.
        /// </summary>
        public static ResourceExtensionFilter CreateDefault() {
            ResourceExtensionFilter f = new ResourceExtensionFilter();
            string[] images = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".ico" };
            f.SetExtensions(EResourceDataType.DDF, ".xml");
            f.SetExtensions(EResourceDataType.DEVICE_IMAGES, images);
            f.SetExtensions(EResourceDataType.ICONS, images);
            f.SetExtensions(EResourceDataType.Image, images);
            f.SetExtensions(EResourceDataType.GOBO, images);
            f.SetExtensions(EResourceDataType.AUDIO, ".wav", ".mp3", ".flac");
            f.SetExtensions(EResourceDataType.UniverseConfigDocument, ".xml");
            f.SetExtensions(EResourceDataType.DeskLampXMLDocument, ".xml");
            return f;
        }

        public void SetExtensions(EResourceDataType type, params string[] fileExtensions) {
            // Replaces any earlier set for the type, and matching ignores case, so "Photo.PNG"
            // passes for images; giving no extensions makes every name of that type fail.
            extensions[type] = new HashSet<string>(fileExtensions, StringComparer.OrdinalIgnoreCase);
        }

        public bool IsValid(string name, EResourceDataType type) {
            HashSet<string> allowed;
            if (!extensions.TryGetValue(type, out allowed)) return true;
            // Path.GetExtension keeps the dot and returns only the last extension, so "a.tar.xml"
            // gives ".xml"; a name without an extension fails for a listed type.
            return !string.IsNullOrEmpty(name) && allowed.Contains(Path.GetExtension(name));
        }

        public IEnumerable<T> Filter<T>(IEnumerable<T> items, EResourceDataType type, Func<T, string> nameOf) {
            return items.Where(c => IsValid(nameOf(c), type));
        }

        /// <summary>
        /// Removes the items that don't pass from the list.
        /// </summary>
        public void FilterList<T>(List<T> items, EResourceDataType type, Func<T, string> nameOf) {
            // A null list is left as it is; otherwise the list is changed in place.
            if (items != null) items.RemoveAll(c => !IsValid(nameOf(c), type));
        }
    }
}
