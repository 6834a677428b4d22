/*
 * Holds a four-part version number and orders it part by part, Major first and Build last.
 * TryFromString turns text into a version. The comparison methods accept any object through From,
 * which takes a LumosVersion as it is and otherwise parses the object's ToString text leniently,
 * so a System.Version or a string like "3.1" compares too. Equality and the hash use all four
 * parts.
 */
using System;
using System.Globalization;

namespace org.symefen.lumos.Kernel.Run {
    /// <summary>
    /// A version "Major.Minor.Revision.Build" as written in projects and DDF files; missing parts
    /// count as 0.
    /// </summary>
    [Serializable]
    public sealed class LumosVersion : IComparable<LumosVersion>, IComparable {
        public LumosVersion(int major, int minor, int revision, int build) {
            Major = major;
            Minor = minor;
            Revision = revision;
            Build = build;
        }

        public int Major { get; private set; }
        public int Minor { get; private set; }
        public int Revision { get; private set; }
        public int Build { get; private set; }

        /// <summary>
        /// Parses "3.1.2.1234"; strict needs at least Major.Minor.Revision, otherwise "3" or "3.1"
        /// are accepted too.
        /// </summary>
        public static bool TryFromString(string s, out LumosVersion version, bool strict = true) {
            version = null;
            if (string.IsNullOrWhiteSpace(s)) return false;
            string[] parts = s.Trim().Split('.');
            // Five or more parts always fail. In strict mode "3.1" fails and "3.1.2" passes;
            // lenient mode also takes "3".
            if (parts.Length > 4 || (strict && parts.Length < 3)) return false;
            int[] v = new int[4];
            for (int i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out v[i]) || v[i] < 0) return false;
            version = new LumosVersion(v[0], v[1], v[2], v[3]);
            return true;
        }

        private static LumosVersion From(object other) {
            LumosVersion v = other as LumosVersion;
            // A null argument stays null and throws below. A System.Version 1.2 prints "1.2" and
            // becomes 1.2.0.0.
            if (v == null && other != null) TryFromString(other.ToString(), out v, false);
            if (v == null) throw new ArgumentException("Not a valid version: " + other);
            return v;
        }

        public int CompareTo(LumosVersion other) {
            int r = CompareToMajorMinorRevision(other);
            return r != 0 ? r : Build.CompareTo(other.Build);
        }

        /// <summary>
        /// Compares with another LumosVersion, a System.Version or a version string.
        /// </summary>
        public int CompareTo(object other) {
            return CompareTo(From(other));
        }

        /// <summary>
        /// Compares without the build number.
        /// </summary>
        public int CompareToMajorMinorRevision(object other) {
            LumosVersion o = From(other);
            int r = Major.CompareTo(o.Major);
            if (r == 0) r = Minor.CompareTo(o.Minor);
            if (r == 0) r = Revision.CompareTo(o.Revision);
            return r;
        }

        public override bool Equals(object obj) {
            LumosVersion o = obj as LumosVersion;
            // Unlike CompareTo, this gives false for a string or a System.Version, even one with
            // the same numbers.
            return o != null && CompareTo(o) == 0;
        }

        public override int GetHashCode() {
            return ((Major * 397 ^ Minor) * 397 ^ Revision) * 397 ^ Build;
        }

        public override string ToString() {
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}.{3}", Major, Minor, Revision, Build);
        }
    }
}
