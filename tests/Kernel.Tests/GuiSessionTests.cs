/*
 * Runs the built kernel as a separate Mono process and acts as its GUI over .NET Remoting, then
 * checks that commands, remote objects, messages, project save and load, and kernel errors cross
 * the process boundary. GuiFixture first writes a one-channel dimmer DDF into a fresh profile
 * folder. It then publishes a ConnectionManager on a TCP channel at the connection-manager port
 * and starts the kernel on a background task. Only after the kernel prints its RUNNING run level
 * does it register a NETWORK session through the kernel's session manager. Dispose sets a flag
 * that makes the kernel's readiness callback return true, which lets RunBuiltKernel type
 * "shutdown".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using System.Threading.Tasks;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Exceptions;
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
    /// The built kernel under Mono, with a dimmer DDF in its profile, and this process as a GUI with a NETWORK
    /// session over .NET Remoting, as a GUI runs it.
    /// </summary>
    public sealed class GuiFixture : IDisposable
    {
        /// <summary>The GUI's side: counts what the kernel asks of it.</summary>
        public sealed class ConnectionManager : MarshalByRefObject, IGUIConnectionManager
        {
            /// <summary>
            /// Filled from remoting threads and read by the tests, so every access locks the list
            /// itself.
            /// </summary>
            public readonly List<IMessage> Messages = new List<IMessage>();
            /// <summary>
            /// Bumped with Interlocked because the kernel calls in on its own threads; a test
            /// snapshots both and compares the later values with the snapshot.
            /// </summary>
            public int Loads, Closes;
            /// <summary>
            /// Holds the session name passed to the last askCloseProject call, which always answers
            /// true.
            /// </summary>
            public string AskedBy;
            /// <summary>
            /// A null lease means remoting never expires this marshalled object while the fixture
            /// lives.
            /// </summary>
            public override object InitializeLifetimeService() => null;
            public string sendPing(string ping) => ping;
            public void onMessage(IMessage message) { lock (Messages) Messages.Add(message); }
            public void onMessage(IMessage[] messages) { lock (Messages) Messages.AddRange(messages); }
            public bool Dirty => false;
            public bool beforeLoadProject() => true;
            /// <summary>
            /// Counts each load request and reports no I/O errors.
            /// </summary>
            public IEnumerable<IOError> loadProject() { Interlocked.Increment(ref Loads); return new IOError[0]; }
            public bool askCloseProject(string sessionName) { AskedBy = sessionName; return true; }
            public IEnumerable<IOError> closeProject() { Interlocked.Increment(ref Closes); return new IOError[0]; }
            public IEnumerable<IOError> saveProject() => new IOError[0];
            public void transportData(byte[] data, string sourceSession) { }
            public void informSessionDisposed() { }
        }

        private readonly TcpChannel channel;
        private readonly ManualResetEventSlim done = new ManualResetEventSlim();
        private readonly Task<string> kernel;

        public GuiFixture()
        {
            Profile = Path.Combine(Path.GetTempPath(), "gui-session-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Profile, "BrisaBex3", "Kernel", "UserDDF"));
            File.WriteAllText(Path.Combine(Profile, "BrisaBex3", "Kernel", "UserDDF", "GuiDimmer.xml"), "<device type=\"DMXDevice\" dmxcversion=\"3.0\" ddfversion=\"1.0\">"
                + "<information><model>GuiDimmer</model></information><functions><dimmer dmxchannel=\"0\"/></functions></device>");
            // The server formatter uses TypeFilterLevel.Full so that arguments the kernel sends
            // in, such as remote object references, can be deserialized. The null client provider
            // keeps the default client sinks.
            channel = new TcpChannel(new Hashtable { { "port", NetConstants.CONNECTIONMANAGER_LISTEN_PORT } }, null,
                new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full });
            ChannelServices.RegisterChannel(channel, false);
            // Published before the kernel starts, so the object is reachable by the time the
            // session is registered.
            RemotingServices.Marshal(Gui, "ConnectionManager", typeof(IGUIConnectionManager));
            var running = new ManualResetEventSlim();
            // The callback sees all output so far on each poll. It sets running once the run-level
            // line appears and returns done.IsSet, so the kernel keeps running until Dispose.
            kernel = Task.Run(() => KernelFixture.RunBuiltKernel("", Profile, text => {
                if (text.Contains("Run Level: RUNNING")) running.Set();
                return done.IsSet;
            }, out _));
            // Three minutes matches the wait RunBuiltKernel itself allows for readiness.
            if (!running.Wait(TimeSpan.FromMinutes(3)))
                throw new TimeoutException("The kernel didn't start.");
            // GetObject only builds a proxy; nothing goes over the network until registerSession
            // is called.
            var manager = (IGUISessionManager)Activator.GetObject(typeof(IGUISessionManager),
                "tcp://127.0.0.1:" + NetConstants.SESSIONMANAGER_LISTEN_PORT + "/" + SessionManager.REMOTING_URI);
            Session = manager.registerSession("GUI", new[] { "127.0.0.1" }, EConnectionType.NETWORK);
        }

        public string Profile { get; }

        public ConnectionManager Gui { get; } = new ConnectionManager();

        public ISession Session { get; }

        /// <summary>A command of the "Kernel" factory, through the GUI's session.</summary>
        public object Run(string command, params object[] args) => Session.getCommandInstance("Kernel", command).execute(args);

        public void Dispose()
        {
            // Setting done first lets RunBuiltKernel send "shutdown". kernel.Wait blocks until the
            // process has ended or been killed, and only then are Gui disconnected and the port
            // released.
            done.Set();
            kernel.Wait();
            RemotingServices.Disconnect(Gui);
            ChannelServices.UnregisterChannel(channel);
            // A profile folder that is still locked is left behind rather than failing the run.
            try { Directory.Delete(Profile, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// All three tests share one GuiFixture, so they act on one kernel and one current project;
    /// state one test leaves changes what the next one sees.
    /// </summary>
    public class GuiSessionTests : IClassFixture<GuiFixture>
    {
        private readonly GuiFixture gui;

        public GuiSessionTests(GuiFixture gui)
        {
            this.gui = gui;
        }

        /// <summary>
        /// Over TCP: the NETWORK session (the kernel pinged 127.0.0.1 and calls back on 9191) runs Kernel commands,
        /// hands back remote objects, and the kernel's message reaches the GUI.
        /// </summary>
        [Fact]
        public void NetworkSessionRunsKernelCommandsAndGetsMessages()
        {
            // Registered before createScenelist, so the change message that command raises is not
            // missed.
            gui.Session.registerMessageListener(null, "SceneListManager", "SceneListChanged");
            string id = (string)gui.Run("createScenelist");
            object lists = gui.Run("lookup", "SceneListManager");

            // Both the session and the looked-up manager are proxies, showing they live in the
            // kernel process.
            Assert.True(RemotingServices.IsTransparentProxy(gui.Session) && RemotingServices.IsTransparentProxy(lists));
            Assert.Contains(id, ((IGUISceneListManager)lists).GUISceneLists.Select(l => l.ID));
            // The message arrives asynchronously; Eventually polls for about five seconds, locking
            // the list as the writers do.
            Assert.True(KernelFixture.Eventually(() => { lock (gui.Gui.Messages) return gui.Gui.Messages.OfType<ScenelistChangedMessage>().Any(m => m.ScenelistID == id); }));
        }

        [Fact]
        public void ProjectWithTheGuisPatchSavesAndLoadsBack()
        {
            var devices = (DeviceManager)gui.Run("lookup", "DeviceManager");
            // GuiDimmer is available only because the fixture wrote its DDF into the kernel's
            // profile.
            string device = (string)gui.Run("createDevice", devices.AvailableDevices.First(m => m.Model == "GuiDimmer"));
            string list = (string)gui.Run("createScenelist");
            string saved = (string)gui.Run("saveProject", "GUI");
            // A new project requested by the "Kernel" session makes the kernel ask the GUI to
            // close, passing "Kernel" as the requester, which AskedBy records.
            Assert.True((bool)gui.Run("newProject", "Kernel"));
            Assert.Equal("Kernel", gui.Gui.AskedBy);
            Assert.Empty((IEnumerable)gui.Run("lookup", "Device"));
            // Snapshotted because earlier tests may already have caused loads and closes.
            int loads = gui.Gui.Loads, closes = gui.Gui.Closes;

            Assert.True((bool)gui.Run("loadProject", "GUI", saved));
            Assert.Equal(new[] { device }, ((IEnumerable)gui.Run("lookup", "Device")).Cast<IGUIDevice>().Select(d => d.ID));
            Assert.NotNull(gui.Run("lookup", "SceneList/" + list));
            // Loading the saved project counts exactly one more close and one more load on the GUI
            // side.
            Assert.Equal(new[] { loads + 1, closes + 1 }, new[] { gui.Gui.Loads, gui.Gui.Closes });
        }

        [Fact]
        public void KernelErrorsReachTheGuiWithTheirMessage()
        {
            // Exceptions raised in the kernel reach this process with their message, which names
            // the offending command.
            Assert.Contains("noSuchCommand", Assert.Throws<NotRegisteredException>(() => gui.Session.getCommandInstance("Kernel", "noSuchCommand")).Message);
            Assert.Contains("clearProgrammer", Assert.Throws<CommandExecutionException>(() => gui.Run("clearProgrammer", "no such session")).Message);
            // A unique name in the kernel's Temp folder; loadProject is given only that name.
            string newer = "newer-" + Guid.NewGuid().ToString("N") + ".tmp";
            Directory.CreateDirectory(Path.Combine(gui.Profile, "BrisaBex3", "Kernel", "Temp"));
            ProjectTests.WriteNewerProject(Path.Combine(gui.Profile, "BrisaBex3", "Kernel", "Temp", newer));
            try
            {
                // ProjectTests.WriteNewerProject writes a project the kernel must refuse with
                // ProjectLoadException.
                Assert.Throws<ProjectLoadException>(() => gui.Run("loadProject", "GUI", newer));
            }
            finally
            {
                // Resets to an empty project even when the assertion fails, so later tests in the
                // class start clean.
                gui.Run("newProject", "GUI");
            }
        }
    }
}
