/*
 * Two-dimensional property type for Scale values, with default bounds 0,0 to 2,2 for clones and a
 * start value of 1,1. The axis hooks return null for an axis that is not set, and CreateValue
 * rebuilds a Scale from nullable parts.
 */
using org.symefen.lumos.Kernel.Devices;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyType
{
	public class ScalePropertyType : Abstract2DType<Scale>
	{
		private ScalePropertyType()
			: this(new Scale(0, 0), new Scale(2, 2))
		{ }

		public ScalePropertyType(Scale min, Scale max)
			: base(min, max)
		{
			ScaleValue = new Scale(1, 1);
		}

		public Scale ScaleValue
		{
			get { return TypeValue; }
			set { TypeValue = value; }
		}

		protected override Abstract2DType<Scale> createCloneInternal()
		{
			return new ScalePropertyType();
		}

		protected override double? GetX(Scale value)
		{
			if (value.ScaleXSet)
				return value.ScaleX;
			else
				return null;
		}

		protected override double? GetY(Scale value)
		{
			if (value.ScaleYSet)
				return value.ScaleY;
			else
				return null;
		}

		protected override Scale CreateValue(double? x, double? y)
		{
			return new Scale(x, y);
		}

		public override PropertyTypeDescriptor getSubTypeDescriptor(bool relative, string subName)
		{
			// The descriptor is built before the name is checked and is discarded for other names.
			PropertyTypeDescriptor type = new PropertyTypeDescriptor(GetType().Name + "#" + subName, true);
			type.IsBoundedType = true;
			type.CheckBounds = CheckBounds;
			// scalex and scaley get a descriptor with only that axis of the absolute or relative
			// bounds; other names go to the base.
			if (subName.EqualsIgnoreCase("scalex", true))
			{
				type.UpperBound = ((Scale)(relative && RelativePossible ? RelativeUpperBound : UpperBound)).ScaleX;
				type.LowerBound = ((Scale)(relative && RelativePossible ? RelativeLowerBound : LowerBound)).ScaleX;
				return type;
			}
			else if (subName.EqualsIgnoreCase("scaley", true))
			{
				type.UpperBound = ((Scale)(relative && RelativePossible ? RelativeUpperBound : UpperBound)).ScaleY;
				type.LowerBound = ((Scale)(relative && RelativePossible ? RelativeLowerBound : LowerBound)).ScaleY;
				return type;
			}
			else
				return base.getSubTypeDescriptor(relative, subName);
		}
	}
}
