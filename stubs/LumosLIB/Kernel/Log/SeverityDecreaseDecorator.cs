// Stand-in for the maker's shared library (LumosLIB): a log that lowers the level of info/warn messages.
using System;

namespace LumosLIB.Kernel.Log
{
    /// <summary>
    /// While DecreaseEnabledCallback returns true (or is unset), info and/or warn messages are
    /// written at DecreaseTarget instead.
    /// </summary>
    public class SeverityDecreaseDecorator : AbstractLogDecorator
    {
        public SeverityDecreaseDecorator(ILumosLog decorated) : base(decorated)
        {
        }

        public bool DecreaseInfo { get; set; }
        public bool DecreaseWarn { get; set; }
        public ELogLevel DecreaseTarget { get; set; } = ELogLevel.DEBUG;
        public Func<bool> DecreaseEnabledCallback { get; set; }

        public override void Log(ELogLevel level, string format, params object[] args)
        {
            base.Log(Decrease(level), format, args);
        }

        private ELogLevel Decrease(ELogLevel level)
        {
            bool decrease = (level == ELogLevel.INFO && DecreaseInfo)
                            || (level == ELogLevel.WARN && DecreaseWarn);
            if (!decrease || level <= DecreaseTarget) return level;
            var callback = DecreaseEnabledCallback;
            return callback == null || callback() ? DecreaseTarget : level;
        }
    }
}
