using System;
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
            KernelRunManager.getInstance().ParseRunParameters(new[] { "-debug" });
            Started = KernelRunManager.getInstance().startupKernel();
        }

        public bool Started { get; }

        public string ProfileRoot { get; }

        public KernelRunManager Kernel => KernelRunManager.getInstance();

        /// <summary>Types one console line in a terminal session and returns the reply.</summary>
        public string Type(string line, string session = "Test") => Kernel.executeTerminalCommand(line, session);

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
