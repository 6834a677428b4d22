/*
 * Builds a color matrix in which each cell combines a row wave and a column wave, one pair driving
 * intensity and one pair driving color. processMatrix spreads each fanned phase and amplitude over
 * the rows or columns with GetAbsolutePhaseValues. It writes each entry into the wave effect's
 * Phase and samples the wave at time l. The samples become a row color and a column color, whose
 * per-channel maximum is mixed with the fill color. Waves are chosen by name through the parameter
 * interface, where an empty entry stands for the constant NullEffect, and SpeedInternal copies the
 * speed into every wave's Frequency.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Timers;
using Lumos.GUI.UICustomization;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Effect;
using org.symefen.lumos.Kernel.Scene.Fanning;
using log4net;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
    /// <summary>
    /// Holds four wave effects, each paired with a fanned phase and a fanned amplitude.
    /// processMatrix overwrites the Phase of these effect objects for each row or column, so after
    /// a frame each one keeps the phase of the last row or column it sampled.
    /// </summary>
    public class MxConverter : AbstractMxEffect
    {
        /// <summary>
        /// One logger shared by all instances; handed to the base class through the Log override
        /// and used by the catch blocks below.
        /// </summary>
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(MxConverter));
        
        /// <summary>
        /// Sampled once per row; its first vector element, scaled by the row amplitude, becomes the
        /// intensity share of that row's color.
        /// </summary>
        [UpdateParameterAttribute(true)]
        public AbstractFrequentFunctionEffect RowIntensity { get; set; }

        /// <summary>
        /// Spread over the rows by GetAbsolutePhaseValues; each row's entry is written into
        /// RowIntensity.Phase before the sample is taken.
        /// </summary>
        [UpdateParameterAttribute(true)]
        public NumericFannedValue RowIntensityPhase { get; set; }

        /// <summary>
        /// Spread over the rows like the phase; a row entry of 100 leaves the sample's share
        /// unscaled, and 50 halves it.
        /// </summary>
        [UpdateParameterAttribute(true)]
        public NumericFannedValue RowIntensityAmplitude { get; set; }

        /// <summary>
        /// Its scaled sample is the color share passed as the first argument of ColorTools.FromHSV
        /// for the row color.
        /// </summary>
        [UpdateParameterAttribute(true)]
        public AbstractFrequentFunctionEffect RowColor { get; set; }

        [UpdateParameterAttribute(true)]
        public NumericFannedValue RowColorPhase { get; set; }

        [UpdateParameterAttribute(true)]
        public NumericFannedValue RowColorAmplitude { get; set; }

        /// <summary>
        /// Same role as RowIntensity, but sampled once per column with the column phase and
        /// amplitude entries.
        /// </summary>
        [UpdateParameterAttribute(true)]
        public AbstractFrequentFunctionEffect ColumnIntensity { get; set; }

        [UpdateParameterAttribute(true)]
        public NumericFannedValue ColumnIntensityPhase { get; set; }

        [UpdateParameterAttribute(true)]
        public NumericFannedValue ColumnIntensityAmplitude { get; set; }

        /// <summary>
        /// Same role as RowColor, but per column; its scaled sample is the color share of the
        /// column color.
        /// </summary>
        [UpdateParameterAttribute(true)]
        public AbstractFrequentFunctionEffect ColumnColor { get; set; }

        [UpdateParameterAttribute(true)]
        public NumericFannedValue ColumnColorPhase { get; set; }

        [UpdateParameterAttribute(true)]
        public NumericFannedValue ColumnColorAmplitude { get; set; }

        /// <summary>
        /// The setter stores the value in the base Speed and then copies it into the Frequency of
        /// each non-null wave, so all four waves run at the same rate.
        /// </summary>
        [UpdateParameterAttribute(true)]
        public object SpeedInternal
        {
            get
            {
                return Speed;
            }
            set
            {
                Speed = value;
                if (RowIntensity != null)
                {
                    RowIntensity.Frequency = Speed;
                }
                if (RowColor != null)
                {
                    RowColor.Frequency = Speed;
                }
                if (ColumnIntensity != null)
                {
                    ColumnIntensity.Frequency = Speed;
                }
                if (ColumnColor != null)
                {
                    ColumnColor.Frequency = Speed;
                }
            }
        }

        /// <summary>
        /// Passed to mixColors as the first color for every cell, with the computed effect color as
        /// the second and a factor of 1.
        /// </summary>
        private Color FillColor = Color.Black;

        private Color EffectColor = Color.Blue;

        /// <summary>
        /// Display name; it is also concatenated into every log message of this class.
        /// </summary>
        public override string Name
        {
            get { return "Converter"; }
        }

        /// <summary>
        /// Only assigns references and copies nothing; cloneAbstractMxEffect depends on this to
        /// give the clone the same fanned-value objects. The base receives Speed and a null second
        /// argument.
        /// </summary>
        private MxConverter(object Speed, AbstractFrequentFunctionEffect RowIntensity,
                            NumericFannedValue RowIntensityPhase,
                            NumericFannedValue RowIntensityAmplitude, AbstractFrequentFunctionEffect RowColor,
                            NumericFannedValue RowColorPhase, NumericFannedValue RowColorAmplitude,
                            AbstractFrequentFunctionEffect ColumnIntensity,
                            NumericFannedValue ColumnIntensityPhase, NumericFannedValue ColumnIntensityAmplitude,
                            AbstractFrequentFunctionEffect ColumnColor, NumericFannedValue ColumnColorPhase,
                            NumericFannedValue ColumnColorAmplitude)
            : base(Speed, null)
        {
            this.RowIntensity = RowIntensity;
            this.RowColor = RowColor;
            this.ColumnIntensity = ColumnIntensity;
            this.ColumnColor = ColumnColor;
            this.RowIntensityPhase = RowIntensityPhase;
            this.RowIntensityAmplitude = RowIntensityAmplitude;
            this.RowColorPhase = RowColorPhase;
            this.RowColorAmplitude = RowColorAmplitude;
            this.ColumnIntensityPhase = ColumnIntensityPhase;
            this.ColumnIntensityAmplitude = ColumnIntensityAmplitude;
            this.ColumnColorPhase = ColumnColorPhase;
            this.ColumnColorAmplitude = ColumnColorAmplitude;
        }

        /// <summary>
        /// Defaults are speed 1.0, intensity waves set to NullEffect with phase 0 and amplitude
        /// 100, and color waves set to SinusEffect with amplitude 100 and a phase fanned with
        /// "&lt;" from 0 to 360. With four rows that phase expands to 0, 90, 180 and 270,
        /// offsetting the color wave by a quarter turn per row.
        /// </summary>
        public MxConverter()
            : this(
                1.0, new NullEffect(), NumericFannedValue.FromDouble(0.0, default(EUiValueType), null), NumericFannedValue.FromDouble(100.0, default(EUiValueType), null),
                new SinusEffect(), NumericFannedValue.FromOperatorAndValues("<", new object[] { 0.0, 360.0 }, default(EUiValueType), null),
                NumericFannedValue.FromDouble(100.0, default(EUiValueType), null),
                new NullEffect(), NumericFannedValue.FromDouble(0.0, default(EUiValueType), null), NumericFannedValue.FromDouble(100.0, default(EUiValueType), null),
                new SinusEffect(), NumericFannedValue.FromOperatorAndValues("<", new object[] { 0.0, 360.0 }, default(EUiValueType), null),
                NumericFannedValue.FromDouble(100.0, default(EUiValueType), null))
        {
        }

        /// <summary>
        /// The clone gets the same fanned-value objects, because the constructor only assigns the
        /// references. The wave effects are copied, so Phase and Frequency stay per instance.
        /// </summary>
        protected override AbstractMxEffect cloneAbstractMxEffect()
        {
            return new MxConverter(Speed, copyEffect(RowIntensity), RowIntensityPhase, RowIntensityAmplitude,
                                   copyEffect(RowColor), RowColorPhase, RowColorAmplitude,
                                   copyEffect(ColumnIntensity), ColumnIntensityPhase, ColumnIntensityAmplitude,
                                   copyEffect(ColumnColor), ColumnColorPhase, ColumnColorAmplitude);
        }

        /// <summary>
        /// Rebuilds an effect by looking up its Name again and copies Amplitude, Frequency and
        /// Phase onto the new instance. A null source stays null, and an empty Name yields a fresh
        /// NullEffect. If no instance comes back, the source itself is returned, so the original
        /// and the clone then share that effect.
        /// </summary>
        private AbstractFrequentFunctionEffect copyEffect(AbstractFrequentFunctionEffect source)
        {
            if (source == null)
            {
                return null;
            }
            AbstractFrequentFunctionEffect copy = getInstanceOrInternalEffects(source.Name);
            if (copy == null)
            {
                return source;
            }
            copy.Amplitude = source.Amplitude;
            copy.Frequency = source.Frequency;
            copy.Phase = source.Phase;
            return copy;
        }

        /// <summary>
        /// Supplies the class logger to the base class.
        /// </summary>
        protected override ILumosLog Log
        {
            get { return log; }
        }

        /// <summary>
        /// Publishes the base parameters, minus null entries and the base's own Speed entry. After
        /// them come this class's Speed, bounded 0 to 5 Hz as a floating value, and four groups,
        /// each made of an amplitude (0 to 100), a phase (0 to 1080 degrees) and an effect choice.
        /// </summary>
        protected override IEnumerable<AttachableParameter> ParametersInternal
        {
            get
            {
                IAttachableProvider effectProv = EffectManager.getInstance();

                // The choice list holds every attachable with cardinality 1 whose instance type is
                // AbstractFrequentFunctionEffect or derived from it, preceded by an empty entry.
                // That empty name maps back to NullEffect in getInstanceOrInternalEffects and
                // equals NullEffect.Name, so the selection round-trips through set and get.
                String[] effects = effectProv.AvailableAttachables
                                             .Where(
                                                 c =>
                                                 effectProv.getOperationsData(c).Cardinality == 1 &&
                                                 effectProv.getInstanceTypeForAttachable(c).isClassOrSubclass<AbstractFrequentFunctionEffect>()
                                             )
                                             .Select(c => c.Name)
                                             .Prepend(new[] { string.Empty })
                    .ToArray();

                var internalParameter = new List<AttachableParameter>
                {
                    new AttachableParameter("Speed", "Hz", typeof (NumericFannedValue))
                        {
                            LowerBound = 0.0,
                            UpperBound = 5.0, ValueType = EUiValueType.Floating
                        },
                    new AttachableParameter("Row Intensity Amplitude", null, typeof (NumericFannedValue))
                        {
                            LowerBound = 0.0,
                            UpperBound = 100.0
                        },
                    new AttachableParameter("Row Intensity Phase", "°", typeof (NumericFannedValue))
                        {
                            LowerBound = 0.0,
                            UpperBound = 1080.0,ValueType = EUiValueType.PhaseDeg
                        },
                    new AttachableParameter("Row Intensity Effect", null, typeof (String), effects),    
                    new AttachableParameter("Row Color Amplitude", null, typeof (NumericFannedValue))
                        {
                            LowerBound = 0,
                            UpperBound = 100.0
                        },
                    new AttachableParameter("Row Color Phase", "°", typeof (NumericFannedValue))
                        {
                            LowerBound = 0.0,
                            UpperBound = 1080.0,ValueType = EUiValueType.PhaseDeg
                        },
                    new AttachableParameter("Row Color Effect", null, typeof (String), effects),     
                    new AttachableParameter("Column Intensity Amplitude", null, typeof (NumericFannedValue))
                        {
                            LowerBound = 0,
                            UpperBound = 100
                        },
                    new AttachableParameter("Column Intensity Phase", "°", typeof (NumericFannedValue))
                        {
                            LowerBound = 0.0,
                            UpperBound = 1080.0,ValueType = EUiValueType.PhaseDeg
                        },
                    new AttachableParameter("Column Intensity Effect", null, typeof (String), effects),    
                    new AttachableParameter("Column Color Amplitude", null, typeof (NumericFannedValue))
                        {
                            LowerBound = 0,
                            UpperBound = 100
                        },
                    new AttachableParameter("Column Color Phase", "°", typeof (NumericFannedValue))
                        {
                            LowerBound = 0.0,
                            UpperBound = 1080.0,ValueType = EUiValueType.PhaseDeg
                        },
                    new AttachableParameter("Column Color Effect", null, typeof (String), effects)                   
                };




                // The base Speed entry is removed so that the one defined above, with its own
                // bounds and value type, is the only Speed offered.
                return base.ParametersInternal.Where(c => c != null && c.Name != "Speed").Concat(internalParameter);
            }
        }


        /// <summary>
        /// Turns a display name into a new effect instance. A null, empty or unknown name gives a
        /// NullEffect. Otherwise the first attachable with an exactly equal name is created through
        /// EffectManager and cast with as, so a created object of another type comes back as null.
        /// </summary>
        private AbstractFrequentFunctionEffect getInstanceOrInternalEffects(string name)
        {
            if (String.IsNullOrEmpty(name))
            {
                return new NullEffect();
            }
            IAttachableProvider effectCreator = EffectManager.getInstance();
            AttachableMetadata eff = effectCreator.AvailableAttachables
                                                  .FirstOrDefault(c => c.Name.Equals(name));
            if (eff == null)
            {
                return new NullEffect();
            }
            return effectCreator.createNewInstance(eff) as AbstractFrequentFunctionEffect;
        }

        /// <summary>
        /// Each branch needs both the exact name and the expected value type. A wrong type, an
        /// unknown name, or an exception thrown inside a branch (logged first) falls through to the
        /// base implementation.
        /// </summary>
        protected override bool setParameterInternal(String name, object value)
        {
            try
            {
                if (name.Equals("Row Intensity Amplitude") && value is NumericFannedValue)
                {
                    RowIntensityAmplitude = (NumericFannedValue) value;
                    return true;
                }
                if (name.Equals("Row Intensity Phase") && value is NumericFannedValue)
                {
                    RowIntensityPhase = (NumericFannedValue) value;
                    return true;
                }
                if (name.Equals("Row Color Amplitude") && value is NumericFannedValue)
                {
                    RowColorAmplitude = (NumericFannedValue) value;
                    return true;
                }
                if (name.Equals("Row Color Phase") && value is NumericFannedValue)
                {
                    RowColorPhase = (NumericFannedValue) value;
                    return true;
                }
                // Choosing an effect replaces the instance and resets its Amplitude to 100. Phase
                // is not set here because processMatrix sets it per row, and Frequency is not set
                // here either.
                if (name.Equals("Row Intensity Effect")  && value is String)
                {
                    RowIntensity = getInstanceOrInternalEffects((String) value);
                    RowIntensity.Amplitude = 100;
                    return true;
                }
                if (name.Equals("Row Color Effect")  && value is String)
                {
                    RowColor = getInstanceOrInternalEffects((String)value);
                    RowColor.Amplitude = 100;
                    return true;
                }
               
              
                // Column parameters mirror the row branches above, with the same name and type
                // checks.
                if (name.Equals("Column Intensity Amplitude") && value is NumericFannedValue)
                {
                    ColumnIntensityAmplitude = (NumericFannedValue) value;
                    return true;
                }
                if (name.Equals("Column Intensity Phase") && value is NumericFannedValue)
                {
                    ColumnIntensityPhase = (NumericFannedValue) value;
                    return true;
                }
                if (name.Equals("Column Color Amplitude") && value is NumericFannedValue)
                {
                    ColumnColorAmplitude = (NumericFannedValue) value;
                    return true;
                }
                if (name.Equals("Column Color Phase") && value is NumericFannedValue)
                {
                    ColumnColorPhase = (NumericFannedValue) value;
                    return true;
                }
                if (name.Equals("Column Intensity Effect") && value is String)
                {
                    ColumnIntensity = getInstanceOrInternalEffects((String)value);
                    ColumnIntensity.Amplitude = 100;
                    return true;
                }
                if (name.Equals("Column Color Effect") && value is String)
                {
                    ColumnColor = getInstanceOrInternalEffects((String)value);
                    ColumnColor.Amplitude = 100;
                    return true;
                }
            }
            catch (Exception exp)
            {
                log.Error("Effect " + this.Name + " exepted set Parameter Internal ", exp, this);
            }

            return base.setParameterInternal(name, value);
        }

        /// <summary>
        /// Amplitudes come back as stored. Phases are converted by FannedValueManager into a
        /// container with the PhaseDeg value type. Effects are reported by Name, which is the empty
        /// string for NullEffect and so matches the empty choice.
        /// </summary>
        protected override object getParameterInternal(String name)
        {
            try
            {
                if (name.Equals("Row Intensity Amplitude"))
                {
                    return RowIntensityAmplitude;
                }
                if (name.Equals("Row Intensity Phase"))
                {
                    return FannedValueManager.getInstance().convertToContainerInstance(RowIntensityPhase, EUiValueType.PhaseDeg);
                }
                if (name.Equals("Row Color Amplitude"))
                {
                    return RowColorAmplitude;
                }
                if (name.Equals("Row Color Phase"))
                {
                    return FannedValueManager.getInstance().convertToContainerInstance(RowColorPhase, EUiValueType.PhaseDeg);
                }
                if (name.Equals("Row Intensity Effect"))
                {
                    return RowIntensity.Name;
                }
                if (name.Equals("Row Color Effect"))
                {
                    return RowColor.Name;
                }
                if (name.Equals("Column Intensity Amplitude"))
                {
                    return ColumnIntensityAmplitude;
                }
                if (name.Equals("Column Intensity Phase"))
                {
                    return FannedValueManager.getInstance().convertToContainerInstance(ColumnIntensityPhase, EUiValueType.PhaseDeg);
                }
                if (name.Equals("Column Color Amplitude"))
                {
                    return ColumnColorAmplitude;
                }
                if (name.Equals("Column Color Phase"))
                {
                    return FannedValueManager.getInstance().convertToContainerInstance(ColumnColorPhase, EUiValueType.PhaseDeg);
                }
                if (name.Equals("Column Intensity Effect"))
                {
                    return ColumnIntensity.Name;
                }
                if (name.Equals("Column Color Effect"))
                {
                    return ColumnColor.Name;
                }
            }
            catch (Exception exp)
            {
                // Any failure in the branches is logged, and the base implementation is then asked
                // for the same name.
                log.Error("Effect " + this.Name + " exepeted get Parameter Internal", exp, this);
            }
          return base.getParameterInternal(name);

        }

        private object lookupEffect(String[] parts, int pointer)
        {
            if (parts.Length > pointer)
            {
            }
            return null;
        }

        /// <summary>
        /// Constant wave used for the empty effect choice: getNormedEffectValue returns 0.5 for
        /// every time, and its empty Name matches the empty entry of the choice list.
        /// </summary>
        private class NullEffect : AbstractFrequentFunctionEffect
        {
            private static readonly ILumosLog log = LumosLogger.getInstance(typeof (NullEffect));

            public NullEffect() : base(100.0, 0.0, 0.0)
            {
            }

            protected override double getNormedEffectValue(double timeInMsRelative)
            {
                return 0.5;
            }

            public override string Name
            {
                get { return ""; }
            }

            protected override ILumosLog Log
            {
                get { return log; }
            }

            protected override AbstractFrequentFunctionEffect cloneAbstractFrequentFunctionEffect()
            {
                // Returns a fresh instance without carrying over Amplitude, Frequency or Phase.
                return new NullEffect();
            }
        }

        private long GetTimeWithPhase(long timeInMsRelative,double Phase)
        {
            return timeInMsRelative + Convert.ToInt64((timeInMsRelative/1000.0) + FannedValueManager.ToDouble(Phase, "Hz")/360.0);
        }

        /// <summary>
        /// Expands a fanned value into count numbers, one per row or column. With operator "#" the
        /// listed values repeat in order, so values {10, 20} over five elements give 10, 20, 10,
        /// 20, 10. Otherwise the span between LB and HB is cut into count equal steps and the end
        /// bound is never reached: LB 0, HB 360 and count 4 give 0, 90, 180, 270.
        /// </summary>
        public double[] GetAbsolutePhaseValues(NumericFannedValue source, int count)
        {
            double[] res = new double[count];
           

            if (source.Operator == "#")
            {
                int j = 0;
                for (int i = 0; i < res.Length; i++, j++)
                {
                    // j wraps back to the first listed value once it runs past the end of Values,
                    // which makes the list repeat.
                    if (j == source.Values.Length)
                    {
                        j = 0;
                    }
                    res[i] = source.Values[j];
                }
                return res;
            }

            var LB = source.LB;
            var HB = source.HB;
            // Math.Abs keeps the step positive even when LB is above HB, so the direction comes
            // only from the operator. When count is 0 the step is not finite, but the loop writes
            // nothing and an empty array is returned.
            var distance = Math.Abs(LB - HB);
            var step = (distance / count);

            for (int i = 0; i < res.Length; i++)
            {
                switch (source.Operator)
                {
                    // ">" walks downward from HB; with LB 0, HB 360 and count 4 this gives 360,
                    // 270, 180, 90.
                    case ">":
                        res[i] = HB - step*i;
                        break;
                    default:
                        res[i] = LB + step*i;
                        break;
                }
            }

            return res;
        }




        /// <summary>
        /// Each wave's first vector element is divided by 50 and multiplied by the amplitude entry
        /// divided by 100. For example, a sample of 50 gives 1.0 at amplitude 100 and 0.5 at
        /// amplitude 50. Row values are computed once per row and reused for every column of that
        /// row.
        /// </summary>
        protected override bool processMatrix(Matrix input, out Matrix output, long l)
        {
            Color[,] WorkColors = new Color[input.Rows, input.Columns];

            try
            {


                // Row arrays are expanded once per frame, since they depend only on the fanned
                // values and the row count.
                double[] rowIPhase = GetAbsolutePhaseValues(RowIntensityPhase, input.Rows);
                double[] rowIAmplitude = GetAbsolutePhaseValues(RowIntensityAmplitude, input.Rows);

                double[] rowCPhase = GetAbsolutePhaseValues(RowColorPhase, input.Rows);
                double[] rowCAmplitude = GetAbsolutePhaseValues(RowColorAmplitude, input.Rows);

              

                for (int row = 0; row < input.Rows; row++)
                {
                     // The phase must be written into the shared effect object right before
                     // sampling. The same instance serves every row, so sampling first would
                     // return the previous row's phase.
                     RowIntensity.Phase = rowIPhase[row];
                                RowColor.Phase = rowCPhase[row];

                var perRowIP = RowIntensity.getEffectVector(l);
                                var  perRowI = ((perRowIP[0] / 50)) * ((rowIAmplitude[row] / 100));

                var perRowCP = RowColor.getEffectVector(l);
                var jpRowColor = ((perRowCP[0] / 50)) * ((rowCAmplitude[row] / 100));

                    // These arrays depend only on the column count and the fanned values, so every
                    // row gets the same column entries.
                    double[] colIPhase = GetAbsolutePhaseValues(ColumnIntensityPhase, input.Columns);
                    double[] colIAmplitude = GetAbsolutePhaseValues(ColumnIntensityAmplitude, input.Columns);

                    double[] colCPhase = GetAbsolutePhaseValues(ColumnColorPhase, input.Columns);
                    double[] colCAmplitude = GetAbsolutePhaseValues(ColumnColorAmplitude, input.Columns);


                    for (int column = 0; column < input.Columns; column++)
                    {
           // As with rows, the per-column phase is assigned before each sample because one effect
           // instance serves all columns.
           ColumnIntensity.Phase = colIPhase[column];
                        ColumnColor.Phase = colCPhase[column];

                        var perColIP = ColumnIntensity.getEffectVector(l);
                        var perColumn = ((perColIP[0] / 50)) * ((colIAmplitude[column] / 100));

                        var perColCP = ColumnColor.getEffectVector(l);
                        var perColumnColor = ((perColCP[0] / 50)) * ((colCAmplitude[column] / 100));

                        // The color share goes in as the first argument of FromHSV and the
                        // intensity share as the third; a null result is replaced by black.
                        var colorRow = ColorTools.FromHSV(jpRowColor,1, perRowI, 1, true) ?? Color.Black;
                        var colorCol = ColorTools.FromHSV(perColumnColor, 1, perColumn, 1, true) ?? Color.Black;

                  WorkColors[row, column] = Color.Black;

                        // Channels are combined by taking the maximum, with full opacity. For
                        // example, row (200, 0, 0) and column (50, 120, 0) give (200, 120, 0).
                        var eff =
                            Color.FromArgb(255 ,
                                Convert.ToInt32(Math.Max(colorCol.R, colorRow.R)),
                                  Convert.ToInt32(Math.Max(colorCol.G, colorRow.G)),
                                   Convert.ToInt32(Math.Max(colorCol.B, colorRow.B)));

                        // The combined color is mixed with FillColor by mixColors using a factor
                        // of 1.
                        WorkColors[row, column] = mixColors(FillColor, eff, 1);
                    }
                }

                rowIPhase = null;
                rowIAmplitude = null;
                rowCPhase = null;
                rowCAmplitude = null;
            }
            catch (Exception exp)
            {
                // The error is logged and then thrown again, so the caller sees the failure and no
                // output matrix is built.
                log.Error("Effect " + this.Name + " exepeted processMatrix", exp, this);
                throw exp;
            }

            // The output matrix is built from the filled array and has the same row and column
            // counts as the input.
            output = Matrix.FromColors(WorkColors);
            WorkColors = null;
            return true;
        }







    }
}
