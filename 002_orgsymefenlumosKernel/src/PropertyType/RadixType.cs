/*
 * Holds a Radix value built from per-ring segment counts, a shape and ring angle offsets. The
 * RingSegments, RingAngleOffsets and Shape getters read from the current Radix when one is set and
 * otherwise fall back to the fields set in the constructor. RadixValue never stays null, because
 * assigning null replaces it with an empty Radix built from RingSegments. mergeTypes combines the
 * ring layouts of two types into segment counts that never decrease. The upper bound is a fresh
 * Radix, the lower bound is null and bound checking is off.
 */
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.Resource;
using System;
using System.Linq;

namespace org.symefen.lumos.Kernel.PropertyType
{
    public class RadixType : AbstractType, IBoundedPropertyType
    {
        private Radix value;
        
        private int[] _ringSegments;
        private double[] _ringAngleOffsets;
        private ERadixShape _shape;

        public RadixType(int[] ringSegments, ERadixShape shape, double[] ringAngleOffsets)
        {
            RingSegments = ringSegments;
            Shape = shape;
            RingAngleOffsets = ringAngleOffsets;
            // The initial value is marked Empty, which distinguishes it from a value that was
            // actually set.
            Radix nval = Radix.FromRings(ringSegments);
            nval.Empty = true;
            nval.Shape = shape;
            nval.AngleOffsets = ringAngleOffsets;
            RadixValue = nval;
        }

        public int[] RingSegments
        {
            // The backing field matters only while no Radix is set.
            get { return RadixValue != null ? RadixValue.RingSegments : _ringSegments; }
            private set { _ringSegments = value; }
        }

        public double[] RingAngleOffsets
        {
            get { return RadixValue != null ? RadixValue.AngleOffsets : _ringAngleOffsets; }
            private set { _ringAngleOffsets = value; }
        }

        public ERadixShape Shape
        {
            get { return RadixValue != null ? RadixValue.Shape : _shape; }
            private set { _shape = value; }
        }

        /**
         * Set the Value of this type
         * <param name="value">An instance of Radix</param>
         */
        public override object Value
        {
            get
            {
                return RadixValue;
            }
            set
            {
                if (value is Radix)
                {
                    var val = (Radix)value;
                    RadixValue = val;
                    return;
                }
                throw new WrongValueTypeException("Value is no Radix Value", value);
            }
        }

        /**
         * Sets the value of this instance
         * <param name="value">An instance of Radix</param>
         */
        public Radix RadixValue
        {
            get { return value; }
            set
            {
                this.value = value;
                // When null is assigned, RingSegments reads this.value, which is still null, and
                // so falls back to _ringSegments to build an empty Radix.
                if (this.value != null) return;
                this.value = Radix.FromRings(RingSegments);
                this.value.Empty = true;
            }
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
            std.UpperBound = relative && RelativePossible ? RelativeUpperBound : UpperBound;
            std.LowerBound = relative && RelativePossible ? RelativeLowerBound : LowerBound;
            return std;
        }

        public override void mergeTypes(IPropertyType propType, bool sameDevice)
        {
            if (propType == null) return;
            if (propType is RadixType)
            {
                var val = (RadixType)propType;
                var mySegments = RingSegments;
                var otherSegments = val.RingSegments;
                var mySize = mySegments.Length;
                var otherSize = otherSegments.Length;
                // Union mode keeps the longer ring count and intersection mode the shorter one.
                var resultSize = HALSettings.TypeUnion ? Math.Max(mySize, otherSize) : Math.Min(mySize, otherSize);
                var resultSegments = new int[resultSize];
                // The array is stored before it is filled; it is the same object, so the filled
                // counts show in the field. Readers see the rebuilt RadixValue below.
                RingSegments = resultSegments;

                for (var i = 0; i < resultSize; ++i)
                {
                    // For a ring both types have, the smaller count is taken; otherwise the count
                    // of the side that has the ring.
                    var thisVal = mySegments.Length > i && otherSegments.Length > i ? Math.Min(mySegments[i], otherSegments[i]) : (mySegments.Length <= i ? otherSegments[i] : mySegments[i]);
                    // Each ring is raised to at least the previous ring's count, and
                    // ElementAtOrDefault(-1) gives 0 for the first ring. Example: [8,4,16] union
                    // [6,12] gives 6, then max(6,4)=6, then 16, so [6,6,16]; intersection gives
                    // [6,6].
                    resultSegments[i] = Math.Max(resultSegments.ElementAtOrDefault(i - 1), thisVal);
                }

                if (RadixValue == null)
                {
                    RadixValue = Radix.FromRings(resultSegments);
                    RadixValue.Empty = true;
                }
                else
                {
                    RadixValue = RadixValue.ToNewRingSegments(resultSegments);
                    // The merged value stays Empty only if both inputs were empty.
                    RadixValue.Empty = RadixValue.Empty && val.RadixValue.Empty;
                }
            }
            else
            {
                throw new WrongValueTypeException("Can't merge a " + propType + " with a RadixType!");
            }
        }

        protected override bool saveToManagedTreeHook(ManagedTreeItem item, LumosIOContext context)
        {
            item.setValue<Radix>("Value", RadixValue);
            return true;
        }

        protected override bool loadFromManagedTreeHook(ManagedTreeItem item, LumosIOContext context)
        {
            if (item.hasValue<Radix>("Value")) RadixValue = item.getValue<Radix>("Value");
            return true;
        }

        public override IPropertyType clone()
        {
            // Built from the backing fields; the RadixValue assignment then replaces the empty
            // value the constructor creates.
            var clone = new RadixType(_ringSegments, _shape, _ringAngleOffsets);
            clone.RadixValue = RadixValue;
            return clone;
        }

        /// <summary>
        /// Bounds are reported but not enforced, and the lower bound is null.
        /// </summary>
        public bool CheckBounds
        {
            get { return false; }
        }

        public object UpperBound
        {
            // A new Radix is built on every read, from the current ring segments.
            get { return Radix.FromRings(RingSegments); }
        }

        public object LowerBound
        {
            get { return null; }
        }

        public object RelativeUpperBound { get { return UpperBound; } }

        public object RelativeLowerBound { get { return LowerBound; } }

        public bool CanBeEmpty { get { return false; } }
    }
}
