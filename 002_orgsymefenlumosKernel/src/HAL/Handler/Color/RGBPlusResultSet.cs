/*
 * Holds an RGB-plus result: RGB values, extra channel P and the mode. It also carries optional
 * per-channel reduction factors, where null means no reduction, and whether P came from the color
 * itself.
 */
namespace org.symefen.lumos.Kernel.HAL.Handler.Color
{
    public class RGBPlusResultSet
    {
        public RGBPlusResultSet(double r, double g, double b, double p, ERGBPlusLogicHandling m)
        {
            R = r;
            G = g;
            B = b;
            P = p;
            Mode = m;
        }
        public readonly double R;
        public readonly double G;
        public readonly double B;
        public readonly double P;
        public readonly ERGBPlusLogicHandling Mode;

        public double? R_ReductionFactor { get; set; }
        public double? G_ReductionFactor { get; set; }
        public double? B_ReductionFactor { get; set; }

        public double? P_CTAdjusted { get; set; }

        public bool UserSet { get; set; }
    }
}
