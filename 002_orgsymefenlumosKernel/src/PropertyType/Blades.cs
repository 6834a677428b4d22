using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// The four shutter blades of a beam (top, right, bottom, left), all out of the beam and
    /// straight when created.
    /// </summary>
    [Serializable]
    public class Blades : IEnumerable<Blade>
    {
        public const int COUNT = 4;

        private readonly Blade[] _blades = Enumerable.Range(0, COUNT).Select(c => new Blade()).ToArray();

        public Blade this[int index] => _blades[index];

        /// <summary>
        /// Blades with every blade at the given trust and angle, used as bounds.
        /// </summary>
        public static Blades CreateMinMaxValue(double trust, double angle)
        {
            Blades b = new Blades();
            foreach (Blade blade in b) blade.SetTrustAngle(trust, angle);
            return b;
        }

        public IEnumerator<Blade> GetEnumerator()
        {
            return ((IEnumerable<Blade>)_blades).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override bool Equals(object obj)
        {
            Blades other = obj as Blades;
            return other != null && _blades.SequenceEqual(other._blades);
        }

        public override int GetHashCode()
        {
            return _blades.Aggregate(0, (h, b) => h * 31 + b.GetHashCode());
        }

        public override string ToString()
        {
            return string.Join(", ", _blades.Select(c => c.ToString()));
        }
    }
}
