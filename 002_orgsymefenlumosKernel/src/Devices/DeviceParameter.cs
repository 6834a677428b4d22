/*
 * Names the standard device parameters as string constants and gives device parameters their own
 * type on top of GenericParameter. The constructor adds no behaviour of its own: it hands name,
 * value type, options and allowed enum values straight to the base class.
 */
using System;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Naming;

namespace org.symefen.lumos.Kernel.Devices
{
    /// <summary>
    /// A parameter of a device (name, number, image, patch...).
    /// </summary>
    [Serializable]
    public class DeviceParameter : GenericParameter
    {
        public const string PARA_DEVICE_NUMBER = "Device Number";
        public const string PARA_DEVICE_IMAGE = "Device Image";
        public const string PARA_DEVICE_ENABLED = "Enabled";
        public const string PARA_DEVICE_COLOR = "Device Color";
        public const string PARA_DMX_START_ADDRESSES = "DMX Start Addresses";
        public const string PARA_DMX_ADDRESS_COUNT = "DMX Address Count";
        public const string PARA_DDF_SOURCE_FILE = "DDF Source File";

        /// <summary>
        /// Options default to the enum's zero value, and enumValues stays empty unless values are
        /// listed.
        /// </summary>
        public DeviceParameter(string name, Type type, EGenericParameterOptions options = default(EGenericParameterOptions), params object[] enumValues)
            : base(name, type, options, enumValues)
        {
        }
    }
}
