// Stand-in for NAudio's WinMM WaveCallbackInfo: how a WaveOut gets its buffer callbacks (no winmm.dll here).
namespace NAudio.Wave
{
    public enum WaveCallbackStrategy
    {
        FunctionCallback,
        NewWindow,
        ExistingWindow,
        Event
    }

    public class WaveCallbackInfo
    {
        public WaveCallbackStrategy Strategy { get; private set; }

        private WaveCallbackInfo(WaveCallbackStrategy strategy)
        {
            Strategy = strategy;
        }

        /// <summary>Callbacks come on a background thread, not through a window message loop.</summary>
        public static WaveCallbackInfo FunctionCallback()
        {
            return new WaveCallbackInfo(WaveCallbackStrategy.FunctionCallback);
        }
    }
}
