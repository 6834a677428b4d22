/*
 * Produces random pixel noise the size of the input, with nothing kept between calls. When the
 * rounded Pixel Random value is 0, every pixel gets a random RGB color. Otherwise, that many
 * random positions in a matrix from Matrix.FromBounds are set to Pixel Color. Both parameters are
 * read and written by name through FannedValueManager conversions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
	public class MxRandom : AbstractFadeMxEffect
	{
		private static readonly ILumosLog log = LumosLogger.getInstance(typeof(MxRandom));

		public MxRandom() : base(5d, false)
		{
			PixelRandom = 0d;
			PixelColor = LumosColor.White;
		}

		public override string Name
		{
			get { return "Random"; }
		}
		 
		[UpdateParameter(true, false)] 
		public object PixelRandom
		{
			get;
			set;
		}

        [UpdateParameter(true, false)]
        public object PixelColor
        {
            get;
            set;
        }

		protected override ILumosLog Log
		{
			get { return log; }
		}

		protected override bool processMatrix(Matrix input, out Matrix output)
		{
			// Convert.ToInt32 rounds to nearest, so 2.5 becomes 2 and 3.5 becomes 4.
			int random = Convert.ToInt32(FannedValueManager.ToDouble(PixelRandom, ""));
			Color col = FannedValueManager.ToColor(PixelColor);
			if (random == 0)
			{
			Color[,] colors = new Color[input.Rows, input.Columns];
				// Here x runs over rows and y over columns. RNG.Next(256) gives each channel
				// 0..255, with full alpha.
				for (int x = 0; x < input.Rows; x++)
					for (int y = 0; y < input.Columns; y++)
						colors[x, y] = Color.FromArgb(RNG.Next(256), RNG.Next(256), RNG.Next(256));
				output = Matrix.FromColors(colors);
			}
			else
			{
				Matrix m = Matrix.FromBounds(input.Rows, input.Columns);
				// Positions can repeat, so a count of 5 may set fewer than 5 distinct pixels. A
				// negative count skips the loop entirely; the 0 lower bound exists only as UI
				// metadata.
				while (random > 0)
				{
					int i = RNG.Next(m.Rows), j = RNG.Next(m.Columns);
					m[i, j] = col;
					random--;
				}
				output = m;
			}
			return true;
		}

        protected override IEnumerable<AttachableParameter> ParametersInternal
        {
            get
            {
                List<AttachableParameter> res = new List<AttachableParameter>(base.ParametersInternal);
                res.Add(new AttachableParameter("Pixel Random", null, typeof(NumericFannedValue))
                {
                    LowerBound  = 0.0
                });
                res.Add(new AttachableParameter("Pixel Color", null, typeof(ColorFannedValue)));

                return res;
            }
        }

        /// <summary>
        /// Names are compared with LumosTools.EqualsIgnoreCase, and any other name goes to the base
        /// class.
        /// </summary>
        protected override object getParameterInternal(string name)
        {
            if(LumosTools.EqualsIgnoreCase(name, "Pixel Random", true))
                    return FannedValueManager.getInstance().convertToContainerInstance(PixelRandom, Lumos.GUI.UICustomization.EUiValueType.NONE);
            else if(LumosTools.EqualsIgnoreCase(name, "Pixel Color", true))
                return FannedValueManager.getInstance().convertToContainerInstance(PixelColor, Lumos.GUI.UICustomization.EUiValueType.COLOR);
            else
                return base.getParameterInternal(name);
        }

        /// <summary>
        /// A known name with an unconvertible value also falls through to the base class.
        /// </summary>
        protected override bool setParameterInternal(string name, object value)
        {
            if (LumosTools.EqualsIgnoreCase(name, "Pixel Random", true) && FannedValueManager.getInstance().canConvertToValueInstance(value))
            {
                this.PixelRandom = FannedValueManager.getInstance().convertToValueInstance(value);
                return true;
            }
            else if (LumosTools.EqualsIgnoreCase(name, "Pixel Color", true) && FannedValueManager.getInstance().canConvertToValueInstance(value))
            {
                this.PixelColor = FannedValueManager.getInstance().convertToValueInstance(value);
                return true;
            }
            else
                return base.setParameterInternal(name, value);
        }
        
        /// <summary>
        /// Starts from the default constructor and then takes this instance's two parameter values.
        /// </summary>
        protected override AbstractFadeMxEffect cloneAbstractFadeMxEffect()
		{
			MxRandom random = new MxRandom();
			random.PixelRandom = PixelRandom;
            random.PixelColor = PixelColor;

			return random;
		}
	}
}
