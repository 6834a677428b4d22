/*
 * Configures the inherited Epizykloide effect as an epitrochoid: it reports IsEpitrochoid as true
 * and supplies its own default values, name and log. Construction and cloning both assign the same
 * eight parameters to inherited properties. A clone therefore starts from the current values of
 * the original.
 */
using LumosLIB.Kernel.Log;
using System;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect
{
    public class Epitrochoid : Epizykloide
    {
        #region Konstanten

        #region Parameter
        
        private const Double default_Phase = 0;
        private const Double default_Indexrotation = 0;
        private const Double default_R = 3;
        private const Double default_r = 1;
        private const Double default_a = 5;

        #endregion Parameter
        #endregion Konstanten

        private static readonly ILumosLog log =
           LumosLogger.getInstance(typeof(Epitrochoid));

        public override bool IsEpitrochoid
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Assigns the inherited properties one by one after the base's parameterless constructor
        /// has run.
        /// </summary>
        protected Epitrochoid(Object amplitudeX, Object amplitudeY, Object frequency, Object phase, Object indexrotation, Object R, Object r, Object a)
        {
            AmplitudeX = amplitudeX;
            AmplitudeY = amplitudeY;
            Frequency = frequency;
            Phase = phase;
            Indexrotation = indexrotation;
            Public_R = R;
            Public_r = r;
            Public_a = a;
        }
        /// <summary>
        /// Defaults are amplitudes of 100, frequency 0.1, no phase or index rotation, and R = 3, r
        /// = 1, a = 5.
        /// </summary>
        public Epitrochoid()
            : this(100d, 100d, 0.1, default_Phase, default_Indexrotation, default_R, default_r, default_a)
        {
        }
        
        public override String Name
        {
            get
            {
                return "Epitrochoid";
            }
        }

        protected override ILumosLog Log
        {
            get { return log; }
        }

        /// <summary>
        /// Rebuilds the effect through the protected constructor from all eight current property
        /// values.
        /// </summary>
        protected override AbstractEffect cloneAbstractEffect()
        {
            var ep = new Epitrochoid(AmplitudeX, AmplitudeY, Frequency, Phase, Indexrotation, Public_R, Public_r, Public_a);
            return ep;
        }
    }
}
