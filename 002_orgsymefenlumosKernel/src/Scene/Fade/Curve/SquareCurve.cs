/*
 * Fade curve that maps a fade percentage to its square, so 0.5 becomes 0.25.
 */
using System;

namespace org.symefen.lumos.Kernel.Scene.Fade.Curve
{
    public class SquareCurve : IFadeCurve
    {
        public String Name { get { return "Square"; } }

        public double getFadeValue(double fadePercent)
        {
            return Math.Pow(fadePercent, 2);
        }
    }
}
