/*
 * Sends hand-built OSC packets over loopback UDP to the OSC plug-in in the shared in-process
 * kernel. It checks the DMX output, the reply packet and the kernel log. xUnit builds a new
 * instance for each test, so the constructor enables the plug-in before every test. Each test
 * patches a dimmer at its own address and deletes it in a finally block, so later tests do not
 * inherit it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DMX;
using org.symefen.lumos.Kernel.Plugin;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Run;
using Xunit;
using static Kernel.Tests.KernelFixture;

namespace Kernel.Tests
{
    /// <summary>
    /// OSC remote control: the OSC plug-in (stubs/OSC, loaded from bin/Plugins) receives OSC over UDP and posts
    /// it as producer "OSC" to KernelNetManager, which sets programmer values and answers through "OSC"/"SendOSC".
    /// </summary>
    [Collection("Kernel")]
    public class OscTests
    {
        private const int PORT = 8000; // the plug-in's default port (setting OSC.UDP_LISTEN_PORT)
        private readonly KernelFixture kernel;

        public OscTests(KernelFixture kernel)
        {
            this.kernel = kernel;
            Assert.True(kernel.Started);
            PluginManager.getInstance().EnablePlugin("OSC");
            Assert.True(PluginManager.getInstance().IsPluginEnabled("OSC"));
        }

        /// <summary>
        /// Reads the value straight from the output universe, with no naming lookup.
        /// </summary>
        private static byte Out(int address) => DMXOutputUniverse.getInstance().getDMXValue(address);

        /// <summary>An OSC message: the address, the type tags and the arguments (int or float, big-endian).</summary>
        private static byte[] Osc(string address, params object[] args)
        {
            var packet = new List<byte>();
            // OSC strings end in NUL padding to a multiple of 4, always at least one byte: "/a"
            // gets 2 zeros, a 4-character string gets 4.
            Action<string> text = s => { packet.AddRange(Encoding.ASCII.GetBytes(s)); packet.AddRange(new byte[4 - s.Length % 4]); };
            text(address);
            // The type tag string starts with a comma; an int argument is tagged "i", any other is
            // tagged "f" and must be a boxed float for the cast below.
            text("," + string.Concat(args.Select(a => a is int ? "i" : "f")));
            foreach (object a in args)
                packet.AddRange(Enumerable.Reverse(a is int ? BitConverter.GetBytes((int)a) : BitConverter.GetBytes((float)a)));
            return packet.ToArray();
        }

        /// <summary>
        /// Binds an ephemeral loopback port, so replies come back to this client; Receive throws
        /// after 5 seconds.
        /// </summary>
        private static UdpClient Client() => new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)) { Client = { ReceiveTimeout = 5000 } };

        private static void Send(UdpClient client, string address, params object[] args)
        {
            byte[] packet = Osc(address, args);
            client.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, PORT));
        }

        private static string LogText()
        {
            // FileShare.ReadWrite lets the log be read while log4net still holds it open for
            // writing.
            using (var s = new FileStream(Path.Combine(KernelRunManager.StartupPath, "kernel-tests.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(s).ReadToEnd();
        }

        [Fact]
        public void FixtureAndGroupAddressesSetTheOutput()
        {
            var device = kernel.Dimmer(380);
            string group = (string)Run("createDeviceGroup");
            Run("addDeviceToDeviceGroup", group, new[] { device.ID });
            try
            {
                using (var client = Client())
                {
                    Send(client, "/BrisaBex/Fixture/" + device.Number + "/1/Dimmer", 100.0f);
                    // A float of 100 gives full output, 255.
                    Assert.True(Eventually(() => Out(380) == 255));
                    // The property name is matched ignoring case; an int is taken as well as a float.
                    Send(client, "/BrisaBex/Group/" + DeviceManager.getInstance().GetDeviceGroupByID(group).Number + "/1/dimmer", 50);
                    // An int of 50 gives 128, half of 255 rounded up.
                    Assert.True(Eventually(() => Out(380) == 128));
                }
            }
            finally
            {
                Run("deleteDeviceGroup", group);
                Run("deleteDevice", device.ID);
            }
        }

        [Fact]
        public void DeviceListIsAnsweredAndUnhandledAddressesAreLogged()
        {
            var device = kernel.Dimmer(390);
            try
            {
                using (var client = Client())
                {
                    Send(client, "/BrisaBex/GetDeviceList");
                    IPEndPoint from = null;
                    // The reply splits on NULs, which drops padding, into address, type tag ",s"
                    // and the XML argument.
                    string[] answer = Encoding.UTF8.GetString(client.Receive(ref from)).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                    // The reply is sent from the plug-in's listen port.
                    Assert.Equal(PORT, from.Port);
                    Assert.Equal(new[] { "/BrisaBex/DeviceList", ",s" }, answer.Take(2));
                    var listed = XDocument.Parse(answer[2]).Root.Elements("Device").ToList();
                    // The list covers every device of the kernel, not only this test's dimmer.
                    Assert.Equal(DeviceManager.getInstance().Devices.Count(), listed.Count);
                    var entry = listed.Single(d => (string)d.Attribute("Number") == device.Number.ToString());
                    Assert.Equal(device.Name, (string)entry.Attribute("Name"));
                    Assert.Equal("DMXDevice", (string)entry.Attribute("Type"));

                    Send(client, "/BrisaBex/GetScenelistList");
                    // An address the plug-in does not handle gets no reply, only a log line, so
                    // the test reads the log.
                    Assert.True(Eventually(() => LogText().Contains("OSC Command /BrisaBex/GetScenelistList hasn't been processed")));
                }
            }
            finally
            {
                Run("deleteDevice", device.ID);
            }
        }
    }
}
