/*
 * Holds one LumosGobo value and, for each gobo wheel index, the list of Gobo choices on that
 * wheel. Merging adds the other type's wheel lists into this one. The property descriptor offers
 * one combined list across all wheels, while a gobowheel sub-descriptor offers a single wheel's
 * list. Loading takes a stored value first, then looks up a saved ID among the known wheel
 * choices, and finally tries a saved position when only one wheel is known. The ID and position
 * lookups can only succeed if SetGobowheelValues has filled the wheel lists before loading.
 */
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.Resource;
using System;
using System.Collections.Generic;
using System.Linq;

namespace org.symefen.lumos.Kernel.PropertyType
{
    public class GoboType : AbstractType
    {
        /// <summary>
        /// Starts with a default LumosGobo, passed through the private cloning constructor.
        /// </summary>
        public GoboType()
#pragma warning disable CS0618 // Type or member is obsolete
            : this(new LumosGobo())
#pragma warning restore CS0618 // Type or member is obsolete
        {
        }

        /// <summary>
        /// The key is the gobo wheel index and the value is the list of choices on that wheel.
        /// </summary>
        private readonly Dictionary<int, List<Gobo>> _possibleGobowheelValues = new Dictionary<int, List<Gobo>>();

        //NOTE: always clone if you assign values from or to Gobo, so cross mutation is not possible
        private LumosGobo _goboValue;

        [Obsolete("only intended for cloning")]
        private GoboType(object value)
        {
            Value = value;
        }

        public override object Value
        {
            get => _goboValue;
            // Only LumosGobo or Gobo instances are accepted. Any other type, and null, throws.
            set
            {
                if (value is LumosGobo lgValue)
                    _goboValue = lgValue;
                else if (value is Gobo gValue)
                    _goboValue = gValue;
                else
                    throw new WrongValueTypeException("Value is no LumosGobo Value", value);
            }
        }

        public LumosGobo GoboValue
        {
            get => _goboValue;
            // Writes go through Value, so the same type check applies.
            set => Value = value;
        }

        public override void mergeTypes(IPropertyType propType, bool sameDevice)
        {
            // Null and other property types are ignored without an error. Only the wheel lists are
            // merged, and the current value is kept.
            if (!(propType is GoboType otherGobo))
                return;

            MergePossibleValuesFrom(otherGobo);
        }

        private void MergePossibleValuesFrom(GoboType other)
        {
            foreach (KeyValuePair<int, List<Gobo>> otherEntry in other._possibleGobowheelValues)
            {
                if (_possibleGobowheelValues.ContainsKey(otherEntry.Key))
                {
                    var thisList = _possibleGobowheelValues[otherEntry.Key];
                    // Only items not already in this wheel's list, by Contains, are appended, so
                    // the existing order comes first.
                    thisList.AddRange(otherEntry.Value.Where(c => !thisList.Contains(c)));
                }
                else
                    _possibleGobowheelValues[otherEntry.Key] = otherEntry.Value.ToList();
            }
        }

        public override string ToString()
        {
            return "Gobo: "  + Value;
        }

        public override IPropertyType clone()
        {
            // The value is cloned. The wheel lists are then copied into the clone's empty
            // dictionary through the merge, so the clone owns new lists holding the same Gobo
            // objects.
            var clone = new GoboType(GoboValue.Clone());
            clone.MergePossibleValuesFrom(this);
            return clone;
        }

        protected override bool saveToManagedTreeHook(ManagedTreeItem item, LumosIOContext context)
        {
            item.setValue("Value", GoboValue);
            return true;
        }

        protected override bool loadFromManagedTreeHook(ManagedTreeItem item, LumosIOContext context)
        {
            if (item.hasValue<LumosGobo>("Value"))
                GoboValue = item.getValue<LumosGobo>("Value");
            else if (item.hasValue<string>("EnumID"))
            {
                var id = item.getValue<string>("EnumID");
                // Searches all wheels for the saved ID, and the first match found wins.
                var value = _possibleGobowheelValues.SelectMany(c => c.Value).FirstOrDefault(c => Equals(c.ID, id));
                if (value != null)
                    Value = value;
                //legacy support (projects saved before GobowheelNames got a wordy official name)
                else if (item.hasValue<int>("EnumIndex") && _possibleGobowheelValues.Count == 1)
                {
                    var id2 = item.getValue<int>("EnumIndex");
                    // Single cannot fail here because Count is 1. ElementAtOrDefault returns null
                    // for an index out of range, and in that case the value stays unchanged and no
                    // error is recorded.
                    value = _possibleGobowheelValues.Values.Single().ElementAtOrDefault(id2);
                    if (value != null)
                        Value = value;
                }
                else
                    context.PushIOError(new IOError(EErrorType.ERROR, "Unable to load value LumosGobo".@_(), nameof(GoboType)));
            }
            else
                throw ItemLoadException.UnableToLoad("EnumID", nameof(GoboType));

            return true;
        }

        public override PropertyTypeDescriptor getTypeDescriptor(bool relative)
        {
            PropertyTypeDescriptor ret = base.getTypeDescriptor(relative);
            ret.IsEnumType = true;
            ret.SupportsImageList = true;
            // Each merged choice is shown through ToWheellessValue, so the list does not depend on
            // wheel positions.
            ret.EnumValues = GetMergedGobowheelValues().Select(c => (LumosGobo)c.ToWheellessValue()).ToArray();
            return ret;
        }

        public override PropertyTypeDescriptor getSubTypeDescriptor(bool relative, string subName)
        {
            // The sub-name prefix is compared without regard to case.
            if (subName.StartsWith(LumosGobo.GOBOWHEEL_SUB_NAME, StringComparison.InvariantCultureIgnoreCase))
                return getSubTypeDescriptorGobowheels(relative, subName);
            return base.getSubTypeDescriptor(relative, subName);
        }

        private PropertyTypeDescriptor getSubTypeDescriptorGobowheels(bool relative, string subName)
        {
            var index = LumosGobo.GetGobowheelIndex(subName);
            var typeDescriptor = new PropertyTypeDescriptor(GetType().Name + "#" + subName, false);
            typeDescriptor.IsEnumType = true;
            typeDescriptor.SupportsImageList = true;
            // A wheel index with no list gives an empty array, not null.
            typeDescriptor.EnumValues = _possibleGobowheelValues.ContainsKey(index)
                ? _possibleGobowheelValues[index].Cast<IEnumObject>().ToArray()
                : new IEnumObject[] { };
            return typeDescriptor;
        }

        public void SetGobowheelValues(int wheelIndex, IEnumerable<Gobo> halValues)
        {
            // Replaces any earlier list for this wheel with a copy of the given values.
            _possibleGobowheelValues[wheelIndex] = halValues.ToList();
        }

        public IEnumerable<Gobo> GetGobowheelValues(int wheelIndex)
        {
            if(_possibleGobowheelValues.TryGetValue(wheelIndex, out var res))
                return res;
            // An unknown wheel returns null, unlike the empty array returned by the
            // sub-descriptor.
            return null;
        }

        public IEnumerable<Gobo> GetMergedGobowheelValues()
        {
            // Wheels are taken in ascending index order, and Distinct drops exact duplicates.
            var allPossibleValues = _possibleGobowheelValues.OrderBy(c => c.Key).SelectMany(c => c.Value).Distinct().ToList();
            // if more than one open value => remove
            var openedCount = allPossibleValues.Count(c => c.IsOpen);
            // Only the first open gobo is kept. For example, with open entries at positions 0, 5
            // and 9, position 9 is removed first and then position 5.
            while (openedCount > 1)
            {
                var lastIndex = allPossibleValues.LastIndexOf(c => c.IsOpen);
                allPossibleValues.RemoveAt(lastIndex);
                openedCount--;
            }

            // remove duplicate ids
            for (var i = 0; i < allPossibleValues.Count; i++)
            {
                var iVal = allPossibleValues[i];
                for (var j = i + 1; j < allPossibleValues.Count; j++)
                {
                    var jVal = allPossibleValues[j];
                    if (iVal.ID.Equals(jVal.ID))
                    {
                        allPossibleValues.RemoveAt(j);
                        j--;
                    }
                }
            }

            return allPossibleValues;
        }
    }
}
