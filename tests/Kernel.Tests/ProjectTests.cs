/*
 * Tests saving and loading projects, new-project templates, autosave pruning and the loading of a
 * project file given on the kernel's command line. Most steps go through Run commands on the
 * shared kernel, and many tests start with newProject so that state from earlier tests does not
 * leak in. Saved projects are zip files in the profile's Temp folder. The tests open them with
 * SharpZipLib to check their entries and checksum line, or to remove an entry before loading
 * again. Failed loads are checked through the return value or a ProjectLoadException, and through
 * text in kernel-tests.log. The log is opened with FileShare.ReadWrite because the kernel keeps
 * writing to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.SceneList;
using org.symefen.lumos.Kernel.Settings;
using org.symefen.lumos.Kernel.Timecode;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;
using static Kernel.Tests.KernelFixture;
using static Kernel.Tests.SceneTests;

namespace Kernel.Tests
{
    [Collection("Kernel")]
    public class ProjectTests
    {
        public ProjectTests(KernelFixture kernel)
        {
        }

        /// <summary>
        /// saveProject and loadProject name files relative to the profile's Temp folder; this maps
        /// such a name to a full path.
        /// </summary>
        private static string TempFile(string name) => Path.Combine(FileDatasourceConstants.ProfilePath, "Temp", name);

        /// <summary>A project file whose Project.xml names a newer software version.</summary>
        internal static void WriteNewerProject(string path)
        {
            byte[] xml = Encoding.UTF8.GetBytes("<Item name=\"Project\"><Value name=\"SoftwareVersion\" type=\"System.String\">99.0.0.0</Value></Item>");
            // Disposing the ZipOutputStream finishes the archive and closes the file.
            using (var zip = new ZipOutputStream(File.Create(path)))
            {
                zip.PutNextEntry(new ZipEntry("Project.xml"));
                zip.Write(xml, 0, xml.Length);
            }
        }

        [Fact]
        public void SavedProjectLoadsBackWithItsContent()
        {
            Assert.True((bool)Run("newProject", "Kernel"));
            Assert.Empty(SceneListManager.getInstance().SceneLists);
            // Patch gives the group to put into scenes and the patched device's ID.
            string group = Patch(out string device, out _);
            string list = (string)Run("createScenelist");
            // The two scenes get the triggers "wait 2s" and "follow 1s", which come back below as
            // their GUI trigger text.
            InsertScene(group, list, 0, 40, "wait", "2s");
            InsertScene(group, list, 1, 80, "follow", "1s");
            string executor = (string)Run("createExecutor");
            Run("addSceneListExecutor", executor, list);
            string timecode = (string)Run("createTimecode");

            string saved = (string)Run("saveProject", "Kernel");
            using (var zip = new ZipFile(TempFile(saved)))
            {
                // Superset: the archive may hold more entries, but it must hold all of these.
                Assert.Superset(new HashSet<string> { "Project.xml", "checksum.sfv", "SceneLists.xml", "Devices.xml", "Executors.xml", "Timecodes.xml", "Graphs.xml" },
                    new HashSet<string>(zip.Cast<ZipEntry>().Select(e => e.Name)));
                // The stored checksum covers exactly the bytes of the file.
                var crc = new ICSharpCode.SharpZipLib.Checksum.Crc32();
                crc.Update(0xDEAD);
                using (var xml = new MemoryStream())
                {
                    zip.GetInputStream(zip.GetEntry("Project.xml")).CopyTo(xml);
                    crc.Update(xml.ToArray());
                }
                // The CRC is written as uppercase hex with no padding, and the line must end with
                // a newline.
                Assert.Contains("Project.xml " + crc.Value.ToString("X") + Environment.NewLine,
                    new StreamReader(zip.GetInputStream(zip.GetEntry("checksum.sfv"))).ReadToEnd());
            }
            Assert.True((bool)Run("newProject", "Kernel"));
            // After newProject the list is gone, so anything found after loading came from the
            // file.
            Assert.Null(SceneListManager.getInstance().GetSceneListByID(list));
            Assert.True((bool)Run("loadProject", "Kernel", saved));

            var loaded = SceneListManager.getInstance().GetSceneListByID(list);
            Assert.Equal(new[] { "wait 2s", "follow 1s" }, loaded.Scenes.Select(s => s.GUITriggerValue.ToString()));
            Assert.All(loaded.Scenes, s => Assert.Single(s.SceneEntrys));
            Assert.NotNull(DeviceManager.getInstance().GetDeviceByID(device));
            // Same, not Equal: on load the executor is linked to the very list object the scene
            // list manager holds.
            Assert.Same(loaded, ExecutorManager.getInstance().Executors.Single(e => e.ID == executor).SceneList);
            Assert.Contains(TimecodeManager.getInstance().Timecodes, t => t.ID == timecode);
            // The next project replaces this one: its patch leaves nothing in the mixer.
            Assert.True((bool)Run("newProject", "Kernel"));
            Assert.Empty(SYMEFENMixer.getInstance().getSnapshot("Kernel").SceneEntrys);
        }

        [Fact]
        public void ExecutorLoadedWithoutItsListIgnoresItsButtons()
        {
            Assert.True((bool)Run("newProject", "Kernel"));
            string list = (string)Run("createScenelist");
            string executor = (string)Run("createExecutor");
            Run("addSceneListExecutor", executor, list);
            // The executor is saved into a fresh tree item through its ILumosSaveable side.
            var item = new ManagedTreeItem("Executor");
            ((ILumosSaveable)ExecutorManager.getInstance().Executors.Single(e => e.ID == executor)).saveToManagedTree(item, new LumosIOContext());
            // The saved list no longer exists when the executor is loaded.
            item.setValue("SceneListID", "gone");
            // The tree is loaded onto a second executor, so the first one's live list cannot take
            // part.
            string other = (string)Run("createExecutor");
            var loaded = ExecutorManager.getInstance().Executors.Single(e => e.ID == other);
            loaded.loadFromManagedTree(item, new LumosIOContext());
            Assert.Null(loaded.SceneList);
            // The button key survives the load even though the list does not.
            Assert.Equal("Flash", loaded.Button1Key);
            // Pressing and releasing the button with no list must not throw.
            loaded.button1(true);
            loaded.button1(false);
        }

        /// <summary>A new project with a device of a one-channel dimmer DDF (without device colour) in the UserDDF folder, saved.</summary>
        private static string SaveDimmerProject(string model, out string device)
        {
            // The DDF file is named after the model and is written again on each call.
            string ddf = Path.Combine(FileDatasourceConstants.ProfilePath, FileDatasourceConstants.USER_DDF_FOLDER, model + ".xml");
            Directory.CreateDirectory(Path.GetDirectoryName(ddf));
            File.WriteAllText(ddf, "<device type=\"DMXDevice\" dmxcversion=\"3.0\" ddfversion=\"1.0\"><information><model>" + model
                + "</model><vendor>V</vendor></information><functions><dimmer dmxchannel=\"0\"/></functions></device>");
            Assert.True((bool)Run("newProject", "Kernel"));
            // The new model shows up in AvailableDevices; createDevice returns the device's ID.
            device = (string)Run("createDevice", ((DeviceManager)DeviceManager.getInstance()).AvailableDevices.First(m => m.Model == model));
            return (string)Run("saveProject", "Kernel");
        }

        [Fact]
        public void SavedDeviceWithoutColourLoadsBack()
        {
            string saved = SaveDimmerProject("NoColour", out string device);
            Assert.True((bool)Run("loadProject", "Kernel", saved));
            Assert.NotNull(DeviceManager.getInstance().GetDeviceByID(device));
        }

        [Fact]
        public void ProjectLoadErrorIsLoggedWithItsException()
        {
            // The device's DDF is gone from the profile and from the project file.
            string saved = SaveDimmerProject("Vanishing", out _);
            // Removing the DDF from the profile and from the archive leaves the load no copy to
            // find.
            File.Delete(Path.Combine(FileDatasourceConstants.ProfilePath, FileDatasourceConstants.USER_DDF_FOLDER, "Vanishing.xml"));
            using (var zip = new ZipFile(TempFile(saved)))
            {
                // BeginUpdate, Delete and CommitUpdate rewrite the archive without the entry.
                zip.BeginUpdate();
                zip.Delete("UserDDF/Vanishing.xml");
                zip.CommitUpdate();
            }
            Assert.Throws<ProjectLoadException>(() => Run("loadProject", "Kernel", saved));
            using (var log = new StreamReader(new FileStream(Path.Combine(KernelRunManager.StartupPath, "kernel-tests.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Contains("FileNotFoundException: The DDF File couldn't be found: Vanishing.xml", log.ReadToEnd());
        }

        [Fact]
        public void AutosaveKeepsTheSetNumberOfOlderFilesBesideTheNewOneAndLeavesOtherProjects()
        {
            Assert.True((bool)Run("newProject", "Kernel"));
            var manager = (ProjectManager)ProjectManager.getInstance();
            string folder = Path.Combine(FileDatasourceConstants.ProfilePath, "Autosave");
            Directory.CreateDirectory(folder);
            // Three older autosaves, ProjectName_2000010{1,2,3}_000000.zip; their write times
            // below are 3, 2 and 1 hours ago (i - 3 for i = 0, 1, 2).
            string[] older = Enumerable.Range(1, 3).Select(i => Path.Combine(folder, manager.ProjectData.ProjectName + "_2000010" + i + "_000000.zip")).ToArray();
            for (int i = 0; i < older.Length; i++)
            {
                File.WriteAllBytes(older[i], new byte[] { 1 });
                File.SetLastWriteTime(older[i], DateTime.Now.AddHours(i - 3));
            }
            // The oldest autosave of another project whose name starts with this one's name.
            string other = Path.Combine(folder, manager.ProjectData.ProjectName + "Live_20000101_000000.zip");
            File.WriteAllBytes(other, new byte[] { 1 });
            // At four hours it is older than every autosave of this project, so pruning by age
            // alone would remove it first.
            File.SetLastWriteTime(other, DateTime.Now.AddHours(-4));
            var settings = SettingsManager.getInstance();
            settings.setSetting(ESettingsType.APPLICATION, ProjectSettings.PROJECT_AUTO_SAVE_ENABLED, true);
            // Keep two older files: with the new save, older[0] must go.
            settings.setSetting(ESettingsType.APPLICATION, ProjectSettings.PROJECT_AUTO_SAVE_KEEP_FILES, 2);
            // 4096 MB is far more than the files hold, so the space limit empties none of them.
            settings.setSetting(ESettingsType.APPLICATION, ProjectSettings.PROJECT_AUTO_SAVE_MAX_MB, 4096);
            // The program's autosave runnable, run once on a thread of the test: it saves, prunes, then sleeps a minute.
            var autosave = (ILumosRunable)typeof(ProjectManager).GetField("_projectAutoSaveThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
            // The runnable sleeps after pruning; Interrupt wakes it with
            // ThreadInterruptedException, which ends the thread quietly.
            var run = new Thread(() => { try { autosave.Invoke(); } catch (ThreadInterruptedException) { } });
            run.Start();
            try
            {
                // The thread asleep with older[0] gone means the save and the pruning have both
                // finished.
                Assert.True(Eventually(() => !File.Exists(older[0]) && run.ThreadState == ThreadState.WaitSleepJoin));
            }
            finally
            {
                // The settings are put back in finally so that later tests run without autosave.
                settings.setSetting(ESettingsType.APPLICATION, ProjectSettings.PROJECT_AUTO_SAVE_ENABLED, false);
                settings.setSetting(ESettingsType.APPLICATION, ProjectSettings.PROJECT_AUTO_SAVE_MAX_MB, 500);
                run.Interrupt();
                run.Join();
            }
            string[] files = Directory.GetFiles(folder);
            // older[1] and older[2] remain; ordering by path matches them because the names differ
            // only in their last digit.
            Assert.Equal(older.Skip(1), files.Intersect(older).OrderBy(f => f));
            Assert.Contains(other, files);
            File.Delete(other);
            // Besides the kept files and the other project, exactly one file remains: the new
            // autosave.
            Assert.Single(files.Except(older).Except(new[] { other }));
        }

        [Theory]
        [InlineData("missing", "File doesn't exist!")]
        [InlineData("garbage", "Error while loading Project File")]
        [InlineData("newer", "created with a newer Software Version 99.0.0.0")]
        public void BrokenProjectFileIsNotLoaded(string kind, string logged)
        {
            // A unique name per run; for "missing" no file is written.
            string name = kind + Guid.NewGuid().ToString("N") + ".tmp";
            if (kind == "garbage") File.WriteAllBytes(TempFile(name), new byte[] { 1, 2, 3 });
            if (kind == "newer") WriteNewerProject(TempFile(name));

            try
            {
                // "missing" and "garbage" return false; "newer" throws instead and lands in the
                // catch below.
                Assert.False((bool)Run("loadProject", "Kernel", name));
                Assert.NotEqual("newer", kind);
            }
            catch (ProjectLoadException)
            {
                // An assertion failure in the try is not a ProjectLoadException, so it is not
                // caught here.
                Assert.Equal("newer", kind);
            }
            // The open project was closed for the load; a new one is the program's fallback.
            Assert.True(((ProjectManager)ProjectManager.getInstance()).IsProjectClosed);
            Assert.True((bool)Run("newProject", "Kernel"));
            using (var log = new StreamReader(new FileStream(Path.Combine(KernelRunManager.StartupPath, "kernel-tests.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Contains(logged, log.ReadToEnd());
        }

        [Theory]
        [InlineData("garbage", 0)]
        [InlineData("newer", 0)]
        [InlineData("saved", 1)]
        public void NewProjectTakesTheUserTemplateOrFallsBackToTheEmbeddedOne(string kind, int lists)
        {
            // A DefaultProject.zip in the profile folder is the user template that newProject
            // tries first.
            string template = Path.Combine(FileDatasourceConstants.ProfilePath, "DefaultProject.zip");
            Assert.True((bool)Run("newProject", "Kernel"));
            Run("createScenelist");
            string saved = TempFile((string)Run("saveProject", "Kernel"));
            try
            {
                // A template that is garbage or too new must fall back to the embedded one, which
                // has no scene lists.
                if (kind == "garbage") File.WriteAllBytes(template, new byte[] { 1, 2, 3 });
                if (kind == "newer") WriteNewerProject(template);
                if (kind == "saved") File.Copy(saved, template);
                Assert.True((bool)Run("newProject", "Kernel"));
                Assert.Equal(lists, SceneListManager.getInstance().SceneLists.Count());
            }
            finally
            {
                // Deleting the template means later newProject calls use the embedded one again.
                File.Delete(template);
            }
        }

        [Theory]
        [InlineData(false, "Loading Projectfile", "Loaded 1 Items in Cue Lists")]
        [InlineData(true, "Error when loading Project from", "Loaded 0 Items in Cue Lists")]
        public void KernelLoadsTheProjectFileGivenOnTheCommandLine(bool newer, string first, string then)
        {
            string file = Path.Combine(Path.GetTempPath(), "cli-" + Guid.NewGuid().ToString("N") + ".zip");
            string profile = Path.Combine(Path.GetTempPath(), "kernel-cli-" + Guid.NewGuid().ToString("N"));
            if (newer) WriteNewerProject(file);
            else
            {
                Assert.True((bool)Run("newProject", "Kernel"));
                Run("createScenelist");
                File.Copy(TempFile((string)Run("saveProject", "Kernel")), file);
            }
            // seen holds only when then appears after first in the output, so that order is
            // checked too.
            Func<string, bool> seen = text =>
            {
                int at = text.IndexOf(first, StringComparison.Ordinal);
                return at >= 0 && text.IndexOf(then, at, StringComparison.Ordinal) > at;
            };
            // The path is quoted so it stays one argument if it contains spaces.
            string output = RunBuiltKernel("\"" + file + "\"", profile, seen, out _);
            // The whole output becomes the failure message.
            Assert.True(seen(output), output);
            try { Directory.Delete(profile, true); File.Delete(file); } catch (IOException) { }
        }
    }
}
