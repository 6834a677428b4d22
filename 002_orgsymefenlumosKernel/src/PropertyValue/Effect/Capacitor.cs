/*
 * Produces a normalised 0–1 exponential charge or discharge curve, 1 − e^(−t/τ) or its complement
 * e^(−t/τ), repeating once per second of phase-shifted time. getNormedEffectValue reads Tau,
 * PlayMode and LoadMode, which setParameterInternal stores, and picks one of three shapes. It can
 * be a plain load or unload over the whole second, or, with a " -> " load mode, a doubled-speed
 * first half followed by a second half that unloads or mirrors the first. The play direction is
 * held in a field between calls. Cloning and the parameter getters and setters carry the same
 * three settings through to the UI parameter list.
 */
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using LumosLIB.Tools;
using System;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect
{
    public class Capacitor : SinusEffect
    {
        #region Parameter Name definitions

        public const string TAU = "τ";
        public const string LOADTIME = "Load Time";
        public const string PLAYMODE = "Play Mode";
        public const string PM_NORMAL = "Normal";
        public const string PM_REVERSE = "Reverse";
        public const string PM_BOUNCE = "Bounce";
        public const string LOADMODE = "Load Mode";
        public const string LM_LOAD = "Load";
        public const string LM_UNLOAD = "Unload";
        public const string INVERT = "INV";
        public const string ARROW = " -> ";

        #endregion Parameter Name definitions

        /// <summary>
        /// Composite load modes. The " -&gt; " marks a two-part cycle and "INV" selects the
        /// mirrored second half. getNormedEffectValue detects both by substring, and the parts
        /// before and after the arrow by StartsWith and EndsWith.
        /// </summary>
        public const string LM_LOAD_UNLOAD = LM_LOAD + ARROW + LM_UNLOAD;
        public const string LM_LOAD_INVLOAD = LM_LOAD + ARROW + INVERT + LM_LOAD;
        public const string LM_UNLOAD_INVUNLOAD = LM_UNLOAD + ARROW + INVERT + LM_UNLOAD;

        private static readonly ILumosLog log =
            LumosLogger.getInstance(typeof(Capacitor));

        [UpdateParameterAttribute(true, false)]
        public Object Tau { get; set; }

        [UpdateParameterAttribute(true, false)]
        public String PlayMode { get; set; }

        [UpdateParameterAttribute(true, false)]
        public String LoadMode { get; set; }

        /// <summary>
        /// Defaults are a τ of 0.1, normal play, and a load followed by an unload in each cycle.
        /// </summary>
        public Capacitor()
            : this(0.1, PM_NORMAL, LM_LOAD_UNLOAD)
        {
        }

        /// <summary>
        /// Set from PlayMode on each evaluation; a PlayMode other than Normal or Reverse leaves
        /// whatever value an earlier call stored.
        /// </summary>
        private Boolean reverse = false;
        private bool load_unload = false;


        /// <summary>
        /// The base receives the fixed values 100, 1 and 0, not anything taken from the arguments.
        /// </summary>
        protected Capacitor(Object Tau, String PlayMode, String LoadMode)
            : base(100d, 1d, 0d)
        {
            this.Tau = Tau;
            this.PlayMode = PlayMode;
            this.LoadMode = LoadMode;            
        }

        protected override double getNormedEffectValue(double timeInMsAbsolut)
        {
            double Value = 0;

            // For "Load" or "Unload" both flags are false and only the first-half branch is ever
            // reached. "Load -> Unload" sets only FullLoadUnload, and the two INV modes set both
            // flags.
            bool FullLoadUnload = LoadMode.Contains(ARROW);
            bool Invert = LoadMode.Contains(INVERT);

            try
            {
                
                // AKTUELLE ZEIT + Zeitversatz                        
                double timeInMs = timeInMsAbsolut +
                    FannedValueManager.ToDouble(this.Phase, "Hz") / 360d * 1000d;       // [ms] // PHASE umgerechnet auf 1 Sekunde
                // Phase in degrees becomes a shift of phase/360 of a second, so 90° adds 250 ms. t
                // is then the fraction of the current second: 3750 ms gives 0.75. A negative time
                // gives a negative t.
                double t = (timeInMs / 1000d) % 1d;

                // Play-Modus
                
                if (PlayMode == PM_NORMAL)
                {
                    reverse = false;
                }
                else if (PlayMode == PM_REVERSE)
                {
                    reverse = true;
                }

                // In two-part modes t runs over [0, 2). Values up to 1 form the first half and
                // values above 1 the second, each played in half a second; exactly 1 still counts
                // as the first half.
                if (FullLoadUnload) t = t * 2; // Verdoppeln der Geschwindigkeit

                // t für 0-1
                if (t <= 1)
                {
                    if (reverse)
                    {
                        t = Math.Min(1, Math.Max(0, 1d - t));
                    }

                    // With τ = 0.1 and t = 0.3, e^(−3) ≈ 0.05, so result ≈ 0.95. A larger τ gives
                    // a slower rise.
                    double result = 1 - Math.Pow(Math.E, -t / FannedValueManager.ToDouble(Tau, "Hz"));

                    // "Unload" and "Unload -> INVUnload" start with the falling curve e^(−t/τ);
                    // every other mode starts with the rising one.
                    if (LoadMode.StartsWith(LM_UNLOAD))
                        Value = Math.Abs(1 - result);
                    else
                        Value = result;
                }

                // t für 1-2
                else
                {

                    // Brings t back into [0, 1) for the second half.
                    t %= 1d;

                    if (!Invert)
                    {

                        if (reverse)
                        {
                            t = Math.Min(1, Math.Max(0, 1d - t));
                        }

                        // Without INV the second half always falls as e^(−t/τ), so "Load ->
                        // Unload" rises for half a second and then decays.
                        double result = 1 - Math.Pow(Math.E, -t / FannedValueManager.ToDouble(Tau, "Hz"));

                        Value = Math.Abs(1 - result);
                    }
                    else  // invert
                    {
                        // The INV branch always runs time backwards, whatever PlayMode says, so
                        // the second half mirrors the first in time.
                        t = Math.Min(1, Math.Max(0, 1d - t));
                        double result = 1 - Math.Pow(Math.E, -t / FannedValueManager.ToDouble(Tau, "Hz"));


                        // "Load -> INVLoad" uses the rising curve on reversed time, and "Unload ->
                        // INVUnload" uses the falling one.
                        if (!LoadMode.EndsWith(LM_UNLOAD))
                            Value = Math.Abs(result);
                        else
                            Value = Math.Abs(1 - result);

                    }
                }
                                                

                // The final clamp keeps the output within [0, 1].
                return Math.Min(1, Math.Max(0, Math.Abs(Value)));
            }
            catch (Exception e)
            {
                // Any exception, for example from converting Phase or Tau, is logged with the
                // partly computed Value, and the method returns 0.
                log.Error("Effect " + Name + " exepeted getNormedEffectValue: " + Value + " Tau: " + Tau, e, this);
            }

            return 0;
        }

        #region ICloneable-Implementierung

        /// <summary>
        /// Copies the three curve settings plus Amplitude, Frequency and Phase. The reverse flag is
        /// not copied; the next evaluation in Normal or Reverse mode sets it again.
        /// </summary>
        protected override AbstractFrequentFunctionEffect cloneAbstractFrequentFunctionEffect()
        {
            Capacitor newEffekt = new Capacitor(this.Tau, this.PlayMode, this.LoadMode);
            newEffekt.Amplitude = this.Amplitude;
            newEffekt.Frequency = this.Frequency;
            newEffekt.Phase = this.Phase;
            return newEffekt;
        }

        #endregion ICloneable-Implementierung

        #region IAttachable-Implementierung

        public override String Name
        {
            get
            {
                return "Capacitor";
            }
        }

        protected override ILumosLog Log
        {
            get { return log; }
        }

        protected override IEnumerable<AttachableParameter> ParametersInternal
        {
            get
            {
                // Appends three parameters to the inherited list. These are Load Time, which holds
                // Tau within 0.01 to 1, Play Mode with a fixed choice list, and Load Mode offering
                // the two single and three composite modes.
                return base.ParametersInternal.Append(
                    new AttachableParameter(LOADTIME, TAU, typeof(NumericFannedValue)) { LowerBound = 0.01, UpperBound = 1d },
                    new AttachableParameter(PLAYMODE, null, typeof(String), new Object[] { PM_NORMAL, PM_REVERSE }),
                    new AttachableParameter(LOADMODE, null, typeof(String), new Object[] { LM_LOAD, LM_UNLOAD, LM_LOAD_UNLOAD, LM_LOAD_INVLOAD, LM_UNLOAD_INVUNLOAD })
                    );
            }
        }

        protected override bool setParameterInternal(String name, Object value)
        {
            // Load Time accepts a fanned numeric value or a plain Double and stores it in
            // value-instance form. Names or value types not matched here are passed to the base
            // class.
            if (name.Equals(LOADTIME) && (value is NumericFannedValue || value is Double))
            {
                Tau = FannedValueManager.getInstance().convertToValueInstance(value);
                return true;
            }
            else if (name.Equals(PLAYMODE) && value is String)
            {
                PlayMode = (String)value;
                return true;
            }
            else if (name.Equals(LOADMODE) && value is String)
            {
                LoadMode = (String)value;
                return true;
            }
            else
                return base.setParameterInternal(name, value);

        }

        protected override Object getParameterInternal(String name)
        {
            if (name.Equals(LOADTIME))
            {
                try
                {
                    // Returns Tau wrapped as a container instance for the UI; if that conversion
                    // throws, the stored object is returned as it is.
                    return FannedValueManager.getInstance().convertToContainerInstance(Tau, Lumos.GUI.UICustomization.EUiValueType.UI_TYPE_DEFAULT);
                }
                catch
                {
                    return this.Tau;
                }
            }
            else if (name.Equals(PLAYMODE))
            {
                return PlayMode;
            }
            else if (name.Equals(LOADMODE))
            {
                return LoadMode;
            }
            else
                return base.getParameterInternal(name);

        }

        #endregion IAttachable-Implementierung
    }
}
