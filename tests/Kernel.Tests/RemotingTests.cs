using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using org.symefen.lumos.Kernel.Net;
using Xunit;

namespace Kernel.Tests
{
    /// <summary>
    /// The kernel's network services under -nonetwork (GUI sessions over .NET Remoting: GuiSessionTests).
    /// </summary>
    public class RemotingTests
    {
        /// <summary>RunBuiltKernel with a profile folder of its own, removed afterwards.</summary>
        private static string RunKernel(string arguments, Func<string, bool> readyWhen)
        {
            string profile = Path.Combine(Path.GetTempPath(), "remoting-" + Guid.NewGuid().ToString("N"));
            try { return KernelFixture.RunBuiltKernel(arguments, profile, readyWhen, out _); }
            finally { try { Directory.Delete(profile, true); } catch (IOException) { } }
        }

        /// <summary>With -nonetwork the running kernel listens neither on 9192 (TCP) nor on 9190 (UDP).</summary>
        [Fact]
        public void NoNetworkLeavesTheKernelsPortsClosed()
        {
            bool tcpOpen = true, udpOpen = true;
            RunKernel("-nonetwork", text => {
                if (!text.Contains("Run Level: RUNNING")) return false;
                try { new TcpClient("127.0.0.1", NetConstants.SESSIONMANAGER_LISTEN_PORT).Close(); } catch (SocketException) { tcpOpen = false; }
                try { new UdpClient(new IPEndPoint(IPAddress.Loopback, NetConstants.NETMANAGER_KERNEL_UDP_LISTEN_PORT)).Close(); udpOpen = false; } catch (SocketException) { }
                return true;
            });
            Assert.False(tcpOpen || udpOpen);
        }
    }
}
