/*
 * A beam-level scale property that builds its X and Y sub-properties in its constructor and
 * registers them as children. Paths like "Scale#ScaleX" can then resolve them.
 */
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class ScaleProperty : AbstractDeviceProperty<ScalePropertyType>
    {
        public readonly ScaleXYProperty ScaleX;
        public readonly ScaleXYProperty ScaleY;

        public ScaleProperty(IDeviceBeam parentBeam) : base(parentBeam)
        {
            Name = "Scale";
            // The children are created only after Name is set. Each child's constructor checks
            // that this parent is a ScaleProperty.
            ScaleX = new ScaleXYProperty(this, EPropertyType.ScaleX);
            ScaleY = new ScaleXYProperty(this, EPropertyType.ScaleY);

            // Registering the children is what makes them visible through SubProperties to the
            // lookup and ID-walking helpers.
            addSubProperties(ScaleX, ScaleY);
        }

        #region overrides of DeviceProperty

        public override EPropertyType PropertyType
		{
            get { return EPropertyType.Scale; }
        }

        public override string PropertyName
        {
            get { return "ScaleProperty"; }
        }

        #endregion overrides of DeviceProperty
    }
}
