/*
 * Holds a pan/tilt pair in which each axis separately records whether it has been set, and those
 * set flags travel with the numbers through cloning, equality, hashing and text. The constructor
 * and the Pan and Tilt setters are the only ways to raise a flag, and there is no way to clear
 * one. GetSubValue and SetSubValue let generic code read and write an axis by name ("pan" or
 * "tilt", in any letter case), where an unset axis reads as null and a write reports whether it
 * changed anything.
 */
using System;
using System.Globalization;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// A pan/tilt position in degrees. Each axis may be unset (PanSet/TiltSet false), so a value
    /// can move only one axis; setting an axis marks it set.
    /// </summary>
    [Serializable]
    public class Position : ILumosValue
    {
        private double _pan, _tilt;

        /// <summary>
        /// Builds a new instance on every read, so a caller can change the result without affecting
        /// anyone else.
        /// </summary>
        public static Position Zero => new Position(0, 0);

        public Position()
        {
        }

        /// <summary>
        /// A null argument leaves that axis unset; a value goes through the setter, so the axis is
        /// marked set even for 0.
        /// </summary>
        public Position(double? pan, double? tilt)
        {
            if (pan != null) Pan = pan.Value;
            if (tilt != null) Tilt = tilt.Value;
        }

        public double Pan
        {
            get { return _pan; }
            set { _pan = value; PanSet = true; }
        }

        public double Tilt
        {
            get { return _tilt; }
            set { _tilt = value; TiltSet = true; }
        }

        public bool PanSet { get; private set; }

        public bool TiltSet { get; private set; }

        public object Clone()
        {
            // Passes null for unset axes so the copy keeps the same flags instead of turning the
            // stored 0 into a set value.
            return new Position(PanSet ? _pan : (double?)null, TiltSet ? _tilt : (double?)null);
        }

        public object GetSubValue(string subName)
        {
            if (subName.EqualsIgnoreCase("pan")) return PanSet ? (object)_pan : null;
            if (subName.EqualsIgnoreCase("tilt")) return TiltSet ? (object)_tilt : null;
            return null;
        }

        public bool SetSubValue(string subName, object value)
        {
            double d;
            // An unconvertible value fails before the name is checked.
            if (!LumosTools.TryConvertToDouble(value, out d)) return false;
            if (subName.EqualsIgnoreCase("pan"))
            {
                // Writing the same number to a set axis reports no change, but writing to an unset
                // axis always reports a change, even when the value is 0.
                if (PanSet && _pan == d) return false;
                Pan = d;
                return true;
            }
            if (subName.EqualsIgnoreCase("tilt"))
            {
                if (TiltSet && _tilt == d) return false;
                Tilt = d;
                return true;
            }
            return false;
        }

        public override bool Equals(object obj)
        {
            Position other = obj as Position;
            // An unset axis is compared only by its flag, so whatever number is stored behind it
            // is ignored.
            return !ReferenceEquals(other, null) && PanSet == other.PanSet && TiltSet == other.TiltSet
                && (!PanSet || _pan == other._pan) && (!TiltSet || _tilt == other._tilt);
        }

        public override int GetHashCode()
        {
            // Tilt's hash is multiplied by 31 so that swapping pan and tilt does not simply give
            // the same XOR.
            return (PanSet ? _pan.GetHashCode() : 0) ^ (TiltSet ? _tilt.GetHashCode() * 31 : 0);
        }

        public override string ToString()
        {
            // An unset axis prints as "-", and numbers use invariant culture, e.g. "Pan: 12.5,
            // Tilt: -".
            return string.Format(CultureInfo.InvariantCulture, "Pan: {0}, Tilt: {1}", PanSet ? _pan.ToString(CultureInfo.InvariantCulture) : "-", TiltSet ? _tilt.ToString(CultureInfo.InvariantCulture) : "-");
        }
    }
}
