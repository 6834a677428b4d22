using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Input.v2;

namespace org.symefen.lumos.Kernel.Messaging.Message.Input.v2
{
    /// <summary>
    /// Lets sessions register proxy sources and sinks; a proxy is removed when its last session
    /// leaves.
    /// </summary>
    public interface IKernelInputManager
    {
        IInputSourceProxy RegisterSourceProxy(string id, string displayName, ParameterCategory category, string sessionName);

        void UnRegisterSourceProxy(string id, string sessionName);

        IInputSinkProxy RegisterSinkProxy(string id, string displayName, ParameterCategory category, string sessionName);

        void UnRegisterSinkProxy(string id, string sessionName);
    }
}
