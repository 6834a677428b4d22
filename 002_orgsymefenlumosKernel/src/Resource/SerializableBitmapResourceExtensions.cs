using System;
using LumosLIB.GUI.Windows.PropertyGrid;
using org.symefen.lumos.Kernel.Resource;

// In the kernel's root namespace so every caller sees the extension without another using.
namespace org.symefen.lumos.Kernel {
    public static class SerializableBitmapResourceExtensions {
        /// <summary>
        /// The data resource kinds an image name is looked up in, in this order.
        /// </summary>
        private static readonly EResourceDataType[] IMAGE_TYPES = {
            EResourceDataType.Image,
            EResourceDataType.DEVICE_IMAGES,
            EResourceDataType.ICONS,
            EResourceDataType.GOBO
        };

        /// <summary>
        /// Loads the image resource named <see cref="SerializableBitmap.ResourceString"/> (an image,
        /// device image, icon or gobo, looked up in that order) into
        /// <see cref="SerializableBitmap.SerializedBitmap"/>. Returns false, leaving the bitmap as it
        /// was, if there is no name or no such resource.
        /// </summary>
        public static bool getFromResource(this SerializableBitmap bitmap, IResourceManager resourceManager) {
            if (bitmap == null)
                throw new ArgumentNullException("bitmap");
            if (resourceManager == null)
                throw new ArgumentNullException("resourceManager");

            string name = bitmap.ResourceString;
            if (string.IsNullOrWhiteSpace(name))
                return false;

            foreach (EResourceDataType type in IMAGE_TYPES) {
                if (!resourceManager.existsResource(type, name))
                    continue;
                byte[] data = resourceManager.loadResource(type, name);
                if (data == null || data.Length == 0)
                    continue;
                bitmap.SerializedBitmap = data;
                if (string.IsNullOrEmpty(bitmap.Name))
                    bitmap.Name = name;
                return true;
            }
            return false;
        }
    }
}
