/*
 * Provides one shared, always-active value source named for DMX-IN to DMX-OUT mapping, reachable
 * only through INSTANCE and identified by a fixed SourceID.
 */
using org.symefen.lumos.Kernel.Mixer;

namespace org.symefen.lumos.Kernel.DMX {
    internal class In2OutMappingSource : IValueSource {
        public static readonly In2OutMappingSource INSTANCE = new In2OutMappingSource();

        private In2OutMappingSource() {
        }

        public string SourceID => "{1182E34E-FFB4-425a-8F3E-FD37F45F4D58}";
        public string Name => "DMX-IN => DMX-OUT";
        public bool Active => true;
    }
}
