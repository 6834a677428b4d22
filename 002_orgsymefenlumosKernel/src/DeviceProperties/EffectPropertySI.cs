/*
 * Named device property over a switched intensity type. Like the device-effect variant, it stores
 * a caller-given property type and a required effect-type string. It additionally sets
 * TypePriority from the constructor argument.
 */
using System;
using System.Xml.Serialization;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class EffectPropertySI : AbstractMultiuseDeviceProperty<SwitchedIntensityType>, IEffectProperty
    {
        private readonly EPropertyType _type;
        public readonly string _effectType;

        public EffectPropertySI(IDeviceBeam parentBeam, string effectType, string name, EPropertyType type, int priority) : base(parentBeam, name)
        {
            // Null, empty and whitespace-only effect types are rejected before any field is
            // assigned.
            if (string.IsNullOrWhiteSpace(effectType))
                throw new ArgumentException("EffectType can't be null or empty");

            _type = type;
            _effectType = effectType;
            // Assigned only after validation passes, so a rejected call leaves no priority set.
            TypePriority = priority;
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
