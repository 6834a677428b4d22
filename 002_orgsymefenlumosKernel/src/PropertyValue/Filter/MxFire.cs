/*
 * Renders an animated fire effect into a color matrix the size of the input. Each processMatrix
 * call first rebuilds a 128-entry palette if a color setter has marked it stale. It then advances
 * a persistent integer heat grid by one step and maps the visible heat values through the palette.
 * The grid is reallocated only when the input's dimensions change, so the flames carry over from
 * frame to frame.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using Lumos.GUI.UICustomization;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
	public class MxFire : AbstractFadeMxEffect
	{
		private static readonly ILumosLog log = LumosLogger.getInstance(typeof(MxFire));
		//Array with fire data
		private int[,] _fire;
		//own color array for performance
		private readonly Color[] colorArray = new Color[128];
		//define, when the color array is not up to date to recalculate it
		private bool colorArrayInvalid = true;

		//start and end color of the gradient
		private readonly Color _startColor = Color.White;
		private readonly Color _endColor = Color.Black;
		/// <summary>
		/// Held as object because it can be a LumosColor (default constructor) or an IFannedValue
		/// (setParameterInternal). FannedValueManager.ToColor turns it into a Color when the
		/// palette is built.
		/// </summary>
		private object _insideColor;
		private object _flameColor;
		private object _outerColor;
		private object _glimColor;

		public MxFire() : this((LumosColor)Color.FromArgb(255, 255, 0), (LumosColor)Color.FromArgb(255, 106, 0), (LumosColor)Color.FromArgb(127, 0, 0), (LumosColor)Color.FromArgb(0, 0, 50), 0.5, 5d, false)
		{
		}

		private MxFire(object insideColor, object flameColor, object outerColor, object glimColor, object intensity, object speed, bool fade) : base(speed, fade)
		{
			InsideColor = insideColor;
			FlameColor = flameColor;
			OuterColor = outerColor;
			GlimColor = glimColor;
			Intensity = intensity;
		}

		[UpdateParameter(true, false)]
		public object InsideColor 
		{ 
			get { return _insideColor; }
            set
            {
                _insideColor = value;
                colorArrayInvalid = true;
            }
        }

		[UpdateParameter(true, false)]
		public object FlameColor
        {
            get { return _flameColor; }
            set
            {
                _flameColor = value;
                colorArrayInvalid = true;
            }
        }

		[UpdateParameter(true, false)]
		public object OuterColor
        {
            get { return _outerColor; }
            set
            {
                _outerColor = value;
                colorArrayInvalid = true;
            }
        }

		[UpdateParameter(true, false)]
		public object GlimColor
        {
            get { return _glimColor; }
            set
            {
                _glimColor = value;
                colorArrayInvalid = true;
            }
        }

		/// <summary>
		/// Treated as a value from 0 to 1 (the bounds given in ParametersInternal). It is both the
		/// chance that a seed cell ignites and a factor in the cooling divisor.
		/// </summary>
		[UpdateParameter(true, false)]
		public object Intensity { get; set; }
        public override string Name
		{
			get { return "Fire"; }
		}

		protected override ILumosLog Log
		{
			get { return log; }
		}

		protected override bool processMatrix(Matrix input, out Matrix output)
		{
			if (colorArrayInvalid)
			{ 
                createColorArray();
                colorArrayInvalid = false;
			}
            // The grid is Columns + 4 by Rows + 1. The two hidden padding columns on each side let
            // the five-wide kernel read x - 2 to x + 2 without bounds checks, and the extra row
            // holds the random seeds.
            if (_fire == null || _fire.GetLength(0) != input.Columns + 4 || _fire.GetLength(1) != input.Rows + 1)
                output = createNewFireArray(input);
            else
                output = createFire(input);

            return true;
		}

        /// <summary>
        /// Base parameters come first. Intensity is bounded to 0..1 and uses value type NONE; the
        /// four colors are fanned color values.
        /// </summary>
        protected override IEnumerable<AttachableParameter> ParametersInternal
        {
            get
            {
                IEnumerable<AttachableParameter> res = new List<AttachableParameter>()
                {
                    new AttachableParameter("Inside Color", null, typeof(ColorFannedValue)),
                    new AttachableParameter("Flame Color",  null, typeof(ColorFannedValue)),
                    new AttachableParameter("Outer Color",  null, typeof(ColorFannedValue)),
                    new AttachableParameter("Glow Color",   null, typeof(ColorFannedValue)),
                    new AttachableParameter("Intensity",    null, typeof(NumericFannedValue))
                    {
                        LowerBound  = 0.0,
                        UpperBound  = 1.0,
                        ValueType   = EUiValueType.NONE
                    }
                };

                return base.ParametersInternal.Concat(res);
            }
        }

        /// <summary>
        /// The UI name "Glow Color" maps to GlimColor. Colors are wrapped as COLOR and Intensity as
        /// NONE; unknown names go to the base class.
        /// </summary>
        protected override object getParameterInternal(string name)
        {
            object val = null;

            switch (name)
            {
                case "Inside Color":
                    val = InsideColor;
                    break;
                case "Flame Color":
                    val = FlameColor;
                    break;
                case "Outer Color":
                    val = OuterColor;
                    break;
                case "Glow Color":
                    val = GlimColor;
                    break;
                case "Intensity":
                    return FannedValueManager.getInstance().convertToContainerInstance(Intensity, EUiValueType.NONE);
                default:
                    return base.getParameterInternal(name);
            }

            return FannedValueManager.getInstance().convertToContainerInstance(val, EUiValueType.COLOR);
        }

        /// <summary>
        /// A value is accepted only if FannedValueManager can convert it. Otherwise, and for
        /// unlisted names, the base class decides. Going through the properties marks the palette
        /// stale.
        /// </summary>
        protected override bool setParameterInternal(string name, object value)
        {
            if (FannedValueManager.getInstance().canConvertToValueInstance(value))
            {
                IFannedValue val = FannedValueManager.getInstance().convertToValueInstance(value);
                switch (name)
                {
                    case "Inside Color":
                        InsideColor = val;
                        return true;
                    case "Flame Color":
                        FlameColor = val;
                        return true;
                    case "Outer Color":
                        OuterColor = val;
                        return true;
                    case "Glow Color":
                        GlimColor = val;
                        return true;
                    case "Intensity":
                        Intensity = val;
                        return true;
                }
            }

            return base.setParameterInternal(name, value);
        }

        /// <summary>
        /// Passes the parameters plus the base Speed and Fade. The new instance has no heat grid
        /// and a stale palette, so it builds both on its first frame.
        /// </summary>
        protected override AbstractFadeMxEffect cloneAbstractFadeMxEffect()
		{			
			return new MxFire(InsideColor, FlameColor, OuterColor, GlimColor, Intensity, Speed, Fade);
		}

		/// <summary>
		/// Five segments of 20, 15, 20, 45 and 28 entries fill all 128 slots. They run from
		/// _endColor (black) at index 0 through glow, outer, flame and inside to _startColor
		/// (white) at 127. Within each segment the fraction i/n goes from 0 to (n-1)/n; index 30,
		/// for example, is mixColors(glim, outer, 10/15).
		/// </summary>
		private void createColorArray()
		{
            Color inside = FannedValueManager.ToColor(InsideColor);
            Color flame = FannedValueManager.ToColor(FlameColor);
            Color outer = FannedValueManager.ToColor(OuterColor);
            Color glim = FannedValueManager.ToColor(GlimColor);

            //black to glim color
            for (int i = 0; i < 20; i++)
				colorArray[i] = mixColors(_endColor, glim, i/20d);
			//glim color to outer color
			for (int i = 0; i < 15; i++)
				colorArray[i + 20] = mixColors(glim, outer, i/15d);
			//outer color to flame color
			for (int i = 0; i < 20; i++)
				colorArray[i + 35] = mixColors(outer, flame, i/20d);
			//flame color to inside color
			for (int i = 0; i < 45; i++)
				colorArray[i + 55] = mixColors(flame, inside, i/45d);
			//inside color to white
			for (int i = 0; i < 28; i++)
				colorArray[i + 100] = mixColors(inside, _startColor, i/28d);
		}


		private Matrix createNewFireArray(Matrix m)
		{
			_fire = new int[m.Columns + 4,m.Rows + 1];
			return createFire(m);
		}

		private Matrix createFire(Matrix m)
		{
			double intensity = FannedValueManager.ToDouble(Intensity, "Hz");

			//reset new lines
			for (int x = 0; x < _fire.GetLength(0); x++)
			{
				// Row m.Rows is never displayed and is reseeded every frame. Each cell becomes 127
				// with probability intensity, else 0.
				double number = RNG.NextDouble();
				if (number < intensity)
					_fire[x, m.Rows] = 127;
				else
					_fire[x, m.Rows] = 0;
			}

			// Rows run from the seed row upwards, so each row reads the row below as already
			// updated this frame. Its own old value carries over with weight 20.
			for (int y = m.Rows-1; y >= 0; y--)
			{
				for (int x = 2; x < m.Columns + 2; x++)
				{
					double number;
					if (y > m.Rows/2)
					{

						// The weights sum to 90. At intensity 0.5 the divisor is 98 here and 100
						// in the farther half, so a uniform 127 cools to about 117, then 114, as
						// it rises. At intensity 1 the divisor is 73.5, and 127 * 90 / 73.5 ≈ 155
						// is clamped to 127.
						number = (_fire[x, y]*20
						          + _fire[x - 2, y + 1]*3
						          + _fire[x - 1, y + 1]*7
						          + _fire[x, y + 1]*50
						          + _fire[x + 1, y + 1]*7
						          + _fire[x + 2, y + 1]*3)/(98d*(1.25 - intensity/2));
						
					}
					else
					{
						number = (_fire[x, y]*20
						          + _fire[x - 2, y + 1]*3
						          + _fire[x - 1, y + 1]*7
						          + _fire[x, y + 1]*50
						          + _fire[x + 1, y + 1]*7
						          + _fire[x + 2, y + 1]*3)/(100d*(1.25 - intensity/2));
					}
					// Convert.ToInt32 rounds to nearest. The clamp keeps the value a valid palette
					// index.
					_fire[x, y] = Convert.ToInt32(number);
					if (_fire[x, y] > 127) _fire[x, y] = 127;
				}
				// Padding columns skip the kernel. Each takes the integer average of its
				// neighbours in the row below, scaled by a random factor in [0.6, 1.1). For
				// example, (100 + 51) / 2 = 75 becomes a value from 45 to 82.
				_fire[0, y] = Convert.ToInt32((_fire[0, y + 1] +_fire[1,y+1])/2* (RNG.NextDouble()/2 + 0.6));
				if (_fire[0, y] > 127) _fire[0, y] = 127;
				_fire[1, y] = Convert.ToInt32((_fire[0, y + 1] + _fire[1, y + 1] + _fire[2,y+1])/3 * (RNG.NextDouble() / 2 + 0.6));
				if (_fire[1, y] > 127) _fire[1, y] = 127;
				_fire[m.Columns + 3, y] = Convert.ToInt32((_fire[m.Columns + 3, y + 1] + _fire[m.Columns + 2, y + 1]) / 2 * (RNG.NextDouble() / 2 + 0.6));
				if (_fire[m.Columns + 3, y] > 127) _fire[m.Columns + 3, y] = 127;
				_fire[m.Columns + 2, y] = Convert.ToInt32((_fire[m.Columns + 3, y + 1] + _fire[m.Columns + 2, y + 1] + _fire[m.Columns + 1, y + 1]) / 3 * (RNG.NextDouble() / 2 + 0.6));
				if (_fire[m.Columns + 2, y] > 127) _fire[m.Columns + 2, y] = 127;
			}
			
			// colors is indexed [row, column]. The + 2 skips the left padding columns, and the
			// seed row is left out.
			Color[,] colors = new Color[m.Rows,m.Columns];
			for (int x = 0; x < m.Columns; x++)
				for(int y = 0; y < m.Rows; y++)
					colors[y, x] = colorArray[_fire[x + 2, y]];
			return Matrix.FromColors(colors);
		}
	}
}
