using System;

namespace org.symefen.lumos.Kernel.Scene.Fade.Curve
{
    /// <summary>
    /// Switches before the end of a fade cycle
    /// </summary>
    public class SwitchCurve : IFadeCurve
    {
        public String Name { get { return "Switch"; } }
        public double getFadeValue(double fadePercent)
        {
            // Jumps at the halfway point: an input of 0.49 gives 0 and an input of 0.5 gives 1.
            return fadePercent < 0.5 ? 0 : 1; 
        }
    }
}
