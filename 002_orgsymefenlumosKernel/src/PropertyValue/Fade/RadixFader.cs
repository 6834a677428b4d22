/*
 * Fades Radix values entry by entry with byte clamping; an empty side counts as zero, so the other
 * value is only scaled by its weight.
 */
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyValue.Fade
{
    public class RadixFader : AbstractFader<Radix>
    {
        protected override object fade(Radix startValue, Radix endValue, double percentStart, double percentEnd)
        {
            if (startValue.Empty) return endValue * percentEnd;
            if (endValue.Empty) return startValue * percentStart;
            return Radix.Merge(startValue, endValue, false, (a, b) => (byte)((a * percentStart) + (b * percentEnd)).Limit(byte.MinValue, byte.MaxValue));
        }
    }
}
