/*
 * Boolean beam switch that can hide the beam. A value equal to LumosBoolean.FALSE counts as
 * hiding, and automatic preparation is turned off.
 */
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
	public class SwitchProperty : AbstractDeviceProperty<BooleanType>
    {
	    public SwitchProperty(IDeviceBeam parentBeam) : base(parentBeam)
        {
	        this.Name = "Switch";
	    }

	    public override EPropertyType PropertyType => EPropertyType.Switch;

	    public override string PropertyName => "SwitchProperty";

	    public override bool CanHideBeam => true;

	    protected override bool IsHideValueInternal(PropertyValue<BooleanType> value)
        {
		    // Static object.Equals also covers a null inner value, which compares unequal to FALSE
		    // and so does not hide the beam.
		    return object.Equals(value.Value, LumosBoolean.FALSE);
	    }
		
	    protected override bool AutoprepareAllowed => false;
	}
}
