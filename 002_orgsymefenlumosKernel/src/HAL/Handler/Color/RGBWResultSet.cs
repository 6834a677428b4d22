/*
 * Holds R, G, B and W of numeric type TNum, plus whether W came from the color's own "w" value.
 */
namespace org.symefen.lumos.Kernel.HAL.Handler.Color
{
    public class RGBWResultSet<TNum>
    {
        public RGBWResultSet(TNum r, TNum g, TNum b, TNum w)
        {
            R = r;
            G = g;
            B = b;
            W = w;
        }
        public readonly TNum R;
        public readonly TNum G;
        public readonly TNum B;
        public readonly TNum W;

        public bool UserSet { get; set; }
    }
}
