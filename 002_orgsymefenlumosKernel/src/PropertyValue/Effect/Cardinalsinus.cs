/*
 * Drives a normalised 0–1 curve shaped like the cardinal sine sin(x)/x. Each second of the time
 * passed in has one central peak and side ripples whose count grows with Vibrations.
 * getNormedEffectValue maps the phase-shifted time fraction to x, then shifts and scales sin(x)/x
 * into [0, 1]. A NaN result becomes the peak value 1.
 */
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Scene.Fanning;
using Lumos.GUI.UICustomization;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Effect;
using LumosLIB.Tools;
using System;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect
{
    public class Cardinalsinus : AbstractFrequentFunctionEffect
    {
        private const string VIBRATIONS = "Vibrations";
        #region Private Felder

        private static readonly ILumosLog log =
           LumosLogger.getInstance(typeof(Cardinalsinus));

        #endregion

        #region Eigenschaften

        [UpdateParameterAttribute(true, false)]
        public Double Vibrations { get; set; }

        #endregion Eigenschaften

        #region Konstruktoren

        /// <summary>
        /// Vibrations is kept here as a plain Double, while amplitude, frequency and phase go to
        /// the base as given.
        /// </summary>
        protected Cardinalsinus(Object amplitude, Object frequency, Object phase, Double Vibrations)
            : base(amplitude, frequency, phase)
        {
           this.Vibrations = Vibrations;
        }

        /// <summary>
        /// Defaults are amplitude 25, frequency 0.1, phase 0 and 3 vibrations.
        /// </summary>
        public Cardinalsinus()
            : this(25d, 0.1, 0d, 3)
        {
        }

        #endregion Konstruktoren

        #region IAttachable-Implementierung

        /// <summary>
        /// Gibt den Namen des Effekts zurueck
        /// </summary>
        public override String Name
        {
            get
            {
                return "Cardinalsinus ";
            }
        }

        protected override ILumosLog Log
        {
            get { return log; }
        }


        protected override Boolean EffectIsSymetrical
        {
            get
            {
                return false;
            }
        }


        protected override double getNormedEffectValue(double timeInMsRelative)
        {
            double y = 0;
            double v = this.Vibrations;
            try
            {
                double t = (timeInMsRelative / 1000d);                   // [s]
                // Phase in degrees is reduced modulo 360 and turned into a fraction of a cycle, so
                // 450° gives 0.25.
                double phaseOffset = ((FannedValueManager.ToDouble(this.Phase, "Hz") % 360) / 360d);
                t += phaseOffset;
                // x runs from −π(v+1) to π(v+1) over each cycle and passes 0 at its middle, giving
                // v+1 zero crossings on each side. With v = 3 and fraction 0.25, x = −2π and
                // sin(x)/x is 0.
                double x = (t % 1d * 2 * Math.PI - Math.PI) * (v + 1);
                // Adding 0.219284 and dividing by 1.219284 maps −0.219284 to 0 and 1 to 1. The
                // zero from the example above becomes y ≈ 0.18.
                y = (LumosTools.Limit(Math.Sin(x) / x, -1, 1) + 0.219284) / 1.219284;       // Limit() Für nicht definierten Bereich!, Normed 1 = -0.219284 cardinalsinus(-1) = 1             
                y = Math.Min(1, Math.Max(0, y));
            }
            catch (Exception)
            {
            }

            // At x = 0, sin(x)/x is 0/0, which is NaN; a NaN result is reported as 1, the limit of
            // sin(x)/x at 0. An exception inside the try is swallowed and leaves y at its initial
            // 0.
            return double.IsNaN(y) ? 1 : y;
        }

        #region ICloneable-Implementierung

        protected override AbstractFrequentFunctionEffect cloneAbstractFrequentFunctionEffect()
        {
            return new Cardinalsinus(this.Amplitude, this.Frequency, this.Phase, this.Vibrations);
        }

        #endregion ICloneable-Implementierung

        protected override IEnumerable<AttachableParameter> ParametersInternal
        {
            get
            {
                return base.ParametersInternal.Append(
                    new AttachableParameter(VIBRATIONS, null, typeof(Double)) { LowerBound = 1d }
                );
            }
        }

        protected override bool setParameterInternal(String name, Object value)
        {
            // Only a boxed Double is taken for Vibrations; any other type, such as an int, falls
            // through to the base class.
            if (name.Equals(VIBRATIONS) && (value is Double))
            {
                this.Vibrations = (Double)value;
                return true;
            }
            else
                return base.setParameterInternal(name, value);
        }

        protected override Object getParameterInternal(String name)
        {
            if (name.Equals(VIBRATIONS))
            {
                return Vibrations;
            }
            else
                return base.getParameterInternal(name);
        }

        public override double PeriodicTime
        {
            get
            {
                try
                {
                    // The period in ms is 1000 divided by the frequency in Hz, so 0.1 Hz gives
                    // 10000 ms. A conversion exception gives 0.
                    return 1000d / FannedValueManager.ToDouble(this.Frequency, "Hz");
                }
                catch { }

                return 0;
            }
        }

        #endregion IAttachable-Implementierung
    }
}
