using System;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyType
{
    public static class PositionTools
    {
        /// <summary>
        /// Reads a Position (as it is), a Scale (X as pan, Y as tilt) or two numbers.
        /// </summary>
        public static bool TryConvertToPosition(this object value, out Position position)
        {
            position = null;
            switch (value)
            {
                case null:
                    return false;
                case Position p:
                    position = p;
                    return true;
                case Scale s:
                    position = new Position(s.ScaleXSet ? s.ScaleX : (double?)null, s.ScaleYSet ? s.ScaleY : (double?)null);
                    return true;
                case double[] d when d.Length >= 2:
                    position = new Position(d[0], d[1]);
                    return true;
                case object[] o when o.Length >= 2:
                    double pan, tilt;
                    if (!o[0].TryConvertToDouble(out pan) || !o[1].TryConvertToDouble(out tilt)) return false;
                    position = new Position(pan, tilt);
                    return true;
                default:
                    return false;
            }
        }
    }
}
