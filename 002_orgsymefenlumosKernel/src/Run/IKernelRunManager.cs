/*
 * Declares the kernel run manager contract: startup and shutdown, run state flags, events for
 * managers and services starting and stopping, terminal sessions that execute commands by session
 * ID, and registration of console menu providers. Managers can be walked in two orders with a
 * callback that returns a bool.
 */
using System;
using org.symefen.lumos.Kernel.Monitoring;

namespace org.symefen.lumos.Kernel.Run {
    /// <summary>
    /// Has the same shape as IConsoleMenuProvider.handleInput: it takes split input and a session
    /// ID and returns a reply string.
    /// </summary>
    public delegate string HandleMenuDelegate(string[] parts, string sessionID);

    public interface IKernelRunManager {
        event EventHandler<RunEventArgs<ILumosManager>> ManagerStarted;
        event EventHandler<RunEventArgs<ILumosService>> ServiceStarted;
        event EventHandler<RunEventArgs<ILumosManager>> ManagerStopped;
        event EventHandler<RunEventArgs<ILumosService>> ServiceStopped;

        bool KernelRunning { get; }
        bool KernelStartup { get; }
        bool KernelStartupOrRunning { get; }
        ERunLevel RunLevel { get; }
        bool IsDebug { get; }
        bool NoNetwork { get; }
        ECorrelationMode CorrelationMode { get; }
        bool AllManagersAndServicesStarted { get; }
        LumosSystemInfo SystemInfo { get; }
        TimeSpan Runtime { get; }

        string registerTerminalSession(string name, string host);
        string executeTerminalCommand(string command, string sessionID);
        void registerConsoleMenuProvider(IConsoleMenuProvider provider, bool onlyInDebug);
        void deregisterConsoleMenuProvider(IConsoleMenuProvider provider);

        bool DoManagerButtomUp(Func<ILumosManager, bool> managerAction);
        bool DoManagerTopDown(Func<ILumosManager, bool> managerAction);
        bool startupKernel();
        void handleConsole();
        void shutdownKernel(bool hard);
        void SetConsoleVisibility(EConsoleVisibility v);
        void ParseRunParameters(params string[] parameters);
    }
}
