/*
 * Limits a matrix effect to a fixed frame rate and, when Fade is on, blends smoothly between
 * frames. The frame interval in ms is 1000 divided by the product of Speed in Hz and SpeedFactor.
 * A new frame comes from the subclass's time-free processMatrix only when a full interval has
 * passed. Between frames the last frame is held, or, with Fade on, matrixBackup is crossfaded
 * toward matrixNext by the share of the interval that has elapsed. All three state fields are
 * reset when the input matrix changes size.
 */
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Fade;
using org.symefen.lumos.Kernel.Scene.Fanning;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
    public abstract class AbstractFadeMxEffect : AbstractMxEffect
    {
        /// <summary>
        /// Time of the latest frame step, used as the start of the current interval.
        /// </summary>
        private long timeBackup;
        private Matrix matrixBackup;
        private Matrix matrixNext;

        private readonly IPropertyValueFader fader;

        /// <summary>
        /// Produces one frame from the input and returns true if it produced one.
        /// </summary>
        protected abstract bool processMatrix(Matrix input, out Matrix output);

        protected AbstractFadeMxEffect(object speed, bool fade) : base(speed)
        {
            this.fader = new MatrixFader();
            this.Fade = fade;
        }

        [UpdateParameter(true)]
        public bool Fade { get; set; }

        /// <summary>
        /// Multiplies Speed. For example, 2 Hz with a factor of 1 gives 500 ms per frame.
        /// </summary>
        protected virtual double SpeedFactor => 1;

        protected override IEnumerable<AttachableParameter> ParametersInternal
        {
            get { return base.ParametersInternal.Append(new AttachableParameter("Fade", null, typeof(bool))); }
        }

        protected override object getParameterInternal(string name)
        {
            if (name.Equals("Fade"))
                return this.Fade;
            else return base.getParameterInternal(name);
        }

        protected override bool setParameterInternal(string name, object value)
        {
            if (name.Equals("Fade"))
            {
                if (value is bool)
                {
                    this.Fade = (bool)value;
                    return true;
                }
                return false;
            }
            else
                return base.setParameterInternal(name, value);
        }

        protected sealed override bool processMatrix(Matrix input, out Matrix output, long timeInMs)
        {
            ResetBackupOnSizeChange(input);
            // If time runs backwards, the interval restarts from the new time. Without this,
            // frames would stop until the old time came round again.
            if (timeInMs < timeBackup) timeBackup = timeInMs;

            if (!Fade || fader == null)
                return processMatrixNonFade(input, out output, timeInMs);
            else
                return processMatrixFade(input, out output, timeInMs);
        }

        private void ResetBackupOnSizeChange(Matrix input)
        {
            // Cached frames of another size cannot be faded or shown for this input, so they are
            // dropped. Setting timeBackup to 0 makes the next call with a time of at least one
            // interval produce a frame at once.
            if (matrixBackup != null && (matrixBackup.Rows != input.Rows || matrixBackup.Columns != input.Columns))
            {
                matrixBackup = null;
                timeBackup = 0;
            }

            if (matrixNext != null && (matrixNext.Rows != input.Rows || matrixNext.Columns != input.Columns))
            {
                matrixNext = null;
                timeBackup = 0;
            }
        }

        private bool processMatrixFade(Matrix input, out Matrix output, long timeInMs)
        {
            double fpms = 1000.0 / (FannedValueManager.ToDouble(this.Speed, "Hz") * SpeedFactor);

            // Frame step: the previous target becomes the start of the fade. On the very first
            // step the start is computed directly from the input.
            if (timeInMs >= timeBackup + fpms)
            {
                // Neues Matrix-Frame in den backup schreiben
                timeBackup = timeInMs;
                if (matrixNext != null)
                    matrixBackup = matrixNext;
                else
                    processMatrix(input, out matrixBackup);

                // If no new frame is produced, matrixNext stays equal to matrixBackup and the
                // following fade is flat. The output is then reset to the fade start.
                if (processMatrix(input, out output))
                    matrixNext = output;
                output = matrixBackup;
                return true;
            }
            else if (matrixBackup != null && matrixNext != null)
            {
                // Share of the interval that has passed, for example 125 ms into a 500 ms interval
                // gives 0.25.
                double pos = (timeInMs - timeBackup) / fpms;
                output = (Matrix) fader.fade(matrixBackup, matrixNext, pos);
                return true;
            }
            else
            {
                // Before the first frame step, or while the fade target is missing, the input
                // passes through and false is returned.
                output = input;
                return false;
            }
        }

        private bool processMatrixNonFade(Matrix input, out Matrix output, long timeInMs)
        {
            double fpms = 1000.0 / (FannedValueManager.ToDouble(this.Speed, "Hz") * SpeedFactor);

            if (timeInMs >= timeBackup + fpms)
            {
                timeBackup = timeInMs;

                // matrixNext is also set, so turning Fade on later fades from the frame now on
                // screen.
                if (processMatrix(input, out output))
                    matrixBackup = matrixNext = output;
                return true;
            }
            else if(matrixBackup != null)
            {
                // Between steps the last frame is held unchanged.
                output = matrixBackup;
                return true;
            }
            else
            {
                output = input;
                return false;
            }
        }

        protected sealed override AbstractMxEffect cloneAbstractMxEffect()
        {
            var v = cloneAbstractFadeMxEffect();
            // The base clone copies BlendMode and Speed. This level adds only Fade.
            v.Fade = Fade;
            return v;
        }

        protected abstract AbstractFadeMxEffect cloneAbstractFadeMxEffect();
    }
}
