using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LumosLIB.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.HAL;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// A radial pixel value: concentric rings (0 = innermost), each with its own number of
    /// segments, one colour per segment, black when created. Empty marks a value that carries no
    /// picture, only its layout. Shape and the rings' angle offsets describe how it is drawn.
    /// </summary>
    [Serializable]
    public class Radix
    {
        private readonly Color[][] _rings;

        private Radix(int[] ringSegments)
        {
            _rings = (ringSegments ?? new int[0]).Select(c => Enumerable.Repeat(Color.Black, Math.Max(0, c)).ToArray()).ToArray();
            AngleOffsets = new double[_rings.Length];
        }

        public int Rings => _rings.Length;

        public int[] RingSegments => _rings.Select(c => c.Length).ToArray();

        /// <summary>
        /// The number of segments of a ring.
        /// </summary>
        public int this[int ring] => _rings[ring].Length;

        public Color this[int ring, int segment]
        {
            get { return _rings[ring][segment]; }
            set { _rings[ring][segment] = value; }
        }

        public Color this[RadixPoint point]
        {
            get { return _rings[point.Ring][point.Segment]; }
            set { _rings[point.Ring][point.Segment] = value; }
        }

        public bool Empty { get; set; }

        public ERadixShape Shape { get; set; }

        /// <summary>
        /// The angle (degrees) of the first segment of each ring.
        /// </summary>
        public double[] AngleOffsets { get; set; }

        public static Radix FromRings(int[] ringSegments)
        {
            return new Radix(ringSegments);
        }

        public static Radix FromColor(Color color, int[] ringSegments)
        {
            Radix r = new Radix(ringSegments);
            for (int i = 0; i < r.Rings; i++) r.SetRingColor(i, color);
            return r;
        }

        public void SetRingColor(int ring, Color color)
        {
            for (int s = 0; s < _rings[ring].Length; s++) _rings[ring][s] = color;
        }

        /// <summary>
        /// All segments, ring by ring from the inside.
        /// </summary>
        public IEnumerable<RadixPoint> GetPoints()
        {
            for (int r = 0; r < _rings.Length; r++)
                for (int s = 0; s < _rings[r].Length; s++)
                    yield return new RadixPoint(r, s);
        }

        /// <summary>
        /// The same picture on another layout: each new segment takes the colour of the old
        /// segment at the same angle; new rings the old value lacks are black.
        /// </summary>
        public Radix ToNewRingSegments(int[] ringSegments)
        {
            Radix r = new Radix(ringSegments) { Empty = Empty, Shape = Shape };
            for (int i = 0; i < r.Rings; i++)
            {
                r.AngleOffsets[i] = i < AngleOffsets.Length ? AngleOffsets[i] : 0;
                if (i >= Rings || _rings[i].Length == 0) continue;
                int oldCount = _rings[i].Length, newCount = r._rings[i].Length;
                for (int s = 0; s < newCount; s++)
                    r._rings[i][s] = _rings[i][s * oldCount / newCount];
            }
            return r;
        }

        /// <summary>
        /// Every channel at or above threshold becomes full, every other channel off.
        /// </summary>
        public Radix ToSwitchedPattern(byte threshold)
        {
            Radix r = Clone();
            Func<byte, int> sw = x => x >= threshold ? 255 : 0;
            foreach (RadixPoint p in r.GetPoints())
            {
                Color c = r[p];
                r[p] = Color.FromArgb(sw(c.R), sw(c.G), sw(c.B));
            }
            return r;
        }

        /// <summary>
        /// The radix b tinted by the colours of a (channels multiplied); an empty side gives the
        /// other one.
        /// </summary>
        public static Radix Merge(Radix a, Radix b)
        {
            if (b.Empty) return a.Clone();
            if (a.Empty) return b.Clone();
            return Merge(a, b, false, (x, y) => (byte)(x * y / 255));
        }

        /// <summary>
        /// Combines two radixes segment by segment and channel by channel with blend (a's
        /// channel, b's channel); without blend b is laid over a. With layoutOfFirst the result
        /// has a's layout, otherwise per ring the larger segment count; missing segments count as
        /// black. The result is empty only if both are.
        /// </summary>
        public static Radix Merge(Radix a, Radix b, bool layoutOfFirst, Func<byte, byte, byte> blend)
        {
            int rings = layoutOfFirst ? a.Rings : Math.Max(a.Rings, b.Rings);
            int[] segments = Enumerable.Range(0, rings)
                .Select(i => layoutOfFirst ? a[i] : Math.Max(i < a.Rings ? a[i] : 0, i < b.Rings ? b[i] : 0)).ToArray();
            Radix r = new Radix(segments) { Empty = a.Empty && b.Empty, Shape = a.Shape };
            for (int i = 0; i < rings; i++)
            {
                r.AngleOffsets[i] = i < a.AngleOffsets.Length ? a.AngleOffsets[i] : 0;
                for (int s = 0; s < segments[i]; s++)
                {
                    Color ca = i < a.Rings && s < a[i] ? a[i, s] : Color.Black;
                    Color cb = i < b.Rings && s < b[i] ? b[i, s] : Color.Black;
                    r[i, s] = blend == null ? cb : Color.FromArgb(blend(ca.R, cb.R), blend(ca.G, cb.G), blend(ca.B, cb.B));
                }
            }
            return r;
        }

        /// <summary>
        /// Every channel scaled by factor and clamped to 0..255.
        /// </summary>
        public static Radix operator *(Radix radix, double factor)
        {
            Radix r = radix.Clone();
            Func<byte, int> f = x => (int)Math.Max(0, Math.Min(255, Math.Round(x * factor)));
            foreach (RadixPoint p in r.GetPoints())
            {
                Color c = r[p];
                r[p] = Color.FromArgb(f(c.R), f(c.G), f(c.B));
            }
            return r;
        }

        public Radix Clone()
        {
            Radix r = new Radix(RingSegments) { Empty = Empty, Shape = Shape, AngleOffsets = (double[])AngleOffsets.Clone() };
            for (int i = 0; i < Rings; i++) Array.Copy(_rings[i], r._rings[i], _rings[i].Length);
            return r;
        }

        public override bool Equals(object obj)
        {
            Radix other = obj as Radix;
            return other != null && other.Empty == Empty && other.RingSegments.SequenceEqual(RingSegments)
                && GetPoints().All(p => other[p].ToArgb() == this[p].ToArgb());
        }

        public override int GetHashCode()
        {
            return RingSegments.Aggregate(Rings, (h, s) => h * 31 + s);
        }

        public override string ToString()
        {
            return "Radix " + string.Join("/", RingSegments) + (Empty ? " (empty)" : string.Empty);
        }
    }
}
