/*
 * Selects the hypocycloid formulas of Epizykloide by overriding IsHypozykloide, so GetX and GetY
 * use R−r and divide by |R−r|+r. Its defaults R=3 and r=1 form a whole ratio, so Periodic is 1 and
 * the curve closes after one turn as a three-cusped figure. At angle 0, x = (2·1 + 1·1)/3 = 1.
 */
using System;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Scene.Fanning;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using LumosLIB.Tools;
using LumosLIB.Kernel.Log;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect
{
    public class Hypozykloide : Epizykloide
    {

        private const double default_Phase = 0.00;
        private const double default_Indexrotation = 0.00;

        private const double default_R = 3.00;  // -2,5,10,25
        private const double default_r = 1.00;  // 1,2,10,3
        private const double default_a = 0.00;  // Länge vom Stabende

        public override Boolean IsHypozykloide { get { return true; } }

 

        /// <summary>
        /// base() first applies the Epizykloide defaults, and every field is then overwritten with
        /// the values given here.
        /// </summary>
        protected Hypozykloide(Object amplitudeX, Object amplitudeY, Object frequency, Object phase, Object indexrotation, Object R, Object r, Object a)
            : base()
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

        public Hypozykloide()
            : this(100.0, 100.0, 0.1, default_Phase, default_Indexrotation, default_R, default_r, default_a)
        {
        }

        public override string Name
        {
            get { return "Hypozykloide"; }
        }
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(Hypozykloide));
        protected override ILumosLog Log 
        { get { return log; } }

      

        /// <summary>
        /// This override keeps clones as hypocycloids, since the base version would build an
        /// Epizykloide.
        /// </summary>
        protected override AbstractEffect cloneAbstractEffect()
        {

            var clone = new Hypozykloide(AmplitudeX, AmplitudeY, Frequency, Phase, Indexrotation, Public_R, Public_r, Public_a);
            return clone;
        }
    }
}
