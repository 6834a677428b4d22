// Stand-in for the maker's shared library (LumosProto): the network manager that hands received UDP data to listeners.
using System.Net;

namespace LumosProto.Net
{
    public interface INetListener
    {
        void onNetMessage(int port, byte[] data, IPEndPoint sender);
    }

    public interface INetManager
    {
        void registerNetListener(INetListener listener);

        void deregisterNetListener(INetListener listener);
    }
}
