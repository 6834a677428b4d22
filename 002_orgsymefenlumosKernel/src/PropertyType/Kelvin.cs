using System;
using System.Globalization;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// A colour temperature in whole Kelvin, written "3200K". Besides a value it can be Null (no
    /// temperature, the default of the struct) or Empty (deliberately unset); both sort below every
    /// value and can't be turned into a number.
    /// </summary>
    [Serializable]
    public struct Kelvin : IComparable<Kelvin>, IComparable
    {
        /// <summary>
        /// STATE_NULL must be 0 so that default(Kelvin), new Kelvin() and Null all agree.
        /// </summary>
        private const byte STATE_NULL = 0;
        private const byte STATE_VALUE = 1;
        private const byte STATE_EMPTY = 2;

        public static readonly Kelvin Null = new Kelvin();
        public static readonly Kelvin Empty = new Kelvin(0, STATE_EMPTY);
        /// <summary>
        /// Min and Max are plain values, and no constructor clamps to them, so out-of-range
        /// numbers, even negative ones, are stored as given.
        /// </summary>
        public static readonly Kelvin Min = new Kelvin(1000);
        public static readonly Kelvin Max = new Kelvin(27000);
        /// <summary>
        /// The white point of the RGB colour space.
        /// </summary>
        public static readonly Kelvin Default = new Kelvin(6500);

        private readonly int _kelvin;
        private readonly byte _state;

        private Kelvin(int kelvin, byte state)
        {
            _kelvin = kelvin;
            _state = state;
        }

        public Kelvin(int kelvin) : this(kelvin, STATE_VALUE)
        {
        }

        /// <summary>
        /// Reads "3200K" (a missing K is accepted); null gives Null, an empty text Empty.
        /// </summary>
        public Kelvin(string kelvin)
        {
            if (kelvin == null)
            {
                _kelvin = 0;
                _state = STATE_NULL;
                return;
            }
            string s = kelvin.Trim();
            if (s.Length == 0)
            {
                _kelvin = 0;
                _state = STATE_EMPTY;
                return;
            }
            // Example: " 3200 k " trims to "3200 k", drops the K to "3200 ", trims again and
            // parses to 3200.
            if (s.EndsWith("K", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(0, s.Length - 1).Trim();
            double d;
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                throw new FormatException("No Kelvin value: " + kelvin);
            // Math.Round rounds halves to even by default, so "3200.5" gives 3200.
            _kelvin = (int)Math.Round(d);
            _state = STATE_VALUE;
        }

        public bool IsNull => _state == STATE_NULL;

        public bool IsEmpty => _state == STATE_EMPTY;

        public bool IsNegativ => _state == STATE_VALUE && _kelvin < 0;

        public double ToDouble()
        {
            if (_state != STATE_VALUE)
                throw new InvalidOperationException("Kelvin has no value");
            return _kelvin;
        }

        public static explicit operator int(Kelvin k)
        {
            return (int)k.ToDouble();
        }

        public static explicit operator double(Kelvin k)
        {
            return k.ToDouble();
        }

        /// <summary>
        /// Rounds, so 2700.6 becomes 2701; ints and strings need an explicit cast.
        /// </summary>
        public static implicit operator Kelvin(double d)
        {
            return new Kelvin((int)Math.Round(d));
        }

        public static explicit operator Kelvin(int i)
        {
            return new Kelvin(i);
        }

        public static explicit operator Kelvin(string s)
        {
            return new Kelvin(s);
        }

        /// <summary>
        /// Accepts a Kelvin, a number or a text like "3200K".
        /// </summary>
        public static bool TryConvertToKelvin(object value, out Kelvin kelvin)
        {
            kelvin = Null;
            if (value is Kelvin)
            {
                kelvin = (Kelvin)value;
                return true;
            }
            if (value is string)
            {
                try
                {
                    kelvin = new Kelvin((string)value);
                    // A blank text succeeds as Empty, and an unparsable text returns false with
                    // kelvin left Null.
                    return !kelvin.IsNull;
                }
                catch (FormatException)
                {
                    return false;
                }
            }
            double d;
            // Bool is turned away before the general number conversion, and null falls through to
            // false.
            if (value != null && !(value is bool) && LumosTools.TryConvertToDouble(value, out d))
            {
                kelvin = (Kelvin)d;
                return true;
            }
            return false;
        }

        public int CompareTo(Kelvin other)
        {
            // When either side lacks a value, only having a value counts: any value sorts above
            // Null and Empty, and Null and Empty compare as equal here, though Equals tells them
            // apart.
            if (_state != STATE_VALUE || other._state != STATE_VALUE)
                return (_state == STATE_VALUE ? 1 : 0).CompareTo(other._state == STATE_VALUE ? 1 : 0);
            return _kelvin.CompareTo(other._kelvin);
        }

        int IComparable.CompareTo(object obj)
        {
            if (obj is Kelvin) return CompareTo((Kelvin)obj);
            throw new ArgumentException("Object is no Kelvin", nameof(obj));
        }

        public static bool operator <(Kelvin a, Kelvin b) => a.CompareTo(b) < 0;
        public static bool operator >(Kelvin a, Kelvin b) => a.CompareTo(b) > 0;
        public static bool operator <=(Kelvin a, Kelvin b) => a.CompareTo(b) <= 0;
        public static bool operator >=(Kelvin a, Kelvin b) => a.CompareTo(b) >= 0;
        public static bool operator ==(Kelvin a, Kelvin b) => a.Equals(b);
        public static bool operator !=(Kelvin a, Kelvin b) => !a.Equals(b);

        public override bool Equals(object obj)
        {
            if (!(obj is Kelvin)) return false;
            Kelvin other = (Kelvin)obj;
            // The states must match, and the number is compared only for values, since Null and
            // Empty both keep 0.
            return _state == other._state && (_state != STATE_VALUE || _kelvin == other._kelvin);
        }

        public override int GetHashCode()
        {
            // Null hashes to 0 and Empty to -2, so the two stay apart, while the value 0 shares
            // Null's hash.
            return _state == STATE_VALUE ? _kelvin : -_state;
        }

        public override string ToString()
        {
            // Null and Empty both print as empty text, so passing that text back to the string
            // constructor gives Empty for either.
            return _state == STATE_VALUE ? _kelvin.ToString(CultureInfo.InvariantCulture) + "K" : string.Empty;
        }
    }
}
