using System;
using System.Globalization;

namespace org.symefen.lumos.Kernel.SceneList.ValuesStack
{
    /// <summary>
    /// The number of a cue in its list, a positive decimal such as "3" or "3.5", so a cue can be
    /// inserted between two others without renumbering them.
    /// </summary>
    [Serializable]
    public sealed class SceneNumber : IComparable<SceneNumber>
    {
        private readonly decimal _value;

        private SceneNumber(decimal value)
        {
            _value = value;
        }

        public static SceneNumber FromInt(int number)
        {
            return new SceneNumber(number);
        }

        /// <summary>
        /// Throws a FormatException when the text is no decimal number.
        /// </summary>
        public static SceneNumber FromString(string number)
        {
            return new SceneNumber(decimal.Parse(number.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A number for a cue between prev and next, either of which may be null: the next whole
        /// number after prev if it lies before next, else the middle between them.
        /// </summary>
        public static SceneNumber GetRecommendedNumber(SceneNumber prev, SceneNumber next)
        {
            decimal low = prev != null ? prev._value : 0m;
            decimal candidate = decimal.Floor(low) + 1;
            if (next == null || candidate < next._value)
                return new SceneNumber(candidate);
            return new SceneNumber((low + next._value) / 2);
        }

        public int CompareTo(SceneNumber other)
        {
            return other == null ? 1 : _value.CompareTo(other._value);
        }

        public override bool Equals(object obj)
        {
            SceneNumber other = obj as SceneNumber;
            return other != null && other._value == _value;
        }

        public override int GetHashCode()
        {
            return _value.GetHashCode();
        }

        public override string ToString()
        {
            return _value.ToString("0.############################", CultureInfo.InvariantCulture);
        }
    }
}
