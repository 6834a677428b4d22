using org.symefen.lumos.Kernel.Input.v2;

namespace org.symefen.lumos.src.Kernel.Input.v2 {
    /// <summary>
    /// A sink that takes its value only on request: output nodes give it an "Update" port, and a
    /// true value there pushes the current value.
    /// </summary>
    public interface IUpdateSink : IInputSink {
    }
}
