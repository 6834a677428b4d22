/*
 * Named raw-value property over a raw type. It can optionally add a type sub-property and can
 * optionally fix its property type at construction.
 */
using LumosLIB.Kernel;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DeviceProperties.SubProperties;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class RawProperty : AbstractMultiuseDeviceProperty<RawType>
        {
        private readonly WriteOnce<EPropertyType> propertyType = new WriteOnce<EPropertyType>("PropertyType");
        public readonly RawTypeProperty RawType;

	    public RawProperty(IDeviceBeam parentBeam, string name, bool addTypeProperty = false) : base(parentBeam, name)
        {
		    // When addTypeProperty is false, no sub-property is added and RawType stays null.
		    if (addTypeProperty)
            {
			    this.RawType = new RawTypeProperty(this);
			    addSubProperties(RawType);
		    }
	    }

	    /// <summary>
	    /// Chains to the first constructor, which may add the type sub-property, and only then
	    /// writes the type once.
	    /// </summary>
	    public RawProperty(IDeviceBeam parentBeam, string name, EPropertyType type, bool addTypeProperty = false) : this(parentBeam, name, addTypeProperty)
        {
            propertyType.Value = type;
	    }

	    /// <summary>
	    /// Without an explicit type, the inherited property type is returned.
	    /// </summary>
	    public override EPropertyType PropertyType => propertyType.HasValue ? propertyType.Value : base.PropertyType;
    }
}
