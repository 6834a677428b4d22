/*
 * Numeric property type for Raw values that also tracks which raw type tags are allowed. The list
 * of supported tags starts from the constructor arguments, is copied into clones, is widened or
 * narrowed by mergeTypes and is exposed as an enum sub-descriptor named type. Range and value
 * handling come from DoubleType, with ConvertToT and ConvertToDouble as the conversions between
 * Raw and double.
 */
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL;
using LumosLIB.Tools;
using System.Collections.Generic;
using System.Linq;

namespace org.symefen.lumos.Kernel.PropertyType
{
    public class RawType : DoubleType<Raw>
    {
        private readonly List<EnumString> _supportedRawTypes = new List<EnumString>();

        protected RawType() : base() { }

        public RawType(Raw min, Raw max, Raw value, params EnumString[] supportedTypes)
            : base(min, max)
        {
            if (supportedTypes.NotEmpty())
                _supportedRawTypes.AddRange(supportedTypes);

            // The start value is the given one, else 0 when AllowZero holds, else min.
            if (value != null)
                Value = value;
            else if (AllowZero)
                Value = 0;
            else
                Value = min;

            // A value without a tag gets OPEN_RAW_TYPE if that is supported, otherwise the first
            // listed tag; with no tags it stays untagged.
            if (DoubleValue.Type == null && _supportedRawTypes.Count > 0)
            {
                if (_supportedRawTypes.Contains(Raw.OPEN_RAW_TYPE))
                    DoubleValue.Type = Raw.OPEN_RAW_TYPE;
                else
                    DoubleValue.Type = _supportedRawTypes[0];
            }
        }

        public override void mergeTypes(IPropertyType propType, bool sameDevice)
        {
            if (propType != null)
            {
                if (propType is RawType)
                {
                    RawType type = (RawType)propType;

                    // The base merge handles the numeric range before the tag lists are combined.
                    base.mergeTypes(propType, sameDevice);

                    if (HALSettings.TypeUnion)
                    {
                        // Union appends missing tags in order: [A, B, C] with [B, D] gives [A, B,
                        // C, D].
                        foreach (var item in type._supportedRawTypes)
                        {
                            if (!_supportedRawTypes.Contains(item))
                                _supportedRawTypes.Add(item);
                        }
                    }
                    else
                    {
                        // Overlap keeps only shared tags, so [A, B, C] with [B, D] gives [B]; the
                        // loop runs backwards so RemoveAt does not shift unvisited items.
                        for (int i = _supportedRawTypes.Count - 1; i >= 0; i--)
                        {
                            if (!type._supportedRawTypes.Contains(_supportedRawTypes[i]))
                                _supportedRawTypes.RemoveAt(i);
                        }
                    }
                }
                else
                    throw new WrongValueTypeException("Can't merge a " + propType + " with a StrobeType!");
            }
        }

        protected override object ConvertToT(double value)
        {
            return (Raw)value;
        }

        protected override double? ConvertToDouble(Raw value)
        {
            if (value != null)
                return value.Value;
            else
                return null;
        }

        protected override DoubleType<Raw> createClone()
        {
            RawType clone = new RawType();
            clone._supportedRawTypes.AddRange(_supportedRawTypes);
            return clone;
        }

        public override PropertyTypeDescriptor getSubTypeDescriptor(bool relative, string subName)
        {
            switch (subName.ToLowerInvariant())
            {
                case ("type"):
                    // A tag choice is offered only when there is more than one tag; otherwise null
                    // is returned. subName must not be null.
                    if (_supportedRawTypes.Count > 1)
                    {
                        PropertyTypeDescriptor type = new PropertyTypeDescriptor(GetType().Name + "#" + subName, false);
                        type.IsEnumType = true;
                        type.SupportsImageList = false;
                        type.EnumValues = GetRawTypeValues().ToArray();

                        return type;
                    }
                    return null;
                default:
                    return base.getSubTypeDescriptor(relative, subName);
            }
        }

        public IEnumerable<EnumString> GetRawTypeValues()
        {
            // Returns the live list, so later merges show through to callers.
            return _supportedRawTypes;
        }
    }
}
