using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace org.symefen.lumos.Kernel.Run {
    /// <summary>
    /// Singleton that runs the kernel: parses the start parameters, finds and starts all managers
    /// and services of the kernel, serves the console and remote terminals and shuts down.
    /// </summary>
    public sealed class KernelRunManager : AbstractRunManager<ILumosManager, ILumosService>, IKernelRunManager {
        /// <summary>
        /// Typed at the top level of the console to stop the kernel.
        /// </summary>
        public const string SHUTDOWN_COMMAND = "shutdown";
        private const string CONSOLE_SESSION = "Console";

        private static readonly KernelRunManager instance = new KernelRunManager();

        private readonly ConsoleMenuProvider menuProvider = new ConsoleMenuProvider();
        private readonly Dictionary<string, string> terminalSessions = new Dictionary<string, string>();
        private readonly ManualResetEvent shutdownRequested = new ManualResetEvent(false);
        private readonly DateTime startTime = DateTime.Now;
        private readonly LumosSystemInfo systemInfo;

        private KernelRunManager() {
            systemInfo = new LumosSystemInfo(typeof(KernelRunManager).Assembly.GetName().Version.ToString());
            menuProvider.setNormalDelegate(handleNormalInput);
        }

        public static KernelRunManager getInstance() {
            return instance;
        }

        public bool IsDebug { get; private set; }
        public bool NoNetwork { get; private set; }
        public ECorrelationMode CorrelationMode { get; private set; }

        public LumosSystemInfo SystemInfo {
            get { return systemInfo; }
        }

        public TimeSpan Runtime {
            get { return DateTime.Now - startTime; }
        }

        /// <summary>
        /// Reads -debug, -nonetwork and -correlation none|skip|gpu|cpu|cpu_gpu; other words are left
        /// to the caller (e.g. the project file).
        /// </summary>
        public void ParseRunParameters(params string[] parameters) {
            if (parameters == null) return;
            for (int i = 0; i < parameters.Length; i++) {
                switch (parameters[i].ToLowerInvariant()) {
                    case "-debug":
                        IsDebug = true;
                        break;
                    case "-nonetwork":
                        NoNetwork = true;
                        break;
                    case "-correlation":
                        ECorrelationMode mode;
                        if (i + 1 < parameters.Length && Enum.TryParse(parameters[i + 1], true, out mode))
                            CorrelationMode = mode;
                        else
                            log.Warn("Invalid value for -correlation, use none|skip|gpu|cpu|cpu_gpu.");
                        break;
                }
            }
            log.Info("Run Parameters: Debug {0}, NoNetwork {1}, Correlation {2}", IsDebug, NoNetwork, CorrelationMode);
        }

        /// <summary>
        /// Registers every manager and service of the kernel, i.e. each concrete ILumosManager or
        /// ILumosService type of this assembly with a static getInstance(), and starts them.
        /// </summary>
        public bool startupKernel() {
            foreach (Type t in typeof(KernelRunManager).Assembly.GetTypes().Where(c => c.IsClass && !c.IsAbstract &&
                (typeof(ILumosManager).IsAssignableFrom(c) || typeof(ILumosService).IsAssignableFrom(c)))) {
                MethodInfo getInstance = t.GetMethod("getInstance", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                if (getInstance == null) continue;
                object o;
                try {
                    o = getInstance.Invoke(null, null);
                } catch (Exception e) {
                    log.Fatal("Unable to create {0}: {1}", e, t.Name, e.InnerException?.Message ?? e.Message);
                    return false;
                }
                if (o is ILumosManager) registerManager((ILumosManager)o);
                if (o is ILumosService) registerService((ILumosService)o);
            }
            return startup();
        }

        public void shutdownKernel(bool hard) {
            if (RunLevel == ERunLevel.SHUTDOWN || RunLevel == ERunLevel.STOPPED) return;
            shutdown(hard);
            shutdownRequested.Set();
        }

        /// <summary>
        /// Reads the typed lines of the console until the kernel shuts down; returns after the
        /// shutdown. Without a console (end of input) it waits for a shutdown from elsewhere.
        /// </summary>
        public void handleConsole() {
            Thread reader = new Thread(() => {
                Console.Write(getPrompt(CONSOLE_SESSION));
                string line;
                while ((line = Console.ReadLine()) != null) {
                    string reply = executeTerminalCommand(line, CONSOLE_SESSION);
                    if (!string.IsNullOrEmpty(reply)) Console.Write(reply);
                    if (shutdownRequested.WaitOne(0)) return;
                    Console.Write(getPrompt(CONSOLE_SESSION));
                }
            }) { IsBackground = true, Name = "Console" };
            reader.Start();
            shutdownRequested.WaitOne();
            shutdownKernel(false);
        }

        public string registerTerminalSession(string name, string host) {
            string id = Guid.NewGuid().ToString();
            lock (terminalSessions) terminalSessions[id] = name + "@" + host;
            log.Info("Terminal session {0} registered for {1}@{2}", id, name, host);
            return id;
        }

        public string executeTerminalCommand(string command, string sessionID) {
            string[] parts = (command ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return string.Empty;
            // A null reply: a word that is no menu number left the menu list, so it goes to the top level.
            lock (menuProvider) return menuProvider.executeTerminalCommand(parts, sessionID) ?? menuProvider.executeTerminalCommand(parts, sessionID);
        }

        /// <summary>
        /// Providers registered with onlyInDebug show only when the kernel runs with -debug.
        /// </summary>
        public void registerConsoleMenuProvider(IConsoleMenuProvider provider, bool onlyInDebug = false) {
            if (onlyInDebug && !IsDebug) return;
            lock (menuProvider) menuProvider.registerConsoleMenuProvider(provider);
        }

        public void deregisterConsoleMenuProvider(IConsoleMenuProvider provider) {
            lock (menuProvider) menuProvider.deregisterConsoleMenuProvider(provider);
        }

        public void SetConsoleVisibility(EConsoleVisibility v) {
            // Only a Windows console window can be shown or hidden.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            IntPtr handle = GetConsoleWindow();
            if (handle != IntPtr.Zero) ShowWindow(handle, v == EConsoleVisibility.SHOW ? 5 : v == EConsoleVisibility.MINIMIZED ? 6 : 0);
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private string getPrompt(string sessionID) {
            string pwd = menuProvider.getMenuPwd(sessionID);
            return "Kernel" + (string.IsNullOrEmpty(pwd) ? string.Empty : "/" + pwd) + "> ";
        }

        /// <summary>
        /// Top level of every terminal session: "menu" lists the menus, "shutdown" stops the
        /// kernel, anything else prints the help.
        /// </summary>
        private string handleNormalInput(string[] parts, string sessionID) {
            switch (parts[0].ToLowerInvariant()) {
                case "menu":
                    return menuProvider.menuCalled(parts, sessionID);
                case SHUTDOWN_COMMAND:
                    log.Info("Shutdown requested by terminal session {0}", sessionID);
                    shutdownRequested.Set();
                    return "Kernel is shutting down." + Environment.NewLine;
                default:
                    return new StringBuilder().AppendLine()
                        .AppendLine("menu: Lists the menus; type a number to select one.")
                        .AppendLine("menu [n] [command]: Selects menu [n] and runs the command in it.")
                        .AppendLine("exit: Returns from a menu to this level.")
                        .AppendLine(SHUTDOWN_COMMAND + ": Shuts the kernel down.")
                        .AppendLine("help: Prints this help.")
                        .AppendLine().ToString();
            }
        }
    }
}
