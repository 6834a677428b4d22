/*
 * A named curve that maps a fade percent to a fade value.
 */
using LumosLIB.Attributes;

namespace org.symefen.lumos.Kernel.Scene.Fade.Curve {
    [AssemblyScanInterface]
    public interface IFadeCurve {

        string Name { get; }
        double getFadeValue(double fadePercent);

    }
}
