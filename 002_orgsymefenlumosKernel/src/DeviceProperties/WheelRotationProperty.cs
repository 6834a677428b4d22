/*
 * Wheel-based device property over a LumosDouble speed with the wheel-rotation property type. The
 * per-wheel sub-properties come from the CreateSubProperty override.
 */
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class WheelRotationProperty : AbstractWheelDeviceProperty<WheelRotationSubProperty, SpeedType<LumosDouble>>
    {
        public WheelRotationProperty(IDeviceBeam parentBeam, string name, params int[] wheelindexes)
            : base(parentBeam, name, wheelindexes)
        {
        }

	    public override EPropertyType PropertyType => EPropertyType.WheelRotation;

	    /// <summary>
	    /// Factory override that returns a wheel-rotation sub-property bound to this property with
	    /// the given name, wheel index and hidden flag.
	    /// </summary>
	    protected override WheelRotationSubProperty CreateSubProperty(string name, int index, bool hidden)
	    {
		    return new WheelRotationSubProperty(this, name, index, hidden);
	    }
    }
}
