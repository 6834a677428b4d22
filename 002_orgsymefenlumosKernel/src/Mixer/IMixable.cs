using System;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Fade;

namespace org.symefen.lumos.Kernel.Mixer
{
    /// <summary>
    /// This interface needs to be implemented from everyone who wants to be mixed together.
    /// </summary>
    public interface IMixable : IDisposable
    {
        /// <summary>
        /// The name of this mixable.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The mixer user owning this mixable.
        /// </summary>
        IMixerUser User { get; }

        /// <summary>
        /// The timestamps as sent by the user.
        /// </summary>
        RegisterTimestamp Timestamp { get; set; }

        /// <summary>
        /// The priority as set by the user. Lower priority = more important = processed first.
        /// </summary>
        long Priority { get; set; }

        /// <summary>
        /// The scenelist timestamp.
        /// </summary>
        IRealtimeTimestamp SceneListTimestamp { get; set; }

        /// <summary>
        /// True if this mixable should be active.
        /// </summary>
        bool Active { get; }

        /// <summary>
        /// True if the output should be forced.
        /// </summary>
        bool ForceOutput { get; set; }

        /// <summary>
        /// Fade percent for the mixer output.
        /// </summary>
        double? OutputFadePercent { get; set; }

        /// <summary>
        /// Whether this mixable holds values.
        /// </summary>
        bool HasValues { get; }

        /// <summary>
        /// Get a list of all values for the HAL.
        /// </summary>
        List<IPropertyValue> getMixedPropertyValues();

        /// <summary>
        /// Set the mixer mode for this mixer. This only works up/down!
        /// </summary>
        EMixerMode MixerMode { get; set; }
    }
}
