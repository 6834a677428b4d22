/*
 * Two wheel-based beam properties that differ in their sub-property and value types. The rotation
 * variant uses SpeedType<LumosDouble>, and the index variant uses IntensityType<LumosDouble>. In
 * both, the caller sets the property type, the parent effect name and the wheel indexes. After the
 * base constructor has built the wheels, each wheel is given that property type. Each variant
 * supplies its own sub-property kind through CreateSubProperty.
 */
using LumosLIB.Kernel;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class ItemRotationProperty : AbstractWheelDeviceProperty<ItemRotationSubProperty, SpeedType<LumosDouble>>, IEffectRotationOrIndexProperty
    {
        private readonly EPropertyType _type;
        public readonly string ParentName;

        public ItemRotationProperty(IDeviceBeam parentBeam, string name, string parentName, EPropertyType type, params int[] wheelindexes)
            : base(parentBeam, name, wheelindexes)
        {
            ParentName = parentName;
            _type = type;
            // _type is set only after the base constructor returns, so the type is pushed to the
            // wheels here instead of being read from PropertyType earlier.
            foreach (var wheel in Wheels) wheel.SetPropertyType(type);
        }

        public override EPropertyType PropertyType
        {
            get { return _type; }
        }

        protected override ItemRotationSubProperty CreateSubProperty(string name, int index, bool hidden)
        {
            // Name, index and hidden are passed through unchanged, with this property as the
            // parent.
            return new ItemRotationSubProperty(this, name, index, hidden);
        }

        #region Implementation of IEffectRotationOrIndexProperty

        public string ParentEffectType
        {
            // Reports the parent name given at construction.
            get { return ParentName; }
        }

        #endregion
    }

    public class ItemIndexProperty : AbstractWheelDeviceProperty<ItemIndexSubProperty, IntensityType<LumosDouble>>, IEffectRotationOrIndexProperty
    {
        private readonly EPropertyType _type;
        public readonly string ParentName;

        public ItemIndexProperty(IDeviceBeam parentBeam, string name, string parentName, EPropertyType type, params int[] wheelindexes)
            : base(parentBeam, name, wheelindexes)
        {
            ParentName = parentName;
            _type = type;
            // As in the rotation variant, the wheels get the type only once the base constructor
            // has finished.
            foreach (var wheel in Wheels) wheel.SetPropertyType(type);
        }

        public override EPropertyType PropertyType
        {
            get { return _type; }
        }

        protected override ItemIndexSubProperty CreateSubProperty(string name, int index, bool hidden)
        {
            // Creates index sub-properties bound to this property, with the same arguments passed
            // through.
            return new ItemIndexSubProperty(this, name, index, hidden);
        }

        #region Implementation of IEffectRotationOrIndexProperty

        public string ParentEffectType
        {
            get { return ParentName; }
        }

        #endregion
    }
}
