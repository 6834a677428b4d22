using System;
using System.Linq;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Devices;
using LumosLIB.Kernel;
using System.Globalization;
using org.symefen.lumos.Kernel.Resource;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.HAL;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// This class is the base of all "numeric" properties. So DMX and inherited classes can be merged
    /// together when combining 8bit-values from one device profile with 16bit values from another one.
    /// </summary>
    public abstract class DoubleType<T> : AbstractType, IBoundedPropertyType where T : IComparable<T>, IComparable<double>
    {
        /// <summary>
        /// The value of the property (8 bit for DMX, 16 bit for VirtualDMX and inherited classes)
        /// </summary>
        private T _value;
        /// <summary>
        /// Maximum value (after merge smaller than 65535 for DMXType)
        /// </summary>
        private T _max;
        /// <summary>
        /// Minimum value (>=0 for DMXType)
        /// </summary>
        private T _min;

        private readonly Type _instanceType;
        private bool isRelative = false;

        protected abstract DoubleType<T> createClone();

        /// <summary>
        /// constructor, stores the instance type
        /// </summary>
        protected DoubleType()
        {
            _instanceType = GetType();
        }

        /// <summary>
        /// different constructor plz.
        /// </summary>
        /// <param name="min">Minimum value</param>
        /// <param name="max">Maximum value</param>
        protected DoubleType(double min, double max) : this()
        {
            MIN = (T)ConvertToT(min);
            MAX = (T)ConvertToT(max);
        }

        /// <summary>
        /// constructor with typesafe bounds
        /// </summary>
        /// <param name="min">Minimum value</param>
        /// <param name="max">Maximum value</param>
        protected DoubleType(T min, T max) : this()
        {
            MIN = min;
            MAX = max;
        }

        /// <summary>
        /// Zero is allowed by default only if it lies inside MIN..MAX.
        /// </summary>
        public virtual bool AllowZero => MIN.CompareTo(0) <= 0 && MAX.CompareTo(0) >= 0;
        /// <summary>
        /// generic, read/write - access for values
        /// </summary>
        public override object Value
        {
            get
            {
                return DoubleValue;
            }
            set
            {
                // type is correct?
                if (value is T)
                    DoubleValue = (T)value;
                // is number and convertable?
                else if (LumosLIB.Tools.LumosTools.TryConvertToDouble(value, out double doubleValue))
                    DoubleValue = (T)ConvertToT(doubleValue);
                // everything wrong
                else
                    throw new WrongValueTypeException("Value is no Double Value", value);
            }
        }

        /// <summary>
        /// typesave read/write - access for values
        /// </summary>
        public virtual T DoubleValue
        {
            get
            { // yust return the value
                return _value;
            }
            set
            { // checks for closers
                // A null value leaves the current value unchanged instead of clearing it.
                if (value == null)
                    return;
                // Zero is checked before the bounds, so with AllowZero a zero value is kept even
                // when MIN is above zero (e.g. MIN 10, MAX 255 stores 0, not 10).
                if (value.CompareTo(0.0) == 0 && AllowZero)
                    _value = value;
                else if (value.CompareTo(MIN) < 0)
                    _value = MIN;
                else if (value.CompareTo(MAX) > 0)
                    _value = MAX;
                else
                    _value = value;
            }
        }

        /// <summary>
        /// upper bound, readonly (but returns a WriteableType)
        /// </summary>
        public virtual object UpperBound =>  MAX;

        /// <summary>
        /// upper relative bound, readonly (but returns a WriteableType)
        /// </summary>
        public virtual object RelativeUpperBound => isRelative ? MAX : (dynamic)MAX - (dynamic)MIN;

        /// <summary>
        /// upper bound for typesafe access, read/write
        /// </summary>
        public T MAX { get { return _max; } private set { _max = value; } }

        /// <summary>
        /// lower bound, readonly (but returns a WriteableType)
        /// </summary>
        public virtual object LowerBound => MIN;

        /// <summary>
        /// lower described value, readonly (but returns a WriteableType)
        /// </summary>
        public virtual object RelativeLowerBound => isRelative ? MIN : -((dynamic)MAX - (dynamic)MIN);

        /// <summary>
        /// lower bound, typesafe read/write
        /// </summary>
        public T MIN { get { return _min; } private set { _min = value; } }


        /// <summary>
        /// do CheckBoundsFlags?
        /// </summary>
        public virtual bool CheckBounds => true;

        public virtual bool IsNumericEnabled => true;

        public override bool RelativePossible => true;

        /// <summary>
        /// Converts the given double value to a T value
        /// </summary>
        /// <param name="value">Value</param>
        /// <returns>Converted Value</returns>
        protected virtual object ConvertToT(double value)
        {
            // Returns null for any other T, and the casts at the callers then fail for value
            // types.
            if (typeof(T) == typeof(double))
                return value;
            else if (typeof(T) == typeof(LumosDouble))
                return (LumosDouble)value;
            else
                return null;
        }

        /// <summary>
        /// Converts the given T value to a double value
        /// </summary>
        /// <param name="value">Value</param>
        /// <returns>Converted Value (error value if not defined)</returns>
        protected virtual double? ConvertToDouble(T value)
        {
            if (typeof(T) == typeof(double))
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            else if (typeof(T) == typeof(LumosDouble) && value != null)
                return (value as LumosDouble).MinValue;
            else
                return default(double?);
        }

        /// <summary>
        /// Use the MetaClassReflected class tp generate a PropertyTypeDescriptor
        /// </summary>
        /// <returns>MetaMemberDescriptor</returns>
        public override PropertyTypeDescriptor getTypeDescriptor(bool relative)
        {
            // create the property descriptor
            PropertyTypeDescriptor ret = base.getTypeDescriptor(relative);
            ret.IsBoundedType = true;
            ret.CanBeEmpty = CanBeEmpty;
            ret.AllowZero = AllowZero;
            // assign the upper bounds
            ret.CheckBounds = CheckBounds;
            ret.UpperBound = relative && RelativePossible ? RelativeUpperBound : UpperBound;
            ret.LowerBound = relative && RelativePossible ? RelativeLowerBound : LowerBound;
            return ret;
        }
        public override PropertyTypeDescriptor getSubTypeDescriptor(bool relative, string subName)
        {
            // For LumosDouble, sub-descriptors show the bounds as plain doubles taken from
            // MinValue.
            if (typeof(T) == typeof(LumosDouble))
            {
                PropertyTypeDescriptor ret = new PropertyTypeDescriptor(GetType().Name + "#" + subName, true);
                ret.IsBoundedType = true;
                ret.CanBeEmpty = CanBeEmpty;
                ret.AllowZero = AllowZero;
                ret.CheckBounds = CheckBounds;
                // The same relative rule as getTypeDescriptor applies, and the bound is then
                // reduced to its MinValue.
                ret.UpperBound = ((LumosDouble)(relative && RelativePossible ? RelativeUpperBound : UpperBound)).MinValue;
                ret.LowerBound = ((LumosDouble)(relative && RelativePossible ? RelativeLowerBound : LowerBound)).MinValue;
                return ret;
            }
            else
            {
                return base.getSubTypeDescriptor(relative, subName);
            }
        }

        public virtual bool ZeroRange => true;
        public virtual double ZeroRangeSize => 0.015;

        public bool CanBeEmpty => false;
        
        /// <summary>
        /// makeRelativeValue converts an 0-65535 value to 0 -maxrange - maxrange
        /// </summary>
        public override void makeRelativeValue()
        {
            if (!isRelative)
            {
                // do some math after MIN and MAX are known (so NO MIN OR MAX RECOMPUTATION!)
                dynamic range = (dynamic)MAX - (dynamic)MIN;
                MAX = (T)range;
                MIN = (T)(-range);
                // ATTENTION! NOW MIN = -MAX BECAUSE OF DOUBLE!!!!
                isRelative = true;
            }
        }


        /// <summary>
        /// Compares two possible double values
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public override int CompareTo(IGUIPropertyType val)
        {
            // expect a DoubleType
            if (val is DoubleType<T>)
                return DoubleValue.CompareTo(((DoubleType<T>)val).DoubleValue);
            else
                throw new WrongValueTypeException("Val is the wrong type", val);
        }

        /// <summary>
        /// Called, if two ranged types of same type with different bounds get merged, this
        /// function happens
        /// </summary>
        /// <param name="propType">the other type to merge together</param>
        public override void mergeTypes(IPropertyType propType, bool sameDevice)
        {
            // A null type is ignored; a non-numeric type throws.
            if (propType != null)
            {
                if (propType is DoubleType<T>)
                {
                    DoubleType<T> dmxpropType = (DoubleType<T>)propType;

                    // upper
                    if (HALSettings.TypeUnion)
                    {
                        if (MAX.CompareTo(dmxpropType.MAX) < 0) MAX = dmxpropType.MAX;
                        if (MIN.CompareTo(dmxpropType.MIN) > 0) MIN = dmxpropType.MIN;
                    }
                    else
                    {
                        if (MAX.CompareTo(dmxpropType.MAX) > 0) MAX = dmxpropType.MAX;
                        if (MIN.CompareTo(dmxpropType.MIN) < 0) MIN = dmxpropType.MIN;
                    }
                }
                else
                    throw new WrongValueTypeException("Can't merge a " + propType?.ToString() + " with a DoubleType!");
            }
        }

        /// <summary>
        /// Bounds are saved next to the value because merges and relative conversion can change
        /// them from the defaults.
        /// </summary>
        protected override bool saveToManagedTreeHook(ManagedTreeItem item, LumosIOContext context)
        {
            item.setValue("Value", DoubleValue);
            item.setValue("Min", MIN);
            item.setValue("Max", MAX);

            return true;
        }

        /// <summary>
        /// MIN and MAX are loaded before the value, so it is clamped against the saved bounds, not
        /// against the ones set by the constructor.
        /// </summary>
        protected override bool loadFromManagedTreeHook(ManagedTreeItem item, LumosIOContext context)
        {
            // A stored double is accepted when the typed entry is missing, so data written with
            // double values still loads for LumosDouble types.
            if (item.hasValue<T>("Min"))
                MIN = item.getValue<T>("Min");
            else if (item.hasValue<double>("Min"))
                MIN = (T)ConvertToT(item.getValue<double>("Min"));

            if (item.hasValue<T>("Max"))
                MAX = item.getValue<T>("Max");
            else if (item.hasValue<double>("Max"))
                MAX = (T)ConvertToT(item.getValue<double>("Max"));

            if (item.hasValue<T>("Value"))
                DoubleValue = item.getValue<T>("Value");
            else if (item.hasValue<double>("Value"))
                DoubleValue = (T)ConvertToT(item.getValue<double>("Value"));

            return true;
        }

        public override object ConvertToValue(object value, EConvertContext context = EConvertContext.NONE)
        {
            // Vectors use their first element only; empty or non-numeric input gives null.
            if (value is double)
                return (double)value;
            else if (value is double[])
            {
                double[] vector = (double[])value;
                if (vector.Length >= 1)
                    return vector[0];
            }
            else if (value is object[])
            {
                object[] vector = (object[])value;
                if (vector.Length >= 1)
                    if (LumosLIB.Tools.LumosTools.IsNumeric(vector[0]))
                        return Convert.ToDouble(vector[0], CultureInfo.InvariantCulture);
            }

            return null;
        }

        public sealed override IPropertyType clone()
        {
            // The subclass builds an empty instance, and the bounds are copied before the value so
            // the value is not clamped by the clone's default bounds.
            DoubleType<T> ret = createClone();
            CloneInternal(ret);
            return ret;
        }

        /// <summary>
        /// copies bounds, value and relative state into the given clone
        /// </summary>
        protected void CloneInternal(DoubleType<T> clone)
        {
            clone.MIN = MIN;
            clone.MAX = MAX;
            // ILumosValue values are cloned so the original and the copy do not share a mutable
            // value.
            if (DoubleValue is ILumosValue valueClone)
                clone.DoubleValue = (T)valueClone.Clone();
            else
                clone.DoubleValue = DoubleValue;
            // isRelative is copied so that calling makeRelativeValue on the clone does not shift
            // its bounds again.
            clone.isRelative = isRelative;
        }
    
    }
}
