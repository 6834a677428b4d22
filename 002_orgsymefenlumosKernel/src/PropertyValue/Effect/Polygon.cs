/*
 * Moves a 2D point around the outline of a regular polygon. It runs straight from corner to
 * corner, with equal time on each side, and can rotate the whole shape. Setting Corners builds and
 * caches a table of unit-circle corner points. GetXY interpolates along that table;
 * getEffectVector2D and GetPictureData both call it and then rotate the point by the Index angle.
 * getEffectVector2D also adds the phase shift and a continuous rotation at RotationFrequency. The
 * parameter list, setter and getter map UI parameter names onto the properties, and
 * SetInitialValuesFromUsingContext sizes the amplitudes from a Position property's bounds.
 */
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.PropertyType;
using System;
using System.Collections.Generic;
using System.Drawing;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect
{
    public class Polygon : Abstract2DFrequentFunctionEffect
    {
        #region Konstanten

        #region Parameter

        private const Double default_Phase = 0;
        private const Double default_Index = 0;
        private const Double default_Corner = 4;
        private const Double default_RotationFrequency = 0;

        /// <summary>
        /// The Index property is exposed to the UI under this "Indexing" name.
        /// </summary>
        protected const String INDEXROTATION = "Indexing";
        protected const String PARAMETER_Corners = "Corners";
        protected const String PARAMETER_Amplitude_X = "Amplitude X";
        protected const String PARAMETER_Amplitude_Y = "Amplitude Y";
        protected const String PARAMETER_Index = "Index";
        protected const String PARAMETER_RotationFrequency = "RotationFrequency";

        #endregion Parameter
        #endregion Konstanten

        public virtual bool IsHypozykloide
        {
            get
            {
                return false;
            }
        }

        #region Private Felder
        private static readonly ILumosLog log =
           LumosLogger.getInstance(typeof(Polygon));

        #endregion

        #region Eigenschaften

        [UpdateParameterAttribute(true, false)]
        public Object Frequency { get; set; }

        [UpdateParameterAttribute(true, false)]
        public Object RotationFrequency { get; set; }

        [UpdateParameterAttribute(true, false)]
        public Object Phase { get; set; }

        [UpdateParameterAttribute(true, false)]
        public Object Index { get; set; }

        /// <summary>
        /// The raw value as set; the usable corner count is its double value truncated to an int.
        /// </summary>
        private object _corners;

        [UpdateParameterAttribute(true, false)]
        public Object Corners
        {
            get { return _corners; }
            // Every set builds the unit-circle corner table for the new count; readers rebuild it
            // when the current count differs from the table length.
            set
            {
                // A null value, or a count that truncates below 2 (1.9 becomes 1), throws;
                // otherwise the corner table is brought up to date.
                if (value == null) throw new NullReferenceException();
                _corners = value;
                var n = (int)FannedValueManager.ToDouble(Corners, "Hz");
                if (n <= 1) throw new IndexOutOfRangeException();
                EnsureCornerPoints(n);
            }
        }

        #endregion Eigenschaften

        #region Konstruktoren

        /// <summary>
        /// Defaults are amplitudes of 100, frequency 0.1, phase 0, index 0, four corners and no
        /// rotation.
        /// </summary>
        public Polygon()
            : this(100d, 100d, 0.1, default_Phase, default_Index, default_Corner, default_RotationFrequency)
        {
        }

        /// <summary>
        /// Unit-circle corner points for the current count, built by EnsureCornerPoints and read by
        /// GetXY.
        /// </summary>
        private PointF[] _cornerPoints = null;
        /// <summary>
        /// The base gets a new GUID string, so every instance, clones included, has its own.
        /// Corners is assigned last; it builds the corner table and throws for counts below 2.
        /// </summary>
        protected Polygon(Object amplitudeX, Object amplitudeY, Object frequency, Object phase, Object index, Object corners, Object rotationFrequency)
            : base(Guid.NewGuid().ToString())
        {
            AmplitudeX = amplitudeX;
            AmplitudeY = amplitudeY;
            Frequency = frequency;
            RotationFrequency = rotationFrequency;
            Phase = phase;
            Index = index;
            Corners = corners;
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
                return "Polygon";
            }
        }

        protected override ILumosLog Log
        {
            get { return log; }
        }

        protected override double[] getEffectVector2D(long timeInMs)
        {
            // Counts below 2 are raised to 2 here rather than thrown. The table is rebuilt only if
            // the count differs from its length.
            int n = Math.Max(2, (int)FannedValueManager.ToDouble(Corners, "Hz"));
            EnsureCornerPoints(n);

            // The time value from msDelta.Update drives both the position on the outline and the
            // continuous rotation below.
            var intTime = msDelta.Update(timeInMs, FannedValueManager.ToDouble(Frequency, "Hz"));
            var phase = FannedValueManager.ToDouble(Phase, "Hz");
            var rotFreq = FannedValueManager.ToDouble(RotationFrequency, "Hz");

            // Phase in degrees becomes a shift within the 1000-unit cycle, so 90° gives 250.
            double phaseOffset = 1000 * phase / 360;
            // Each side takes an equal share of the cycle. A square gets 250 per side, so position
            // 300 lies 20% of the way from corner 1 to corner 2.
            double sideDuration = 1000d / n;
            // GetXY returns y first and x second.
            double[] result = GetXY((intTime + phaseOffset) % 1000, sideDuration, n);
            double y = result[0];
            double x = result[1];

            // Index in degrees becomes radians, and RotationFrequency adds whole turns per 1000
            // units of time. With rotFreq 0.5, 2000 units add 2π.
            double index = FannedValueManager.ToDouble(Index, "Hz") * 2 * Math.PI / 360;
            if (rotFreq != 0) { index += intTime / 1000d * rotFreq * 2 * Math.PI; }
            // Rotates (x, y) counter-clockwise by the combined angle.
            double newX = x * Math.Cos(index) - y * Math.Sin(index);
            double newY = y * Math.Cos(index) + x * Math.Sin(index);
            return new Double[] { newX, newY };
        }

        /// <summary>
        /// Samples one full circuit of the outline for display, rotated by the negated Index angle
        /// only; Phase, Frequency and RotationFrequency do not enter.
        /// </summary>
        public sealed override double[,] GetPictureData(int dataCount)
        {
            double sin = -FannedValueManager.ToDouble(Index, "Hz") * 2 * Math.PI / 360;
            int n = Math.Max(2, (int)FannedValueManager.ToDouble(Corners, "Hz"));
            EnsureCornerPoints(n);
            double[,] ret = new double[2, dataCount];
            for (int i = 0; i < dataCount; i++)
            {
                // dataCount / n is integer division, so 100 samples and 4 corners give 25 samples
                // per side. p[0] is y and p[1] is x.
                double[] p = GetXY(i, dataCount / n, n);
                ret[0, i] = p[0] * Math.Cos(sin) + p[1] * Math.Sin(sin);
                ret[1, i] = p[1] * Math.Cos(sin) - p[0] * Math.Sin(sin);
            }
            return ret;

        }

        /// <summary>
        /// Interpolates linearly along the corner table. The integer part of time / sideDuration,
        /// taken modulo corners, picks the starting corner, and the fractional part sets the
        /// distance toward the next corner; after the last corner it wraps to corner 0. The table
        /// must already hold at least corners points, as EnsureCornerPoints arranges for the count
        /// it is given.
        /// </summary>
        public double[] GetXY(double time, double sideDuration, int corners)
        {
            try
            {
                var edge = (double)(time / sideDuration) % corners; // Ecke, in der wir uns befinden
                var edgem1 = edge - (int)edge;                          // Interpolationsfaktor innerhalb der Ecke

                var first = _cornerPoints[(int)(edge)];
                var second = (int)(edge) == corners - 1 ? _cornerPoints[0] : _cornerPoints[(int)(edge) + 1];

                double diffX = second.X - first.X;
                double diffY = second.Y - first.Y;
                // Index 0 holds Y and index 1 holds X.
                var p = new double[] { first.Y + diffY * edgem1, first.X + diffX * edgem1 };

                return p;
            }
            catch (Exception e)
            {
                // Any failure, such as an index outside the table, is logged and (0, 0) is
                // returned.
                log.Error("", e);
            }

            return new double[2];
        }

        /// <summary>
        /// Rebuilds only when the count changed. For even n the corners sit at (2i + 1)π/n, so a
        /// square has corners at 45°, 135°, 225° and 315°, with flat top and bottom sides. For odd
        /// n the first corner sits at angle 0, the point (1, 0).
        /// </summary>
        private void EnsureCornerPoints(int n)
        {
            if (_cornerPoints != null && _cornerPoints.Length == n) return;
            var points = new PointF[n];
            for (var i = 0; i < n; i++)
            {
                if (n % 2 == 0)
                {
                    points[i] = new PointF((float)Math.Cos(((2 * i + 1) * Math.PI) / n),
                        (float)Math.Sin(((2 * i + 1) * Math.PI) / n));
                }
                else
                {
                    points[i] = new PointF((float)Math.Cos(((2 * i) * Math.PI) / n),
                        (float)Math.Sin(((2 * i) * Math.PI) / n));
                }
            }
            _cornerPoints = points;
        }

        #region ICloneable-Implementierung

        /// <summary>
        /// Rebuilds through the protected constructor from the current values; the Corners setter
        /// rebuilds the corner table and a new GUID is drawn.
        /// </summary>
        protected override AbstractEffect cloneAbstractEffect()
        {
            Polygon newEffekt = new Polygon(this.AmplitudeX, this.AmplitudeY, this.Frequency, this.Phase, this.Index, this.Corners, this.RotationFrequency);
            return newEffekt;
        }

        #endregion ICloneable-Implementierung

        /// <summary>
        /// Builds the whole list itself rather than extending the inherited one.
        /// </summary>
        protected override IEnumerable<AttachableParameter> ParametersInternal
        {
            get
            {
                var frequency = new AttachableParameter(FREQUENCY, null, typeof(NumericFannedValue))
                {
                    LowerBound = 0.001,
                    UpperBound = 15.0,
                    ValueType = Lumos.GUI.UICustomization.EUiValueType.UI_TYPE_FREQUENCY
                };
                frequency.UpperBoundObject.OnlyFader = true;
                var corners = new AttachableParameter(PARAMETER_Corners, null, typeof(NumericFannedValue))
                {
                    LowerBound = 2d,
                    UpperBound = 15.0,
                };
                corners.UpperBoundObject.OnlyFader = true;
                var rotFreq = new AttachableParameter(PARAMETER_RotationFrequency, null, typeof(NumericFannedValue))
                {
                    LowerBound = 0.0,
                    UpperBound = 1.0,
                };
                rotFreq.UpperBoundObject.OnlyFader = true;

                // Amplitude bounds default to ±90, or follow the filter bounds of the Position
                // property this effect is used on, when it has them.
                var lowerBound = new Position(-90, -90);
                var upperBound = new Position(90, 90);

                if (this.UsingPropertyContext != null && this.UsingPropertyContext.ValueType == typeof(Position) && this.UsingPropertyContext.HasFilterBounds)
                {
                    lowerBound = (Position)this.UsingPropertyContext.LowerBound;
                    upperBound = (Position)this.UsingPropertyContext.UpperBound;
                }
                var list = new List<AttachableParameter>
                {
                    new AttachableParameter(PARAMETER_Amplitude_X, null, typeof (NumericFannedValue))
                    {
                        LowerBound = lowerBound.Pan,
                        UpperBound = upperBound.Pan
                    },
                    new AttachableParameter(PARAMETER_Amplitude_Y, null, typeof (NumericFannedValue))
                    {
                        LowerBound = lowerBound.Tilt,
                        UpperBound = upperBound.Tilt
                    },
                    frequency,
                    new AttachableParameter(PHASE, "°", typeof(NumericFannedValue))
                    {
                        LowerBound = 0d,
                        UpperBound = 1080d,
                        ValueType = Lumos.GUI.UICustomization.EUiValueType.UI_TYPE_ANGLE_DMA
                    },
                     new AttachableParameter(INDEXROTATION, "°", typeof(NumericFannedValue))
                    {
                        LowerBound = 0d,
                        UpperBound = 360d,
                        ValueType = Lumos.GUI.UICustomization.EUiValueType.UI_TYPE_ANGLE_DMA
                    },
                     corners,
                     rotFreq
                };
                return list;
            }
        }

        protected override Boolean setParameterInternal(String name, Object value)
        {
            // Values that cannot be converted, and names not in the switch, are passed to the base
            // class. A Corners value that truncates below 2 throws from the setter instead of
            // returning false.
            if (FannedValueManager.getInstance().canConvertToValueInstance(value))
            {
                var newValue = FannedValueManager.getInstance().convertToValueInstance(value);
                switch (name)
                {
                    case PARAMETER_Amplitude_X:
                        AmplitudeX = newValue;
                        return true;
                    case PARAMETER_Amplitude_Y:
                        AmplitudeY = newValue;
                        return true;
                    case FREQUENCY:
                        Frequency = newValue;
                        return true;
                    case PHASE:
                        Phase = newValue;
                        return true;
                    case INDEXROTATION:
                        Index = newValue;
                        return true;
                    case PARAMETER_Corners:
                        Corners = newValue;
                        return true;
                    case PARAMETER_RotationFrequency:
                        RotationFrequency = newValue;
                        return true;
                    default:
                        break;
                }
            }
            return base.setParameterInternal(name, value);
        }


        protected override Object getParameterInternal(String name)
        {
            // A name not listed leaves result null, which is still passed through
            // convertToContainerInstance.
            object result = null;
            switch (name)
            {
                case PARAMETER_Amplitude_X:
                    result = AmplitudeX;
                    break;
                case PARAMETER_Amplitude_Y:
                    result = AmplitudeY;
                    break;
                case FREQUENCY:
                    result = Frequency;
                    break;
                case PHASE:
                    result = Phase;
                    break;
                case INDEXROTATION:
                    result = Index;
                    break;
                case PARAMETER_Corners:
                    result = Corners;
                    break;
                case PARAMETER_RotationFrequency:
                    result = RotationFrequency;
                    break;
                default:
                    break;
            }
            return FannedValueManager.getInstance().convertToContainerInstance(result, Lumos.GUI.UICustomization.EUiValueType.UI_TYPE_DEFAULT);

        }

        /// <summary>
        /// For a Position property with filter bounds, each amplitude starts at half its range, so
        /// a pan range of −270 to 270 gives 270.
        /// </summary>
        protected override void SetInitialValuesFromUsingContext()
        {
            base.SetInitialValuesFromUsingContext();
            if (this.UsingPropertyContext.ValueType == typeof(Position) && this.UsingPropertyContext.HasFilterBounds)
            {
                Position upper = (Position)this.UsingPropertyContext.UpperBound;
                Position lower = (Position)this.UsingPropertyContext.LowerBound;
                setUsingTypeParameter(PARAMETER_Amplitude_X, (upper.Pan - lower.Pan) / 2d);
                setUsingTypeParameter(PARAMETER_Amplitude_Y, (upper.Tilt - lower.Tilt) / 2d);
            }
        }

        public override double PeriodicTime
        {
            get
            {
                try
                {
                    // The cycle length in ms is 1000 divided by the frequency in Hz, so 0.1 Hz
                    // gives 10000 ms. A conversion exception gives 0.
                    return 1000d / FannedValueManager.ToDouble(this.Frequency, "Hz");
                }
                catch { }

                return 0;
            }
        }

        #endregion IAttachable-Implementierung
    }
}
