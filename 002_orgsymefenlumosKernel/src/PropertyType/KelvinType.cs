/*
 * Property type that keeps a Kelvin value inside a MIN..MAX range. Every write through
 * KelvinValue, and so through Value, clamps non-empty values to the current bounds, while empty
 * values pass unchanged. makeRelativeValue, mergeTypes and loading replace the bounds, so bounds
 * must be set before the value they should constrain; the constructor and CloneInternal both
 * follow that order. ConvertToValue and TrimValue turn loose input into Kelvin values without
 * storing them.
 */
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.Resource;
using LumosLIB.Tools;
using System;
using System.Globalization;

namespace org.symefen.lumos.Kernel.PropertyType
{
	public class KelvinType : AbstractType, IBoundedPropertyType
	{
		private Kelvin max;
		private Kelvin min;
		private bool canBeEmpty;
		private readonly Type _instanceType;

		public KelvinType()
			: this(Kelvin.Min, Kelvin.Max)
		{
		}

		private Kelvin pvalue = Kelvin.Null;
		private bool isRelative = false;

		public KelvinType(Kelvin min, Kelvin max, bool canBeEmpty = false)
		{
			// MIN and MAX are assigned before KelvinValue because its setter compares against
			// them.
			MIN = min;
			this.canBeEmpty = canBeEmpty;
			MAX = max;
			KelvinValue = Kelvin.Default;
			_instanceType = GetType();

			if (KelvinValue > MAX)
				KelvinValue = MAX;
			else if (KelvinValue < MIN)
				KelvinValue = MIN;
		}

		public override object Value
		{
			get { return KelvinValue; }
			set
			{
				// Strings go to the Kelvin string constructor and numbers are truncated to int by
				// Convert.ToInt32; anything else throws.
				if (value is Kelvin)
					KelvinValue = (Kelvin)value;
				else if (value is String)
					KelvinValue = new Kelvin((string)value);
				else if (LumosTools.IsNumeric(value))
					KelvinValue = new Kelvin(Convert.ToInt32(value));
				else
					throw new WrongValueTypeException("Value is no Kelvin Value", value);
			}
		}

		public Kelvin KelvinValue
		{
			get
			{
				return pvalue;
			}

			set
			{
				// Empty is checked first so an empty value is kept instead of being clamped; with
				// bounds 2000..10000, 12000 is stored as 10000.
				if (value.IsEmpty)
				{
					pvalue = value;
				}
				else if (value < MIN)
				{
					pvalue = MIN;
				}
				else if (value > MAX)
				{
					pvalue = MAX;
				}
				else
					pvalue = value;
			}
		}

		public object UpperBound
		{
			get { return MAX; }
		}

		public object RelativeUpperBound
		{
			// Width of the range, used as the bound for relative changes: 2000..10000 gives 8000.
			get { return new Kelvin((int)MAX - (int)MIN); }
		}

		public Kelvin MAX
		{
			get { return max; }
			private set { max = value; }
		}

		public object LowerBound
		{
			get { return MIN; }
		}

		public object RelativeLowerBound
		{
			// The negative of the relative span, mirroring RelativeUpperBound.
			get { return new Kelvin(-((int)MAX - (int)MIN)); }
		}

		public Kelvin MIN
		{
			get { return min; }
			private set { min = value; }
		}

		public bool CanBeEmpty
		{
			get { return canBeEmpty; }
		}

		public bool CheckBounds
		{
			get { return true; }
		}

		public override bool RelativePossible
		{
			get { return true; }
		}

		public virtual bool ZeroRange
		{
			get { return true; }
		}

		public override int CompareTo(IGUIPropertyType other)
		{
			if (other is KelvinType)
			{
				return KelvinValue.CompareTo(((KelvinType)other).KelvinValue);
			}
			else
				throw new WrongValueTypeException("Other is the wrong type", other);
		}

		public override void makeRelativeValue()
		{
			// The flag stops a second call from widening again: 2000..10000 becomes -8000..8000
			// once, and a repeat is ignored.
			if (!isRelative)
			{
				double range = (double)MAX - (double)MIN;
				MAX = (Kelvin)range;
				MIN = (Kelvin)(-range);
				isRelative = true;
			}
		}

		public override PropertyTypeDescriptor getTypeDescriptor(bool relative)
		{
			var type = base.getTypeDescriptor(relative);
			type.IsBoundedType = true;

			type.CanBeEmpty = CanBeEmpty;
			type.CheckBounds = CheckBounds;

			type.UpperBound = relative && RelativePossible ? RelativeUpperBound : UpperBound;
			type.LowerBound = relative && RelativePossible ? RelativeLowerBound : LowerBound;

			return type;
		}

		public override void mergeTypes(IPropertyType propType, bool sameDevice)
		{
			if (propType != null)
			{
				if (propType is KelvinType)
				{
					KelvinType kt = (KelvinType)propType;
					// TypeUnion widens to cover both ranges, otherwise the overlap is kept:
					// 2000..6500 merged with 3000..10000 gives 2000..10000 or 3000..6500.
					if (HALSettings.TypeUnion)
					{
						MAX = new Kelvin((int)Math.Max((double)MAX, (double)kt.MAX));
						MIN = new Kelvin((int)Math.Min((double)MIN, (double)kt.MIN));
					}
					else
					{
						MAX = new Kelvin((int)Math.Min((double)MAX, (double)kt.MAX));
						MIN = new Kelvin((int)Math.Max((double)MIN, (double)kt.MIN));
					}
				}
				else
					throw new WrongValueTypeException("Can't merge a " + propType.ToString() + " with a KelvinType!");
			}
		}

		protected override bool saveToManagedTreeHook(ManagedTreeItem item, LumosIOContext context)
		{
			item.setValue<string>("Value", KelvinValue.ToString());
			item.setValue<string>("Min", MIN.ToString());
			item.setValue<string>("Max", MAX.ToString());
			return true;
		}
		protected override bool loadFromManagedTreeHook(ManagedTreeItem item, LumosIOContext context)
		{
			// The value is written to the field directly and read before Min and Max, so it is not
			// clamped on load.
			if (item.hasValue<Kelvin>("Value")) pvalue = item.getValue<Kelvin>("Value");
			if (item.hasValue<Kelvin>("Min")) MIN = item.getValue<Kelvin>("Min");
			if (item.hasValue<Kelvin>("Max")) MAX = item.getValue<Kelvin>("Max");
			return true;
		}

		public override object ConvertToValue(object value, EConvertContext context = EConvertContext.NONE)
		{
			// Null maps to Kelvin.Empty; unmatched types and empty arrays fall through to null.
			if (value == null)
				return Kelvin.Empty;
			else if (value is Kelvin)
				return (Kelvin)value;
			else if (value.IsNumeric())
				return (Kelvin)Convert.ToDouble(value, CultureInfo.InvariantCulture);
			else if (value is String)
			{
				var val = (String)value;

				// A bare number such as 5600 gets the K suffix, becoming 5600K, before the string
				// conversion.
				if (!val.EndsWith("K"))
					return (Kelvin)(val + "K").ToString();
				else
					return (Kelvin)val;
			}
			else if (value is Double[])
			{
				double[] vals = (double[])value;
				if (vals.Length >= 1)
				{
					return (Kelvin)vals[0];
				}
			}
			else if (value is Object[])
			{
				var vals = (Object[])value;
				if (vals.Length >= 1)
				{
					// Only the first element is used, converted like a single value.
					if (vals[0] == null)
						return Kelvin.Empty;

					if (vals[0] is Kelvin)
						return (Kelvin)vals[0];
					else if (vals[0].IsNumeric())
						return (Kelvin)Convert.ToDouble(vals[0], CultureInfo.InvariantCulture);
					else if (vals[0] is String)
					{
						var val = (String)vals[0];

						if (!val.EndsWith("K"))
							return (Kelvin)(val + "K").ToString();
						else
							return (Kelvin)val;
					}
				}
			}

			return null;
		}

		public override object TrimValue(object value)
		{
			if (value is Kelvin)
				return new Kelvin(((int)(Kelvin)value).Limit((int)MIN, (int)MAX));
			else
				return base.TrimValue(value);
		}

		public override IPropertyType clone()
		{
			// Starts from the default bounds, which CloneInternal then overwrites.
			var clone = new KelvinType();
			CloneInternal(clone);
			return clone;
		}

		protected void CloneInternal(KelvinType clone)
		{
			// Bounds are copied before the value so its setter clamps against the copied range;
			// isRelative is copied so makeRelativeValue stays a no-op on a relative clone.
			clone.MIN = MIN;
			clone.MAX = MAX;
			clone.KelvinValue = KelvinValue;
			clone.isRelative = isRelative;
			clone.canBeEmpty = canBeEmpty;
		}

		public static bool IsNullOrEmpty(KelvinType kelvinType)
		{
			// The cast to object makes this a plain reference null check.
			if ((object)kelvinType == null)
				return true;
			else if ((kelvinType.KelvinValue as object).Equals(Kelvin.Empty))
				return true;
			else
				return false;
		}
	}
}
