/*
 * Checks the running kernel in several ways: typed console lines answered per named session, the
 * start order of its managers, a small run manager built from logging steps, its parsed start
 * flags and log lines, and the built program started as a child process. Most tests share the one
 * kernel that KernelFixture holds. Each typed-line session gets a fresh Guid name, so menu
 * positions left by one test do not reach another. Tests that must not touch the shared kernel's
 * flags or profile make their own instance or their own profile folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Run;
using Xunit;

namespace Kernel.Tests
{
    /// <summary>
    /// Being in the "Kernel" collection, these tests receive the fixture through the constructor
    /// and never run in parallel with the other classes that share that kernel.
    /// </summary>
    [Collection("Kernel")]
    public class RunTests
    {
        // SortIndex highest first, then by name; Commands, Messaging and Naming only with -debug.
        private static readonly string[] MenuOrder = { "DMX Command Line Control", "RDM Command Line Control", "DMX Output",
            "Assembly", "Commands", "Electricity", "Input", "Messaging", "Monitoring", "Naming", "Plugins", "Property Value Mixer", "Timecode" };

        private readonly KernelFixture kernel;

        public RunTests(KernelFixture kernel)
        {
            this.kernel = kernel;
        }

        // The menu names as "menu" lists them ("n: name"), in list order.
        private string[] Menus(string session) => kernel.Type("menu", session).Split('\n').Select(c => c.Trim()).Where(c => c.Length > 0)
            .Select(c => c.Substring(c.IndexOf(':') + 1).Trim()).ToArray();

        [Fact]
        public void KernelStartsAndListsItsMenus()
        {
            Assert.True(kernel.Started);
            Assert.Equal(ERunLevel.RUNNING, kernel.Kernel.RunLevel);
            // All 13 names appear, including the three -debug menus, so the fixture's kernel lists
            // those as well.
            Assert.Equal(MenuOrder, Menus("List-" + Guid.NewGuid()));
        }

        [Fact]
        public void TypedLinesGetTheirReplies()
        {
            string s = "Lines-" + Guid.NewGuid();
            // Numbering starts at 1, and the reply pads the name after the colon, which Menus
            // trims away.
            Assert.Contains("1:  DMX Command Line Control", kernel.Type("menu", s));
            // A word that is no menu number leaves the menu list and is answered at the top level.
            Assert.Contains("menu [n] [command]", kernel.Type("nosuchword", s));
            // The menu number comes from the listed order, so the test follows wherever Monitoring
            // lands in that order.
            int monitoring = Array.IndexOf(Menus(s), "Monitoring") + 1;
            Assert.Contains("MonitorSlots Grouped By User", kernel.Type("menu " + monitoring + " status", s));
            Assert.Contains("Runtime:", kernel.Type("statistics", s));
            // exit answers with nothing. The status typed next is answered at the top level, and
            // the kernel itself stays RUNNING.
            Assert.Equal(string.Empty, kernel.Type("exit", s));
            Assert.Contains("shutdown: Shuts the kernel down.", kernel.Type("status", s));
            Assert.Equal(ERunLevel.RUNNING, kernel.Kernel.RunLevel);
        }

        [Theory]
        [InlineData("Timecode", "play 99999", "No Timecode found")]
        [InlineData("Input", "status", "Banks:")]
        [InlineData("Assembly", "status", "org.symefen.lumos.Kernel: Build")]
        [InlineData("Messaging", "status", "MessageProducers:")]
        [InlineData("Commands", "status", "CommandFactorys:")]
        [InlineData("Naming", "detail", "ProjectManager --> ProjectManager")]
        public void EachMenuAnswersItsCommands(string descriptor, string command, string expected)
        {
            // kernel.Menu finds the menu by its name, so each row names a menu rather than a
            // number. The Commands, Messaging and Naming rows rely on the debug menus being
            // listed.
            Assert.Contains(expected, kernel.Menu(descriptor, command));
        }

        [Fact]
        public void TimecodeMenuPlaysTheTimecodeAtTheGivenPosition()
        {
            var manager = org.symefen.lumos.Kernel.Timecode.TimecodeManager.getInstance();
            // A timecode of its own gives play a known target. The finally block removes it again
            // whatever the asserts did.
            var timecode = manager.createNewTimecode();
            try
            {
                string s = "Timecode-" + Guid.NewGuid();
                // The list is read under another fresh session name. n is 1-based, as the menu
                // numbers are.
                int n = Array.IndexOf(Menus("List-" + Guid.NewGuid()), "Timecode") + 1;
                // play and stop take the timecode's 0-based position in manager.Timecodes, not its
                // ID.
                int position = manager.Timecodes.ToList().IndexOf(timecode);
                // A successful play replies with nothing. The state then leaving None shows that
                // the play took effect.
                Assert.Equal(string.Empty, kernel.Type("menu " + n + " play " + position, s));
                Assert.NotEqual(org.symefen.lumos.Kernel.Timecode.Tracks.ETimecodeState.None, ((org.symefen.lumos.Kernel.Timecode.Timecode)timecode).State);
                // A bare stop is answered by the Timecode menu that the previous line entered.
                // exit then leaves that menu.
                Assert.Equal(string.Empty, kernel.Type("stop " + position, s));
                kernel.Type("exit", s);
            }
            finally
            {
                manager.removeTimecode(timecode);
            }
        }

        // The main chain runs while the kernel runs; a mixer action registered then gets in between two cycles.
        [Fact]
        public void MixerActionRegistersWhileTheMainChainRuns()
        {
            // ProcessAction runs on a pool thread, so a call that never returns shows up as a
            // failed Wait after 10 seconds rather than a hung run. Its predicate returns false at
            // once.
            var registering = System.Threading.Tasks.Task.Run(() => ThreadManager.getInstance().ProcessAction(ctx => false, EActionType.MIXER));
            Assert.True(registering.Wait(10000));
        }

        [Fact]
        public void ManagersStartAfterTheirDependencies()
        {
            var order = new List<ILumosManager>();
            // The callback records each manager visited and returns true.
            kernel.Kernel.DoManagerTopDown(m => { order.Add(m); return true; });
            // Requiring ProjectManager in the list keeps an empty order from passing the loop
            // below trivially.
            Assert.Contains(order, m => m.ManagerName == "ProjectManager");
            // For each manager, none of its dependency types may match a manager visited after it.
            // A null ManagerDependencies counts as no dependencies.
            for (int i = 0; i < order.Count; i++)
                foreach (Type dep in order[i].ManagerDependencies ?? new ReadOnlyCollection<Type>(new Type[0]))
                    Assert.DoesNotContain(order.Skip(i + 1), m => dep.IsInstanceOfType(m));
        }

        /// <summary>
        /// One object serves as both manager and service, and each lifecycle call only appends to
        /// the shared log. Its name is the CLR name of TTag, so Step&lt;int&gt; logs as Int32,
        /// Step&lt;string&gt; as String and Step&lt;byte&gt; as Byte.
        /// </summary>
        private class Step<TTag> : IManager, IService
        {
            private readonly List<string> log;
            /// <summary>
            /// One dependency list serves as both the manager and the service dependencies, so the
            /// init order and the start order must agree.
            /// </summary>
            public Step(List<string> log, params Type[] deps) { this.log = log; ManagerDependencies = ServiceDependencies = deps.ToList().AsReadOnly(); }
            public string ManagerName => typeof(TTag).Name;
            public string ServiceName => typeof(TTag).Name;
            public bool IsInitialized => true;
            public bool IsStarted => true;
            public ReadOnlyCollection<Type> ManagerDependencies { get; }
            public ReadOnlyCollection<Type> ServiceDependencies { get; }
            public void initialize() => log.Add("init " + ManagerName);
            public void shutdown() => log.Add("shutdown " + ManagerName);
            public void startService() => log.Add("start " + ServiceName);
            public void stopService() => log.Add("stop " + ServiceName);
            public void StartupFinished() { }
        }

        private class Runner : AbstractRunManager<IManager, IService>
        {
            /// <summary>
            /// Steps are registered as c, b, a, dependents before what they depend on. Any correct
            /// order therefore has to come from the dependency lists, not from the registration
            /// order.
            /// </summary>
            public void Add(Step<int> a, Step<string> b, Step<byte> c) { foreach (var x in new IManager[] { c, b, a }) { registerManager(x); registerService((IService)x); } }
            public bool Start() => startup();
            public void Stop() => shutdown(false);
        }

        [Fact]
        public void RunManagerStopsInReverseStartOrder()
        {
            var log = new List<string>();
            var runner = new Runner();
            // registered dependents first: byte needs string, string needs int
            runner.Add(new Step<int>(log), new Step<string>(log, typeof(Step<int>)), new Step<byte>(log, typeof(Step<string>)));
            Assert.True(runner.Start());
            runner.Stop();
            // Every init runs before any start, with Int32 first as the only step without
            // dependencies. Stop, and then shutdown, run in exactly the reverse of that order.
            Assert.Equal(new[] { "init Int32", "init String", "init Byte", "start Int32", "start String", "start Byte",
                "stop Byte", "stop String", "stop Int32", "shutdown Byte", "shutdown String", "shutdown Int32" }, log);
            Assert.Equal(ERunLevel.STOPPED, runner.RunLevel);
        }

        [Theory]
        [InlineData("-debug show.zip", true, false, ECorrelationMode.NONE)]
        [InlineData("-nonetwork", false, true, ECorrelationMode.NONE)]
        [InlineData("-correlation cpu", false, false, ECorrelationMode.CPU)]
        [InlineData("-correlation skip show.zip", false, false, ECorrelationMode.SKIP)]
        [InlineData("-correlation fast", false, false, ECorrelationMode.NONE)]
        [InlineData("-correlation", false, false, ECorrelationMode.NONE)]
        public void RunParametersSetTheirFlags(string args, bool debug, bool noNetwork, ECorrelationMode mode)
        {
            // A private instance: the fixture's kernel keeps its own flags.
            var run = (KernelRunManager)Activator.CreateInstance(typeof(KernelRunManager), true);
            // A "-correlation" followed by an unknown word such as fast, or by nothing, leaves the
            // mode NONE. A trailing show.zip sets none of the flags.
            run.ParseRunParameters(args.Split(' '));
            Assert.Equal(debug, run.IsDebug);
            Assert.Equal(noNetwork, run.NoNetwork);
            Assert.Equal(mode, run.CorrelationMode);
        }

        [Fact]
        public void LogLinesKeepTheirTextAndException()
        {
            // A MemoryAppender on the root logger catches every event. Filtering by the Guid
            // logger name leaves only this test's two events, whatever else the shared kernel logs
            // meanwhile.
            var memory = new log4net.Appender.MemoryAppender();
            var root = ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root;
            root.AddAppender(memory);
            try
            {
                var e = new InvalidOperationException("boom");
                string name = "RunTests-" + Guid.NewGuid();
                ILumosLog log = LumosLogger.getInstance(name);
                string[] param = { "-debug", "show.zip" };
                // as Program logs its start parameters and an unhandled exception
                if (param.NotEmpty()) log.Error("Start Parameters: {0}", param.Implode(" "));
                // The exception goes before the format arguments. It is kept as the event's
                // ExceptionObject, while only e.Message fills {0}.
                log.Fatal("Unhandled Exception: {0}", e, e.Message);
                var events = memory.GetEvents().Where(c => c.LoggerName == name).ToArray();
                Assert.Equal("Start Parameters: -debug show.zip", events[0].RenderedMessage);
                Assert.Equal("Unhandled Exception: boom", events[1].RenderedMessage);
                Assert.Same(e, events[1].ExceptionObject);
                // NotEmpty is false for an empty array, which is the case where no start
                // parameters are logged.
                Assert.False(new string[0].NotEmpty());
            }
            finally
            {
                // The appender is removed in finally so that later tests do not keep filling it.
                root.RemoveAppender(memory);
            }
        }

        // The built kernel under Mono, as its users start it: a console run ended by typed lines, and the
        // correlation-only run, which correlates the gobo images of the library on the CPU, ends by itself and
        // leaves the correlations beside the program.
        [Theory]
        [InlineData("", "menu", "10: Timecode")]
        [InlineData("-correlation cpu", "", "Done!")]
        public void BuiltKernelRunsUnderMonoAndShutsDown(string args, string typed, string expected)
        {
            // The CSV lands beside the kernel assembly, outside the profile, so it is deleted
            // first. Finding it afterwards then shows that this run wrote it.
            string csv = Path.Combine(Path.GetDirectoryName(typeof(org.symefen.lumos.Program).Assembly.Location), "GoboCorrelations_CPU.csv");
            File.Delete(csv);
            string profile = Path.Combine(Path.GetTempPath(), "kernel-child-" + Guid.NewGuid().ToString("N"));
            string gobos = Directory.CreateDirectory(Path.Combine(profile, "BrisaBex3", "Kernel", "DDFLib", "Gobos")).FullName;
            // Only the correlation run gets images: two 32x32 white ellipses, 20 high and 12 and
            // 24 wide, so the two gobos differ.
            for (int i = 0; args.Length > 0 && i < 2; i++)
                using (var image = new System.Drawing.Bitmap(32, 32))
                using (var g = System.Drawing.Graphics.FromImage(image))
                {
                    g.FillEllipse(System.Drawing.Brushes.White, 4, 4, 12 + 12 * i, 20);
                    image.Save(Path.Combine(gobos, "gobo" + i + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                }
            // The console run gets its lines at once; the correlation run is left to end by itself.
            string output = KernelFixture.RunBuiltKernel(args, profile, text => typed.Length > 0, out bool exited, typed);
            Assert.True(exited, "kernel did not shut down");
            // In the console run, Timecode is number 10 because without -debug the three
            // debug-only menus drop out of the 13.
            Assert.Contains(expected, output);
            // Kernel.log in the child's own profile must show that the shutdown reached its
            // closing step.
            Assert.Contains("Kernel closing!", File.ReadAllText(Path.Combine(profile, "BrisaBex3", "Kernel", "Logs", "Kernel.log")));
            // the CPU algorithm's flag, then per gobo its correlations (a normal run keeps them in the profile)
            Assert.Equal(args.Length > 0, File.Exists(csv) && File.ReadAllLines(csv).Take(3).SequenceEqual(new[] { "False", "<gobo0.png>", "gobo0.png|100" }));
            File.Delete(csv);
            // An IOException while deleting is ignored, so a lingering file does not fail a test
            // that has already passed.
            try { Directory.Delete(profile, true); } catch (IOException) { }
        }
    }
}
