using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using System.Threading.Tasks;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.Messaging.Listener;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Net;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using Xunit;

namespace Kernel.Tests
{
    /// <summary>
    /// GUI sessions over .NET Remoting: the built kernel is started under Mono, and this process plays the GUI.
    /// </summary>
    public class RemotingTests
    {
        /// <summary>The GUI's side of a session: what the kernel calls back on tcp://host:9191/ConnectionManager.</summary>
        private sealed class Gui : MarshalByRefObject, IGUIConnectionManager
        {
            public readonly List<IMessage> Messages = new List<IMessage>();
            public override object InitializeLifetimeService() => null;
            public string sendPing(string ping) => ping;
            public void onMessage(IMessage message) { lock (Messages) Messages.Add(message); }
            public void onMessage(IMessage[] messages) { lock (Messages) Messages.AddRange(messages); }
            public bool Dirty => false;
            public bool beforeLoadProject() => true;
            public IEnumerable<IOError> loadProject() => new IOError[0];
            public bool askCloseProject(string sessionName) => true;
            public IEnumerable<IOError> closeProject() => new IOError[0];
            public IEnumerable<IOError> saveProject() => new IOError[0];
            public void transportData(byte[] data, string sourceSession) { }
            public void informSessionDisposed() { }
        }

        /// <summary>RunBuiltKernel with a profile folder of its own, removed afterwards.</summary>
        private static string RunKernel(string arguments, Func<string, bool> readyWhen)
        {
            string profile = Path.Combine(Path.GetTempPath(), "remoting-" + Guid.NewGuid().ToString("N"));
            try { return KernelFixture.RunBuiltKernel(arguments, profile, readyWhen, out _); }
            finally { try { Directory.Delete(profile, true); } catch (IOException) { } }
        }

        /// <summary>
        /// Over TCP, as a GUI: registers a NETWORK session (the kernel pings 127.0.0.1 and calls back on 9191), runs
        /// Kernel commands through it, gets remote objects back and receives the kernel's message.
        /// </summary>
        [Fact]
        public void GuiRegistersNetworkSessionRunsKernelCommandAndGetsMessage()
        {
            var channel = new TcpChannel(new Hashtable { { "port", NetConstants.CONNECTIONMANAGER_LISTEN_PORT } }, null,
                new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full });
            ChannelServices.RegisterChannel(channel, false);
            var gui = new Gui();
            RemotingServices.Marshal(gui, "ConnectionManager", typeof(IGUIConnectionManager));
            ManualResetEventSlim running = new ManualResetEventSlim(), done = new ManualResetEventSlim();
            Task<string> kernel = Task.Run(() => RunKernel("", text => {
                if (text.Contains("Run Level: RUNNING")) running.Set();
                return done.IsSet;
            }));
            try
            {
                Assert.True(running.Wait(TimeSpan.FromMinutes(3)));
                var manager = (IGUISessionManager)Activator.GetObject(typeof(IGUISessionManager),
                    "tcp://127.0.0.1:" + NetConstants.SESSIONMANAGER_LISTEN_PORT + "/" + SessionManager.REMOTING_URI);
                ISession session = manager.registerSession("Remote GUI", new[] { "127.0.0.1" }, EConnectionType.NETWORK);
                session.registerMessageListener(null, "SceneListManager", "SceneListChanged");
                var id = (string)session.getCommandInstance("Kernel", "createScenelist").execute();
                object lists = session.getCommandInstance("Kernel", "lookup").execute("SceneListManager");

                Assert.True(RemotingServices.IsTransparentProxy(session) && RemotingServices.IsTransparentProxy(lists));
                Assert.Contains(id, ((IGUISceneListManager)lists).GUISceneLists.Select(l => l.ID));
                Assert.True(KernelFixture.Eventually(() => { lock (gui.Messages) return gui.Messages.OfType<ScenelistChangedMessage>().Any(m => m.ScenelistID == id); }));
            }
            finally
            {
                done.Set();
                kernel.Wait();
                RemotingServices.Disconnect(gui);
                ChannelServices.UnregisterChannel(channel);
            }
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
