/*
 * Wheel sub-property whose property type is not known at construction. The type is assigned later
 * through SetPropertyType, stored in a write-once holder and then read back through PropertyType.
 */
using System;
using LumosLIB.Kernel;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class ItemRotationSubProperty : AbstractWheelSubProperty
    {

	    private readonly WriteOnce<EPropertyType> _type = new WriteOnce<EPropertyType>("Type");

        public ItemRotationSubProperty(IDeviceProperty parentProperty, string name, int wheel, bool hidden)
            : base(parentProperty, name, wheel, hidden)
        {
            Name = name;
        }

        public override EPropertyType PropertyType
        {
            get { return _type; }
        }

	    /// <summary>
	    /// Assigns the type into the write-once holder, so it is meant to be called once per
	    /// instance.
	    /// </summary>
	    public void SetPropertyType(EPropertyType type)
	    {
		    _type.Value = type;
	    }
    }
}
