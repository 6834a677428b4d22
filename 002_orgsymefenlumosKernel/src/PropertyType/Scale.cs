/*
 * Holds an X and a Y scale factor, and each axis is either set or absent. The set flags, not the
 * stored number, decide whether an axis takes part. Writing an axis through its property or
 * through SetSubValue marks it set, and no member clears the flag. Clone, Equals, the hash and the
 * text all consult the flags first.
 */
using System;
using System.Globalization;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// A two-axis scale factor (1 = unscaled). Each axis may be unset (ScaleXSet/ScaleYSet false);
    /// setting an axis marks it set.
    /// </summary>
    [Serializable]
    public class Scale : ILumosValue
    {
        private double _x, _y;

        public Scale()
        {
        }

        /// <summary>
        /// A null argument leaves that axis unset with 0 in its field, and Clone relies on this to
        /// copy the absent state.
        /// </summary>
        public Scale(double? scaleX, double? scaleY)
        {
            if (scaleX != null) ScaleX = scaleX.Value;
            if (scaleY != null) ScaleY = scaleY.Value;
        }

        public double ScaleX
        {
            get { return _x; }
            set { _x = value; ScaleXSet = true; }
        }

        public double ScaleY
        {
            get { return _y; }
            set { _y = value; ScaleYSet = true; }
        }

        public bool ScaleXSet { get; private set; }

        public bool ScaleYSet { get; private set; }

        public object Clone()
        {
            return new Scale(ScaleXSet ? _x : (double?)null, ScaleYSet ? _y : (double?)null);
        }

        public object GetSubValue(string subName)
        {
            if (AxisName(subName).EqualsIgnoreCase("scalex")) return ScaleXSet ? (object)_x : null;
            if (AxisName(subName).EqualsIgnoreCase("scaley")) return ScaleYSet ? (object)_y : null;
            return null;
        }

        public bool SetSubValue(string subName, object value)
        {
            double d;
            // Conversion is checked before the name, so a value that can't be converted returns
            // false for any name.
            if (!LumosTools.TryConvertToDouble(value, out d)) return false;
            if (AxisName(subName).EqualsIgnoreCase("scalex"))
            {
                // An unset axis accepts even its current stored number. On a new Scale, writing 0
                // to "Scale X" returns true and marks X set.
                if (ScaleXSet && _x == d) return false;
                ScaleX = d;
                return true;
            }
            if (AxisName(subName).EqualsIgnoreCase("scaley"))
            {
                if (ScaleYSet && _y == d) return false;
                ScaleY = d;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sub-properties are named "Scale X"/"Scale Y", descriptors "scalex"/"scaley".
        /// </summary>
        private static string AxisName(string subName)
        {
            return (subName ?? string.Empty).Replace(" ", string.Empty);
        }

        public override bool Equals(object obj)
        {
            Scale other = obj as Scale;
            // Numbers of unset axes are ignored, so two scales with only X set to 2 are equal
            // whatever their Y fields hold.
            return !ReferenceEquals(other, null) && ScaleXSet == other.ScaleXSet && ScaleYSet == other.ScaleYSet
                && (!ScaleXSet || _x == other._x) && (!ScaleYSet || _y == other._y);
        }

        public override int GetHashCode()
        {
            // Y is multiplied by 31, so X set to 2 with Y unset hashes differently from the
            // reverse.
            return (ScaleXSet ? _x.GetHashCode() : 0) ^ (ScaleYSet ? _y.GetHashCode() * 31 : 0);
        }

        public override string ToString()
        {
            // Unset axes print as a dash, for example "X: 1.5, Y: -".
            return string.Format(CultureInfo.InvariantCulture, "X: {0}, Y: {1}", ScaleXSet ? _x.ToString(CultureInfo.InvariantCulture) : "-", ScaleYSet ? _y.ToString(CultureInfo.InvariantCulture) : "-");
        }
    }
}
