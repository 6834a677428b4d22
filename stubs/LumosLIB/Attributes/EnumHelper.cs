// Stand-in for the maker's shared library (LumosLIB): attribute lookup on enum values.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LumosLIB.Attributes
{
    public static class EnumHelper
    {
        /// <summary>
        /// The attribute of type TAttribute on each value of TEnum, in declaration order; values
        /// without it are skipped.
        /// </summary>
        public static IEnumerable<TAttribute> GetAttributesFromEnumValues<TAttribute, TEnum>()
            where TAttribute : Attribute
            where TEnum : struct
        {
            if (!typeof(TEnum).IsEnum) throw new ArgumentException(typeof(TEnum) + " is no enum");
            return typeof(TEnum).GetFields(BindingFlags.Public | BindingFlags.Static)
                .OrderBy(f => f.MetadataToken)
                .Select(f => f.GetCustomAttribute<TAttribute>(false))
                .Where(a => a != null)
                .ToList();
        }
    }
}
