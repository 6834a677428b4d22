/*
 * Drives a time-based fade over a set of outputs. On each trigger, triggerFade turns the elapsed
 * fade time into a percentage of SceneFadeTime and passes every active output a delay ratio and a
 * fade progress. Outputs that stop asking to continue are dropped from the active list, and
 * disposed ones are removed entirely. The base trigger clamps the returned percentage and raises
 * the fade events.
 */
using System;
using System.Collections.Generic;

using LumosLIB.Kernel.Log;

namespace org.symefen.lumos.Kernel.Scene.Fade
{
    internal sealed class AutoFadeDecorator : AbstractValueFadeDecorator
    {
        /// <summary>
        /// The context
        /// </summary>
        private readonly FadeableContext context;

        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(AutoFadeDecorator));

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoFadeDecorator"/> class.
        /// </summary>
        public AutoFadeDecorator()
        {
            // Every instance gets its own context with DelayRemove false.
            this.context = new FadeableContext(false);
        }

        protected override AbstractFadeDecorator cloneInternal()
        {
            // Outputs are not carried over; the base clone only copies offset, fade time and
            // direction.
            return new AutoFadeDecorator();
        }

        /// <summary>
        /// Triggers the fade.
        /// </summary>
        /// <returns>System.Double</returns>
        protected override double triggerFade()
        {
            long timeFade = this.TimeInMsFade;
            // For example, 500 ms elapsed of a 2000 ms scene gives 25.0. A scene fade time of zero
            // or less jumps straight to 100. Values above 100 are clamped by the caller.
            double fade = this.SceneFadeTime > 0 ? ((double)timeFade / (double)this.SceneFadeTime) * 100.0d : 100.0d;
            // Walks backwards so that RemoveAt(i) does not shift the entries still to be visited.
            for (int i = this.outputValueList.Count-1; i >=0; i--)
            {
                IOutputValue output = this.outputValueList[i];
                try
                {
                    double delay = (double)timeFade / output.DelayTime;
                    // With timeFade 1500, DelayTime 500 and FadeTime 2000, delay is 3.0 and
                    // fadeOutput is 0.5.
                    double fadeOutput = ((double)timeFade - output.DelayTime) / output.FadeTime;
                    EOutputResult res = output.setOutputTime(this.TimeInMsAbs, delay, fadeOutput, this.FadeIn, this.Register, this);
                    if ((res & EOutputResult.CONTINUE_OUTPUT) == 0)
                    {
                        // The output stays in outputValueDict, so the next start puts it back in
                        // the list.
                        this.outputValueList.RemoveAt(i);
                    }
                }
                catch (ObjectDisposedException e)
                {
                    bool b = this.removeOutputValue(output);
                    log.Warn("Property {0} is disposed, removing from Output List: {1}", e.ObjectName, b);
                }
            }
            return fade;

        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            return "AutoFadeDecorator: " + this.ID;
        }

        /// <summary>
        /// Gets the context.
        /// </summary>
        /// <value>The context.</value>
        protected override FadeableContext Context
        {
            get
            {
                return this.context;
            }
        }

        protected override long TimeInMsFade
        {
            get
            {
                // The offset is scaled down by 10000, so an offset of 5,000,000 delays fade time
                // by 500.
                return base.TimeInMsFade - this.SceneOffset / 10000;
            }
        }
    }
}
