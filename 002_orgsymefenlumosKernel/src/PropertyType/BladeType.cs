/*
 * Property type for Blades values with fixed angle bounds. The public constructor derives
 * symmetric limits from an angle range, the Value setter accepts only Blades, and clone passes the
 * current value and the same bound objects to the private constructor chain. Merging does nothing,
 * and both persistence hooks report success without touching the tree, so save and load only clear
 * Dirty when the context requests it.
 */
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.PropertyType
{
	public class BladeType : AbstractType, IBoundedPropertyType
	{
		public enum EBladeType
		{
			Simple,
			Advanced,
			AngleSupportCorner,
			AngleSupportCenter
		}

		private EBladeType _type;
		private Blades _value;
		private readonly Blades _max;
		private readonly Blades _min;

		public BladeType(EBladeType type, double maxAngleRange)
		{
			_type = type;
			Value = new Blades();
			// Limits are half the range on each side: a range of 90 gives -45 for the lower and 45
			// for the upper value.
			_min = Blades.CreateMinMaxValue(0, -maxAngleRange/2.0);
			_max = Blades.CreateMinMaxValue(1, maxAngleRange/2.0);
		}

		/// <summary>
		/// This constructor leaves _min and _max unset.
		/// </summary>
		private BladeType(EBladeType type, object value)
		{
			_type = type;
			Value = value;
		}

		private BladeType(EBladeType type, object value, Blades min, Blades max)
			: this(type, value)
		{
			_min = min;
			_max = max;
		}

		public override object Value
		{
			get { return BladeValue; }
			set
			{
				// Any non-Blades value, including null, throws WrongValueTypeException.
				if (value is Blades)
					BladeValue = (Blades)value;
				else
					throw new WrongValueTypeException("Value is no Blades Value", value);
			}
		}

		public Blades BladeValue
		{
			get { return _value; }
			set { _value = value; }
		}

		public override PropertyTypeDescriptor getTypeDescriptor(bool relative)
		{
			var type = base.getTypeDescriptor(relative);
			type.IsBoundedType = true;

			type.CanBeEmpty = CanBeEmpty;
			type.CheckBounds = CheckBounds;

			// RelativePossible is inherited as false and both bound pairs are the same objects, so
			// the absolute bounds are always reported.
			type.UpperBound = relative && RelativePossible ? RelativeUpperBound : UpperBound;
			type.LowerBound = relative && RelativePossible ? RelativeLowerBound : LowerBound;

			return type;
		}

		public override IPropertyType clone()
		{
			return new BladeType(_type, BladeValue, _min, _max);
		}

		public override void mergeTypes(IPropertyType propType, bool sameDevice)
		{
		}

		protected override bool saveToManagedTreeHook(ManagedTreeItem item, LumosIOContext context)
		{
			return true;
		}

		protected override bool loadFromManagedTreeHook(ManagedTreeItem item, LumosIOContext context)
		{
			return true;
		}

		public bool CheckBounds
		{
			get { return true; }
		}

		public object UpperBound
		{
			get { return _max; }
		}

		public object LowerBound
		{
			get { return _min; }
		}

		public object RelativeUpperBound
		{
			get { return _max; }
		}

		public object RelativeLowerBound
		{
			get { return _min; }
		}

		public bool CanBeEmpty
		{
			get { return false; }
		}
	}
}
