using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.SceneList;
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

        private static string TempFile(string name) => Path.Combine(FileDatasourceConstants.ProfilePath, "Temp", name);

        /// <summary>A project file whose Project.xml names a newer software version.</summary>
        internal static void WriteNewerProject(string path)
        {
            byte[] xml = Encoding.UTF8.GetBytes("<Item name=\"Project\"><Value name=\"SoftwareVersion\" type=\"System.String\">99.0.0.0</Value></Item>");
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
            string group = Patch(out string device, out _);
            string list = (string)Run("createScenelist");
            InsertScene(group, list, 0, 40, "wait", "2s");
            InsertScene(group, list, 1, 80, "follow", "1s");
            string executor = (string)Run("createExecutor");
            Run("addSceneListExecutor", executor, list);
            string timecode = (string)Run("createTimecode");

            string saved = (string)Run("saveProject", "Kernel");
            using (var zip = new ZipFile(TempFile(saved)))
                Assert.Superset(new HashSet<string> { "Project.xml", "checksum.sfv", "SceneLists.xml", "Devices.xml", "Executors.xml", "Timecodes.xml", "Graphs.xml" },
                    new HashSet<string>(zip.Cast<ZipEntry>().Select(e => e.Name)));
            Assert.True((bool)Run("newProject", "Kernel"));
            Assert.Null(SceneListManager.getInstance().GetSceneListByID(list));
            Assert.True((bool)Run("loadProject", "Kernel", saved));

            var loaded = SceneListManager.getInstance().GetSceneListByID(list);
            Assert.Equal(new[] { "wait 2s", "follow 1s" }, loaded.Scenes.Select(s => s.GUITriggerValue.ToString()));
            Assert.All(loaded.Scenes, s => Assert.Single(s.SceneEntrys));
            Assert.NotNull(DeviceManager.getInstance().GetDeviceByID(device));
            Assert.Same(loaded, ExecutorManager.getInstance().Executors.Single(e => e.ID == executor).SceneList);
            Assert.Contains(TimecodeManager.getInstance().Timecodes, t => t.ID == timecode);
            // The next project replaces this one: its patch leaves nothing in the mixer.
            Assert.True((bool)Run("newProject", "Kernel"));
            Assert.Empty(SYMEFENMixer.getInstance().getSnapshot("Kernel").SceneEntrys);
        }

        [Theory]
        [InlineData("missing", "File doesn't exist!")]
        [InlineData("garbage", "Error while loading Project File")]
        [InlineData("newer", "created with a newer Software Version 99.0.0.0")]
        public void BrokenProjectFileIsNotLoaded(string kind, string logged)
        {
            string name = kind + Guid.NewGuid().ToString("N") + ".tmp";
            if (kind == "garbage") File.WriteAllBytes(TempFile(name), new byte[] { 1, 2, 3 });
            if (kind == "newer") WriteNewerProject(TempFile(name));

            try
            {
                Assert.False((bool)Run("loadProject", "Kernel", name));
                Assert.NotEqual("newer", kind);
            }
            catch (ProjectLoadException)
            {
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
            string template = Path.Combine(FileDatasourceConstants.ProfilePath, "DefaultProject.zip");
            Assert.True((bool)Run("newProject", "Kernel"));
            Run("createScenelist");
            string saved = TempFile((string)Run("saveProject", "Kernel"));
            try
            {
                if (kind == "garbage") File.WriteAllBytes(template, new byte[] { 1, 2, 3 });
                if (kind == "newer") WriteNewerProject(template);
                if (kind == "saved") File.Copy(saved, template);
                Assert.True((bool)Run("newProject", "Kernel"));
                Assert.Equal(lists, SceneListManager.getInstance().SceneLists.Count());
            }
            finally
            {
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
            Func<string, bool> seen = text =>
            {
                int at = text.IndexOf(first, StringComparison.Ordinal);
                return at >= 0 && text.IndexOf(then, at, StringComparison.Ordinal) > at;
            };
            string output = RunBuiltKernel("\"" + file + "\"", profile, seen, out _);
            Assert.True(seen(output), output);
            try { Directory.Delete(profile, true); File.Delete(file); } catch (IOException) { }
        }
    }
}
