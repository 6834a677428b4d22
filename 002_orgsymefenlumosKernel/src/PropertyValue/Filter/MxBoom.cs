/*
 * Draws an expanding ring on a color matrix. On each frame, processMatrix marks a ring at the
 * current radius around a center taken from StartPosition. It fades earlier marks one step at a
 * time, turns the intensity grid into colors, and grows the radius until it passes both matrix
 * dimensions. Per-pixel state lives in the pixels grid: 2 means hit this frame, 1 means hit last
 * frame, and lower values are fade steps down to 0. Setting StartPosition or changing the matrix
 * size makes the next frame recompute the center.
 */
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.Scene.Fanning;
using Point = System.Drawing.Point;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
    public class MxBoom : AbstractFadeMxEffect
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(MxBoom));

        public override String Name
        {
            get { return "Boom" ; }
        }

        /// <summary>
        /// The copy gets the same parameters but starts with no pixel grid and a radius of 0, so it
        /// does not continue this instance's animation.
        /// </summary>
        protected override AbstractFadeMxEffect cloneAbstractFadeMxEffect()
        {
            return new MxBoom(StartPosition, ShowStartPosition, MainColor, FadeColor, FadeLength, Fade, Speed);
        }

        protected override ILumosLog Log
        {
            get { return log; }
        }

        /// <summary>
        /// Restarting at radius 0 makes the next frame draw the boom from its center again.
        /// </summary>
        private void reset()
        {
            ActualRadius = 0;
        }

        private double ActualRadius { get; set; }
       
        private bool newPosition;

        /// <summary>
        /// Returns true on every frame that completes. Exceptions are logged and rethrown, so no
        /// output is produced for that frame.
        /// </summary>
        protected override bool processMatrix(Matrix input, out Matrix output)
        {
            double ts = DateTime.UtcNow.TimeOfDay.TotalMilliseconds;
            // If more than two frame intervals have passed since the last call, the animation
            // restarts. For example, at the default speed of 5 the interval is 200 ms, so a gap
            // over 400 ms resets the radius.
            if (lastTimeStamp - ts < -(Interval*2))
            {
                reset();
            }
            lastTimeStamp = ts;
            
            this.Input = input;

            Color[,] colors = new Color[input.Rows, input.Columns];

            // The grid is reallocated, with all pixels at 0, whenever the matrix size changes. The
            // center depends on the size, so it is recomputed as well.
            if (pixels == null || pixels.GetLength(0) != input.Rows || pixels.GetLength(1) != input.Columns)
            {
                pixels = new double[input.Rows,input.Columns];
                newPosition = true;
            }

            if (newPosition)
            {
                newPosition = false;

                // (Columns - 1) / 2 is integer division, and then Pan is added as a percentage of
                // the width. Example: 10 columns with Pan 0 gives 4; Pan 10 gives 4 + 10*10/100 =
                // 5.
                decimal x = Math.Round(Convert.ToDecimal((input.Columns - 1) / 2), MidpointRounding.AwayFromZero) +
                              Convert.ToDecimal(input.Columns*((Position)StartPosition).Pan/100);
                // On an even width with Pan rounding to 0, the center lies between two columns, so
                // the ring is also drawn one column to the right to keep it symmetric.
                CenterXHas2Pixels = input.Columns%2 == 0 && Math.Round(((Position) StartPosition).Pan, MidpointRounding.ToEven) == 0;
                x = Math.Round(x, MidpointRounding.AwayFromZero);

                // Pan values of exactly ±50 pin the center to the last or first column instead of
                // using the percentage offset.
                if (((Position) StartPosition).Pan == 50)
                {
                    x = input.Columns - 1;
                }
                else if (((Position) StartPosition).Pan == -50)
                {
                    x = 0;
                }


                // Rows follow the same center rules as columns, using Tilt in place of Pan.
                decimal y = Math.Round(Convert.ToDecimal((input.Rows - 1) / 2), MidpointRounding.AwayFromZero) +
                              Convert.ToDecimal(input.Rows * ((Position) StartPosition).Tilt / 100);
                CenterYHas2Pixels = input.Rows%2 == 0 && Math.Round(((Position) StartPosition).Tilt, MidpointRounding.ToEven) == 0;
                y = Math.Round(y, MidpointRounding.AwayFromZero);

                if (((Position) StartPosition).Tilt == 50)
                {
                    y = input.Rows - 1;
                }
                else if (((Position) StartPosition).Tilt == -50)
                {
                    y = 0;
                }


                centerPoint = new Point((int) x, (int) y);
            }
            

            try
            {
                for (int row = 0; row < input.Rows; row++)
                {
                    for (int col = 0; col < input.Columns; col++)
                    {
                        // A pixel hit on the previous frame drops to 1 and skips this frame's
                        // decay, so it shows one frame at full fade color.
                        if (pixels[row, col] == 2)
                        {
                            pixels[row, col] = 1;
                            continue;
                        }
                        // Lowering 1 to 0.999 lets the step search below find the first step under
                        // full intensity.
                        if (pixels[row, col] == 1)
                        {
                            pixels[row, col] = 0.999;
                        }

                        double fadeIntensity = FannedValueManager.ToDouble( FadeLength, "Hz");
                        // The number of fade steps N is a percentage of the larger dimension.
                        // Example: a 10x10 matrix at the default 33 gives 3.3, so N = 3.
                        double fadeLength = Math.Max(input.Rows, input.Columns)*fadeIntensity/100;
                        if (Math.Round(fadeLength) != 0)
                        {
                            // Each pass moves the pixel to the largest step i/N that is strictly
                            // below its value. With N = 3, 0.999 becomes 0.667, then 0.333, then
                            // 0, and 0 stays 0 because no step is below it.
                            for (double i = Math.Round(fadeLength); i >= 0; i--)
                            {
                                double value = Convert.ToDouble(i)/Math.Round(Convert.ToDouble(fadeLength));
                                if (pixels[row, col] > value)
                                {
                                    pixels[row, col] = value;
                                    break;
                                }

                            }
                        }
                        else pixels[row, col] = 0;

                        
                    }

                }

                // The angular step shrinks with the square of the radius, so larger rings get
                // enough samples to leave no gaps. At radius 0 the step is infinite, so the loop
                // runs once and plots only the center.
                float circleStep = (float)(2*PI) / (float)(100*(ActualRadius*ActualRadius));
                for (float cs = 0; cs < 2*Math.PI; cs = cs + circleStep)
                {
                    double x = Math.Round(ActualRadius*Math.Sin(Convert.ToDouble(cs)) + centerPoint.X,
                        MidpointRounding.ToEven);
                    double y = Math.Round(ActualRadius*Math.Cos(Convert.ToDouble(cs)) + centerPoint.Y,
                        MidpointRounding.ToEven);
                    // When the center sits between two pixels, each sample is also plotted on the
                    // neighbouring column, row or diagonal to mirror the ring.
                    if (CenterXHas2Pixels && CenterYHas2Pixels)
                    {
                        SetPixel((int) x + 1, (int) y + 1);
                    }
                    if (CenterXHas2Pixels)
                    {
                        SetPixel((int) x + 1, (int) y);
                    }
                    if (CenterYHas2Pixels)
                    {
                        SetPixel((int) x, (int) y + 1);
                    }
                    SetPixel((int)x, (int)y);
                }


                for (int row = 0; row < input.Rows; row++)
                {
                    for (int col = 0; col < input.Columns; col++)
                    {
                        // Intensity 0 renders black and 2 renders MainColor. Anything between
                        // scales each channel of FadeColor by the intensity.
                        if (pixels[row, col] == 0)
                        {
                            colors[row, col] = Color.Black;
                        }
                        else if (pixels[row, col] == 2)
                        {
                            colors[row, col] = FannedValueManager.ToColor(MainColor);
                        }
                        else
                        {
                            colors[row, col] = Color.FromArgb(Convert.ToInt32(FannedValueManager.ToColor(FadeColor).R*pixels[row, col]),
                                Convert.ToInt32(FannedValueManager.ToColor(FadeColor).G*pixels[row, col]),
                                Convert.ToInt32(FannedValueManager.ToColor(FadeColor).B*pixels[row, col]));
                        }
                    }
                }

                // The center marker is painted last, so it overrides whatever the ring or fade
                // wrote at that cell.
                if (ShowStartPosition)
                {
                    colors[Convert.ToInt32(centerPoint.Y), Convert.ToInt32(centerPoint.X)] = FannedValueManager.ToColor(MainColor);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Effect " + Name + " exepeted processMatrix", ex, this);
                throw ex;
            }

            output = Matrix.FromColors(colors);

            colors = null;
            olderMatrix = output;
            // The radius grows by StepSize after each frame. It wraps to 0 only once it exceeds
            // both the row count and the column count. For example, on a 10x16 matrix, radii 0
            // through 16 are drawn.
            ActualRadius += StepSize;

            if (ActualRadius > input.Rows && ActualRadius > input.Columns)
            {
                ActualRadius = 0;
            }

            return true;
        }

        /// <summary>
        /// Takes column x and row y. Points outside the matrix are silently dropped, which lets the
        /// ring extend past the edges.
        /// </summary>
        private void SetPixel(int x, int y)
        {
            if (x < Input.Columns && x >= 0 && y < Input.Rows && y >= 0)
            {
                pixels[y, x] = 2;
            }
        }

        private MxBoom(Object startPosition, bool showStartPosition, Object mainColor, Object fadeColor, Object fadeLength, bool fade,
                        Object speed): base(speed, fade)
        {
            // The radius grows by one pixel per frame.
            StepSize = 1;
            StartPosition = startPosition;
            ShowStartPosition = showStartPosition;
            MainColor = mainColor;
            FadeColor = fadeColor;
            FadeLength = fadeLength;
        }

        /// <summary>
        /// Assigning a position, including the same one again, flags the center for recomputation
        /// on the next frame.
        /// </summary>
        [UpdateParameter]
        public Object StartPosition
        {
            get { return _StartPosition; }
            set { _StartPosition = value;
                newPosition = true;
            }
        }

        private Object _StartPosition { get; set; }

        [UpdateParameter]
        public Boolean ShowStartPosition
        {
            get;
            set;
        }

        [UpdateParameter]
        public Object MainColor
        {
            get;
            set;
        }

        [UpdateParameter]
        public Object FadeColor
        {
            get;
            set;
        }

        [UpdateParameter]
        public Object FadeLength
        {
            get;
            set;
        }

        /// <summary>
        /// The defaults are a centered start, a white ring, a gray fade, a fade of 33 percent of
        /// the larger dimension, and a speed of 5.
        /// </summary>
        public MxBoom() : this(new Position(0, 0), false, (LumosColor)Color.White, (LumosColor)Color.Gray, 33, true, 5d)
        {
        }
        
        private Matrix olderMatrix = null;

        private double[,] pixels;
        private bool CenterXHas2Pixels = false;
        private bool CenterYHas2Pixels = false;

        private double StepSize { get; set; }

        private Matrix Input;
        private Point centerPoint;

        private double lastTimeStamp = 0;

        private double Interval
        {
            // The milliseconds per frame at the Speed rate, used only for the restart check in
            // processMatrix.
            get { return 1000 / FannedValueManager.ToDouble(Speed, "Hz"); }
        }

        private const double PI = 3.141592653589793238462643383279502884197169399375105820974944592307816406286;

        /// <summary>
        /// Adds the four effect-specific parameters to those of the base class.
        /// </summary>
        protected override IEnumerable<AttachableParameter> ParametersInternal
        {
            get
            {
                List<AttachableParameter> newParameters = new List<AttachableParameter>
                {
                    new AttachableParameter("Start Position", null, typeof (PositionFannedValue)),
                    new AttachableParameter("Main Color", null, typeof (ColorFannedValue)),
                    new AttachableParameter("Fade Color", null, typeof (ColorFannedValue)),
                    new AttachableParameter("Fade Intensity", "%", typeof(NumericFannedValue))
                    {
                        LowerBound = 0,
                        UpperBound = 100,
                        Description = "In Percent of Height or Width",
                        ValueType = Lumos.GUI.UICustomization.EUiValueType.RelativePercentage
                    },
                };

                return base.ParametersInternal.Concat(newParameters);
            }
        }

        /// <summary>
        /// Fade Intensity is returned as a relative percentage container, while the other known
        /// names are returned in their original form. Unknown names go to the base class.
        /// </summary>
        protected override Object getParameterInternal(String name)
        {
            Object value = null;
            switch (name)
            {
                case "Start Position":
                    value = StartPosition;
                    break;
                case "Show Start Position":
                    value = ShowStartPosition;
                    break;
                case "Main Color":
                    value = MainColor;
                    break;
                case "Fade Color":
                    value = FadeColor;
                    break;
                case "Fade Intensity":
                    return FannedValueManager.getInstance().convertToContainerInstance(FadeLength, Lumos.GUI.UICustomization.EUiValueType.RelativePercentage);
                default:
                    return base.getParameterInternal(name);
            }

            return FannedValueManager.getInstance().convertToContainerInstance(value, Lumos.GUI.UICustomization.EUiValueType.Original);
        }

        protected override bool setParameterInternal(String name, Object value)
        {
            // Only Show Start Position accepts a raw bool. Every other name is handled only if the
            // value can be converted to a fanned value.
            if (value is bool)
            {
                switch (name)
                {
                    case "Show Start Position":
                        ShowStartPosition = (bool) value;
                        return true;
                }
            }
            else
            {
                if (FannedValueManager.getInstance().canConvertToValueInstance(value))
                {
                    IFannedValue fannedValue = FannedValueManager.getInstance().convertToValueInstance(value);

                    switch (name)
                    {
                        case "Start Position":
                            StartPosition = fannedValue;
                            return true;
                        case "Main Color":
                            MainColor = fannedValue;
                            return true;
                        case "Fade Color":
                            FadeColor = fannedValue;
                            return true;
                        case "Fade Intensity":
                            FadeLength = fannedValue;
                            return true;
                    }
                }
            }

            // Unknown names, unconvertible values, and bools for other names all fall through to
            // the base class.
            return base.setParameterInternal(name, value);
        }
    }
}
