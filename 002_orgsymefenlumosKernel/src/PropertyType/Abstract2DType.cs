/*
 * Holds a two-component value of type T together with per-axis MIN and MAX bounds, and reads or
 * builds coordinates only through the subclass hooks GetX, GetY and CreateValue. Bounds come from
 * the constructor and change afterwards only through makeRelativeValue, mergeTypes and loading.
 * TypeValue and TrimValue clamp coordinates to the bounds, but the public Value setter does not.
 * ConvertToValue turns arrays arriving from outside into T and scales OSC integer pairs into the
 * bound range. An axis for which GetX or GetY returns null counts as 0 whenever a bound is read.
 */
using System;
using System.Globalization;
using System.Linq;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.Resource;
using Microsoft.Xna.Framework;

namespace org.symefen.lumos.Kernel.PropertyType
{
    public abstract class Abstract2DType<T> : AbstractType, IBoundedPropertyType where T : ILumosValue, new()
    {
        private T pvalue;
        private T max;
        private T min;

        /// <summary>
        /// Set once by makeRelativeValue so the bounds are never doubled twice; the Relative bounds
        /// also read it to decide whether MIN and MAX already hold the doubled values. clone copies
        /// it.
        /// </summary>
        private bool isRelative = false;

        protected abstract Abstract2DType<T> createCloneInternal();
        /// <summary>
        /// GetX and GetY may return null for an axis; clamping then skips that axis, and a null
        /// bound axis reads as 0.
        /// </summary>
        protected abstract double? GetX(T value);
        protected abstract double? GetY(T value);
        protected abstract T CreateValue(double? x, double? y);

        protected Abstract2DType(T min, T max)
        {
            // Value is assigned before the bounds exist; this is possible because the Value setter
            // only checks the type and never clamps.
            Value = new T();
            MIN = min;
            MAX = max;
        }

        /**
         * Set the Value of this type
         * <param name="value">An instance of of T</param>
         */
        public override object Value
        {
            get { return pvalue; }
            set
            {
                // Only a type check happens here; a value outside MIN and MAX is stored unchanged.
                // A null value fails the check and throws.
                if (value is T)
                {
                    pvalue = (T) value;
                    return;
                }
                throw new WrongValueTypeException("Value is no "+typeof(T).Name+ " Value", value);
            }
        }

        public override bool RelativePossible { get { return true; } }

        public override void makeRelativeValue()
        {
            if (isRelative) return;
            // Both bounds are multiplied by 2 on each axis; for example an X range of -1..1
            // becomes -2..2, and 0..100 becomes 0..200.
            MIN = CreateValue(MinX * 2, MinY * 2);
            MAX = CreateValue(MaxX * 2, MaxY * 2);
            isRelative = true;
        }

        /**
         * <see cref="org.symefen.lumos.Kernel.PropertyType.AbstractType.getTypeDescriptor">See AbstractType.getTypeDescriptor</see>
         */
        public override PropertyTypeDescriptor getTypeDescriptor(bool relative)
        {
            var std = base.getTypeDescriptor(relative);
            std.IsBoundedType = true;
            std.CanBeEmpty = CanBeEmpty;
            std.CheckBounds = CheckBounds;
            // The doubled relative bounds are used only when the caller asks for relative bounds
            // and RelativePossible allows it.
            std.UpperBound = relative && RelativePossible ? RelativeUpperBound : UpperBound;
            std.LowerBound = relative && RelativePossible ? RelativeLowerBound : LowerBound;
            return std;
        }

        /// <summary>
        /// Clamps each non-null axis into its bound. For example, with MinX 0, MaxX 10 and x 12, x
        /// becomes 10 and a new T is built. When nothing was clamped, the passed instance is stored
        /// as it is.
        /// </summary>
        protected T TypeValue
        {
            get { return pvalue; }
            set
            {
                var x = GetX(value);
                var y = GetY(value);
                var changed = false;

                double hval;
                if (x != null)
                {
                    // The max check runs before the min check, so if a merge ever leaves MinX
                    // above MaxX, the value ends up at MinX.
                    if (x > (hval = MaxX)) {x = hval; changed = true;}
                    if (x < (hval = MinX)) { x = hval; changed = true; }
                }
                if (y != null)
                {
                    if (y > (hval = MaxY)) { y = hval; changed = true; }
                    if (y < (hval = MinY)) { y = hval; changed = true; }
                }

                pvalue = changed ? CreateValue(x, y) : value;
            }
        }

        public virtual object UpperBound
        {
            get { return MAX; }
        }
        public virtual object RelativeUpperBound
        {
            // Before makeRelativeValue runs, the doubled bound is computed on the fly and MAX is
            // left unchanged; after it runs, MAX already holds the doubled value.
            get { return isRelative ? MAX : CreateValue(MaxX * 2, MaxY * 2); }
        }

        public T MAX
        {
            get { return max; }
            private set { max = value; }
        }

        /// <summary>
        /// A null X coordinate on MAX reads as 0.
        /// </summary>
        private double MaxX
        {
            get
            {
                var val = (GetX(MAX));
                return val != null ? (double) val : 0;
            }
        }

        private double MaxY
        {
            get
            {
                var val = (GetY(MAX));
                return val != null ? (double) val : 0;
            }
        }

        public virtual object LowerBound
        {
            get { return MIN; }
        }
        public virtual object RelativeLowerBound
        {
            get { return isRelative ? MIN : CreateValue(MinX * 2, MinY * 2); }
        }

        public T MIN
        {
            get { return min; }
            private set { min = value; }
        }

        private double MinX
        {
            get
            {
                var val = (GetX(MIN));
                return val != null ? (double)val : 0;
            }
        }

        private double MinY
        {
            get
            {
                var val = (GetY(MIN));
                return val != null ? (double)val : 0;
            }
        }

        public virtual bool CheckBounds
        {
            get { return true; }
        }

        public bool CanBeEmpty { get { return false; } }

        /// <summary>
        /// Accepts any Abstract2DType&lt;T&gt;, not only the same concrete class. Union mode widens
        /// the bounds, for example X ranges 0..10 and -5..5 give -5..10, while intersection mode
        /// gives 0..5. A null axis on the other type counts as 0. The current value is not
        /// re-clamped to the new bounds.
        /// </summary>
        public override void mergeTypes(IPropertyType propType, bool sameDevice)
        {
            if (propType == null) return;
            if (propType is Abstract2DType<T>)
            {
                var val = (Abstract2DType<T>)propType;
                if (HALSettings.TypeUnion)
                {
                    MAX = CreateValue(Math.Max(MaxX, GetX(val.MAX) ?? 0), Math.Max(MaxY, GetY(val.MAX) ?? 0));
                    MIN = CreateValue(Math.Min(MinX, GetX(val.MIN) ?? 0), Math.Min(MinY, GetY(val.MIN) ?? 0));
                }
                else
                {
                    MAX = CreateValue(Math.Min(MaxX, GetX(val.MAX) ?? 0), Math.Min(MaxY, GetY(val.MAX) ?? 0));
                    MIN = CreateValue(Math.Max(MinX, GetX(val.MIN) ?? 0), Math.Max(MinY, GetY(val.MIN) ?? 0));
                }
            }
            else
            {
                throw new WrongValueTypeException("Can't merge a " + propType + " with a " + GetType().Name + "!");
            }
        }

        protected override bool saveToManagedTreeHook(ManagedTreeItem item, LumosIOContext context)
        {
            // TypeValue only returns the stored value, so the value is saved exactly as held.
            item.setValue<T>("Value", TypeValue);
            item.setValue<T>("Min", MIN);
            item.setValue<T>("Max", MAX);
            return true;
        }

        protected override bool loadFromManagedTreeHook(ManagedTreeItem item, LumosIOContext context)
        {
            // Loading writes the field directly, so a stored value is not clamped. A key that is
            // missing leaves the current value or bound as it is.
            if (item.hasValue<T>("Value")) pvalue = item.getValue<T>("Value");
            if (item.hasValue<T>("Min")) MIN = item.getValue<T>("Min");
            if (item.hasValue<T>("Max")) MAX = item.getValue<T>("Max");
            return true;
        }

        /// <summary>
        /// Tries the accepted inputs in order: T itself, the first element of a T[], an object[],
        /// an OSC int[], then a double[] of at least two elements. It returns null when none of
        /// these fits.
        /// </summary>
        public override object ConvertToValue(object value, EConvertContext context = EConvertContext.NONE)
        {
            if (value is T) return (T) value;
            if (value is T[])
            {
                var iterable = (T[])value;
                if (iterable.Length >= 1) return iterable[0];
            }
            if (value is object[])
            {
                var iterable = (object[])value;
                // The first two entries must both be numeric. With the OSC context and two ints,
                // the pair is routed to the int[] branch so it is scaled instead of taken
                // literally.
                if (iterable.Length >= 2 && iterable.Take(2).All(LumosTools.IsNumeric))
                {
                    var x = iterable[0];
                    var y = iterable[1];
                    if (context == EConvertContext.OSC_INTERFACE && x is int && y is int)
                    {
                        return ConvertToValue(new[] {(int)x, (int)y}, context);
                    }
                    return CreateValue(Convert.ToDouble(x, CultureInfo.InvariantCulture), Convert.ToDouble(y, CultureInfo.InvariantCulture));
                }
                // Otherwise the first element alone is converted recursively, for example an
                // object[] that wraps a single T.
                if (iterable.Length >= 1)
                    return ConvertToValue(iterable[0], context);
            }
            if (value is int[] && context == EConvertContext.OSC_INTERFACE)
            {
                var intArray = (int[])value;
                if (intArray.Length >= 2)
                {
                    // Each integer is passed to LumosTools.RuleOfThree with 65535, 0 and the axis
                    // bounds, and the result is rounded to two decimals. An int[] outside the OSC
                    // context falls through and returns null.
                    var xi = Math.Round(LumosTools.RuleOfThree(intArray[0], 65535, 0, MaxX, MinX), 2);
                    var yi = Math.Round(LumosTools.RuleOfThree(intArray[1], 65535, 0, MaxY, MinY), 2);
                    return CreateValue(xi, yi);
                }
            }
            if (value is double[])
            {
                var iterable = (double[])value;
                if (iterable.Length >= 2) return CreateValue(iterable[0], iterable[1]);
            }
            return null;
        }

        /// <summary>
        /// Always builds a new T with each non-null axis limited to the bounds; a value that is not
        /// T is handed to the base implementation.
        /// </summary>
        public sealed override object TrimValue(object value)
        {
            if (value is T)
            {
                var val = (T) value;
                var x = GetX(val);
                if (x != null) x = LumosTools.Limit((double) x, MinX, MaxX);
                var y = GetY(val);
                if (y != null) y = LumosTools.Limit((double) y, MinY, MaxY);
                return CreateValue(x, y);
            }
            return base.TrimValue(value);
        }

        public sealed override IPropertyType clone()
        {
            var clone = createCloneInternal();
            clone.MIN = MIN;
            clone.MAX = MAX;
            // The value is duplicated through its own Clone. isRelative is copied so that the
            // clone's bounds, already doubled, are not doubled again.
            clone.Value = ((T)Value).Clone();
            clone.isRelative = isRelative;
            return clone;
        }
    }
}
