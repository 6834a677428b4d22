using System;

namespace org.symefen.lumos.Kernel.Scene.Fade.Curve
{
	/// <summary>
	/// Abstract so that only the fixed-gamma subclasses, each with a parameterless constructor, can
	/// be registered.
	/// </summary>
	public abstract class GammaCurve : IFadeCurve
    {
        public double Gamma { get; private set; }

        public GammaCurve(double gamma)
        {
            this.Gamma = gamma;
        }

        #region IFadeCurve Members

        /// <summary>
        /// The invariant culture keeps the name stable across locales, for example "Gamma 2.5" and
        /// not "Gamma 2,5", so name lookups do not depend on the system settings.
        /// </summary>
        public String Name { get { return "Gamma " + Gamma.ToString(System.Globalization.CultureInfo.InvariantCulture); } }

        /// <param name="fadePercent">The current fade percentage value</param>
        public double getFadeValue(double fadePercent)
        {
            // A gamma above 1 keeps values dim for longer; with gamma 2, an input of 0.5 gives
            // 0.25. An input of 0 gives 0 and an input of 1 gives 1.
            return Math.Pow(fadePercent, Gamma);
        }
        #endregion
    }

    /// <summary>
    /// Apllies a Gamma of 1.5 (Power of 1.5) on every fade step
    /// </summary>
    public class Gamma1_5Curve : GammaCurve
    {
        public const double GAMMA_1_5 = 1.5;

        public Gamma1_5Curve()
            : base(GAMMA_1_5)
        {
           
        }     
    }

    /// <summary>
    /// Apllies a Gamma of 2 (Power of 2) on every fade step
    /// </summary>
    public class Gamma2Curve : GammaCurve
    {
        public const double GAMMA_2 = 2.0;

        public Gamma2Curve()
            : base(GAMMA_2)
        {
            
        }
    }

    /// <summary>
    /// Apllies a Gamma of 2.5 (Power of 2.5) on every fade step
    /// </summary>
    public class Gamma2_5Curve : GammaCurve
    {
        public const double GAMMA_2_5 = 2.5;

        public Gamma2_5Curve()
            : base(GAMMA_2_5)
        {
           
        }
    }

    /// <summary>
    /// Apllies a Gamma of 3 (Power of 3) on every fade step
    /// </summary>
    public class Gamma3Curve : GammaCurve
    {
        public const double GAMMA_3 = 3.0;

        public Gamma3Curve()
            : base(GAMMA_3)
        {
           
        }
    }

    /// <summary>
    /// Apllies a Gamma of 3.5 (Power of 3.5) on every fade step
    /// </summary>
    public class Gamma3_5Curve : GammaCurve
    {
        public const double GAMMA_3_5 = 3.5;

        public Gamma3_5Curve()
            : base(GAMMA_3_5)
        {
           
        }
    }

    /// <summary>
    /// Apllies a Gamma of 4 (Power of 4)
    /// </summary>
    public class Gamma4Curve : GammaCurve
    {
        public const double GAMMA_4 = 4.0;

        public Gamma4Curve()
            : base(GAMMA_4)
        {
           
        }
    }
}
