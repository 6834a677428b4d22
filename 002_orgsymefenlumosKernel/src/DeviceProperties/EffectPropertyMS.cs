/*
 * Named device property over a device effect type. It carries a caller-given property type and a
 * required effect-type string, both fixed at construction and returned unchanged by their
 * properties.
 */
using System;
using System.Xml.Serialization;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class EffectPropertyMS : AbstractMultiuseDeviceProperty<DeviceEffectType>, IEffectProperty
    {
        private readonly EPropertyType _type;
        public readonly string _effectType;

        public EffectPropertyMS(IDeviceBeam parentBeam, string effectType, string name, EPropertyType type) : base(parentBeam, name)
        {
            // Null, empty and whitespace-only effect types are rejected before any field is
            // assigned.
            if (string.IsNullOrWhiteSpace(effectType))
                throw new ArgumentException("EffectType can't be null or empty");

            _type = type;
            _effectType = effectType;
        }

        public override EPropertyType PropertyType
        {
            get { return _type; }
        }

        public string EffectType
        {
            get { return _effectType; }
        }
    }
}
