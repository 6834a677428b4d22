using System;
using System.Globalization;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.HAL.Lists
{
    /// <summary>
    /// A pan/tilt position as an item of a position list.
    /// </summary>
    [Serializable]
    public class EnumPosition : IEnumObject
    {
        private EnumPosition(Position position)
        {
            PositionPosition = position;
        }

        public static EnumPosition FromPosition(Position position)
        {
            if (position == null) throw new ArgumentNullException(nameof(position));
            return new EnumPosition(position);
        }

        public Position PositionPosition { get; private set; }

        public string ID
        {
            get { return null; }
        }

        public int Index
        {
            get { return -1; }
        }

        public string Caption
        {
            get { return string.Format(CultureInfo.InvariantCulture, "{0:0.##}/{1:0.##}", PositionPosition.Pan, PositionPosition.Tilt); }
        }

        public string ImageFile
        {
            get { return null; }
        }

        /// <summary>
        /// A copy with its own Position, so changing one does not change the other.
        /// </summary>
        public EnumPosition clone()
        {
            return new EnumPosition(new Position(PositionPosition.Pan, PositionPosition.Tilt));
        }

        public override string ToString()
        {
            return Caption;
        }
    }
}
