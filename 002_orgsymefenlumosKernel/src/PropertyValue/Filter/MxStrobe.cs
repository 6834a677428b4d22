/*
 * Produces a strobe effect for a matrix: each processMatrix call replaces the input with a frame
 * filled with the On (ForeColor) or Off (BackColor) color, chosen from the mode and the time
 * given. Flash stores the start time of the current flash and starts a new one once Interval
 * milliseconds (1000 divided by Speed in Hz) have passed, flipping a phase flag each time.
 * FlashWithReleaseTIme turns that into a lit window of ReleaseTime milliseconds. The synchronous
 * modes light the whole frame or a checkerboard whose phase flips on each flash, while the random
 * modes light a few randomly picked cells. A timestamp lower than the previous one clears the
 * flash state, so a jump backwards starts a fresh cycle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using LumosLIB.Kernel.Log;

using org.symefen.lumos.Kernel.PropertyValue.Attachable;

using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Scene.Fanning;
using LumosLIB.Kernel.Scene.Fanning;

using System.Linq;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
    public class MxStrobe : AbstractMxEffect
    {
        /// <summary>
        /// These mode names are both the choices offered for the Mode parameter and the labels
        /// processMatrix switches on, so renaming one changes which stored or UI values match.
        /// </summary>
        private const String SYNCRON = "Syncron";
        private const String RANDOM = "Random";
        private const String RANDOMTOTAL = "Max. Random";

        private const String STROBEMODE = "Mode";
        private const String ALLTOGETHER = "All together?";


        [UpdateParameter]
        public Object ForeColor { get; set; }

        [UpdateParameter]
        public Object BackColor { get; set; }

        [UpdateParameter]
        public System.String StrobeMode { get; set; }


        [UpdateParameter]
        public Boolean AllTogether { get; set; }

        /// <summary>
        /// Defaults: 5 Hz, synchronous mode with the whole matrix lit together, white for On and
        /// black for Off.
        /// </summary>
        public MxStrobe() : this(5d, SYNCRON, true,
            (org.symefen.lumos.Kernel.PropertyType.LumosColor)Color.White, (org.symefen.lumos.Kernel.PropertyType.LumosColor)Color.Black)
        {
        }

        /// <summary>
        /// Upper bound of the Speed parameter in Hz; at 44 Hz Interval is about 22.7 ms.
        /// </summary>
        public const double MaxStrobeSpeed = 44;


        private Byte Counter = 0;
        /// <summary>
        /// Phase flag inverted by Flash whenever a new flash starts; StrobeSyncron uses it to swap
        /// which checkerboard cells get the On color, so consecutive flashes alternate.
        /// </summary>
        private Boolean StrobeSyncronSwitcher = false;

        /// <summary>
        /// Length in milliseconds of the lit window after a flash starts. When Interval is shorter
        /// than this (Speed above about 11.1 Hz), the window reaches into the next period.
        /// </summary>
        private int ReleaseTime = 90;

        /// <summary>
        /// Millisecond time at which the current flash started; null means the next Flash call with
        /// a nonzero time starts a flash at once.
        /// </summary>
        private long? FlashStartsAt;



        public override string Name
        {
            get { return "Strobe"; }
        }


        protected override AbstractMxEffect cloneAbstractMxEffect()
        {
            // Only parameters are copied, so the clone starts with no flash in progress.
            return new MxStrobe(Speed, StrobeMode, AllTogether, ForeColor, BackColor);
        }


        private MxStrobe(Object Speed, String StrobeMode, Boolean AllTogether, Object ForeColor, Object BackColor) : base(Speed, null)
        {
            this.StrobeMode = StrobeMode;
            this.AllTogether = AllTogether;
            this.ForeColor = ForeColor;
            this.BackColor = BackColor;
        }

        private static readonly LumosLIB.Kernel.Log.ILumosLog log = LumosLIB.Kernel.Log.LumosLogger.getInstance(typeof(MxStrobe));
        protected override LumosLIB.Kernel.Log.ILumosLog Log
        {
            get { return log; }
        }

        /// <summary>
        /// Period between flash starts in milliseconds, e.g. 5 Hz gives 1000 / 5 = 200 ms. A Speed
        /// of 0 gives positive infinity, so no flash follows the first.
        /// </summary>
        private double Interval
        {
            //strobe in hz
            get { return 1000.0 / FannedValueManager.ToDouble(Speed, "Hz"); }
        }

        private float lastTimeStamp = 0;

        /// <summary>
        /// Reports whether a new flash begins at time, moving FlashStartsAt and flipping the phase
        /// flag when it does. With a 200 ms Interval and a start at 1000, a call at 1100 returns
        /// false and one at 1200 returns true and moves the start to 1200.
        /// </summary>
        private bool Flash(long time)
        {
            // Time 0 pins the start at 0 without flipping the flag, so with a positive Interval
            // this call returns false and the first flash begins one Interval later.
            if (time == 0)
            {
                FlashStartsAt = time;
            }

            if (FlashStartsAt == null)
            {
                FlashStartsAt = time;
                StrobeSyncronSwitcher = !StrobeSyncronSwitcher;
                return true;
            }

            // Restarting from the actual call time means a late call pushes later flashes back
            // rather than catching up.
            if (FlashStartsAt + Interval <= time)
            {
                FlashStartsAt = time;
                StrobeSyncronSwitcher = !StrobeSyncronSwitcher;
                return true;
            }

            return false;
        }

        /// <summary>
        /// True inside the ReleaseTime window of the current flash, but false on the very call that
        /// starts a new flash. With a 200 ms Interval and a flash starting at 1200, 1200 gives
        /// false, 1250 and 1290 give true, and 1291 to 1399 give false.
        /// </summary>
        private bool FlashWithReleaseTIme(long time)
        {
            if (!Flash(time))
            {
                return (FlashStartsAt + ReleaseTime >= time);
            }

            return false;
        }

        private void reset()
        {
            FlashStartsAt = null;
        }

        /// <summary>
        /// Returns true with a generated frame for a known mode; returns false with the input
        /// unchanged for an unknown mode or when building the frame throws.
        /// </summary>
        protected override bool processMatrix(org.symefen.lumos.Kernel.PropertyType.Matrix input, out org.symefen.lumos.Kernel.PropertyType.Matrix output, long milliseconds)
        {


            // A timestamp earlier than the last one clears FlashStartsAt, so the cycle restarts
            // instead of waiting for the old start plus Interval.
            if (lastTimeStamp > milliseconds)
            {
                reset();
            }

            lastTimeStamp = milliseconds;

            // The helpers read only the dimensions of this array, which carry the input's row and
            // column counts.
            Color[,] colors = new Color[input.Rows, input.Columns];

            try
            {
                switch (StrobeMode)
                {
                    // A null or unrecognised StrobeMode ends up here, since setParameterInternal
                    // stores any string.
                    default:
                        output = input;
                        return false;

                    case SYNCRON:
                        if (AllTogether)
                            output = StrobeSyncronAllTogether(colors, milliseconds);
                        else
                            output = StrobeSyncron(colors, milliseconds);
                        return true;

                    case RANDOM:
                        if (AllTogether)
                            output = StrobeRandomAllTogether(colors, milliseconds);
                        else
                            output = StrobeRandom(colors, milliseconds);
                        return true;

                    case RANDOMTOTAL:
                        output = StrobeRandomTotal(colors, milliseconds);
                        return true;
                }

            }
            catch (Exception e)
            {
                log.Error("Effect " + Name + " excepeted processMatrix", e, this);
                output = input;
                return false;
            }
        }

        private Matrix StrobeSyncronAllTogether(Color[,] colors, long milliseconds)
        {
            return this.FlashWithReleaseTIme(milliseconds)
                ? Matrix.FromColor(colors.GetLength(0), colors.GetLength(1), FannedValueManager.ToColor(this.ForeColor))
                : Matrix.FromColor(colors.GetLength(0), colors.GetLength(1), FannedValueManager.ToColor(this.BackColor));
        }



        /// <summary>
        /// Starts from an all-Off frame and, inside the lit window, paints a checkerboard column by
        /// column. With 2 rows, 2 columns and the phase flag true, cells (0,0) and (1,1) are Off
        /// and (1,0) and (0,1) are On; the next flash flips the flag and swaps them.
        /// </summary>
        private Matrix StrobeSyncron(Color[,] colors, long milliseconds)
        {
            //standard Ausgabe mit Hintergrundfarbe vonm backcolor
            Matrix Strobed = Matrix.FromColor(colors.GetLength(0), colors.GetLength(1), FannedValueManager.ToColor(this.BackColor));

            //Wenn gerade der richtige Zeitpunkt zum Flacken ist
            if (FlashWithReleaseTIme(milliseconds))
            {
                Boolean foo;
                UInt32 switcher = 0;

                for (int SpaltenLauf = 0; SpaltenLauf < Strobed.Columns; SpaltenLauf++)
                {
                    for (int ZeileLauf = 0; ZeileLauf < Strobed.Rows; ZeileLauf++)
                    {
                        foo = (switcher % 2 == 0);
                        switcher += 1;

                        // Inverting the parity test on alternate flashes swaps the two colors of
                        // the checkerboard.
                        if (!StrobeSyncronSwitcher)
                            foo = !foo;

                        if (foo)
                            Strobed[ZeileLauf, SpaltenLauf] = FannedValueManager.ToColor(this.BackColor);
                        else
                            Strobed[ZeileLauf, SpaltenLauf] = FannedValueManager.ToColor(this.ForeColor);
                    }

                    // Extra step for an even count keeps neighbouring lines offset so a
                    // checkerboard results rather than stripes. The inner loop walks Rows, so
                    // this test uses Rows.
                    if (Strobed.Rows % 2 == 0) switcher += 1;
                }
            }

            return Strobed;
        }

        /// <summary>
        /// Inside the lit window the whole frame is On only when the draw exceeds 70. The draw
        /// repeats on every call, so one window can alternate between On and Off frames.
        /// </summary>
        private Matrix StrobeRandomAllTogether(Color[,] colors, long milliseconds)
        {
            if (FlashWithReleaseTIme(milliseconds))
            {
                if (RNG.Next(100) > 70)
                    return Matrix.FromColor(colors.GetLength(0), colors.GetLength(1), FannedValueManager.ToColor(this.ForeColor));
            }

            //Ansonsten zurück nix gesetzt
            return Matrix.FromColor(colors.GetLength(0), colors.GetLength(1), FannedValueManager.ToColor(this.BackColor));
        }

        /// <summary>
        /// Lights random cells only on the call where Flash starts a new flash, without the
        /// ReleaseTime window, so each flash lasts one frame. The number of picks is drawn with
        /// bounds sqrt(rows*columns) and that value plus 6, e.g. 8 and 14 for an 8x8 matrix.
        /// </summary>
        private Matrix StrobeRandom(Color[,] colors, long milliseconds)
        {
            //standard Ausgabe mit Hintergrundfarbe vonm backcolor
            Matrix Strobed = Matrix.FromColor(colors.GetLength(0), colors.GetLength(1), FannedValueManager.ToColor(this.BackColor));

            //wenn gefalcht werden soll
            if (Flash(milliseconds))
            {
                //wieviele punkte sollen an geschaltet werden, quasi per zufall
                //kleinerste kantenlaenge, ersten wert runden und das dann noch etwas high als obere toleranz
                int iRandValue = RNG.Next(
                    (int)Math.Sqrt((double)(Strobed.Rows * Strobed.Columns)),

                                    (int)Math.Sqrt((double)(Strobed.Rows * Strobed.Columns)) + 6
                        );

                //jetzt diese Iterationen ein zufaelliges Feld mit der HighColor setzen
                for (int i = 0; i < iRandValue; i++)
                {
                    // Positions are drawn independently, so a cell can be picked twice and fewer
                    // distinct cells than iRandValue may light.
                    Strobed[(RNG.Next(colors.GetLength(0))), (RNG.Next(colors.GetLength(1)))] = FannedValueManager.ToColor(this.ForeColor);
                }
            }

            return Strobed;
        }

        /// <summary>
        /// Same random scatter as StrobeRandom but on every call, with no timing check, so Speed
        /// and AllTogether have no effect in this mode.
        /// </summary>
        private Matrix StrobeRandomTotal(Color[,] colors, long milliseconds)
        {
            //standard Ausgabe mit Hintergrundfarbe vonm backcolor
            Matrix Strobed = Matrix.FromColor(colors.GetLength(0), colors.GetLength(1), FannedValueManager.ToColor(this.BackColor));

            //wieviele punkte sollen an geschaltet werden, quasi per zufall
            //kleinerste kantenlaenge, ersten wert runden und das dann noch etwas high als obere toleranz
            int iRandValue = RNG.Next(
                (int)Math.Sqrt((double)(Strobed.Rows * Strobed.Columns)),

                                    (int)Math.Sqrt((double)(Strobed.Rows * Strobed.Columns)) + 6
                    );

            //jetzt diese Iterationen ein zufaelliges Feld mit der HighColor setzen
            for (int i = 0; i < iRandValue; i++)
            {
                Strobed[(RNG.Next(colors.GetLength(0))), (RNG.Next(colors.GetLength(1)))] = FannedValueManager.ToColor(this.ForeColor);
            }

            return Strobed;
        }



        protected override IEnumerable<AttachableParameter> ParametersInternal
        {
            get
            {
                // Drops null entries and the inherited Speed parameter, then adds a Speed bounded
                // to 0..MaxStrobeSpeed Hz and shown as an integer, plus the On and Off colors, the
                // mode choice and the grouping flag.
                return base.ParametersInternal.Where(delegate (AttachableParameter p) { return p != null && p.Name != "Speed"; }).
                    Concat(new List<AttachableParameter>
                        {
                            new AttachableParameter("Speed", "Hz", typeof(NumericFannedValue))
                            {
                                LowerBound = 0.0,
                                UpperBound = MaxStrobeSpeed,
                                ValueType = Lumos.GUI.UICustomization.EUiValueType.Integer
                            },
                            new AttachableParameter("On", null, typeof(ColorFannedValue)),
                            new AttachableParameter("Off", null, typeof(ColorFannedValue)),
                            new AttachableParameter(STROBEMODE, null, typeof(System.String), new System.String[] { SYNCRON, RANDOM, RANDOMTOTAL }),
                            new AttachableParameter(ALLTOGETHER, null, typeof(System.Boolean))
                        });
            }
        }


        /// <summary>
        /// Values of the wrong type, and colors the manager can't convert, fall through to the base
        /// class.
        /// </summary>
        protected override bool setParameterInternal(string name, object value)
        {
            if (name.Equals("On") && FannedValueManager.getInstance().canConvertToValueInstance(value))
            {
                ForeColor = FannedValueManager.getInstance().convertToValueInstance(value);
                return true;
            }
            else if (name.Equals("Off") && FannedValueManager.getInstance().canConvertToValueInstance(value))
            {
                BackColor = FannedValueManager.getInstance().convertToValueInstance(value);
                return true;
            }
            else if (name.Equals(ALLTOGETHER) && value is System.Boolean)
            {
                AllTogether = (System.Boolean)value;
                return true;
            }
            else if (name.Equals(STROBEMODE) && value is System.String)
            {
                // Any string is stored without checking it against the three mode names; an
                // unknown one makes processMatrix pass the input through.
                StrobeMode = (System.String)value;
                return true;
            }

            return base.setParameterInternal(name, value);
        }

        protected override object getParameterInternal(string name)
        {
            if (name.Equals("On"))
            {
                // Colors are returned wrapped as container instances tagged with the Color UI
                // type.
                return FannedValueManager.getInstance().convertToContainerInstance(ForeColor, Lumos.GUI.UICustomization.EUiValueType.Color);
            }
            else if (name.Equals("Off"))
            {
                return FannedValueManager.getInstance().convertToContainerInstance(BackColor, Lumos.GUI.UICustomization.EUiValueType.Color);
            }
            else if (name.Equals(ALLTOGETHER))
            {
                return AllTogether;
            }
            else if (name.Equals(STROBEMODE))
            {
                return StrobeMode;
            }

            return base.getParameterInternal(name);
        }
    }
}
