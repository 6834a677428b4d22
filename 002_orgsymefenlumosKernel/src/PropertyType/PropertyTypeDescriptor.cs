/*
 * Carries metadata for one property type, where only Name and RelativePossible are fixed at
 * construction and every other setting stays false or null until a caller assigns it.
 */
using System;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// Describes a property type for the GUI and the filters: bounds, enum values and bool texts.
    /// </summary>
    [Serializable]
    public class PropertyTypeDescriptor
    {
        public PropertyTypeDescriptor(string name, bool relativePossible)
        {
            Name = name;
            RelativePossible = relativePossible;
        }

        public string Name { get; private set; }

        public bool RelativePossible { get; private set; }

        public bool IsBoundedType { get; set; }

        public bool CheckBounds { get; set; }

        public bool CanBeEmpty { get; set; }

        public bool AllowZero { get; set; }

        /// <summary>
        /// The bounds are held as object, so nothing here checks that they match the property's
        /// value type.
        /// </summary>
        public object UpperBound { get; set; }

        public object LowerBound { get; set; }

        public bool IsEnumType { get; set; }

        public bool SupportsImageList { get; set; }

        public bool FixedEnumValues { get; set; }

        public IEnumObject[] EnumValues { get; set; }

        public bool IsBoolType { get; set; }

        public string TrueText { get; set; }

        public string FalseText { get; set; }

        public override string ToString()
        {
            // Returns only the name, which is what list controls and debug views show.
            return Name;
        }
    }
}
