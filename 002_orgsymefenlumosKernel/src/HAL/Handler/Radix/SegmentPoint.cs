/*
 * Identifies a segment by ring and segment index with an Invert flag; the constructor always
 * leaves Invert false.
 */
namespace org.symefen.lumos.Kernel.HAL.Handler.Radix
{
    internal struct SegmentPoint
    {
        public SegmentPoint(int ring, int segment)
        {
            this.Ring = ring;
            this.Segment = segment;
            this.Invert = false;
        }

        public int Ring { get; set; }
        public int Segment { get; set; }
        public bool Invert { get; set; }
    }
}
