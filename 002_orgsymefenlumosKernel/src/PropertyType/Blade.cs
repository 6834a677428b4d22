using System;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// One shutter blade: how far it is pushed into the beam (Trust, 0 = out, 1 = fully in) and its
    /// tilt in degrees. TrustA and TrustB are the insertions of its two ends that the tilt gives.
    /// </summary>
    [Serializable]
    public class Blade
    {
        public double Trust { get; private set; }

        public double Angle { get; private set; }

        /// <summary>
        /// Insertion of the first end of the blade (the blade is one beam width long).
        /// </summary>
        public double TrustA => LumosTools.Limit(Trust - Math.Tan(Angle * Math.PI / 180.0) / 2.0, 0, 1);

        /// <summary>
        /// Insertion of the second end of the blade.
        /// </summary>
        public double TrustB => LumosTools.Limit(Trust + Math.Tan(Angle * Math.PI / 180.0) / 2.0, 0, 1);

        public void SetTrustAngle(double trust, double angle)
        {
            Trust = trust;
            Angle = angle;
        }

        public override bool Equals(object obj)
        {
            Blade other = obj as Blade;
            return other != null && other.Trust == Trust && other.Angle == Angle;
        }

        public override int GetHashCode()
        {
            return Trust.GetHashCode() ^ Angle.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}/{1}°", Trust, Angle);
        }
    }
}
