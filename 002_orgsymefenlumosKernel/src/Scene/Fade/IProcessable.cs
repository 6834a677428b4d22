/*
 * Declares something started against a mixer register that raises events for process start and
 * stop and for fade start, change, abort and finish, all carrying SceneFadeArgs. trigger returns
 * an int, and output values can be removed by DevicePropertyID.
 */
using System;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.Log;

namespace org.symefen.lumos.Kernel.Scene.Fade {
    public interface IProcessable : IDisposable {
        event EventHandler<SceneFadeArgs> ProcessStart;
        event EventHandler<SceneFadeArgs> ProcessStop;
        event EventHandler<SceneFadeArgs> FadeStarted;
        event EventHandler<SceneFadeArgs> FadeChanged;
        event EventHandler<SceneFadeArgs> FadeAborted;
        event EventHandler<SceneFadeArgs> FadeFinished;

        int trigger();
        Dictionary<DevicePropertyID, long> getDevicePropertyIDs();
        bool removeOutputValue(DevicePropertyID key);
        void start(IMixerRegister register);
    }
}
