/*
 * Provides one shared, always-active value source for DMX output driven by inputs, reachable only
 * through INSTANCE and identified by a fixed SourceID.
 */
using org.symefen.lumos.Kernel.Mixer;

namespace org.symefen.lumos.Kernel.DMX {
    internal class InputValueSource : IValueSource {
        public static readonly InputValueSource INSTANCE = new InputValueSource();

        private InputValueSource() {
        }

        public string SourceID => "{33350327-E244-48ae-81BA-98B4FF2DD5DA}";
        public string Name => "DMX-Out from Input";
        public bool Active => true;
    }
}
