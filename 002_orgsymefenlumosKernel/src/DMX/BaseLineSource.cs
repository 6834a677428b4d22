/*
 * Provides one shared value source, reachable only through INSTANCE, that is always active, has an
 * empty name and a fixed SourceID.
 */
using org.symefen.lumos.Kernel.Mixer;

namespace org.symefen.lumos.Kernel.DMX {
    internal class BaseLineSource : IValueSource {
        public static readonly BaseLineSource INSTANCE = new BaseLineSource();

        private BaseLineSource() {
        }

        public string SourceID => "{A4BA0DBA-A13D-4369-ABC2-6152EE6F6BEE}";

        public string Name => "";

        public bool Active => true;
    }
}
