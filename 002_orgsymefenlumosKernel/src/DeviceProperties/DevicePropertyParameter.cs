using System;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Naming;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    /// <summary>
    /// A parameter of a device property; the property fills in DeviceID and PropertyID when it
    /// hands its parameters out, so a parameter tells whose it is.
    /// </summary>
    [Serializable]
    public class DevicePropertyParameter : GenericParameter
    {
        public const string PARA_AUTOPREPARE = "Autoprepare";
        public const string PARA_WHEEL_INDEX = "Wheel Index";
        public const string PARA_ENABLE_GLOBAL_FOG = "Enable Global Fog";
        public const string PARA_ENABLE_GLOBAL_HEAT = "Enable Global Heat";
        public const string PARA_ENABLE_GLOBAL_COOL = "Enable Global Cool";
        public const string PARA_FLIP_PANTILT = "Flip Pan/Tilt";
        public const string PARA_MATRIX_MIRROR_HORIZONTAL = "Mirror Horizontal";
        public const string PARA_MATRIX_MIRROR_VERTICAL = "Mirror Vertical";
        public const string PARA_MATRIX_ROTATE_CLOCKWISE = "Rotate Clockwise";
        public const string PARA_RADIX_MATRIX_PATTERN = "Matrix Pattern";

        public DevicePropertyParameter(string name, Type type, EGenericParameterOptions options = default(EGenericParameterOptions), params object[] enumValues)
            : base(name, type, options, enumValues)
        {
        }

        public string DeviceID { get; set; }

        public string PropertyID { get; set; }
    }
}
