/*
 * Represents one axis, pan or tilt, of a PositionProperty. The constructor accepts only the two
 * position types and sets Name to match. FilterContext takes the root property's position context
 * and projects its value and bounds onto this axis as plain doubles. PropertyName repeats the same
 * mapping from the stored type.
 */
using System;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
	public class PanTiltProperty : AbstractSubProperty
	{
		private readonly EPropertyType _type;

		public PanTiltProperty(IDeviceProperty parentProperty, EPropertyType type) : base(parentProperty)
		{
			// The parent must be a PositionProperty; otherwise construction fails before any field
			// is set.
			if (! (parentProperty.IsInstanceOf<PositionProperty>()))
				throw new ArgumentException("ParentProperty is no PositionProperty", nameof(parentProperty));

            // Any type other than pan or tilt throws, so _type always holds one of those two.
            switch (type)
			{
				case EPropertyType.PositionPAN:
					this.Name = "Pan";
					break;
				case EPropertyType.PositionTILT:
					this.Name = "Tilt";
					break;
				default:
					throw new ArgumentException("Type has to be Pan or Tilt!", nameof(type));
			}
			this._type = type;
		}
		
		public override EPropertyType PropertyType => _type;

	    public override SubPropertyContext FilterContext
		{
			get
			{
				// The root context's Value, LowerBound and UpperBound are all cast to Position
				// below, so any other object in them throws.
				var pc = RootDeviceProperty.FilterContext;
				switch (this.PropertyType)
				{
					case EPropertyType.PositionPAN:
						// Pan is reported with index 0 and tilt with index 1. The bounds flag is
						// copied from the root context in both cases.
						return new SubPropertyContext(this.Name, 1, 0)
						{
							HasFilterBounds = pc.HasFilterBounds,
							LowerBound = ((Position)pc.LowerBound).Pan,
							UpperBound = ((Position)pc.UpperBound).Pan,
							Value = ((Position)pc.Value).Pan,
							ValueType = typeof(double)
						};
					case EPropertyType.PositionTILT:
						return new SubPropertyContext(this.Name, 1, 1)
						{
							HasFilterBounds = pc.HasFilterBounds,
							LowerBound = ((Position)pc.LowerBound).Tilt,
							UpperBound = ((Position)pc.UpperBound).Tilt,
							Value = ((Position)pc.Value).Tilt,
							ValueType = typeof(double)
						};

					// Cannot be reached for a constructed instance, because the constructor allows
					// only pan or tilt.
					default:
						throw new ArgumentException("Type has to be Pan or Tilt!", "type");
				}
			}
		}		

		/// <summary>
		/// Returns the same text the constructor assigned to Name.
		/// </summary>
		public override string PropertyName
		{
			get
			{
				switch (this.PropertyType)
				{
					case EPropertyType.PositionPAN:
						return "Pan";
					case EPropertyType.PositionTILT:
						return "Tilt";
					default:
						throw new ArgumentException("Type has to be Pan or Tilt!", "type");
				}
			}
		}
	}
}
