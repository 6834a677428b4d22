/*
 * Produces a repeating value from a sine wave raised to the power Y with its sign kept. Options
 * shift it to a cosine and rescale it into 0..1. The base class holds amplitude, frequency and
 * phase and calls getNormedEffectValue with relative time. This class adds the Power and Use
 * Negative parameters and reads and writes them by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Scene.Fanning;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using LumosLIB.Tools;
using LumosLIB.Kernel.Log;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect
{//Peaks
    public class Pows : AbstractFrequentFunctionEffect
    {

        //x^y
        // y Sinus, y Consinus
        private const string POWER = "Power";
        private const string NEGATIV = "Use Negative";
        
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(Pows));

        [UpdateParameter(true, false)]
        public double Y { get; set; }

        [UpdateParameter(true, false)]
        public bool Negativ { get; set; }

        protected Pows(Object amplitude, Object frequency, Object phase, double y, bool negativ) : base(amplitude, frequency, phase) 
        {
            Y = y;
            Negativ = negativ; 
        }

        /// <summary>
        /// The defaults are amplitude 50, 0.1, phase 0, power 1/3 and Negativ on.
        /// </summary>
        public Pows()
            : this(50.0, 0.1, 0.0, 1.0 / 3.0, true)
        {
        }

        internal virtual bool IsCosinus { get; set; }

        public override string Name
        {
            get { return "Pows"; }
        }
        protected override ILumosLog Log
        {
            get { return log; }
        }

        /// <summary>
        /// The time is reduced to its fraction of a 1000-unit cycle and turned into radians;
        /// IsCosinus adds a quarter turn. With Y=1/3, a sine of 0.125 gives 0.5 and a sine of
        /// −0.125 gives −0.5. With Negativ on, −0.5 becomes (−0.5+1)/2 = 0.25. Powers below 1
        /// flatten the wave toward a square, and powers above 1 sharpen its peaks.
        /// </summary>
        protected override double getNormedEffectValue(double timeInMsRelative)
        {
            double vectorT = (timeInMsRelative) / 1000.0;

            vectorT %= 1.0;

            

            vectorT *= 2*Math.PI;

            

            if (this.IsCosinus)
                vectorT += Math.PI/2 ;

            vectorT += FannedValueManager.ToDouble(Phase, "Hz") * Math.PI / 180.0;

                double timesSin = Math.Sin(vectorT);

                double pows = Y; 

                double result =  Pow( timesSin,pows);

                if (Negativ) { result += 1; result /= 2; }


                return result;

        }

        /// <summary>
        /// Math.Pow returns NaN for a negative base with a fractional power. To avoid that, the
        /// magnitude is raised and the sign is restored, so Pow(−8, 1/3) is −2.
        /// </summary>
        public static double Pow(double expBase, double power)
        {
            bool IsNegativ = expBase < 0;
            if (IsNegativ) return -1 * Math.Pow(Math.Abs(expBase), power);
            else return Math.Pow(expBase, power);
        }

        private static bool HasEvenDenominator(double input)
        {
            if (input == 0) return false;
            if (input % 1 == 0) return false; //! has denominator (x,y) y != 1.0
            double denominatorsFad = 1 / input;

            if (denominatorsFad % 2 < double.Epsilon) return true;

            return false;
        }
        private static bool HasOddDenominator(double input)
        {
            if (input == 0) return false;
            if (input % 1 == 0) return false; //! has denominator (x,y) y != 1.0
            double denominatorsFad = 1 / input;

            if (((denominatorsFad+1) % 2 < double.Epsilon)) return true;

            return false;
        }

        /// <summary>
        /// IsCosinus is not a constructor argument, so it has to be copied onto the clone
        /// separately.
        /// </summary>
        protected override AbstractFrequentFunctionEffect cloneAbstractFrequentFunctionEffect()
        {
            var clone = new Pows(Amplitude, Frequency, Phase, Y, Negativ);
            clone.IsCosinus = this.IsCosinus;
            return clone;
        }

        /// <summary>
        /// The base parameters come first. Power declares a lower bound of 0.01, because a power of
        /// 0 would turn every nonzero sine into ±1.
        /// </summary>
        protected override IEnumerable<AttachableParameter> ParametersInternal
        {
            get
            {

                AttachableParameter[] valuesDoubleNumeric = new AttachableParameter[]{
                    new AttachableParameter(POWER, "y", typeof(double)) { LowerBound = 0.01},



                new AttachableParameter(NEGATIV, null, typeof(bool))
                    
                };

                return base.ParametersInternal.Append(valuesDoubleNumeric);
            }
        }

        /// <summary>
        /// Power accepts only a boxed double and Use Negative only a boxed bool. Any other value,
        /// such as an int for Power, falls through to the base handler.
        /// </summary>
        protected override bool setParameterInternal(string name, Object value)
        {

            if (name.Equals(POWER) && value is double)
            {
                this.Y = (double)value;
                return true;
            }
            else if (name.Equals(NEGATIV) && value is bool)
            {
                Negativ = (bool)value;
                return true;
            }
            else
                return base.setParameterInternal(name, value);
        }

        protected override Object getParameterInternal(string name)
        {
            if (name.Equals(POWER))
            {
                return Y;
            }
            else if (name.Equals(NEGATIV))
            {
                return Negativ;
            }
            else
                return base.getParameterInternal(name);
        }
    }
}
