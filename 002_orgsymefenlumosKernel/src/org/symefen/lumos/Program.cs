/*
 * Starts the kernel as a console process. It exits early on an unsupported OS, when another
 * process holds the named mutex, or when no graphics device is reported. Otherwise it sets up
 * log4net, parses the start parameters and calls runKernel. runKernel either loads an optional
 * project and hands the console to KernelRunManager, or in correlation mode waits for the gobo
 * correlation and shuts the kernel down. The mutex is held for the whole run and is released in
 * the finally block after log4net is shut down.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net.Appender;
using log4net.Repository;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using NAudio.Wave;
using org.symefen.lumos.Kernel;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Plugin;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Settings;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.HAL.Affinity;

namespace org.symefen.lumos
{	
	public static class Program
	{		
		[MTAThread]
		public static void Main(string[] param)
		{
			if (!OSTools.IsOsSupported) {
				Console.WriteLine (
					"OS:{0} is not supported. Press Enter to exit.", OSTools.getOSVersion ());
				Console.ReadLine ();
				return;
			}
			
			// Mutex to detect second Instance of Kernel running!		
			bool createdNew;
			using (Mutex mutx = new Mutex(false, LumosConstants.LUMOS_MUTEX))
			{
				// WaitOne with a zero timeout returns false when another process already owns the
				// named mutex. So this flag is true exactly when another instance is running.
				createdNew = !mutx.WaitOne(0, false);
				if (createdNew) 
				{
					// already running
					Console.WriteLine ("An instance of the BrisaBex 3 Kernel is already running on this computer! " +
					                   "Press Enter to exit.");
					Console.ReadLine ();
					return;
				}

				
				// Check for available Graphic Device
				if (string.IsNullOrEmpty(LumosLIB.XNA.XNATools.CheckGraphicsCard()))
				{
					Console.WriteLine("No graphic device found, go and buy one! Press Enter to exit.");
					Console.ReadLine();
					return;
				}
				
				// LOGGING			
				ILumosLog log = null;
				try
				{
					// Setup Log4Net Config File
					FileDatasourceConstants.initializeLogPathEnvVariable();
					bool localconf = false;
					string logConfigPath = Path.Combine(
						KernelRunManager.StartupPath, 
						FileDatasourceConstants.getLogConfigRelativePath());
					// An existing config file is watched, so edits to it apply while running.
					// Otherwise the embedded default is used.
					if (File.Exists(logConfigPath))
						log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(logConfigPath));
					else {
						log4net.Config.XmlConfigurator.Configure(
							Properties.Resources.log4net_default_conf.ToMS ());
						localconf = true;
					}
					log = LumosLogger.getInstance("BrisaBex 3 Kernel");
					log.Debug("Running BrisaBex 3 Kernel on Environment {0}.", Environment.Version);
					// The fallback is only remembered at configuration time, because the logger
					// does not exist until after log4net is configured.
					if (localconf)
						log.Warn("Unable to find Log4Net Config File in {0}. Fallback to default!", logConfigPath);
					else log.Info("Using Log4Net Config File: {0}", logConfigPath);

					// Collects the distinct directories of all file appenders that have a file
					// set. Existing ones are listed, and missing ones are reported as a warning.
					HashSet<string> directories =
						log4net.LogManager.GetRepository().GetAppenders().OfType<FileAppender>().
						Where(app => !string.IsNullOrEmpty(app.File)).
						Select(app => Path.GetDirectoryName(app.File)).ToHashSet();
					
					log.Info("Logs will be written to: {0}",
					         directories.Where(Directory.Exists).Implode(", "));
					if (directories.Any(c => !Directory.Exists(c)))
						log.Warn("Some Logs Directorys don't exist: {0}",
						         directories.Where(c => !Directory.Exists(c)).Implode (", "));

					// PARA
					if(param.NotEmpty()) log.Debug("Start Parameters: {0}", param.Implode(" "));
					else log.Debug ("No Start Parameters provided.");

					// Text Codepage für OpenIllusion!!!!
					// Sonst kommt es zu null oder falschen Werten
					ICSharpCode.SharpZipLib.Zip.ZipStrings.CodePage = 850;
	
					// Hier Kernel Hochfahren
					Thread.CurrentThread.Name = "Main";

					
					// Parameters are parsed before IsDebug and CorrelationMode are read, here and
					// in runKernel.
					KernelRunManager.getInstance().ParseRunParameters(param);
					

					// get last non dash parameter as project file name
					string projectFile = param.LastOrDefault(c => !c.StartsWith("-"));

					// Let the last catch at start
					Action<Exception, bool> exceptionHandler = (e, isTerminating) => {
						// This handler is shared by the AppDomain event and the catch below. Only
						// a terminating exception outside debug mode waits for Enter, so the
						// message stays on screen.
						if (isTerminating) {
							log.Fatal ("Unhandled Exception: {0}", e, e.Message);
						} else {
							log.Error ("Unhandled Exception: {0}", e, e.Message);
						}
						
						if (isTerminating && !KernelRunManager.getInstance().IsDebug) {
							Console.WriteLine ("An unhandeled Exception has occoured. " 
							                   + "BrisaBex 3 Kernel has to be terminated. Press Enter to exit.");
							Console.ReadLine();
						}
					};

					AppDomain.CurrentDomain.UnhandledException += (s, args) => 
						exceptionHandler((Exception) args.ExceptionObject, args.IsTerminating);

					// In debug mode exceptions are not caught here, so they reach the debugger and
					// the AppDomain handler. Otherwise they are caught and handled as terminating.
					if (KernelRunManager.getInstance().IsDebug) runKernel (projectFile, log);
					else {
						try {
							runKernel (projectFile, log);
						} catch (Exception e) {
							exceptionHandler (e, true);
						}
					}
				} finally {
					// block not reached in case of unhandled exception, hence shutdown log manager to
					// be sure logging facility is flushed to all files on exit
					if (log != null) log.Info("Kernel closing!");
					// Shutdown flushes all appenders before the process ends. Releasing the mutex
					// lets the next instance start.
					log4net.LogManager.Shutdown();
					mutx.ReleaseMutex();
				}
			}
		}		

		private static void runKernel (string projectFile, ILumosLog log)
		{
			// starting Kernel
			if (!KernelRunManager.getInstance ().startupKernel ()) {
				log.Fatal ("We are really sorry!!! " + 
				           "Unfortunatelly Kernel is unable to start. Check Logfiles and inform BrisaBex Team. " +
				           "Press Enter to exit.");
				// To prevent log4net being closed before Kernel could write out the logrecord
				// Needed because we have to wait for the shutdown of the kernel
				Console.ReadLine ();
			} else {
				// Auto-Project-Load by Commandline param
				FileInfo prjFile = null;
				try {
					// A project is loaded only when CorrelationMode has no CPU_GPU bits set and a
					// name was given. A missing file is only logged and creates no project. An
					// exception while loading falls back to a new project in the kernel session.
					if ((KernelRunManager.getInstance ().CorrelationMode & ECorrelationMode.CPU_GPU) == 0 &&
					    !string.IsNullOrEmpty (projectFile)) {
						prjFile = new FileInfo (projectFile);
						if (prjFile.Exists) {
							log.Info ("Loading Projectfile {0}", prjFile.FullName);
                            ProjectManager.getInstance().loadProject(prjFile.FullName, Session.KERNEL_SESSION_NAME);
						} else
							log.Info ("Projectfile provided with Parameter {0} doesn't exist!", prjFile.FullName);
					}
				} catch (Exception e) {
					log.Error ("Error when loading Project from {0}: {1}", e, prjFile != null ? prjFile.FullName : projectFile, e.Message);
					// Create new project
					ProjectManager.getInstance ().newProject (Session.KERNEL_SESSION_NAME);
				}
				
				if ((KernelRunManager.getInstance ().CorrelationMode & ECorrelationMode.CPU_GPU) == 0) {
					// The named event is created signalled and exists for as long as handleConsole
					// keeps reading console commands.
					using (EventWaitHandle wh = new EventWaitHandle (true, EventResetMode.ManualReset,
					                                                 LumosConstants.LUMOS_EVENT_HANDLE)) {
						// Readline steuert hier die Kommandos aus der Console.
						KernelRunManager.getInstance ().handleConsole ();
					
						// Reset Event to get ready for next runs
						wh.Reset ();
					}					

				} else {					
					log.Warn("Kernel run in Only Correlation Mode {0}. " +
						"No connections possible and Kernel shuts down after correlations done!", KernelRunManager.getInstance ().CorrelationMode);
					// Single throws unless exactly one GoboAffinityClass is registered. After that
					// the method polls every 10 seconds, shuts the kernel down, and pauses 5
					// seconds before returning.
					GoboAffinityClass affinityGobo = AffinityManager.getInstance ()
						                                            .AffinityClasses.OfType<GoboAffinityClass> ().Single ();
					while (!affinityGobo.IsCorrelationFinished)
						Thread.Sleep (10000);
					KernelRunManager.getInstance ().shutdownKernel (false);
					log.Info("Done!");
					Thread.Sleep(5000);
				}
			}
		}
	}
}
