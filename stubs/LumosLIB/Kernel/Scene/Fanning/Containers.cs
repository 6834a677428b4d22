// Stand-in for the maker's shared library (LumosLIB): the fanned value containers of the value types.
using System;
using System.Drawing;

namespace LumosLIB.Kernel.Scene.Fanning
{
    [Serializable]
    public class ColorFannedValue : AbstractFannedValueContainer<Color>
    {
        public ColorFannedValue(FannedValueCreationContext context) : base(context)
        {
        }

        // holds System.Drawing.Color as well as the kernel's colour type
        public override Type FanningValuesType => FanningValues.Length > 0 && FanningValues[0] != null ? FanningValues[0].GetType() : typeof(Color);
    }

    [Serializable]
    public class ColorTempNumericFannedValue : AbstractFannedValueContainer<object>
    {
        public ColorTempNumericFannedValue(FannedValueCreationContext context) : base(context)
        {
        }
    }

    [Serializable]
    public class PositionFannedValue : AbstractFannedValueContainer<object>
    {
        public PositionFannedValue(FannedValueCreationContext context) : base(context)
        {
        }
    }

    [Serializable]
    public class ScaleFannedValue : AbstractFannedValueContainer<object>
    {
        public ScaleFannedValue(FannedValueCreationContext context) : base(context)
        {
        }
    }

    [Serializable]
    public class LumosDoubleFannedValue : AbstractFannedValueContainer<object>
    {
        public LumosDoubleFannedValue(FannedValueCreationContext context) : base(context)
        {
        }
    }

    [Serializable]
    public class StrobeFannedValue : AbstractFannedValueContainer<object>
    {
        public StrobeFannedValue(FannedValueCreationContext context) : base(context)
        {
        }
    }

    [Serializable]
    public class RawFannedValue : AbstractFannedValueContainer<object>
    {
        public RawFannedValue(FannedValueCreationContext context) : base(context)
        {
        }
    }

    [Serializable]
    public class BladesFannedValue : AbstractFannedValueContainer<object>
    {
        public BladesFannedValue(FannedValueCreationContext context) : base(context)
        {
        }
    }

    /// <summary>
    /// A pixel of a radial matrix: its ring and the segment on that ring.
    /// </summary>
    [Serializable]
    public struct RadixPoint : IEquatable<RadixPoint>
    {
        public RadixPoint(int ring, int segment)
        {
            Ring = ring;
            Segment = segment;
        }

        public int Ring { get; }

        public int Segment { get; }

        public bool Equals(RadixPoint other)
        {
            return Ring == other.Ring && Segment == other.Segment;
        }

        public override bool Equals(object obj)
        {
            return obj is RadixPoint && Equals((RadixPoint)obj);
        }

        public override int GetHashCode()
        {
            return Ring * 397 ^ Segment;
        }

        public override string ToString()
        {
            return Ring + ":" + Segment;
        }
    }
}
