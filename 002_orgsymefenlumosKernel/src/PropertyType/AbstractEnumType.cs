/*
 * Keeps a current enum value and the list of allowed TType values. Subclasses fill the list
 * through the constructor or through AddEnumValue and RemoveEnumValue. mergeTypes either unions or
 * intersects the list with that of another instance of the exact same class, depending on
 * HALSettings.TypeUnion. The current value is saved by ID with its index as a fallback.
 * ConvertToValue reads incoming numbers as list indices and strings as IDs.
 */
using org.symefen.lumos.Kernel.Exceptions;
using System.Collections.Generic;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Devices;
using System.Linq;
using System.Collections.ObjectModel;
using System;
using org.symefen.lumos.Kernel.HAL;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /**
    * Describes a property type that supports enums
    */
    public abstract class AbstractEnumType<TType>: AbstractType, IEnumPropertyType where TType : class, IEnumObject
    {
        private TType value;
        /// <summary>
        /// Defaults to true; this class only passes it on through the type descriptor.
        /// </summary>
        private bool fixedEnumValues = true; // whether or not the list of enum values can be adjusted
        private readonly List<TType> enumList = new List<TType>(); // the current list of the enum values associated with this type

        /// <summary>
        /// Leaves the list empty and the value null, so the subclass must fill both.
        /// </summary>
        protected AbstractEnumType() { }

        /// <summary>
        /// A null or empty sequence throws; otherwise the first entry becomes the initial value.
        /// </summary>
        protected AbstractEnumType(IEnumerable<TType> values)
        {
            if (LumosTools.Empty(values))
                throw new ArgumentOutOfRangeException("The EnumValue List is null or empty");
            enumList.AddRange(values);
            Value = enumList[0];
        }

        protected abstract AbstractEnumType<TType> createClone();

        /**
         * Sets the value of this EnumType, the passed value must be instance of EnumObject
         * <exception cref="WrongValueTypeException">If the value is no EnumObject</exception>
         */
        public override object Value
        {
            get
            {
                return EnumValue;
            }
            set
            {
                // The value is not checked against the enum list. A null value fails the type test
                // and throws.
                if (value is TType)
                {
                    EnumValue = (TType)value;
                    return;
                }
                throw new WrongValueTypeException("Value is no " + typeof(TType).Name + " Value", value);
            }
        }


        public TType EnumValue
        {
            get { return value; }
            set { this.value = value; }
        }


        /**
         * <returns type="ReadOnlyCollection<EnumObject>">This Properties EnumValues</returns>
         */
        public ReadOnlyCollection<IEnumObject> EnumValues
        {
            // ToList copies the list, so each call returns a snapshot that does not follow later
            // additions or removals.
            get { return enumList.Cast<IEnumObject>().ToList().AsReadOnly(); }
        }

        /**
         * <see cref="org.symefen.lumos.Kernel.PropertyType.AbstractType.getTypeDescriptor">See AbstractType.getTypeDescriptor</see>
         */
        public override PropertyTypeDescriptor getTypeDescriptor(bool relative)
        {
            var std = base.getTypeDescriptor(relative);
            std.IsEnumType = true;
            std.SupportsImageList = SupportsImageList;
            std.EnumValues = EnumValues.ToArray<IEnumObject>();
            std.FixedEnumValues = FixedEnumValues;
            return std;
        }

        protected ReadOnlyCollection<TType> EnumValuesInternal
        {
            // Wraps the live list, so later changes show through.
            get { return enumList.AsReadOnly(); }
        }

        /**
         * Remove an EnumValue
         * <param name="value">an EnumValue Instance</param>
         */
        protected void RemoveEnumValue(TType value)
        {
            // Removes the first equal entry only. EnumValue stays as it is even if that entry is
            // removed.
            enumList.Remove(value);
        }

        protected void AddEnumValue(TType value)
        {
            // Duplicates, as judged by Equals, are ignored.
            if (!enumList.Contains(value)) enumList.Add(value);
        }

        public virtual bool SupportsImageList { get { return true; } }

        /**
         * Do we support a fixed EnumList or can we remove or add EnumValues to the list ?
         */
        public bool FixedEnumValues
        {
            get { return fixedEnumValues; }
            protected set { fixedEnumValues = value; }
        }

        public override void mergeTypes(IPropertyType propType, bool sameDevice)
        {
            if (propType == null) return;
            // Requires the exact same runtime type, which is stricter than a check for a subclass.
            if (propType.GetType() == GetType())
            {
                var other = propType as AbstractEnumType<TType>;
                if (HALSettings.TypeUnion)
                {
                    // Union appends the other list's values that are missing here and keeps the
                    // existing order.
                    foreach (var enumVal in other.enumList) AddEnumValue(enumVal);
                }
                else
                {
                    var thats = other.EnumValuesInternal;
                    // The values to drop are collected into a list first, so the list is not
                    // changed while it is being enumerated.
                    var trash = EnumValuesInternal.Where(c => !thats.Contains(c)).ToList();
                    trash.ForEach(c => RemoveEnumValue(c));
                }
            }
            else
            {
                throw new WrongValueTypeException("Can't merge a " + propType.GetType() + " with a " + GetType() + "!");
            }
        }

        protected override bool saveToManagedTreeHook(ManagedTreeItem item, LumosIOContext context)
        {
            // Both the ID and the position are written so that loading can fall back to the index
            // when the ID no longer matches.
            item.setValue<string>("EnumID", EnumValue.ID);
            item.setValue<int>("EnumIndex", EnumValue.Index);
            return true;
        }

        protected override bool loadFromManagedTreeHook(ManagedTreeItem item, LumosIOContext context)
        {
            if (item.hasValue<string>("EnumID"))
            {
                var id = item.getValue<string>("EnumID");
                // The ID is matched against the current list first. If it matches nothing, a
                // stored index is tried. If that index is out of range, the value stays unchanged
                // and no error is raised.
                var val = enumList.FirstOrDefault(c => Equals(c.ID, id));
                if (val != null)
                {
                    Value = val;
                }
                else if (item.hasValue<int>("EnumIndex"))
                {
                    var ind = item.getValue<int>("EnumIndex");
                    val = enumList.ElementAtOrDefault(ind);
                    if (val != null) Value = val;
                }
                else
                {
                    // An error is reported only when the ID did not match and no index was stored.
                    context.PushIOError(new IOError(EErrorType.Unsupported, Translatable._("Unable to load value: {0}", typeof(TType).Name), "AbstractEnumType"));
                }
            }
            return true;
        }

        public override object ConvertToValue(object value, EConvertContext context = EConvertContext.NONE)
        {
            // Arrays resolve through their first element. Numbers are read as indices and strings
            // as IDs; any other input gives null.
            if (value is TType) return (TType)value;
            if (value is double[])
            {
                var iterable = (double[])value;
                if (iterable.Length >= 1) return ConvertToValue(iterable[0], context);
            }
            if (value is object[])
            {
                var iterable = (object[])value;
                if (iterable.Length >= 1) return ConvertToValue(iterable[0], context);
            }
            if (LumosTools.IsNumeric(value))
            {
                // Convert.ToInt32 rounds a double to the nearest even integer, so 2.5 gives 2. A
                // negative or too large index makes ElementAtOrDefault return null.
                var index = Convert.ToInt32(value);
                return EnumValues.Cast<IEnumObject>().ElementAtOrDefault(index);
            }
            if (value is String)
            {
                // Matches the whole ID exactly; there is no partial or case-insensitive match.
                return enumList.FirstOrDefault(c => c.ID.Equals(value));
            }
            return null;
        }

        public override IPropertyType clone()
        {
            var clone = createClone();
            CloneInternal(clone);
            return clone;
        }

        /// <summary>
        /// Copies the current value and appends every list entry to the clone's list. The enum
        /// objects are shared rather than duplicated.
        /// </summary>
        protected void CloneInternal(AbstractEnumType<TType> clone)
        {
            clone.EnumValue = EnumValue;
            clone.enumList.AddRange(enumList);
        }
    }
}
