/*
 * Integration tests for the DMX path, run against the started kernel shared by the "Kernel"
 * collection. They drive it the way outside callers do: through the fixture's text menus
 * (kernel.Menu), kernel commands (Run) and NamingManager lookups. Because values reach the output
 * universe on the output thread, the tests poll with Eventually or wait with fixed sleeps. The
 * universe is shared, so each test uses its own channels, and most tests undo their settings
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DMX;
using org.symefen.lumos.Kernel.DMX.Register;
using org.symefen.lumos.Kernel.HAL.Handler;
using org.symefen.lumos.Kernel.HAL.Lists;
using org.symefen.lumos.Kernel.Master;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Plugin;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Run;
using Xunit;
using static Kernel.Tests.KernelFixture;

namespace Kernel.Tests
{
    [Collection("Kernel")]
    public class DmxTests
    {
        private const string LOOPBACK = "BrisaBex_1234:LoopBackInterface:Serial";
        private readonly KernelFixture kernel;

        public DmxTests(KernelFixture kernel)
        {
            this.kernel = kernel;
        }

        /// <summary>
        /// Addresses here count from 1, while FullInUniverse and DmxInUniverse below are indexed
        /// from 0.
        /// </summary>
        private static byte Out(int address) => DMXOutputUniverse.getInstance().getDMXValue(address);

        [Fact]
        public void DmxOutFromConsoleReachesOutputAndLoopsBackAsInput()
        {
            // The loopback is switched on as the GUI (lookup "KernelPluginManager") or a DMX-Interface node does it.
            var plugins = (PluginManager)NamingManager.getInstance().lookup("KernelPluginManager");
            // Once enabled, the loopback plug-in is the one used interface that the interfaces
            // menu reports.
            plugins.SetEnabled(LOOPBACK, true);
            string interfaces = kernel.Menu("DMX Command Line Control", "interfaces");
            Assert.Contains("BrisaBex, LoopBackInterface", interfaces);
            Assert.Contains("Used DMX Interfaces: 1", interfaces);

            // The log line checked further down depends on this setlog of 44; the reply gives the
            // address with its universe, 1.44.
            Assert.Contains("Address 1.44 added.", kernel.Menu("DMX Output", "setlog 44"));
            // dmxout takes address and value pairs, and an address can carry a universe: 1.45 is
            // channel 45 of universe 1, so 44 gets 77 and 45 gets 78.
            Assert.Contains("DMX-Out Values Set", kernel.Menu("DMX Command Line Control", "dmxout 44 77 1.45 78"));
            Assert.True(Eventually(() => Out(44) == 77 && Out(45) == 78));
            // The same value can be looked up by name as DMXOutputUniverse/<address>, and it
            // compares equal to a byte.
            Assert.Equal((byte)77, NamingManager.getInstance().lookup("DMXOutputUniverse/44"));
            Assert.DoesNotContain("DMX-Values Set: 0", kernel.Menu("DMX Output", "status"));
            // The loopback echoes what the output thread sent as DMX input on the same channels.
            Assert.True(Eventually(() => plugins.FullInUniverse[43] == 77 && plugins.FullInUniverse[44] == 78));
            Assert.True(Eventually(() => LogText().Contains("LOG: Setting DMX 44 = 77")));
            // With RUN.CYCLIC_RESEND_UNIVERSE every 100th run of the output thread sends the whole universe.
            var settings = org.symefen.lumos.Kernel.Settings.SettingsManager.getInstance();
            settings.setSetting(org.symefen.lumos.Kernel.Settings.ESettingsType.APPLICATION, "RUN.CYCLIC_RESEND_UNIVERSE", true);
            // Snapshot of what port 0 of the first used interface has sent; a rise of at least
            // 512, the size of one universe, shows that a full resend took place.
            ulong sent = plugins.UsedInterfaces[0].PortUsage[0];
            Assert.True(Eventually(() => plugins.UsedInterfaces[0].PortUsage[0] >= sent + 512));
            // Switched off again, so later tests don't run with the cyclic resend on.
            settings.setSetting(org.symefen.lumos.Kernel.Settings.ESettingsType.APPLICATION, "RUN.CYCLIC_RESEND_UNIVERSE", false);
            Assert.Contains("* Port 0 sent", kernel.Menu("DMX Command Line Control", "interfaces"));

            // 256 is outside the byte range 0–255, and x is not an address.
            Assert.Contains("Invalid Format", kernel.Menu("DMX Command Line Control", "dmxout 46 256"));
            Assert.Contains("Invalid Format", kernel.Menu("DMX Command Line Control", "dmxout x 1"));
            Assert.Contains("DMX-In Values Set", kernel.Menu("DMX Command Line Control", "dmxin 2.1 9"));
            // dmxin 2.1 sets universe 2, channel 1; the flat array puts universe 2 after the 512
            // channels of universe 1, so index (2−1)·512 + (1−1) = 512 holds 9.
            Assert.Equal(9, ((byte[])NamingManager.getInstance().lookup("KernelPluginManager/DmxInUniverse"))[512]);
            // Menu runs its commands in order: removelog undoes the setlog of 44, then clearlog
            // empties the log list.
            Assert.Contains("Cleared.", kernel.Menu("DMX Output", "removelog 44", "clearlog"));
        }

        private string LogText()
        {
            // FileShare.ReadWrite lets the file be read while the kernel still has it open for
            // writing.
            using (var s = new FileStream(Path.Combine(KernelRunManager.StartupPath, "kernel-tests.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(s).ReadToEnd();
        }

        [Fact]
        public void InputIsMappedToOutputAndRemoteChannelsAreSet()
        {
            // Two mappings: input 301 to outputs 310–311, and inputs 302–303 to outputs 312–313.
            Run("setDMXIn_2_OutMapping", new System.Collections.Generic.List<DMXIn_2_OutMapping> {
                new DMXIn_2_OutMapping(DMXAddress.FromString("301"), DMXAddress.FromString("310-311")),
                new DMXIn_2_OutMapping(DMXAddress.FromString("302-303"), DMXAddress.FromString("312-313")) });
            try
            {
                // Worked trace: 301=9 goes to both 310 and 311, 302=20 goes to 312 and 303=21 goes
                // to 313.
                kernel.Menu("DMX Command Line Control", "dmxin 301 9 302 20 303 21");
                // One In to several Out feeds all of them; as many In as Out are paired in order.
                Assert.True(Eventually(() => Out(310) == 9 && Out(311) == 9 && Out(312) == 20 && Out(313) == 21));
                Assert.Equal(2, ((DMXIn_2_OutMapping[])NamingManager.getInstance().lookup("DMXOutputUniverse/in-2-out-mapping")).Length);
            }
            finally
            {
                // A single null argument clears every mapping.
                Run("setDMXIn_2_OutMapping", new object[] { null });
            }
            // With the mapping gone, a new input of 50 on 301 must leave 310 at its old 9; the
            // sleep gives the output thread time to show any change.
            kernel.Menu("DMX Command Line Control", "dmxin 301 50");
            Thread.Sleep(300);
            Assert.Equal(9, Out(310));

            // The arguments are channels, a value and a source name; 300 is above 255, and 322 is
            // checked below to stay at 0 while 320 and 321 get 44.
            Run("setDMXChannel", new[] { 320, 321 }, 44, "TestUI");
            Run("setDMXChannel", new[] { 322 }, 300, "TestUI");
            Assert.True(Eventually(() => Out(320) == 44 && Out(321) == 44));
            // The source of each channel is kept and can be looked up as
            // DMXOutputUniverse/source/<channel>.
            Assert.Equal("TestUI", ((org.symefen.lumos.Kernel.DMX.Filter.DMXSourceMetadata?)NamingManager.getInstance().lookup("DMXOutputUniverse/source/320")).Value.SourceName);
            Assert.Equal(0, Out(322));
        }

        [Fact]
        public void MappingAndPowerSourcesComeBackWithTheSavedProject()
        {
            // OVERRIDE is set so the reload can be checked to keep the mode as well as the
            // addresses.
            Run("setDMXIn_2_OutMapping", new System.Collections.Generic.List<DMXIn_2_OutMapping> {
                new DMXIn_2_OutMapping(DMXAddress.FromString("401"), DMXAddress.FromString("402")) { MappingMode = org.symefen.lumos.Kernel.DMX.Filter.EInMappingMode.OVERRIDE } });
            Run("AddOrUpdatePowerSource", new org.symefen.lumos.Kernel.Electricity.PowerSource("saved-ps") { Name = "SavedSource", PossibleAmps = 32 });
            var electricity = org.symefen.lumos.Kernel.Electricity.ElectricityManager.getInstance();
            // Last is used because more than one source may carry this name.
            uint number = electricity.PowerSources.Last(c => c.Name == "SavedSource").Number;
            string file = (string)Run("saveProject", "Kernel");
            // Clearing the mapping before the load shows that the mapping read back below comes
            // from the saved project.
            Run("setDMXIn_2_OutMapping", new object[] { null });
            Assert.True((bool)Run("loadProject", "Kernel", file));
            var mapping = DMXOutputUniverse.getInstance().In_2_Out_Mapping.Single();
            // The text gives both ends as universe.address and then the mode: 401 and 402 appear
            // as 1.401 and 1.402.
            Assert.Equal("1.401 => 1.402 (OVERRIDE)", mapping.ToString());
            Assert.Contains("SavedSource, 32:", kernel.Menu("Electricity", "sources"));
            // The power source keeps its number through the save and the load.
            Assert.Equal("SavedSource", electricity.GetPowerSourceByNumber(number)?.Name);
            Run("setDMXIn_2_OutMapping", new object[] { null });
        }

        [Fact]
        public void FreezeHoldsTheOutputUntilReleased()
        {
            kernel.Menu("DMX Command Line Control", "dmxout 330 10");
            Assert.True(Eventually(() => Out(330) == 10));
            ((DeviceManager)DeviceManager.getInstance()).Freeze = true;
            try
            {
                // While frozen, the new value 20 must not replace 10; the sleep gives the output
                // thread time to run.
                kernel.Menu("DMX Command Line Control", "dmxout 330 20");
                Thread.Sleep(300);
                Assert.Equal(10, Out(330));
            }
            finally
            {
                ((DeviceManager)DeviceManager.getInstance()).Freeze = false;
            }
            // Once the freeze is released, the last command's 20 comes through.
            Assert.True(Eventually(() => Out(330) == 20));
        }

        [Fact]
        public void BlackoutOverridesAHighlightAndReleaseGivesItBack()
        {
            var devices = (DeviceManager)DeviceManager.getInstance();
            var device = kernel.Dimmer(340);
            // A session's highlight (a priority-1000 register) of the device.
            var session = org.symefen.lumos.Kernel.GUISession.Session.GetAllSessions<org.symefen.lumos.Kernel.GUISession.Session>().First();
            try
            {
                // Naming the device in the first session's HighlightedFQN drives its channel to
                // full, 255.
                session.HighlightedFQN = device.FQN;
                Assert.True(Eventually(() => Out(340) == 255));
                // Blackout overrides the highlight and brings 340 to 0; switching it off brings
                // back 255.
                devices.Blackout = true;
                Assert.True(Eventually(() => Out(340) == 0));
                devices.Blackout = false;
                Assert.True(Eventually(() => Out(340) == 255));
            }
            finally
            {
                devices.Blackout = false;
                session.HighlightedFQN = null;
            }
            // With both reset and no highlight left, the channel falls back to 0.
            Assert.True(Eventually(() => Out(340) == 0));
        }

        [Fact]
        public void AHighlightEndsWithItsSession()
        {
            var device = kernel.Dimmer(345);
            // A separately named session, so that removing it leaves the other sessions'
            // highlights alone; the out value is discarded.
            var session = (org.symefen.lumos.Kernel.GUISession.Session)org.symefen.lumos.Kernel.GUISession.Session.getSessionInstance("HighlightSession",
                org.symefen.lumos.Kernel.Command.CommandManager.getInstance(), org.symefen.lumos.Kernel.Messaging.MessageManager.getInstance(), out _);
            session.Highlight = true;
            session.HighlightedFQN = device.FQN;
            Assert.True(Eventually(() => Out(345) == 255));
            // Removing the session must end its highlight, bringing 345 back to 0.
            org.symefen.lumos.Kernel.GUISession.Session.removeSessionInstance("HighlightSession");
            Assert.True(Eventually(() => Out(345) == 0));
        }

        [Fact]
        public void RegisterPortsDecideAndFreezePassesOnlyMarkedValues()
        {
            var reg = new DMXRegister("ports");
            // Channel 5 has 50 on DEFAULT and 0 on DEACTIVATED; DEACTIVATED wins while it is set,
            // and once it is removed the 50 shows again.
            reg.setDMXValue(5, 50, KnownDMXRegisterPorts.DEFAULT, null, false);
            reg.setDMXValue(5, 0, KnownDMXRegisterPorts.DEACTIVATED, null, false);
            Assert.Equal((byte)0, reg.getDMXValue(5));
            reg.removeDMXValue(5, KnownDMXRegisterPorts.DEACTIVATED);
            Assert.Equal((byte)50, reg.getDMXValue(5));
            // Processing here takes up channel 5's change, so only 6 and 7 are left for the checks
            // below.
            reg.process(false);

            reg.setDMXValue(6, 60, KnownDMXRegisterPorts.DEFAULT, null, false);
            // The extra true marks channel 7: process(true) returns only marked values, and the
            // next process(false) returns the rest, channel 6.
            reg.setDMXValue(7, 70, KnownDMXRegisterPorts.DEFAULT, null, false, true);
            Assert.Equal(new[] { 7 }, reg.process(true).Select(c => c.Key));
            Assert.Equal(new[] { 6 }, reg.process(false).Select(c => c.Key));
            reg.SuspendProcessing();
            Assert.False(reg.QueryProcessing);
            reg.ResumeProcessing();
            Assert.True(reg.QueryProcessing);
        }

        [Fact]
        public void GrandMasterScalesRegistersAndSpecialActionsOverrideIt()
        {
            // A mixer register made only for this test and disposed in finally.
            IMixerRegister reg = SYMEFENMixer.getInstance().getRegister("GrandMasterTest", SYMEFENMixer.getInstance());
            try
            {
                // With the grand master at 0.4 and UseIntensity on, a highlight of 255 is scaled
                // to 255 × 0.4 = 102.
                Run("setGrandMaster", 0.4);
                Assert.Equal(0.4, (double)Run("getGrandMaster"), 3);
                Assert.Equal(0.4, reg.Intensity, 3);
                reg.UseIntensity = true;
                kernel.Dimmer(350).highlight(reg);
                Assert.True(Eventually(() => Out(350) == 102));
                // flash forces intensity to 1 and stomp forces it to 0 while held; releasing both
                // brings back the 0.4.
                Run("executeSpecialMasterAction", "GRANDMASTER", "flash", true);
                Assert.Equal(1.0, reg.Intensity, 3);
                Run("executeSpecialMasterAction", "GRANDMASTER", "stomp", true);
                Assert.Equal(0.0, reg.Intensity, 3);
                Run("executeSpecialMasterAction", "GRANDMASTER", "stomp", false);
                Run("executeSpecialMasterAction", "GRANDMASTER", "flash", false);
                Assert.Equal(0.4, reg.Intensity, 3);
                // black sets the master fader to 0, and full then raises intensity to 1.
                Run("executeSpecialMasterAction", "GRANDMASTER", "black", true);
                Assert.Equal(0.0, MasterManager.getInstance().FaderValue, 3);
                Run("executeSpecialMasterAction", "GRANDMASTER", "full", true);
                Assert.Equal(1.0, reg.Intensity, 3);
                // Values above 1 are capped, so 1.7 reads back as 1.0.
                Run("setGrandMaster", 1.7);
                Assert.Equal(1.0, (double)Run("getGrandMaster"), 3);
            }
            finally
            {
                // Puts the grand master back at full so that later tests see unscaled output.
                Run("setGrandMaster", 1.0);
                reg.Dispose();
            }
        }

        [Fact]
        public void DeviceWithBothSpellingsOfAResetProcedureIsCreated()
        {
            // A user device definition is written into the profile folder before a device is
            // created from it.
            string file = Path.Combine(kernel.ProfileRoot, "BrisaBex3", "Kernel", "UserDDF", "TestResetAliases.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The procedures list the reset under two spellings, yet the device is expected to
            // have one procedure, Reset Gobo.
            File.WriteAllText(file, "<device type=\"DMXDevice\" dmxcversion=\"3.0\" ddfversion=\"1.0\">"
                + "<information><model>TestResetAliases</model></information><functions><dimmer dmxchannel=\"0\"/></functions>"
                + "<procedures><reset_gobo/><reset_gobowheel/></procedures></device>");
            var devices = (DeviceManager)DeviceManager.getInstance();
            // createDevice returns the new device's ID, which is then looked up to get the
            // DMXDevice.
            var device = (DMXDevice)devices.GetDeviceByID((string)Run("createDevice", devices.AvailableDevices.First(m => m.Model == "TestResetAliases")));
            Assert.Equal(new[] { "Reset Gobo" }, device.Procedures.Select(p => p.Name));
        }

        [Fact]
        public void DdfValueWithDotAndUnitIsReadWithoutTheUnit()
        {
            var doc = new System.Xml.XmlDocument();
            // maxval has a decimal point and a % unit; the parsed value is 12.5 without the unit.
            doc.LoadXml("<range minval=\"0\" maxval=\"12.5%\"/>");
            Assert.Equal(12.5, new DMXRangeWithValueRange(doc.DocumentElement).MaxValue);
        }

        /// <summary>A handler name list that stops its first reader until Go is set.</summary>
        private class GatedList : List<LumosLIB.Tools.Pair<string, bool>>, IList<LumosLIB.Tools.Pair<string, bool>>
        {
            /// <summary>
            /// Entered signals that a reader is inside the indexer, and Go keeps it there until the
            /// test lets it go.
            /// </summary>
            public readonly ManualResetEventSlim Entered = new ManualResetEventSlim(), Go = new ManualResetEventSlim();
            /// <summary>
            /// Only reads through the IList interface are gated; this[i] inside uses the list's own
            /// indexer, so it does not call itself.
            /// </summary>
            LumosLIB.Tools.Pair<string, bool> IList<LumosLIB.Tools.Pair<string, bool>>.this[int i]
            {
                get { Entered.Set(); Go.Wait(); return this[i]; }
                set { this[i] = value; }
            }
        }

        [Fact]
        public void ValueLookupsOnTwoThreadsDoNotDeadlock()
        {
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml("<range><range for=\"x\"/></range>");
            var value = new DMXRangeWithValueRange(doc.DocumentElement);
            var names = new GatedList { new LumosLIB.Tools.Pair<string, bool>("x", false) };
            // getSubValues holds the sub value lock while it reads the names, then wants the "for" lock.
            var sub = new Thread(() => value.getSubValues("h", names)) { IsBackground = true };
            sub.Start();
            // Waits until getSubValues is stuck inside the gated read while holding its sub value
            // lock.
            Assert.True(names.Entered.Wait(5000));
            var has = new Thread(() => value.hasForValue(new List<string> { "y" })) { IsBackground = true };
            has.Start();
            // hasForValue has to be blocked or waiting before the gate opens, so the two lock
            // requests really overlap.
            Assert.True(Eventually(() => has.ThreadState.HasFlag(ThreadState.WaitSleepJoin)));
            names.Go.Set();
            // Both threads must finish within 5 s; if they deadlocked, the Joins would time out.
            Assert.True(sub.Join(5000) && has.Join(5000));
        }

        [Fact]
        public void ItemListItemMovedPastTheEndGoesLast()
        {
            var lists = ItemListManager.getInstance();
            // Works on a copy of the default color list, so the list that other tests use is not
            // reordered, and the copy is deleted in finally.
            string id = (string)Run("copyItemList", lists.GetOrCreateDefaultItemList("Colorlist").ID);
            try
            {
                var list = lists.GetItemListByID(id);
                var items = list.Items.ToList();
                // Moving index 0 to 99, past the end, puts that item last: A, B, C becomes B, C,
                // A.
                list.moveObject(0, 99);
                Assert.Equal(items.Skip(1).Concat(items.Take(1)), list.Items);
            }
            finally
            {
                Run("deleteItemList", id);
            }
        }

        [Fact]
        public void MixerAndElectricityMenusAnswer()
        {
            Assert.Contains("Registers Created:", kernel.Menu("Property Value Mixer", "status"));
            var source = new org.symefen.lumos.Kernel.Electricity.PowerSource("test-ps") { Name = "TestSource", PossibleAmps = 16 };
            // The source is added, appears in the menu and is deleted again; creating a dimmer
            // then adds a consumer, and RDM discovery reports that no interface is set up.
            Assert.True((bool)Run("AddOrUpdatePowerSource", source));
            Assert.Contains("TestSource, 16:", kernel.Menu("Electricity", "sources"));
            string id = org.symefen.lumos.Kernel.Electricity.ElectricityManager.getInstance().PowerSources.First(c => c.Name == "TestSource").ID;
            Assert.True((bool)Run("DeletePowerSource", id));
            Assert.DoesNotContain("TestSource", kernel.Menu("Electricity", "sources"));
            kernel.Dimmer(360);
            Assert.Contains("new TestDimmer: ", kernel.Menu("Electricity", "consumers"));
            Assert.Contains("No configured RDM Interface found!", kernel.Menu("RDM Command Line Control", "discovery"));
        }
    }
}
