/*
 * Base for colour converters that rebuild a System.Drawing.Color from a vector and then return it
 * as the colour type the vector was recorded with.
 */
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Exceptions;
using System;
using System.Drawing;

namespace org.symefen.lumos.Kernel.PropertyType.Converter
{
    public abstract class AbstractColorConverter : AbstractConverter
    {

        protected AbstractColorConverter()
        {

        }
        protected AbstractColorConverter(double? min, double? max) : base(min, max)
        {

        }
        /// <summary>
        /// Color is returned as is and EnumColor goes through EnumColor.FromColor. Any other
        /// requested type also gets the Color itself.
        /// </summary>
        protected Object getReturnValueFromColor(Color c, Type valueType)
        {
            if (valueType == typeof(System.Drawing.Color))
            {
                return c;
            }
            else if (valueType == typeof(EnumColor))
            {
                return EnumColor.FromColor(c, null, null, 0);
            }
            return c;
        }
    }
}
