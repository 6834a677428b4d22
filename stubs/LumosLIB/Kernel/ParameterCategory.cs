// Stand-in for the maker's shared library (LumosLIB): a category path for parameters, sinks and sources.
using System;

namespace LumosLIB.Kernel
{
    /// <summary>
    /// A category with an optional sub category; two categories are equal when their names and
    /// sub categories are.
    /// </summary>
    [Serializable]
    public sealed class ParameterCategory : IEquatable<ParameterCategory>
    {
        public ParameterCategory(string name, ParameterCategory subCategory = null)
        {
            Name = name ?? string.Empty;
            SubCategory = subCategory;
        }

        public string Name { get; }

        public ParameterCategory SubCategory { get; }

        public bool Equals(ParameterCategory other)
        {
            if (ReferenceEquals(other, null)) return false;
            return Name == other.Name && Equals(SubCategory, other.SubCategory);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ParameterCategory);
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode() * 31 + (SubCategory?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            return SubCategory == null ? Name : Name + "/" + SubCategory;
        }
    }
}
