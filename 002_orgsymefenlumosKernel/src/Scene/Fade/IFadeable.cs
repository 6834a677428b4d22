/*
 * Declares a fader over a mixer register that extends IProcessable. It holds output values, set
 * one at a time or as a map keyed by DevicePropertyID, and exposes a fade state and a count. Fade,
 * fade-down, delay and delay-down times can each be set as one long for all values, or per
 * DevicePropertyID along with a source ID.
 */
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.Log;
using System;

namespace org.symefen.lumos.Kernel.Scene.Fade {
    public interface IFadeable : IProcessable, IDisposable {
        IMixerRegister Register { get; }

        long SceneFadeTime { get; set; }
        long SceneOffset { get; set; }
        bool FadeIn { get; set; }
        double FadeState { get; }
        int Count { get; }

        IFadeable clone();

        void setIOutputValue(IOutputValue val);
        void setIOutputValues(System.Collections.Generic.IDictionary<DevicePropertyID, IOutputValue> val);
        void updateFade(long fade);
        void updateFade(System.Collections.Generic.Dictionary<DevicePropertyID, long> fades, string sourceId);
        void updateFadeDown(long fadeDown);
        void updateFadeDown(System.Collections.Generic.Dictionary<DevicePropertyID, long> fades, string sourceId);
        void updateDelay(long delay);
        void updateDelay(System.Collections.Generic.Dictionary<DevicePropertyID, long> delays, string sourceId);
        void updateDelayDown(long delayDown);
        void updateDelayDown(System.Collections.Generic.Dictionary<DevicePropertyID, long> delays, string sourceId);

    }
}
