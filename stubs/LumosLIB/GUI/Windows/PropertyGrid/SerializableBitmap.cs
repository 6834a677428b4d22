// Stand-in for the maker's shared library (LumosLIB): a bitmap that can be sent to the GUI and saved (PNG bytes) or named by resource.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace LumosLIB.GUI.Windows.PropertyGrid
{
    /// <summary>
    /// An image held as PNG bytes, or the name of an image resource (ResourceString) that the
    /// owner of the resources loads into it.
    /// </summary>
    [Serializable]
    public sealed class SerializableBitmap
    {
        private byte[] serializedBitmap;
        [NonSerialized] private Bitmap bitmap;

        public SerializableBitmap()
        {
        }

        public string Name { get; set; }

        /// <summary>
        /// Name of the image resource, if the image comes from one.
        /// </summary>
        public string ResourceString { get; set; }

        /// <summary>
        /// The encoded image (PNG); setting it drops the decoded bitmap.
        /// </summary>
        public byte[] SerializedBitmap
        {
            get { return serializedBitmap; }
            set
            {
                serializedBitmap = value;
                bitmap = null;
            }
        }

        /// <summary>
        /// The image, decoded from SerializedBitmap on first use; null if there is none.
        /// </summary>
        public Bitmap Bitmap
        {
            get
            {
                if (bitmap == null && serializedBitmap != null && serializedBitmap.Length > 0)
                    using (var ms = new MemoryStream(serializedBitmap))
                        bitmap = new Bitmap(ms);
                return bitmap;
            }
            set
            {
                bitmap = value;
                if (value == null)
                {
                    serializedBitmap = null;
                    return;
                }
                using (var ms = new MemoryStream())
                {
                    value.Save(ms, ImageFormat.Png);
                    serializedBitmap = ms.ToArray();
                }
            }
        }

        public static implicit operator SerializableBitmap(Bitmap bitmap)
        {
            return bitmap == null ? null : new SerializableBitmap { Bitmap = bitmap };
        }

        public static implicit operator SerializableBitmap(string resourceString)
        {
            return resourceString == null ? null : new SerializableBitmap { ResourceString = resourceString, Name = resourceString };
        }

        public static explicit operator Bitmap(SerializableBitmap bitmap)
        {
            return bitmap?.Bitmap;
        }

        public override string ToString()
        {
            return Name ?? ResourceString ?? string.Empty;
        }
    }
}
