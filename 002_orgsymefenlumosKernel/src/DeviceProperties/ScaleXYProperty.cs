/*
 * One axis of a ScaleProperty. The constructor fixes which axis from the EPropertyType it is
 * given, and that type drives both the shown name and the internal name.
 */
using System;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class ScaleXYProperty : AbstractSubProperty
    {
        private readonly EPropertyType _type;

        public ScaleXYProperty(IDeviceProperty parentProperty, EPropertyType type)
            : base(parentProperty)
        {
            // The parent is checked before the type. A wrong parent fails first, even when the
            // type is also wrong.
            if (!parentProperty.IsInstanceOf<ScaleProperty>()) throw new ArgumentException("ParentProperty is no ScaleProperty", "parentProperty");
            // Only ScaleX and ScaleY are accepted. The shown name has a space, for example "Scale
            // Y", unlike the internal name "ScaleY".
            switch (type)
            {
                case EPropertyType.ScaleX:
                    Name = "Scale X";
                    break;
                case EPropertyType.ScaleY:
                    Name = "Scale Y";
                    break;
                default:
                    throw new ArgumentException("Type has to be ScaleX or ScaleY!", "type");
            }
            _type = type;
        }

        #region overrides of DeviceProperty

        public override EPropertyType PropertyType
		{
            get { return _type; }
        }

        public override string PropertyName
        {
            get
            {
                // Follows PropertyType, so the names match the constructor's mapping. Paths use
                // these names without the space.
                switch (PropertyType)
                {
                    case EPropertyType.ScaleX:
                        return "ScaleX";
                    case EPropertyType.ScaleY:
                        return "ScaleY";
                    default:
                        throw new ArgumentException("Type has to be ScaleX or ScaleY!", "type");
                }
            }
        }

        #endregion overrides of DeviceProperty
    }
}
