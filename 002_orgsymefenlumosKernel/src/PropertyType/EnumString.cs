/*
 * Wraps a caption and an index as an enum entry whose equality, ordering and hashing all go by the
 * caption, ignoring case; Index plays no part in any of them.
 */
using System;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// A plain text enum entry (strobe types, rotation types, raw steps). The caption is its ID;
    /// two entries are equal when their captions match, ignoring case.
    /// </summary>
    [Serializable]
    public class EnumString : IEnumObject, IComparable<EnumString>
    {
        private readonly string _caption;
        private readonly int _index;

        public EnumString(string caption, int index)
        {
            // A null caption becomes empty, so ID, comparison and hashing never see null.
            _caption = caption ?? string.Empty;
            _index = index;
        }

        public string Caption => _caption;

        public int Index => _index;

        public string ID => _caption;

        public string ImageFile => null;

        public int CompareTo(EnumString other)
        {
            // Any entry sorts after null.
            if (ReferenceEquals(other, null)) return 1;
            return string.Compare(Caption, other.Caption, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            EnumString other = obj as EnumString;
            return !ReferenceEquals(other, null) && string.Equals(Caption, other.Caption, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            // Uses the same case-insensitive comparer as Equals, so "Strobe" and "STROBE" hash
            // alike.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Caption);
        }

        public static bool operator ==(EnumString a, EnumString b)
        {
            // Two nulls are equal, a null left side against an entry is not, and a non-null left
            // side falls through to Equals.
            if (ReferenceEquals(a, null)) return ReferenceEquals(b, null);
            return a.Equals(b);
        }

        public static bool operator !=(EnumString a, EnumString b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return Caption;
        }
    }
}
