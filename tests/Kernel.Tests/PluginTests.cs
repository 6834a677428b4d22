/*
 * Runs the TimecodePlus plug-in and its "timecode+" scene trigger against the shared kernel
 * fixture. NewList builds a scene list with one Sum scene per timecode and puts the trigger on
 * each scene. The tests then check the trigger in three ways: they play a generated wave and time
 * the trigger and wait events, they read back the parsed trigger values, or they set the trigger's
 * Timecode property directly through reflection. One test instead starts the built kernel with a
 * plug-in config file in a temporary profile and reads its console output. Every test that makes a
 * scene list deletes it again in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using org.symefen.lumos.Kernel.Audio;
using org.symefen.lumos.Kernel.Plugin;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Scene.Fade;
using org.symefen.lumos.Kernel.Scene.Trigger;
using org.symefen.lumos.Kernel.SceneList;
using Xunit;
using static Kernel.Tests.KernelFixture;

namespace Kernel.Tests
{
    /// <summary>The TimecodePlus plug-in (loaded from bin/Plugins) and its "timecode+" scene trigger.</summary>
    [Collection("Kernel")]
    public class PluginTests
    {
        /// <summary>
        /// The plug-in's ID, passed to PluginManager to enable it and written as the value name in
        /// the generated KernelPluginConfig.xml.
        /// </summary>
        private const string TimecodePlusID = "dbef7d1c-1348-11ed-861d-0242ac120002";
        private readonly KernelFixture kernel;

        public PluginTests(KernelFixture kernel)
        {
            this.kernel = kernel;
            // Every test in the class fails at once if the fixture's kernel did not start.
            Assert.True(kernel.Started);
        }

        /// <summary>A scene list with one Sum scene per timecode, each with a "timecode+" trigger.</summary>
        private static ISceneList NewList(params string[] timecodes)
        {
            // The command returns only the new list's ID, so the live list object is then looked
            // up by that ID.
            string id = (string)Run("createScenelist");
            ISceneList list = SceneListManager.getInstance().GetSceneListByID(id);
            foreach (string tc in timecodes)
            {
                Run("addSumScene", "Kernel", id);
                // The scene just added is the last one, so Count - 1 indexes it; the timecode text
                // is given to the trigger as its value.
                list.setSceneTrigger(list[list.Scenes.Count - 1], "timecode+", tc);
            }
            return list;
        }

        [Fact]
        public void PluginsMenuListsTimecodePlus()
        {
            Assert.Contains("TimecodePlus, KERNEL", kernel.Menu("Plugins", "status"));
        }

        /// <summary>The built kernel, started with KernelPluginConfig.xml in its profile folder, starts the plug-in.</summary>
        [Fact]
        public void PluginConfigFileStartsTimecodePlusWithTheKernel()
        {
            // A new profile folder per run, named by a GUID, so no other run's config can take
            // part.
            string profile = Path.Combine(Path.GetTempPath(), "plugin-config-" + Guid.NewGuid().ToString("N"));
            string config = Path.Combine(profile, "BrisaBex3", "Kernel", "Config");
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, "KernelPluginConfig.xml"), "<Item name=\"KernelPlugins\"><Item name=\"PluginEnabled\"><Value name=\""
                + TimecodePlusID + "\" type=\"System.Boolean\">true</Value></Item></Item>");
            // RunBuiltKernel returns the output it gathered until the predicate held, here once
            // the run level reached RUNNING.
            string output = RunBuiltKernel("", profile, text => text.Contains("Run Level: RUNNING"), out _);
            // Errors while cleaning up are swallowed so they cannot hide the assertion below.
            try { Directory.Delete(profile, true); } catch (IOException) { }
            Assert.Contains("Startup Plugin: TimecodePlus", output);
        }

        [Fact]
        public void PlayedWaveTriggersTimecodePlusScenesAtTheirTimes()
        {
            PluginManager.getInstance().EnablePlugin(TimecodePlusID);
            Assert.True(PluginManager.getInstance().IsPluginEnabled(TimecodePlusID));
            ISceneList list = NewList("00:00:01.00", "00:00:02.00");
            // Each entry is (scene index, ms since the audio player initialised); both handlers
            // lock the triggered list because the events are raised off the test thread.
            var triggered = new List<Tuple<int, long>>();
            var waited = new List<Tuple<int, long>>();
            var clock = new Stopwatch();
            // The assertions below expect this one handler to record both scenes, which
            // e.SceneIndex tells apart.
            list[0].Trigger.SceneTriggered += (s, e) => { lock (triggered) triggered.Add(Tuple.Create(e.SceneIndex, clock.ElapsedMilliseconds)); };
            foreach (var scene in list.Scenes)
            {
                // The index is copied to a local so that each handler captures its own scene's
                // index.
                int index = scene.SceneIndex;
                scene.SceneWaiting += (s, e) => { lock (triggered) waited.Add(Tuple.Create(index, clock.ElapsedMilliseconds)); };
            }
            // A 2.6 s wave plays past both trigger times, 1.0 s and 2.0 s.
            string wave = AudioTests.SaveWave(2.6);
            // The clock starts when the player initialises, so elapsed ms follows the playback
            // position.
            EventHandler<AudioManager.PlayerThreadEventArgs> init = (s, e) => clock.Start();
            AudioManager.getInstance().PlayerInitialized += init;
            try
            {
                Assert.True(list.play());
                AudioManager.getInstance().Play(wave);
                // Polls for at most 60 × 100 ms = 6 s and stops as soon as both triggers have
                // arrived.
                for (int i = 0; i < 60 && triggered.Count < 2; i++)
                    Thread.Sleep(100);
                lock (triggered)
                {
                    Assert.Equal(new[] { 0, 1 }, triggered.Select(p => p.Item1));
                    // Each trigger must fire no earlier than its timecode and within 800 ms after
                    // it.
                    Assert.InRange(triggered[0].Item2, 1000, 1800);
                    Assert.InRange(triggered[1].Item2, 2000, 2800);
                    Assert.Contains(waited, w => w.Item1 == 0 && w.Item2 < triggered[0].Item2);
                    // Scene 1 waits only after scene 0 has fired, and before scene 1 fires.
                    Assert.Contains(waited, w => w.Item1 == 1 && w.Item2 > triggered[0].Item2 && w.Item2 < triggered[1].Item2);
                    Assert.Equal(1, list.Index);
                }
            }
            finally
            {
                // Unsubscribing keeps later audio tests from starting this clock.
                AudioManager.getInstance().PlayerInitialized -= init;
                AudioManager.getInstance().Stop(wave);
                Run("deleteScenelist", list.ID);
            }
        }

        /// <summary>
        /// Frames count 40 ms each: "00:00:50.15" → 50000 + 15 × 40 = 50600; "99:59:59.24" →
        /// 359999000 + 960. Minute 60, frame 25, a one-digit hour or a one-digit frame leave the
        /// scene without a timecode+ trigger.
        /// </summary>
        [Theory]
        [InlineData("00:00:50.15", 50600L)]
        [InlineData("01:00:15.03", 3615120L)]
        [InlineData("99:59:59.24", 359999960L)]
        [InlineData("00:01:00", 60000L)]
        [InlineData("00:60:00", null)]
        [InlineData("00:00:00.25", null)]
        [InlineData("0:00:01", null)]
        [InlineData("00:00:01.5", null)]
        public void TimecodePlusParsesHoursMinutesSecondsFrames(string timecode, long? ms)
        {
            ISceneList list = NewList(timecode);
            try
            {
                TriggerValue value = list.getSceneTrigger(list[0]);
                if (ms == null)
                    Assert.NotEqual("timecode+", value.Trigger);
                else
                {
                    // A timecode written without frames, "00:01:00", is stored with ".00" added.
                    Assert.Equal(new TriggerValue("timecode+", timecode.Length == 8 ? timecode + ".00" : timecode), value);
                    // The cast to AbstractSceneTrigger<long> exposes the parsed milliseconds.
                    Assert.Equal(ms.Value, ((AbstractSceneTrigger<long>)list[0].Trigger).GetTriggerValue(list[0]));
                }
            }
            finally
            {
                Run("deleteScenelist", list.ID);
            }
        }

        [Fact]
        public void TimecodePlusTriggersOnForwardMovementOnly()
        {
            ISceneList list = NewList("00:00:02.00");
            var waits = new List<WaitEventArgs>();
            list[0].SceneWaiting += (s, e) => { lock (waits) waits.Add(e); };
            ISceneTrigger trigger = list[0].Trigger;
            // Sets the trigger's Timecode through reflection, then sleeps 300 ms so the trigger
            // can react before the asserts.
            Action<long> feed = ms => { trigger.GetType().GetProperty("Timecode").SetValue(trigger, ms); Thread.Sleep(300); };
            try
            {
                feed(3000); // past the scene's time, but the list isn't playing: nothing waits
                Assert.True(list.play());
                feed(2500); // backwards
                // An Index of -1 means no scene has been reached yet.
                Assert.Equal(-1, list.Index);
                Assert.Empty(waits);
                feed(1500); // backwards
                feed(1600); // forward, before the scene's time: it waits
                Assert.Equal(-1, list.Index);
                WaitEventArgs wait = waits.Single();
                // Going from 1600 to 2000 leaves 400 ms to wait, and 1600 / 2000 = 0.8.
                Assert.Equal(400L, wait.MsToWait);
                Assert.Equal(0.8, wait.PercentToWait.Value, 3);
                feed(2000); // forward onto the scene's time
                Assert.Equal(0, list.Index);
            }
            finally
            {
                Run("deleteScenelist", list.ID);
            }
        }
    }
}
