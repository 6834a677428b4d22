// Stand-in for the maker's shared library (LumosLIB): a log that writes a repeated message once.
using System.Collections.Generic;

namespace LumosLIB.Kernel.Log
{
    /// <summary>
    /// Writes a message (same level and text) the first time, then suppresses it until it has come
    /// ReLogCount more times, when it is written again.
    /// </summary>
    public class SingleLogDecorator : AbstractLogDecorator
    {
        private readonly Dictionary<string, ulong> counts = new Dictionary<string, ulong>();

        public SingleLogDecorator(ILumosLog decorated) : base(decorated)
        {
        }

        public uint ReLogCount { get; set; } = 100;

        public override void Log(ELogLevel level, string format, params object[] args)
        {
            if (ShouldLog(level + "|" + Key(format, args)))
                base.Log(level, format, args);
        }

        protected virtual string Key(string format, object[] args)
        {
            return format;
        }

        protected bool ShouldLog(string key)
        {
            lock (counts)
            {
                ulong c;
                counts.TryGetValue(key, out c);
                counts[key] = c + 1;
                return ReLogCount == 0 || c % ReLogCount == 0;
            }
        }
    }
}
