/*
 * Wheel-based device property over a LumosDouble intensity. The base builds one sub-property per
 * wheel through the CreateSubProperty override, and the constructor then gives every wheel the
 * same property type. It also records the name of a parent effect, exposed as ParentEffectType.
 */
using LumosLIB.Kernel;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class ItemShakeProperty : AbstractWheelDeviceProperty<ItemShakeSubProperty, IntensityType<LumosDouble>>, IEffectRotationOrIndexProperty
    {
        private readonly EPropertyType _type;
        public readonly string ParentName;

        public ItemShakeProperty(IDeviceBeam parentBeam, string name, string parentName, EPropertyType type, params int[] wheelindexes)
				: base(parentBeam, name, wheelindexes)
        {
            ParentName = parentName;
            _type = type;
            // Runs after the base constructor, so each wheel present at that point receives the
            // type passed to this constructor.
            foreach (var w in this.Wheels)
                w.SetPropertyType(type);
        }

        public override EPropertyType PropertyType
        {
            get { return _type; }
        }

        /// <summary>
        /// Factory override that returns a shake sub-property bound to this property with the given
        /// name, wheel index and hidden flag.
        /// </summary>
        protected override ItemShakeSubProperty CreateSubProperty(string name, int index, bool hidden)
        {
            return new ItemShakeSubProperty(this, name, index, hidden);
        }

		public string ParentEffectType
		{
			get { return ParentName; }
		}

        }

}
