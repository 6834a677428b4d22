using System;

namespace org.symefen.lumos.Kernel.Scene.Fade.Curve
{
    /// <summary>
    /// A curve that keeps a bit away from the direct values
    /// </summary>
    public class SCurve : IFadeCurve
    {
        #region IFadeCurve Members

        public String Name { get { return "S-Curve"; } }

        public double getFadeValue(double fadePercent)
        {
            // Ends are returned exactly, because the logistic never reaches 0 or 1; at 0 it gives
            // about 0.0025.
            if (fadePercent == 0 || fadePercent == 1)
                return fadePercent;
            // Centred on 0.5 with a steepness of 12: an input of 0.5 gives 0.5 and an input of
            // 0.75 gives about 0.95.
            return 1.0 / (1.0 + Math.Exp(-((fadePercent - 0.5) * 12.0)));
        }

        #endregion
    }
}
