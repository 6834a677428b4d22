namespace org.symefen.lumos.Kernel.Scene.Fade.Curve
{
    /// <summary>
    /// This Curve applies a purely linear fade, so fadePercent = faderValue
    /// </summary>
    public class LinearCurve : IFadeCurve
    {
        #region IFadeCurve Members

        public string Name
        {
            // This name must equal CurveManager.DEFAULT_FADE_CURVE.
            get { return "Linear"; }
        }

        public double getFadeValue(double fadePercent)
        {
            return fadePercent;
        }

        #endregion
    }
}
