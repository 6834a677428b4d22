using System;
using System.Globalization;
using System.IO;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// One gobo: a slot of a gobo wheel (GobowheelIndex, GoboIndex) or, with wheel and index -1, a
    /// gobo known only by its picture (GoboName, the image resource). Open gobos leave the beam
    /// unshaped. A gobo taken off its wheel keeps the wheel in SourceWheelIndex.
    /// </summary>
    [Serializable]
    public class Gobo : IEnumObject
    {
        public const string OPEN_CAPTION = "Open";

        public static Gobo Open => GetOpen(-1);

        public Gobo(string caption, int gobowheelIndex, bool isOpen, int goboIndex)
        {
            Caption = caption;
            GobowheelIndex = gobowheelIndex;
            SourceWheelIndex = gobowheelIndex;
            IsOpen = isOpen;
            GoboIndex = goboIndex;
        }

        /// <summary>
        /// The open slot of the given wheel (-1 for any wheel).
        /// </summary>
        public static Gobo GetOpen(int gobowheelIndex)
        {
            return new Gobo(OPEN_CAPTION, gobowheelIndex, true, 0);
        }

        /// <summary>
        /// A gobo known only by its picture; the caption is the file name without extension.
        /// </summary>
        public static Gobo FromIconFilename(string filename, int gobowheelIndex = -1)
        {
            return new Gobo(Path.GetFileNameWithoutExtension(filename), gobowheelIndex, false, -1) { GoboName = filename };
        }

        public string Caption { get; private set; }

        public int GobowheelIndex { get; private set; }

        /// <summary>
        /// The wheel this gobo was taken from when it was made wheelless.
        /// </summary>
        public int SourceWheelIndex { get; private set; }

        public bool IsOpen { get; private set; }

        public int GoboIndex { get; private set; }

        /// <summary>
        /// The picture (image resource name) of this gobo, or null.
        /// </summary>
        public string GoboName { get; set; }

        /// <summary>
        /// True if the gobo has a slot index to match it by on other wheels.
        /// </summary>
        public bool IsNumeric => GoboIndex >= 0;

        public bool IsImagedGobo => !IsOpen && !string.IsNullOrEmpty(GoboName);

        /// <summary>
        /// The picture identifies a gobo; without one the caption does.
        /// </summary>
        public string ID => IsOpen ? OPEN_CAPTION : (string.IsNullOrEmpty(GoboName) ? Caption : GoboName);

        public int Index => GoboIndex;

        public string ImageFile => GoboName;

        /// <summary>
        /// A copy that belongs to no wheel, remembering the wheel it came from.
        /// </summary>
        public Gobo ToWheellessValue()
        {
            return new Gobo(Caption, -1, IsOpen, GoboIndex) { GoboName = GoboName, SourceWheelIndex = GobowheelIndex >= 0 ? GobowheelIndex : SourceWheelIndex };
        }

        public Gobo Clone()
        {
            return new Gobo(Caption, GobowheelIndex, IsOpen, GoboIndex) { GoboName = GoboName, SourceWheelIndex = SourceWheelIndex };
        }

        public override bool Equals(object obj)
        {
            Gobo other = obj as Gobo;
            // All open slots of a wheel are the same to the beam.
            if (other != null && IsOpen && other.IsOpen)
                return other.GobowheelIndex == GobowheelIndex;
            return other != null && other.IsOpen == IsOpen && other.GobowheelIndex == GobowheelIndex
                && other.GoboIndex == GoboIndex && Equals(other.ID, ID);
        }

        public override int GetHashCode()
        {
            return IsOpen ? GobowheelIndex : (ID?.GetHashCode() ?? 0) ^ GobowheelIndex * 31 ^ GoboIndex;
        }

        public override string ToString()
        {
            return Caption;
        }

        /// <summary>
        /// "D" gives a detailed text with wheel, slot and picture.
        /// </summary>
        public string ToString(string format)
        {
            if (format == "D")
                return string.Format(CultureInfo.InvariantCulture, "{0} (Wheel {1}, Index {2}{3}{4})", Caption, GobowheelIndex, GoboIndex,
                    IsOpen ? ", open" : string.Empty, GoboName != null ? ", " + GoboName : string.Empty);
            return ToString();
        }
    }
}
