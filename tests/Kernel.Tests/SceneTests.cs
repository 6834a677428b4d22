/*
 * Drives scene lists, executors, the programmer, timecodes and speed masters in the shared kernel
 * through commands that Run calls by name. It then watches device output and list state as the
 * kernel changes them on its own threads. Patch builds a fresh bridge device and its selected
 * group, and InsertScene stores scenes into a new list. Until waits for outcomes that arrive
 * asynchronously, and Dim reads the current intensity output. WorkerNodeTests reuses these helpers
 * for its cue list test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LumosLIB.Kernel.Devices;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.Master;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Scene.Fanning.Parameter;
using org.symefen.lumos.Kernel.Scene.Trigger;
using org.symefen.lumos.Kernel.SceneList;
using org.symefen.lumos.Kernel.Timecode;
using org.symefen.lumos.Kernel.Timecode.Tracks;
using Xunit;
using static Kernel.Tests.KernelFixture;

namespace Kernel.Tests
{
    [Collection("Kernel")]
    public class SceneTests
    {
        private readonly KernelFixture kernel;

        public SceneTests(KernelFixture kernel)
        {
            this.kernel = kernel;
        }

        /// <summary>Patches a color bridge (a device without DDF) and selects it in the kernel session.</summary>
        internal static string Patch(out string device, out IDeviceProperty dimmer)
        {
            // Each call creates a new device, so every test reads its own dimmer and never another
            // test's output.
            device = (string)Run("createDevice", new DeviceMetadata("Generic", "Bridge", "", "ColorBridgeDevice", ""));
            dimmer = DeviceManager.getInstance().GetDeviceByID(device).Properties.First(p => p.PropertyType == EPropertyType.INTENSITY);
            // The returned group ID is what the programmer calls and InsertScene address.
            return (string)Run("createSelectedDeviceGroup", Session.KERNEL_SESSION_NAME, new[] { device });
        }

        /// <summary>Sets the dimmer in the programmer and stores it as a scene of the list, with trigger and fade.</summary>
        internal static void InsertScene(string group, string list, int index, double dim, string trigger, string value, int fade = 200)
        {
            var prop = DeviceManager.getInstance().GetDeviceGroupByID(group).PropertiesUnion.First(p => p.PropertyType == EPropertyType.INTENSITY);
            Session.getSessionInstance(Session.KERNEL_SESSION_NAME).setProgrammerValue(group, prop.ID, dim, false);
            Run("insertProgrammerSceneAt", Session.KERNEL_SESSION_NAME, list, index, null);
            // Clearing after the insert keeps this value out of the next scene stored from the
            // programmer, so each scene holds only its own level.
            Run("clearProgrammer", Session.KERNEL_SESSION_NAME);
            var scene = SceneListManager.getInstance().GetSceneListByID(list)[index];
            // Trigger and fade are set on the stored scene afterwards, reached through the list's
            // indexer. The trigger values are taken as the rows pass them, for example "300ms".
            scene.GUITriggerValue = new TriggerValue(trigger, value);
            scene.Fade = new StaticFannedValue(fade);
        }

        internal static double Dim(IDeviceProperty dimmer) => Convert.ToDouble(dimmer.CurrentOutputValue);

        /// <summary>
        /// Checks the condition about every 20 ms and returns false once more than ms milliseconds
        /// have passed. Callers can then assert with a message instead of hanging.
        /// </summary>
        internal static bool Until(Func<bool> condition, int ms = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > ms) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        [Fact]
        public void KernelAndPluginTriggersAreRegistered()
        {
            var names = SceneTriggerManager.getInstance().RegisteredExpressions.Select(t => t.Name);
            // Superset allows further triggers to be registered. Plugin triggers are among the
            // required names, so plugin loading is covered too.
            Assert.Superset(new HashSet<string> { "manual", "wait", "follow", "beat", "rtc", "timecode", "one shoot", "timecode+" }, new HashSet<string>(names));
        }

        [Fact]
        public void ScenelistRunsThroughItsTriggers()
        {
            string group = Patch(out _, out var dimmer);
            string id = (string)Run("createScenelist");
            InsertScene(group, id, 0, 20, "manual", "1");
            InsertScene(group, id, 1, 40, "wait", "300ms");
            InsertScene(group, id, 2, 60, "follow", "200ms");
            InsertScene(group, id, 3, 80, "manual", "1");
            var list = SceneListManager.getInstance().GetSceneListByID(id);

            // The first go plays scene 0. wait then advances to scene 1 after 300ms, and follow to
            // scene 2 after 200ms, with no further go.
            Run("goScenelist", id);
            Assert.True(Until(() => list.Index == 2 && Dim(dimmer) == 60), "wait and follow advance");
            // Scene 3 is manual, so 700 ms later the list must still sit at index 2.
            Thread.Sleep(700);
            Assert.Equal(2, list.Index);
            Run("goScenelist", id);
            Assert.True(Until(() => list.Index == 3 && Dim(dimmer) == 80), "manual goes on go");
            Run("stopScenelist", id);
            // Stopping releases the output, and the dimmer falls back to 0.
            Assert.True(Until(() => list.State == ESceneListState.STOPPED && Dim(dimmer) == 0));
        }

        [Fact]
        public void DeletingTheNextSceneKeepsTheCurrentOne()
        {
            string group = Patch(out _, out var dimmer);
            string id = (string)Run("createScenelist");
            InsertScene(group, id, 0, 20, "manual", "1");
            InsertScene(group, id, 1, 40, "manual", "1");
            InsertScene(group, id, 2, 60, "manual", "1");
            var list = SceneListManager.getInstance().GetSceneListByID(id);

            Run("goScenelist", id);
            Assert.True(Until(() => list.Index == 0 && Dim(dimmer) == 20));
            // The scene after the current one is deleted while index 0 is playing.
            Run("deleteSceneFromScenelist", id, list[1].ID);
            Assert.Equal(0, list.Index);
            // NextIndex 1 now names the former scene 2, which the next go plays at 60.
            Assert.Equal(1, list.NextIndex);
            Run("goScenelist", id);
            Assert.True(Until(() => list.Index == 1 && Dim(dimmer) == 60), "go plays the scene after the deleted one");
            Run("stopScenelist", id);
        }

        [Fact]
        public void SceneFadesInOverItsFadeTime()
        {
            string group = Patch(out _, out var dimmer);
            string id = (string)Run("createScenelist");
            InsertScene(group, id, 0, 100, "manual", "1", 2000);
            var samples = new List<double>();

            Run("goScenelist", id);
            // Every poll adds a sample, so samples traces the 2000 fade until it reaches 100,
            // within 8 seconds.
            Assert.True(Until(() => { samples.Add(Dim(dimmer)); return samples.Last() == 100; }, 8000));
            Run("stopScenelist", id);
            // The first sample must fall early in the fade, and some sample must lie in between.
            // Sorting must leave the list unchanged, meaning the level never drops on the way up.
            Assert.True(samples.First() < 50, samples.First().ToString());
            Assert.Contains(samples, v => v > 10 && v < 90);
            Assert.Equal(samples.OrderBy(v => v), samples);
        }

        [Fact]
        public void CrossfadeBlendsFromTheSceneBefore()
        {
            // The fixture's dimmer at 370 is read back through DMXOutputUniverse/370, so the
            // output is seen as a 0..255 byte.
            string device = kernel.Dimmer(370).ID;
            string group = (string)Run("createSelectedDeviceGroup", Session.KERNEL_SESSION_NAME, new[] { device });
            string id = (string)Run("createScenelist");
            InsertScene(group, id, 0, 40, "manual", "1");
            InsertScene(group, id, 1, 80, "manual", "1", 2000);
            Func<byte> dmx = () => (byte)NamingManager.getInstance().lookup("DMXOutputUniverse/370");

            Run("goScenelist", id);
            // A level of 40 out of 100 gives 102 out of 255.
            Assert.True(Until(() => dmx() == 102));
            Run("goScenelist", id);
            // After 1000 ms of the 2000 fade from 102 toward 204, the midpoint is 153. The range
            // 120..186 allows 33 either side for timing.
            Thread.Sleep(1000);
            byte middle = dmx();
            // A level of 80 gives 204 once the fade is done.
            Assert.True(Until(() => dmx() == 204));
            Run("stopScenelist", id);
            Assert.InRange(middle, 120, 186);
        }

        [Fact]
        public void ExecutorGoAndStopPlayItsScenelist()
        {
            string group = Patch(out _, out var dimmer);
            string id = (string)Run("createScenelist");
            InsertScene(group, id, 0, 50, "manual", "1");
            string executor = (string)Run("createExecutor");
            // The executor is given the list, so go and stop on the executor reach that list.
            Run("addSceneListExecutor", executor, id);

            Run("goExecutor", executor);
            Assert.True(Until(() => Dim(dimmer) == 50));
            Run("stopExecutor", executor);
            Assert.True(Until(() => SceneListManager.getInstance().GetSceneListByID(id).State == ESceneListState.STOPPED && Dim(dimmer) == 0));
        }

        [Fact]
        public void UndoneClearRestoresAProgrammerSourceThatStillFollowsItsPreset()
        {
            string group = Patch(out _, out _);
            var prop = DeviceManager.getInstance().GetDeviceGroupByID(group).PropertiesUnion.First(p => p.PropertyType == EPropertyType.INTENSITY);
            Session.getSessionInstance(Session.KERNEL_SESSION_NAME).setProgrammerValue(group, prop.ID, 50, false);
            // The preset is stored from the programmer and then edited in it, which makes the
            // programmer's source follow that preset.
            string preset = (string)Run("addProgrammerPreset", Session.KERNEL_SESSION_NAME, null);
            Run("editPresetInProgrammer", Session.KERNEL_SESSION_NAME, preset, false);
            var programmer = Session.getSessionInstance(Session.KERNEL_SESSION_NAME).SessionProgrammer;
            Assert.True(programmer.ProgrammerSourceUpdatePossible);

            Run("clearProgrammer", Session.KERNEL_SESSION_NAME);
            // Undo brings the cleared source back, and it must still be linked to the preset.
            Run("undoClearProgrammer", Session.KERNEL_SESSION_NAME);
            Assert.True(programmer.ProgrammerSourceUpdatePossible);
            // The restored source still hears that its preset is gone.
            Run("deletePreset", preset);
            Assert.False(programmer.ProgrammerSourceUpdatePossible);
            // Clearing the kernel session's programmer keeps this state from reaching later tests.
            Run("clearProgrammer", Session.KERNEL_SESSION_NAME);
        }

        [Fact]
        public void TimecodeMenuDrivesATimecode()
        {
            string id = (string)Run("createTimecode");
            var timecodes = TimecodeManager.getInstance().Timecodes.ToList();
            ITimecode timecode = timecodes.Single(t => t.ID == id);
            // The Timecode menu addresses timecodes by their position in the manager's list.
            int pos = timecodes.IndexOf(timecode);

            // record and play set it running, break pauses it, the first stop stops it, and a
            // second stop takes it to None.
            foreach (var step in new[] {
                Tuple.Create("record", ETimecodeState.Run), Tuple.Create("break", ETimecodeState.Paused), Tuple.Create("play", ETimecodeState.Run),
                Tuple.Create("stop", ETimecodeState.Stopped), Tuple.Create("stop", ETimecodeState.None) })
            {
                Assert.Equal("", kernel.Menu("Timecode", step.Item1 + " " + pos));
                // A state change may land after the empty reply, so each one is polled for.
                Assert.True(Until(() => timecode.State == step.Item2), step.Item1 + ": " + timecode.State);
            }
        }

        [Fact]
        public void SpeedMasterLookupNeverReturnsARemovedOrClosedMaster()
        {
            // A new project starts with "SpeedMaster 1" present in the master list.
            Assert.True((bool)Run("newProject", "Kernel"));
            var masters = MasterManager.getInstance();
            var first = (SpeedMaster)ParameterManager.getInstance().GetParameterInstance("SpeedMaster 1", true);
            Assert.Contains(first, masters.SpeedMaster);
            Assert.True(masters.removeSpeedMaster(first));
            // After removal, the same name yields a different instance, and that instance is in
            // the master list.
            var fresh = (SpeedMaster)ParameterManager.getInstance().GetParameterInstance("SpeedMaster 1", true);
            Assert.NotSame(first, fresh);
            Assert.Contains(fresh, masters.SpeedMaster);
            Assert.True((bool)Run("newProject", "Kernel"));
            // After another new project, the lookup returns a master of the new list rather than
            // the one from the closed project.
            var next = (SpeedMaster)ParameterManager.getInstance().GetParameterInstance("SpeedMaster 1", false);
            Assert.NotSame(fresh, next);
            Assert.Contains(next, masters.SpeedMaster);
        }
    }
}
