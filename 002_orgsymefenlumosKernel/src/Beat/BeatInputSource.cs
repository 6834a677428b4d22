/*
 * A single shared input source whose value is a running beat count. IncrementBeat raises the count
 * by one and publishes it as CurrentValue, with a range spanning the whole ulong.
 */
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Input.v2;

namespace org.symefen.lumos.Kernel.Beat
{
    /// <summary>
    /// Input graph source counting the beats of the manual beat provider.
    /// </summary>
    public class BeatInputSource : AbstractInputSource
    {
        private static readonly BeatInputSource instance = new BeatInputSource();

        private ulong _beats;

        private BeatInputSource()
            : base("{6c3d9b1e-2f4a-4c8e-9d51-0b7e8a2f4c61}", LumosLIB.Tools.I18n.DummyT._("Beat"),
                new ParameterCategory(LumosLIB.Tools.I18n.DummyT._("Beat")))
        {
            // Publishes the starting count, 0.
            CurrentValue = _beats;
        }

        public static BeatInputSource getInstance()
        {
            return instance;
        }

        public override EWellKnownInputType AutoGraphIOType => EWellKnownInputType.TRIGGER;

        public override object Min => ulong.MinValue;

        public override object Max => ulong.MaxValue;

        public void IncrementBeat()
        {
            // Pre-increment, so the published value is the new count; the first beat gives 1.
            CurrentValue = ++_beats;
        }
    }
}
