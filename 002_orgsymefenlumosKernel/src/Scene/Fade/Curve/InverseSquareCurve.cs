/*
 * Fade curve that maps a fade percentage to its square root, so 0.25 becomes 0.5.
 */
using System;

namespace org.symefen.lumos.Kernel.Scene.Fade.Curve
{
    public class InverseSquareCurve : IFadeCurve
    {
        public String Name { get { return "Square Inversed"; } }

        public double getFadeValue(double fadePercent)
        {
            return Math.Sqrt(fadePercent);
        }
    }
}
