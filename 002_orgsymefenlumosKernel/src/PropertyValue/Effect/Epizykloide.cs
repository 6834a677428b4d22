/*
 * Moves a point along an epicycloid, hypocycloid or trochoid curve as a 2D effect, scaled to
 * roughly the range -1..1. Three virtual flags choose which formula GetX and GetY use. With all
 * flags false, as in this class, the plain epicycloid is drawn; subclasses pick another shape by
 * overriding one flag. At runtime getEffectVector2D turns time into a curve angle, computes both
 * coordinates and rotates them by the Indexing angle. GetPictureData samples the same formulas
 * over enough turns to close the curve, and Periodic and PeriodicTime give that number of turns
 * and how long they last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.Scene.Fanning;
using Lumos.GUI.UICustomization;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect
{
    public class Epizykloide : Abstract2DFrequentFunctionEffect
    {

        private const double default_Phase = 0.00;
        private const double default_Indexrotation = 0.00;
        private const double default_R = 5.00;
        private const double default_r = 2.00;
        private const double default_a = 0.0;

        protected const string INDEXROTATION = "Indexing";
        protected const string PARAMETER_R = "R";
        protected const string PARAMETER_r = "r";
        protected const string PARAMETER_a = "a";

        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(Epizykloide));



        /// <summary>
        /// GetX and GetY test these in the order Hypozykloide, Hypotrochoide, Epitrochoid, so the
        /// first true flag wins. ParametersInternal also uses the two trochoid flags to decide
        /// whether the a parameter is offered.
        /// </summary>
        public virtual Boolean IsHypozykloide { get { return false; } }
        public virtual Boolean IsHypotrochoide { get { return false; } }
        public virtual Boolean IsEpitrochoid { get { return false; } }
     

        [UpdateParameter(true, false)]
        public Object Frequency { get; set; }

        [UpdateParameter(true, false)]
        public Object Phase { get; set; }

        [UpdateParameter(true, false)]
        public Object Indexrotation { get; set; }

        [UpdateParameter(true, false)]
        public Object Public_R { get; set; }



        [UpdateParameter(true, false)]
        public Object Public_r { get; set; }


        [UpdateParameter(true, false)]
        public Object Public_a { get; set; }


        /// <summary>
        /// The defaults give amplitude 100 on both axes, 0.1 Hz, and an epicycloid with R=5 and
        /// r=2, which Periodic closes after 2 turns.
        /// </summary>
        public Epizykloide()
            : this(100.0, 100.0, 0.1, default_Phase, default_Indexrotation, default_R, default_r, default_a)
        {
        }

        /// <summary>
        /// Each instance gets a fresh Guid string as its base id, and that includes instances made
        /// by cloneAbstractEffect.
        /// </summary>
        protected Epizykloide(Object amplitudeX, Object amplitudeY, Object frequency, Object phase, Object indexrotation, Object R, Object r, Object a)
            : base(Guid.NewGuid().ToString())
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

        public override string Name
        {
            get { return "Epizykloide"; }
        }

        protected override ILumosLog Log
        {
            get { return log; }
        }


        protected override double[] getEffectVector2D(long timeInMs)
        {

            // GetX and GetY count every 1000 units of t as one full turn of the curve angle, so t
            // must be on that scale.
            double t = msDelta.Update(timeInMs, FannedValueManager.ToDouble(Frequency, "Hz"));

            // R, r and a go unchanged into GetX and GetY. Both of those divide by a sum of these
            // values, so scaling all three by the same factor leaves the output unchanged, apart
            // from the clamping.
            double R = FannedValueManager.ToDouble(Public_R, "Hz"); 
            double r = FannedValueManager.ToDouble(Public_r, "Hz"); 
            double a = FannedValueManager.ToDouble(Public_a, "Hz"); 

            double x = GetX(R, r, a, t);
            double y = GetY(R, r, a, t);

            // Rotation des Bildes um bestimmte Grande umdrehung der Masse
            double n = FannedValueManager.ToDouble(Indexrotation, "Hz") * 2 * Math.PI / 360.0;

            // Rotate Vector
            double xNew = (x * Math.Cos(n) - y * Math.Sin(n));
            double yNew = (y * Math.Cos(n) + x * Math.Sin(n));

            // The pair is the curve point rotated counterclockwise by n. For example, at an
            // Indexing of 90°, the point (1, 0) becomes (0, 1).
            return new double[]
                     {
                     
                     xNew,
                     yNew
                     };


            
        }
        /// <summary>
        /// Samples dataCount points of the whole figure for a preview and returns them as a
        /// 2×dataCount array. With dataCount 0 the loop never runs and an empty array comes back.
        /// </summary>
        public sealed override double[,] GetPictureData(int dataCount)
        {
 
            double R = FannedValueManager.ToDouble(Public_R, "Hz");
            double r = FannedValueManager.ToDouble(Public_r, "Hz");
            double a = FannedValueManager.ToDouble(Public_a, "Hz");

            // coef is the number of turns to sample. For R=5 and r=2, Periodic is 2 and 10r is 20,
            // so coef is 2. When Periodic is infinite, 10r caps it; for example r=1.5 gives 15
            // turns.
            double coef = Math.Min(10 * r,Periodic);

            double[,] data = new double[2, dataCount];

            // The Indexing angle is negated here. Row 0 is then filled from the y-based expression
            // and row 1 from the x-based one, so this preview's axis order and rotation sense are
            // not those of getEffectVector2D. Changing either method therefore means checking
            // both.
            double n = -FannedValueManager.ToDouble(Indexrotation, "Hz") * 2 * Math.PI / 360.0;

            double x;
            double y;
            int n_index = 0;
            while (n_index < dataCount)
            {


                // Index i maps to t = i/dataCount·1000·coef, so the angle runs from 0 to just
                // under coef turns. For example, with dataCount 100 and coef 2, i=50 gives t=1000,
                // which is one full turn.
                x = GetX(R, r, a, ((double)n_index / (double)dataCount) * 1000.0 * coef);
                y = GetY(R, r, a, ((double)n_index / (double)dataCount) * 1000 * coef); 

                data[0, n_index] = (y) * Math.Cos(n) + (x) * Math.Sin(n);
                data[1, n_index] = (x) * Math.Cos(n) - (y) * Math.Sin(n); 
               
                n_index++;

            }

            return data;
        }

        /// <summary>
        /// The sum of the two terms is divided by chef, the largest size that sum can reach for the
        /// chosen shape (for example R+2r for the epicycloid), which keeps x within -1..1. For the
        /// epicycloid with R=5 and r=2 at angle 0: x = (7·1 − 2·1)/9 = 5/9 ≈ 0.56.
        /// </summary>
        public Double GetX(double R, double r, double  a, double t)
        {

            /*

             X-Werte für Hypozykloide:
(x = (R - r) * cos(((t / 1000) * 2 * PI)) + (r * cos(((R - r) / r) * ((t / 1000) * 2 * PI)))) / (abs(R - r) + r)

             */


            double chef = 1;
            
            // The angle is t/1000 full turns plus the Phase, which is given in degrees and
            // converted to radians. For example, t=250 with Phase 90 gives π/2 + π/2 = π.
            double vectorT = (t / 1000.0);

            vectorT *= 2 * Math.PI;

            vectorT += FannedValueManager.ToDouble(Phase, "Hz") * Math.PI / 180.0;

            double x = 0;

            if (IsHypozykloide)
            {
                chef = Math.Abs(R - r) + r;
                // Each cosine is multiplied by 1.005 and then clamped. As a result, any cosine
                // within about 5.7° of a peak reads as exactly ±1, which slightly flattens the
                // extremes. The inner angle factor divides by r, and ParametersInternal declares a
                // lower bound of 0.01 for r.
                x = (R - r) * LumosTools.Limit(Math.Cos(vectorT) * 1.005, -1, 1) + r * LumosTools.Limit(Math.Cos(((R - r) / r) * vectorT) * 1.005, -1, 1);
            }
            else if (IsHypotrochoide)
            {
                chef = Math.Abs(R - r) + a;
                x = (R - r) * LumosTools.Limit(Math.Cos(vectorT) * 1.005, -1, 1) + a * LumosTools.Limit(Math.Cos(((R - r) / r) * vectorT) * 1.005, -1, 1);
            }
            else if (IsEpitrochoid)
            {
                chef = R + r + a;
                x = (R + r) * LumosTools.Limit(Math.Cos(vectorT) * 1.005, -1, 1) - a * LumosTools.Limit(Math.Cos(((R + r) / r) * vectorT) * 1.005, -1, 1);
            }
            else
            {
                chef = R + r * 2;
                x = (R + r) * LumosTools.Limit(Math.Cos(vectorT) * 1.005, -1, 1) - r * LumosTools.Limit(Math.Cos(((R + r) / r) * vectorT) * 1.005, -1, 1);
            }



            x /= chef;

            return x;
        }
        /// <summary>
        /// Mirrors GetX with sines in place of cosines, and the second term is subtracted in every
        /// branch. The local named x holds the y value here.
        /// </summary>
        public Double GetY(double R, double r, double a, double t)
        {
            /*
            Y-Werte für Hypozykloide:
            (y = (R - r) * sin(((t / 1000) * 2 * PI)) - (r * sin(((R - r) / r) * ((t / 1000) * 2 * PI)))) / (abs(R - r) + r)    

            */
            double chef = 1;
            double vectorT = (t / 1000.0);
 
            vectorT *= 2 * Math.PI;

            vectorT += FannedValueManager.ToDouble(Phase, "Hz") * Math.PI / 180.0;

            double x = 0;

            if (IsHypozykloide)
            {
                chef = Math.Abs(R - r) + r;
                x = (R - r) * LumosTools.Limit(Math.Sin(vectorT) * 1.005, -1, 1) - r * LumosTools.Limit(Math.Sin(((R - r) / r) * vectorT) * 1.005, -1, 1);
            }
            else if (IsHypotrochoide)
            {
                chef = Math.Abs(R - r) + a;
                x = (R - r) * LumosTools.Limit(Math.Sin(vectorT) * 1.005, -1, 1) - a * LumosTools.Limit(Math.Sin(((R - r) / r) * vectorT) * 1.005, -1, 1);
            }
            else if (IsEpitrochoid)
            {
                chef = R + r + a;
                x = (R + r) * LumosTools.Limit(Math.Sin(vectorT) * 1.005, -1, 1) - a * LumosTools.Limit(Math.Sin(((R + r) / r) * vectorT) * 1.005, -1, 1);
            }
            else
            {
                chef = R + r * 2;
                x = (R + r) * LumosTools.Limit(Math.Sin(vectorT) * 1.005, -1, 1) - r * LumosTools.Limit(Math.Sin(((R + r) / r) * vectorT) * 1.005, -1, 1);
            }

            x /= chef;

            return x;
        }

        /// <summary>
        /// Always builds an Epizykloide from the current parameter objects. A subclass that does
        /// not override this method would therefore clone into a plain epicycloid.
        /// </summary>
        protected override AbstractEffect cloneAbstractEffect()
        {

            var clone = new Epizykloide(AmplitudeX, AmplitudeY, Frequency, Phase, Indexrotation, Public_R, Public_r, Public_a);
            return clone;
        }

        /// <summary>
        /// The a parameter is created only for the two trochoid forms; for the other shapes
        /// parametera stays null when it goes into the list. The list is passed through NotNull
        /// before it is returned.
        /// </summary>
        protected override IEnumerable<AttachableParameter> ParametersInternal
        {
            get
            {
                AttachableParameter frequency = new AttachableParameter(FREQUENCY, null, typeof(NumericFannedValue)) { LowerBound = 0.0, UpperBound = 15.0, ValueType = EUiValueType.Frequency};
                frequency.UpperBoundObject.OnlyFader = true;
                AttachableParameter parameterR = new AttachableParameter(PARAMETER_R, null, typeof(NumericFannedValue)) { LowerBound = 0.01, UpperBound = 15.0 };
                parameterR.UpperBoundObject.OnlyFader = true;
                AttachableParameter parameterr = new AttachableParameter(PARAMETER_r, null, typeof(NumericFannedValue)) { LowerBound = 0.01, UpperBound = 15.0 };
                parameterr.UpperBoundObject.OnlyFader = true;
                AttachableParameter parametera = null;
                if (IsEpitrochoid || IsHypotrochoide)
                {
                    parametera = new AttachableParameter(PARAMETER_a, null, typeof(NumericFannedValue)) { LowerBound = 0.00, UpperBound = 15.0 };
                    parametera.UpperBoundObject.OnlyFader = true;
                }

                Position minPosition = new Position(-90, -90);
                Position maxPosition = new Position(90, 90);

                // When the property using this effect is a Position with filter bounds, the
                // amplitude ranges follow its pan and tilt bounds instead of the default ±90.
                if (((UsingPropertyContext != null && UsingPropertyContext.ValueType == typeof(Position)) && UsingPropertyContext.HasFilterBounds))
                {
                    minPosition = (Position)UsingPropertyContext.LowerBound;
                    maxPosition = (Position)UsingPropertyContext.UpperBound;
                }
                List<AttachableParameter> ret = new List<AttachableParameter>()
                {
                    new AttachableParameter(AMPLITUDE_X, null, typeof(NumericFannedValue)){ LowerBound = minPosition.Pan, UpperBound = maxPosition.Pan},
                    new AttachableParameter(AMPLITUDE_Y, null, typeof(NumericFannedValue)){ LowerBound = minPosition.Tilt, UpperBound = maxPosition.Tilt},
                    frequency,
                    new AttachableParameter(PHASE, "°", typeof(NumericFannedValue)) {  LowerBound = 0.0, UpperBound = 3*360.0, ValueType = EUiValueType.Angle},
                    new AttachableParameter(INDEXROTATION, "°", typeof(NumericFannedValue)) { LowerBound = 0.0, UpperBound = 360.0, ValueType = EUiValueType.Angle}, //Links rum

                    parameterR,
                    parameterr,
                    parametera
                };

                return ret.NotNull();
            }
        }

        /// <summary>
        /// A value is stored only if FannedValueManager can convert it, and the converted instance
        /// then replaces the earlier object. Names not matched here, and values that cannot be
        /// converted, go to the base implementation.
        /// </summary>
        protected override bool setParameterInternal(string name, Object value)
        {
            if (FannedValueManager.getInstance().canConvertToValueInstance(value)){
                IFannedValue val = FannedValueManager.getInstance().convertToValueInstance(value);
                switch (name)
                {
                    case AMPLITUDE_X:
                        AmplitudeX = val;
                        return true;


                    case AMPLITUDE_Y:
                        AmplitudeY = val;
                        return true;


                    case FREQUENCY:
                        Frequency = val;
                        return true;

                    case PHASE:
                        Phase = val;
                        return true;

                    case INDEXROTATION:
                        Indexrotation = val;
                        return true;

                    case PARAMETER_R:
                        Public_R = val;
                        return true;

                    case PARAMETER_r:
                        Public_r = val;
                        return true;


                    case PARAMETER_a:
                        Public_a = val;
                        return true;

                        

                }
            }
            return base.setParameterInternal(name, value);
        }

        /// <summary>
        /// For a name that is not matched, result stays null and is still passed to
        /// convertToContainerInstance.
        /// </summary>
        protected override Object getParameterInternal(string name)
        {
            Object result = null;

            switch (name)
            {
                case AMPLITUDE_X:
                    result = AmplitudeX;
                    break;

                case AMPLITUDE_Y:
                    result = AmplitudeY;
                    break;

                case FREQUENCY:
                    result = Frequency;
                    break;

                case PHASE:
                    result = Phase;
                    break;

                case INDEXROTATION:
                    result = Indexrotation;
                    break;

                case PARAMETER_R:
                    result = Public_R;
                    break;

                case PARAMETER_r:
                    result = Public_r;
                    break;

                case PARAMETER_a:
                    result = Public_a;
                    break;

            }


            return FannedValueManager.getInstance().convertToContainerInstance(result);

        }

        /// <summary>
        /// For a bounded Position, each amplitude starts at half its range. For example, pan bounds
        /// of -270..270 give AmplitudeX 270.
        /// </summary>
        protected override void SetInitialValuesFromUsingContext()
        {
            base.SetInitialValuesFromUsingContext();

            if ((UsingPropertyContext.ValueType == typeof(Position)) && UsingPropertyContext.HasFilterBounds)
            {
                Position max = (Position)UsingPropertyContext.UpperBound;
                Position min = (Position)UsingPropertyContext.LowerBound;

                setUsingTypeParameter(AMPLITUDE_X, (max.Pan - min.Pan) / 2.0);
                setUsingTypeParameter(AMPLITUDE_Y, (max.Tilt - min.Tilt) / 2.0);

            }
        }


        /// <summary>
        /// Gives the milliseconds the curve takes to close: 1000/frequency × Periodic turns. For
        /// example, 0.1 Hz with Periodic 2 gives 20000 ms. A curve that never closes reports
        /// int.MaxValue, and an exception in the try block returns 0.
        /// </summary>
        public sealed override double PeriodicTime
        {
            get 
            {
                double count = Periodic;
                if ( double.IsPositiveInfinity(count))
                {
                    return int.MaxValue;
                }
                else
                {
                    try
                    {
                        return (1000.0 / FannedValueManager.ToDouble(Frequency, "Hz") * count);
                    }
                    catch
                    {
                        return 0;
                    }

                }

            }
        }



        /// <summary>
        /// Counts the outer turns until the curve closes. A whole ratio R/r gives 1 (for example
        /// 5/1). Whole R and r with a fractional ratio give r (R=5 and r=2 give 2). Any other input
        /// gives infinity (for example R=2.5, r=1). The value of a does not affect the result.
        /// </summary>
        public Double Periodic
        {
            get
            {
                double r_larger = FannedValueManager.ToDouble(Public_R, "Hz");
                double r_smaller = FannedValueManager.ToDouble(Public_r, "Hz");
                double a = FannedValueManager.ToDouble(Public_a, "Hz");

                double div = (r_larger / r_smaller);
                
                if ((div % 1.0) == 0.0)
                {
                    //Leicht,wenn 5 / 1 geht es ohne Probleme...
                    return 1;
                }
                else
                {
                    if ((r_larger % 1.0) == 0 && (r_smaller % 1.0) == 0)
                        return r_smaller;
                    else
                    {
                        return double.PositiveInfinity;
                    }
                }

            }
        }
    }
}
