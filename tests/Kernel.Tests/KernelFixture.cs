using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using org.symefen.lumos.Kernel.Command;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Run;
using Xunit;

namespace Kernel.Tests
{
    /// <summary>
    /// Starts the kernel once for all tests of the "Kernel" collection, as Program.runKernel does
    /// (KernelRunManager finds, initializes and starts every manager and service), and shuts it down
    /// at the end. The kernel is a singleton, so these tests run one after another.
    /// </summary>
    public sealed class KernelFixture : IDisposable
    {
        public KernelFixture()
        {
            // A profile folder of its own (settings, project stores, plug-in config), fresh each run.
            ProfileRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "kernel-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", ProfileRoot);
            // The kernel's log goes to kernel-tests.log beside the tests.
            var appender = new log4net.Appender.FileAppender {
                File = System.IO.Path.Combine(KernelRunManager.StartupPath, "kernel-tests.log"), AppendToFile = false,
                Layout = new log4net.Layout.PatternLayout("%date %-5level [%thread] %logger - %message%newline%exception") };
            appender.ActivateOptions();
            log4net.Config.BasicConfigurator.Configure(appender);
            KernelRunManager.getInstance().ParseRunParameters(new[] { "-debug", "-nonetwork" });
            Started = KernelRunManager.getInstance().startupKernel();
        }

        public bool Started { get; }

        public string ProfileRoot { get; }

        public KernelRunManager Kernel => KernelRunManager.getInstance();

        /// <summary>Types one console line in a terminal session and returns the reply.</summary>
        public string Type(string line, string session = "Test") => Kernel.executeTerminalCommand(line, session);

        /// <summary>Opens the named menu in a new console session and types the commands there; returns the replies.</summary>
        public string Menu(string name, params string[] commands)
        {
            string session = Guid.NewGuid().ToString("N");
            // The menu lists its entries as "n: name", with one or two spaces after the colon.
            string number = Type("menu", session).Split('\n').Select(l => l.Split(new[] { ':' }, 2))
                .First(l => l.Length == 2 && l[1].Trim() == name)[0].Trim();
            return Type(number + " " + commands[0], session) + string.Concat(commands.Skip(1).Select(c => Type(c, session)));
        }

        /// <summary>A command of the "Kernel" factory, as a GUI session calls it.</summary>
        public static object Run(string command, params object[] args) =>
            CommandManager.getInstance().getCommandInstance("Kernel", command).execute(args);

        /// <summary>A one-channel dimmer from a user DDF, patched to the address.</summary>
        public DMXDevice Dimmer(int address)
        {
            string file = System.IO.Path.Combine(ProfileRoot, "BrisaBex3", "Kernel", "UserDDF", "TestDimmer.xml");
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            if (!File.Exists(file)) File.WriteAllText(file, "<device type=\"DMXDevice\" dmxcversion=\"3.0\" ddfversion=\"1.0\">"
                + "<information><model>TestDimmer</model></information><functions><dimmer dmxchannel=\"0\"/></functions></device>");
            var devices = (DeviceManager)DeviceManager.getInstance();
            var device = (DMXDevice)devices.GetDeviceByID((string)Run("createDevice", devices.AvailableDevices.First(m => m.Model == "TestDimmer")));
            device.setParameter(new DeviceParameter(DeviceParameter.PARA_DMX_START_ADDRESSES, typeof(DMXAddress)), address.ToString());
            return device;
        }

        /// <summary>Waits about 5 s for the condition; returns whether it holds.</summary>
        public static bool Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            return condition();
        }

        /// <summary>
        /// Starts the built kernel under Mono with the arguments and its own profile folder, as its users start it.
        /// Once its output (stdout and stderr) satisfies readyWhen, within 3 minutes, the lines and "shutdown" are
        /// typed, unless it has ended by itself by then. Returns the output; exited tells whether it ended within
        /// 2 minutes after that (else it is killed).
        /// </summary>
        public static string RunBuiltKernel(string arguments, string profileRoot, Func<string, bool> readyWhen, out bool exited, params string[] typedLines)
        {
            var info = new ProcessStartInfo("mono", "\"" + typeof(org.symefen.lumos.Program).Assembly.Location + "\" " + arguments) {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            info.EnvironmentVariables["XDG_DATA_HOME"] = profileRoot;
            var output = new StringBuilder();
            using (var p = new Process { StartInfo = info })
            {
                DataReceivedEventHandler read = (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                p.OutputDataReceived += read;
                p.ErrorDataReceived += read;
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                Func<bool> ready = () => { lock (output) return readyWhen(output.ToString()); };
                var watch = Stopwatch.StartNew();
                while (!p.HasExited && !ready() && watch.Elapsed < TimeSpan.FromMinutes(3)) Thread.Sleep(100);
                if (!p.HasExited)
                {
                    try
                    {
                        foreach (string line in typedLines.Concat(new[] { "shutdown" })) p.StandardInput.WriteLine(line);
                        p.StandardInput.Close();
                    }
                    catch (IOException) { } // it ended meanwhile
                }
                exited = p.WaitForExit(120000);
                if (exited) p.WaitForExit(); // the rest of the output
                else
                {
                    p.Kill();
                    p.WaitForExit(10000);
                }
            }
            lock (output) return output.ToString();
        }

        public void Dispose()
        {
            KernelRunManager.getInstance().shutdownKernel(false);
            try { System.IO.Directory.Delete(ProfileRoot, true); } catch (System.IO.IOException) { }
        }
    }

    [CollectionDefinition("Kernel")]
    public class KernelCollection : ICollectionFixture<KernelFixture>
    {
    }
}
