/*
 * Renders a color-cycling plasma. On first use, or when the input size changes, it builds a square
 * value grid by recursive midpoint displacement. Later calls rotate the 128-color palette by one
 * entry, may shift a viewing window across the grid, and map the window's values through the
 * palette.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
	public class MxPlasma : AbstractFadeMxEffect
	{
		public static readonly ILumosLog log = LumosLogger.getInstance(typeof(MxPlasma));
		//Plasma pattern
		private int[,] _plasma;
		//own color array for performance
		private readonly Color[] colorArray = new Color[128];
		//gradient spots
		private readonly List<Color> colorList = new List<Color>();
		//unmoved length of plasma pattern
		private int moveStep = 20;
		//start position
		private int movePos = 0;

		private int posX = 0;
		private int incX = 1;
		private int posY = 0;
		private int incY = 1;

		public MxPlasma() : base(5d, false)
		{
			colorList.Add(Color.Red);
			colorList.Add(Color.Green);
			colorList.Add(Color.Blue);
			createColorArray();
		}

		public override string Name
		{
			get { return "Plasma"; }
		}

		protected override ILumosLog Log
		{
			get { return log; }
		}

		protected override double SpeedFactor
		{
			get { return 50.0d; }
		}

		protected override bool processMatrix(Matrix input, out Matrix output)
		{
			if (_plasma == null || _plasma.GetLength(0) != Math.Max(input.Columns, input.Rows)*2)
				output = createNewPlasma(input);
			else
			{
				rotateColor();
				// The window moves only while moveStep is below 20. movePos counts frames, so with
				// moveStep 3 it shifts on every fourth frame.
				if (moveStep < 20)
				{
					if (movePos == moveStep)
					{
						movePlasma(input);
						movePos = 0;
					}
					else
					{
						movePos++;
					}
				}

				Color[,] colors = new Color[input.Rows,input.Columns];
				for (int x = 0; x < input.Columns; x++)
					for (int y = 0; y < input.Rows; y++)
						colors[y, x] = colorArray[_plasma[posX + x, posY + y]];
				output = Matrix.FromColors(colors);
			}
			return true;
		}

		protected override AbstractFadeMxEffect cloneAbstractFadeMxEffect()
		{
			return new MxPlasma();
		}

		/// <summary>
		/// With three colors each pair gets 128 / 3 = 42 entries at steps of 1/42, filling indices
		/// 0 to 125. The last pair wraps from the final color back to the first.
		/// </summary>
		private void createColorArray()
		{
			//maximum number of colors per brush
			int cliCount = 128/colorList.Count;
			//rest of the array
			int cliRest = 128%colorList.Count;
			//gradient between 2 colors
			double cliStep = 1.0/cliCount;

			for (int i = 0; i < colorList.Count; i++)
			{
				for (int k = 0; k < cliCount; k++)
				{
					Color color;
					if (i < colorList.Count-1)
						color = mixColors(colorList[i], colorList[i + 1], k*cliStep);
					else
						color = mixColors(colorList[i], colorList[0], k*cliStep);
					colorArray[i*cliCount + k] = color;
				}
			}
			// The loop runs rest times, so with three colours it fills indices 127 and 126, after
			// the final gradient entry.
			for (int i = 0; i < cliRest; i++)
			{
				colorArray[127 - i] = colorList[0];
			}
		}

		private Matrix createNewPlasma(Matrix m)
		{
			int l = Math.Max(m.Columns, m.Rows)*2;
			_plasma = new int[l,l];

			return createPlasma(m);
		}

		/// <summary>
		/// RNG.Next(127) yields 0 to 126. Corners are passed in the order (0,0), (max,0),
		/// (max,max), (0,max), which is how calculateGrid names c1 to c4.
		/// </summary>
		private Matrix createPlasma(Matrix m)
		{
			//random corner values
			int c1 = RNG.Next(127);
			int c2 = RNG.Next(127);
			int c3 = RNG.Next(127);
			int c4 = RNG.Next(127);

			//start to write
			_plasma[0, 0] = c1;
			_plasma[_plasma.GetLength(0) - 1, 0] = c2;
			_plasma[0, _plasma.GetLength(1) - 1] = c4;
			_plasma[_plasma.GetLength(0) - 1, _plasma.GetLength(1) - 1] = c3;

			calculateGrid(0, 0, _plasma.GetLength(0) - 1, _plasma.GetLength(1) - 1, c1, c2, c3, c4);

			Color[,] colors = new Color[m.Rows,m.Columns];
			for (int x = 0; x < m.Columns; x++)
				for (int y = 0; y < m.Rows; y++)
					colors[y, x] = colorArray[_plasma[x, y]];

			//start spark
			posX = 1;
			posY = 1;

			return Matrix.FromColors(colors);
		}

		/// <summary>
		/// Edge midpoints are averages of adjacent corners. The centre is the corner average plus a
		/// random displacement, clamped to 0..127. The function then recurses into four quadrants
		/// until both spans are under 3, so every value can index the palette.
		/// </summary>
		private void calculateGrid(int minX, int minY, int maxX, int maxY, int c1, int c2, int c3, int c4)
		{
			//center + displaces
			int mX = (maxX + minX)/2;
			int mY = (maxY + minY)/2;
			int c = (c1 + c2 + c3 + c4)/4 + Convert.ToInt32(displace(mX - minX + mY - minY));
			//edges
			int c12 = (c1 + c2)/2;
			int c23 = (c2 + c3)/2;
			int c34 = (c3 + c4)/2;
			int c41 = (c4 + c1)/2;
			//check
			if (c < 0)
			{
				c = 0;
			}
			else if (c > 127)
			{
				c = 127;
			}

			//write
			_plasma[mX, minY] = c12;
			_plasma[maxX, mY] = c23;
			_plasma[mX, maxY] = c34;
			_plasma[minX, mY] = c41;
			_plasma[mX, mY] = c;

			//recalculate, if dimension unfinished
			if (maxX - minX >= 3 || maxY - minY >= 3)
			{
				//upper left half
				calculateGrid(minX, minY, mX, mY, c1, c12, c, c41);
				//upper right half
				calculateGrid(mX, minY, maxX, mY, c12, c2, c23, c);
				//lower right half
				calculateGrid(mX, mY, maxX, maxY, c, c23, c3, c34);
				//lower left half
				calculateGrid(minX, mY, mX, maxY, c41, c, c34, c4);
			}
		}

		/// <summary>
		/// The spread shrinks with cell size. On a 20 x 20 grid the first call passes 9 + 9 = 18,
		/// giving 18 / 40 * 3 = 1.35, which is up to about ±86.
		/// </summary>
		private double displace(double num)
		{
			//random displace
			double max = num/(_plasma.GetLength(0) + _plasma.GetLength(1))*3;
			return (RNG.NextDouble() - 0.5)*max*127;
		}

		/// <summary>
		/// Shifts every entry down one slot and moves the first to the end, so each grid value
		/// shows the next color on the following frame.
		/// </summary>
		private void rotateColor()
		{
			//rotate array
			Color c = colorArray[0];
			for (int i = 0; i < 127; i++)
			{
				colorArray[i] = colorArray[i + 1];
			}
			colorArray[127] = c;
		}

		/// <summary>
		/// posX and posY are the window's offset, and incX and incY are its ±1 step. The step
		/// reverses at the grid edges, so the window bounces inside the grid.
		/// </summary>
		private void movePlasma(Matrix input)
		{
			//in-/decrement by boundaries
			if (posX + input.Columns >= _plasma.GetLength(0))
				incX = -1;
			else if (posX <= 0)
				incX = 1;

			if (posY + input.Rows >= _plasma.GetLength(1))
				incY = -1;
			else if (posY <= 0)
				incY = 1;

			//rebuild
			posX += incX;
			posY += incY;
		}
	}
}
