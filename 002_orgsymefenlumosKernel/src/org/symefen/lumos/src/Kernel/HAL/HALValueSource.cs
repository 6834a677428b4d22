/*
 * Singleton value source that names the hardware layer to the mixer with a fixed id and name and
 * always reports itself active.
 */
using org.symefen.lumos.Kernel.Mixer;

namespace org.symefen.lumos.src.Kernel.HAL {
    public class HALValueSource : IValueSource {
        public static readonly HALValueSource INSTANCE = new HALValueSource();

        /// <summary>
        /// The private constructor leaves INSTANCE as the only object.
        /// </summary>
        private HALValueSource() {}

        public string SourceID {
            get {
                return "{3CE956BC-3C21-41bb-B18E-863183599311}";
            }
        }

        public string Name {
            get {
                return "HAL";
            }
        }

        public bool Active { get { return true; } }
    }
}
