/*
 * Holds a strobe as a speed, a type tag and an optional flash duration, and lets the kernel treat
 * it like a number. Operators, ordering and the invariant-culture text use only Speed, while type
 * and duration are copied from the left or only operand. The named sub-values "speed", "type" and
 * "duration" give generic read and write access, and a write returns true only when it changed the
 * value.
 */
using System;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// A strobe value: the speed, the kind of strobe (Type) and an optional flash duration. Order,
    /// arithmetic and the plain number all refer to the speed; the other parts come from the left
    /// operand.
    /// </summary>
    [Serializable]
    public class Strobe : IComparable<Strobe>, IComparable<double>, IComparable, ILumosValue
    {
        public static readonly EnumString DEFAULT_STROBE_TYPE = new EnumString("Default", 0);

        /// <summary>
        /// Each access builds a fresh instance, so a caller may change the result without affecting
        /// anyone else.
        /// </summary>
        public static Strobe ZERO => new Strobe();

        public Strobe()
        {
            Type = DEFAULT_STROBE_TYPE;
        }

        public double Speed { get; set; }

        public EnumString Type { get; set; }

        public double? Duration { get; set; }

        /// <summary>
        /// Implicit, so a plain double can be passed wherever a strobe is expected; the result has
        /// the default type and no duration.
        /// </summary>
        public static implicit operator Strobe(double speed)
        {
            return new Strobe { Speed = speed };
        }

        public static Strobe operator +(Strobe a, Strobe b) => a.WithSpeed(a.Speed + b.Speed);
        public static Strobe operator -(Strobe a, Strobe b) => a.WithSpeed(a.Speed - b.Speed);
        public static Strobe operator -(Strobe a) => a.WithSpeed(-a.Speed);
        public static Strobe operator *(Strobe a, double factor) => a.WithSpeed(a.Speed * factor);

        /// <summary>
        /// Clones first, so type and duration survive arithmetic: a strobe at speed 4 with duration
        /// 50, multiplied by 0.5, gives speed 2 and still has duration 50.
        /// </summary>
        private Strobe WithSpeed(double speed)
        {
            Strobe s = (Strobe)Clone();
            s.Speed = speed;
            return s;
        }

        public object Clone()
        {
            return new Strobe { Speed = Speed, Type = Type, Duration = Duration };
        }

        public object GetSubValue(string subName)
        {
            switch ((subName ?? string.Empty).ToLowerInvariant())
            {
                case "speed": return Speed;
                case "type": return Type;
                case "duration": return Duration;
                default: return null;
            }
        }

        public bool SetSubValue(string subName, object value)
        {
            double d;
            switch ((subName ?? string.Empty).ToLowerInvariant())
            {
                case "speed":
                    if (!LumosTools.TryConvertToDouble(value, out d) || d == Speed) return false;
                    Speed = d;
                    return true;
                case "type":
                    // Accepts an EnumString or a plain string, which is wrapped with number 0.
                    // Anything else gives null and the write is refused.
                    EnumString type = value as EnumString ?? (value is string ? new EnumString((string)value, 0) : null);
                    if (type == null || type == Type) return false;
                    Type = type;
                    return true;
                case "duration":
                    // A null Duration never equals a converted number, so the first write
                    // succeeds. This method only ever stores a number, never null.
                    if (!LumosTools.TryConvertToDouble(value, out d) || d == Duration) return false;
                    Duration = d;
                    return true;
                default:
                    return false;
            }
        }

        public int CompareTo(Strobe other)
        {
            if (ReferenceEquals(other, null)) return 1;
            return Speed.CompareTo(other.Speed);
        }

        public int CompareTo(double other)
        {
            return Speed.CompareTo(other);
        }

        int IComparable.CompareTo(object obj)
        {
            if (obj is Strobe) return CompareTo((Strobe)obj);
            return CompareTo(Convert.ToDouble(obj));
        }

        public override bool Equals(object obj)
        {
            Strobe other = obj as Strobe;
            return !ReferenceEquals(other, null) && Speed == other.Speed && Type == other.Type && Duration == other.Duration;
        }

        public override int GetHashCode()
        {
            // Duration is left out of the hash. Objects that are equal under Equals still share a
            // hash, since they share speed and type.
            return Speed.GetHashCode() ^ (Type?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            return Type == DEFAULT_STROBE_TYPE || Type == null ? Speed.ToString(System.Globalization.CultureInfo.InvariantCulture) : Type + " " + Speed.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
