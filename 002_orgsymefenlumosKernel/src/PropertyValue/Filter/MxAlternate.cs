/*
 * An alternating matrix effect that paints every cell in either the foreground or background
 * colour in a repeating diagonal pattern. processMatrix detects when time runs backwards and
 * resets the timing, then calls Run. Run fills the matrix with the background colour and asks the
 * flash timer whether the pattern should show. The flash timer advances a phase counter every
 * Speed period, and that counter shifts the pattern so the lit cells step along. Parameters are
 * exposed as "On", "Off", "Alternate", "Flickering" and a bounded "Speed".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Scene.Fanning;
using LumosLIB.Kernel.Scene.Fanning;
using System.Linq;
using System.Runtime.Remoting;
using LumosLIB.Kernel.Log;
using Lumos.GUI.UICustomization;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter {

    public class MxAlternate : AbstractMxEffect {

        private static readonly ILumosLog log = (ILumosLog)LumosLogger.getInstance(typeof(MxAlternate));
        /// <summary>
        /// Time of the most recent flash tick; null means the next call to Flash starts a new cycle
        /// at once.
        /// </summary>
        private long? FlashStartsAt;
        /// <summary>
        /// Milliseconds after a flash tick during which FlashWithReleaseTIme still reports the
        /// pattern as visible.
        /// </summary>
        private int ReleaseTime = 900;
        private float lastTimeStamp = 0;


        /// <summary>
        /// Phase offset added to each cell's index. It increments on every flash tick and wraps at
        /// 256 because it is a byte.
        /// </summary>
        private byte StrobeSyncronSwitcher = 0;        

        [UpdateParameter(true, false)]
        public Object ForeColor { get; set; }

        [UpdateParameter(true, false)]
        public Object BackColor { get; set; }

        [UpdateParameter(true, false)]
        public uint Alternate { get; set; }

        [UpdateParameter(true, false)]
        public bool Flickering { get; set; }

        private MxAlternate(Object Speed, uint Alternate, bool Flickering, Object ForeColor, Object BackColor) : base(Speed, null) {
            this.Alternate = Alternate;
            this.Flickering = Flickering;
            this.ForeColor = ForeColor;
            this.BackColor = BackColor;
        }

        public MxAlternate()
            : this(5.0, 2, false, (LumosColor)Color.White, (LumosColor)Color.Black) {
        }

        public override string Name {
            get { return "Alternate"; }
        }

        /// <summary>
        /// Only the settings are copied. The clone starts with fresh timing and phase state.
        /// </summary>
        protected override AbstractMxEffect cloneAbstractMxEffect() {
            return new MxAlternate(this.Speed, this.Alternate, this.Flickering, this.ForeColor, this.BackColor);
        }

        protected override ILumosLog Log
        {
            get { return MxAlternate.log; }
        }

        /// <summary>
        /// Converts Speed in hertz to a period in milliseconds, so 5 Hz gives 200 ms. A speed of 0
        /// gives double infinity, so no further ticks occur after the first.
        /// </summary>
        private double Interval {
            get { return 1000d / FannedValueManager.ToDouble(Speed, "Hz"); }
        }        

        /// <summary>
        /// Returns true and advances the phase when no tick has happened yet or a full Interval has
        /// passed since the last one. For example, with a 200 ms interval and a last tick at 1000,
        /// it fires at 1200 or later.
        /// </summary>
        private bool Flash(long time) {
            if (time == 0)
            {
                FlashStartsAt = time;
            }

            if (FlashStartsAt == null) {
                FlashStartsAt = time;
                StrobeSyncronSwitcher++;
                return true;
            } else if (FlashStartsAt + Interval <= time) {
                FlashStartsAt = time;
                StrobeSyncronSwitcher++;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Between ticks, this reports whether the last tick is within ReleaseTime. On the tick
        /// itself it returns false.
        /// </summary>
        private bool FlashWithReleaseTIme(long time)
        {

            if (!Flash(time))
            {
                return FlashStartsAt + ReleaseTime >= time;
            }
            else
            {
                return false;
            }


        }

       

        private void reset() {
            FlashStartsAt = null;
        }

        protected override bool processMatrix(Matrix input, out Matrix output, long milliseconds) {
            // A timestamp earlier than the previous one means playback restarted, so the flash
            // cycle begins again.
            if (lastTimeStamp > milliseconds) {
                reset();
            }
            lastTimeStamp = milliseconds;

            // The array only supplies the output dimensions. Its contents are never read.
            Color[,] cr = new Color[input.Rows, input.Columns];

            try
            {
                output = Run(cr, milliseconds);
                return true;
            }
            catch (Exception e)
            {
                MxAlternate.log.Error("Effect " + this.Name + " excepeted processMatrix", e);
            }

            output = input;
            return false;
        }

        private Matrix Run(Color[,] colors, long milliseconds) {
            Matrix result = Matrix.FromColor(colors.GetLength(0), colors.GetLength(1), FannedValueManager.ToColor(this.BackColor));
            
            // The timer call is evaluated first, so the phase keeps advancing even when Flickering
            // is off and the pattern shows on every frame.
            if(FlashWithReleaseTIme(milliseconds) || !Flickering)
            { 
            uint count = 0;

            for (int col = 0; col < result.Columns; col++) {
                for (int row = 0; row < result.Rows; row++) {

                    // Cells are counted column by column. With Alternate 2, phase 0 and 3 rows,
                    // column 0 gets counts 0,1,2 (on, off, on) and column 1 gets 3,4,5 (off, on,
                    // off). Each extra phase step inverts this.
                    bool flash = ((count + StrobeSyncronSwitcher % Alternate) % Alternate == 0);

                    if (flash)
                        result[row, col] = FannedValueManager.ToColor(this.ForeColor);
                    else
                        result[row, col] = FannedValueManager.ToColor(this.BackColor);

                    count++;
                }

                // When the row count is a multiple of Alternate, the columns would otherwise line
                // up identically. With 4 rows and Alternate 2, count jumps from 4 to 5, so column
                // 1 starts "off" and the checkerboard is preserved.
                if (result.Rows % Alternate == 0)
                    count += (uint)(Alternate - 1);
            }
            }

            return result;
        }
        
        
        protected override IEnumerable<AttachableParameter> ParametersInternal {

            get {

                List<AttachableParameter> AlterParameters = new List<AttachableParameter>() {
                    new AttachableParameter("Speed", "Hz", typeof(NumericFannedValue)) { LowerBound = 0.0, UpperBound = 44.0, ValueType = EUiValueType.Hertz },
                    new AttachableParameter("Alternate", null, typeof(UInt32)){LowerBound = 2},
                    new AttachableParameter("Flickering", null, typeof(Boolean)),
                    new AttachableParameter("On", null, typeof(ColorFannedValue)),
                    new AttachableParameter("Off", null, typeof(ColorFannedValue))                    
                };


                // The base "Speed" entry and null entries are dropped and replaced by this list,
                // which bounds Speed to 0–44 Hz.
                return base.ParametersInternal.Where(c => c != null && c.Name != "Speed").Concat(AlterParameters);
            }
        }

        /// <summary>
        /// Colours are accepted in any form the manager can convert. An Alternate value of 1 or
        /// less is rejected with false rather than passed to the base, which keeps the modulo in
        /// Run defined.
        /// </summary>
        protected override bool setParameterInternal(string name, Object value) {
            if (name.Equals("On") && FannedValueManager.getInstance().canConvertToValueInstance(value)) {
                this.ForeColor = FannedValueManager.getInstance().convertToValueInstance(value);
                return true;
            }
            else if (name.Equals("Off") && FannedValueManager.getInstance().canConvertToValueInstance(value)) {
                this.BackColor = FannedValueManager.getInstance().convertToValueInstance(value);
                return true;
            }
            else if (name.Equals("Alternate") && value is UInt32) {
					if ((UInt32)value > 1){
                    this.Alternate = (UInt32)value;
                    return true;
						}
				  else return false;
            }
            else if (name.Equals("Flickering") && value is Boolean) {
                this.Flickering = (bool)value;
                return true;
            }
            
            return base.setParameterInternal(name, value);
        }

        /// <summary>
        /// Colours are returned in container form, the counterpart of the conversion in
        /// setParameterInternal.
        /// </summary>
        protected override Object getParameterInternal(string name) {
            if (name.Equals("On")) {
                return FannedValueManager.getInstance().convertToContainerInstance(this.ForeColor, EUiValueType.None);
            }
            else if (name.Equals("Off")) {
                return FannedValueManager.getInstance().convertToContainerInstance(this.BackColor, EUiValueType.None);
            }
            else if (name.Equals("Alternate")) {
                return this.Alternate;
            }
            else if (name.Equals("Flickering")) {
                return this.Flickering;
            }
            
            return base.getParameterInternal(name);
        }

    }

}
