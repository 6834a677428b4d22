namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// Directions in which a pattern moves over the rings and segments of a radix.
    /// </summary>
    public enum ERadixScrollDirection
    {
        LargestRingLeftToRight,
        LargestRingRightToLeft,
        RingOutThenInFromTop,
        RingOutThenInFromBottom,
        SegmentS2BToB2S,
        SegmentS2BToB2STop,

        Right = LargestRingLeftToRight
    }
}
