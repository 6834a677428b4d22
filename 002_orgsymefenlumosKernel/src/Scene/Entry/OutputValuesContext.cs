/*
 * Bundles the container-level fade, fade-down, delay and delay-down fanned values with an optional
 * realtime timestamp, so they travel as one immutable argument. The constructor rejects null for
 * each of the four fanned values. The timestamp may stay null.
 */
using System;
using org.symefen.lumos.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.Scene.Entry
{
    public struct OutputValuesContext
    {
        public readonly IFannedValue ContainerFade;
        public readonly IFannedValue ContainerFadeDown;
        public readonly IFannedValue ContainerDelay;
        public readonly IFannedValue ContainerDelayDown;
        /// <summary>
        /// Only this field may be null after construction, and it is null when the constructor's
        /// default argument is used.
        /// </summary>
        public readonly IRealtimeTimestamp FilterTimestamp;

        public OutputValuesContext(IFannedValue containerFade, IFannedValue containerFadeDown, IFannedValue containerDelay, IFannedValue containerDelayDown, IRealtimeTimestamp filterTimestamp = null)
        {
            // The checks run before any field is assigned, so a failing call assigns nothing.
            if(containerFade == null) throw new ArgumentNullException("containerFade");
            if(containerFadeDown == null) throw new ArgumentNullException("containerFadeDown");
            if(containerDelay == null) throw new ArgumentNullException("containerDelay");
            if(containerDelayDown == null) throw new ArgumentNullException("containerDelayDown");

            ContainerFade = containerFade;
            ContainerFadeDown = containerFadeDown;
            ContainerDelay = containerDelay;
            ContainerDelayDown = containerDelayDown;
            FilterTimestamp = filterTimestamp;
        }
    }
}
