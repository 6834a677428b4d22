/*
 * Wraps the name of an image resource so a device or group can carry it, with equality and hashing
 * based on that name, and a string conversion that turns a null string into a null DeviceImage.
 */
using System;

namespace org.symefen.lumos.Kernel.Devices
{
    /// <summary>
    /// The picture of a device or group: the name of a DEVICE_IMAGE resource.
    /// </summary>
    [Serializable]
    public class DeviceImage
    {
        public DeviceImage(string image)
        {
            Image = image;
        }

        public string Image { get; private set; }

        public static implicit operator DeviceImage(string image)
        {
            // A null string gives no wrapper at all, so no DeviceImage is ever created with a null
            // name by this conversion.
            return image == null ? null : new DeviceImage(image);
        }

        public override bool Equals(object obj)
        {
            DeviceImage other = obj as DeviceImage;
            return other != null && Equals(other.Image, Image);
        }

        public override int GetHashCode()
        {
            // A null name hashes to 0, matching Equals, where two null names compare equal.
            return Image?.GetHashCode() ?? 0;
        }

        public override string ToString()
        {
            return Image;
        }
    }
}
