/*
 * Holds a rotation as a speed plus a type tag and lets the kernel treat it like a number.
 * Operators, comparisons and the invariant-culture text all work on Speed, while the type is
 * copied from the left or only operand. The sub-values "speed" and "type" are read and written by
 * name, and a write reports whether anything changed.
 */
using System;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// A rotation value: the speed (positive clockwise) and the kind of rotation (Type). Order,
    /// arithmetic and the plain number refer to the speed; the type comes from the left operand.
    /// </summary>
    [Serializable]
    public class Rotation : IComparable<Rotation>, IComparable<double>, IComparable, ILumosValue
    {
        public static readonly EnumString DEFAULT_ROTATION_TYPE = new EnumString("Default", 0);

        /// <summary>
        /// A new rotation starts with speed 0 and the shared default type, so Type is not null
        /// unless it is set to null later.
        /// </summary>
        public Rotation()
        {
            Type = DEFAULT_ROTATION_TYPE;
        }

        public double Speed { get; set; }

        public EnumString Type { get; set; }

        /// <summary>
        /// Explicit, so a double never silently becomes a rotation; the result has the default
        /// type.
        /// </summary>
        public static explicit operator Rotation(double speed)
        {
            return new Rotation { Speed = speed };
        }

        /// <summary>
        /// The right operand gives only its speed: a Default rotation at 2 plus a rotation of
        /// another type at 3 yields a Default rotation at 5. Each operator returns a new object and
        /// leaves both operands unchanged.
        /// </summary>
        public static Rotation operator +(Rotation a, Rotation b) => a.WithSpeed(a.Speed + b.Speed);
        public static Rotation operator -(Rotation a, Rotation b) => a.WithSpeed(a.Speed - b.Speed);
        public static Rotation operator -(Rotation a) => a.WithSpeed(-a.Speed);
        public static Rotation operator *(Rotation a, double factor) => a.WithSpeed(a.Speed * factor);

        /// <summary>
        /// Works on a clone, so the source keeps its type and the operand itself stays as it was.
        /// </summary>
        private Rotation WithSpeed(double speed)
        {
            Rotation s = (Rotation)Clone();
            s.Speed = speed;
            return s;
        }

        public object Clone()
        {
            return new Rotation { Speed = Speed, Type = Type };
        }

        public object GetSubValue(string subName)
        {
            switch ((subName ?? string.Empty).ToLowerInvariant())
            {
                case "speed": return Speed;
                case "type": return Type;
                default: return null;
            }
        }

        public bool SetSubValue(string subName, object value)
        {
            double d;
            switch ((subName ?? string.Empty).ToLowerInvariant())
            {
                case "speed":
                    // Returns false both when the value can't be converted and when it equals the
                    // current speed, so true means a real change.
                    if (!LumosTools.TryConvertToDouble(value, out d) || d == Speed) return false;
                    Speed = d;
                    return true;
                case "type":
                    EnumString type = value as EnumString ?? (value is string ? new EnumString((string)value, 0) : null);
                    if (type == null || type == Type) return false;
                    Type = type;
                    return true;
                default:
                    return false;
            }
        }

        public int CompareTo(Rotation other)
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
            if (obj is Rotation) return CompareTo((Rotation)obj);
            return CompareTo(Convert.ToDouble(obj));
        }

        public override bool Equals(object obj)
        {
            Rotation other = obj as Rotation;
            return !ReferenceEquals(other, null) && Speed == other.Speed && Type == other.Type;
        }

        public override int GetHashCode()
        {
            return Speed.GetHashCode() ^ (Type?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            return Type == DEFAULT_ROTATION_TYPE || Type == null ? Speed.ToString(System.Globalization.CultureInfo.InvariantCulture) : Type + " " + Speed.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
