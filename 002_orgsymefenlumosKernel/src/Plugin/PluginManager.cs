/*
 * Discovers kernel plugins, plugin GUI windows and DMX interface factories in scanned assemblies,
 * keeps them in locked dictionaries, and drives the plugins through the kernel lifecycle.
 * IManager.initialize registers with the console, naming and messaging managers and loads or
 * creates the settings tree that holds each plugin's enabled flag. IService.startService
 * subscribes to assembly scanning, which feeds scanNewType, then builds one emitted assembly for
 * all plugin emit types and gives each plugin its own type mapping. StartupFinished starts the
 * enabled plugins; stopService and shutdown stop, save and dispose them. Project load, save and
 * close calls are passed on to each plugin, with per-plugin failures logged so the remaining
 * plugins still run.
 */
using DMXLIB;
using LumosLIB.GUI.Windows;
using LumosLIB.Kernel.Plugin;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using org.symefen.lumos.Kernel.AssemblyScan;
using org.symefen.lumos.Kernel.Command;
using org.symefen.lumos.Kernel.DMX;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL.Handler;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Monitoring;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.PropertyValue.Effect;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Scene.Fade.Curve;
using org.symefen.lumos.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Scene.Fanning.Parameter;
using org.symefen.lumos.Kernel.Settings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;

namespace org.symefen.lumos.Kernel.Plugin
{

	/// <summary>
	/// Manages the external kernel <seealso cref="IKernelPlugin"/>s
	/// as well as scanning and initializing Plugin <seealso cref="IPluginWindow"/>s.
	/// </summary>
	public sealed class PluginManager : AbstractPluginManager, ILumosProjectManager, ILumosManager, IManager, IConsoleMenuProvider, IPluginManager, IGUIPluginManager, IAssemblyListener, IMessageProducer, ILumosService, IService
	{
		/// <summary>
		/// Raised from OnDMXInChanged with a DMXValuesChangeMessage; the class registers as a
		/// message producer under the ID "KernelPluginManager".
		/// </summary>
		public event LumosMessageEvent DMXInValuesChanged;


		/// <summary>
		/// Created eagerly; the constructor is private, so getInstance is the only way to reach the
		/// manager.
		/// </summary>
		private readonly static PluginManager instance = new PluginManager();
		/// <summary>
		/// Assembly name passed to EmitAssemblyBuilder when startService builds the combined emit
		/// assembly.
		/// </summary>
		public static readonly string EMIT_ASSEMBLY_NAME = "EmitPluginAssembly";

		/// <summary>
		/// Plugin ID to instance, filled only by initializePlugin, which rejects a second plugin
		/// with an ID already present. Every access locks this dictionary.
		/// </summary>
		private readonly Dictionary<string, IKernelPlugin> kernelPlugins = new Dictionary<string, IKernelPlugin>();
		/// <summary>
		/// Assembly full name to the full type names of its IPluginWindow classes; an entry is
		/// created only when a window type is added to it.
		/// </summary>
		private readonly Dictionary<string, List<string>> guiWindows = new Dictionary<string, List<string>>();
		/// <summary>
		/// Routes console input for plugins that implement IConsoleMenuProvider; registered in
		/// initializePlugin.
		/// </summary>
		private readonly ConsoleMenuProvider provider = new ConsoleMenuProvider();

		/// <summary>
		/// Config file whose "PluginEnabled" child stores one boolean per plugin ID.
		/// </summary>
		private readonly static LumosResourceMetadata pluginSettingsFile = new LumosResourceMetadata("KernelPluginConfig.xml", ELumosResourceType.CONFIG);

		/// <summary>
		/// Null until IManager.initialize assigns it; getPluginEnabled and setPluginEnabled
		/// dereference it, so initialize must run before any enable, disable or status query.
		/// </summary>
		private LumosResource pluginSettings;

		/// <summary>
		/// Set by startService only when at least one plugin declares emit types.
		/// </summary>
		private readonly WriteOnce<byte[]> emitedAssembly = new WriteOnce<byte[]>("EmitedAssembly");


		private PluginManager()
		{
			// Handler for the provider's own top-level commands, such as status and menu.
			this.provider.setNormalDelegate(this.handleNormalInput);
		}

		public static PluginManager getInstance()
		{
			return instance;
		}


		/// <summary>
		/// The base class reaches kernel services through these overrides, each returning the
		/// kernel's singleton.
		/// </summary>
		protected override IResourceManager ResourceManager
		{
			get
			{
				return Resource.ResourceManager.getInstance();
			}
		}

		protected override IGUIInputManager InputManager
		{
			get
			{
				return Input.v2.InputManager.getInstance();
			}
		}

		protected override ISettingsManager SettingsManager
		{
			get
			{
				return Settings.SettingsManager.getInstance();
			}
		}

		/// <summary>
		/// Read from the output universe on every access.
		/// </summary>
		protected override byte[] FullOutUniverse
		{
			get
			{
				return DMXOutputUniverse.getInstance().getDMXValues();
			}
		}

		/// <summary>
		/// Rekeys guiWindows by assembly bytes from AssemblyManager; assemblies whose bytes come
		/// back null are left out. Byte-array keys compare by reference, and the lists are the same
		/// instances held in guiWindows.
		/// </summary>
		public Dictionary<byte[], List<string>> KernelPluginWindows
		{
			get
			{
				Dictionary<byte[], List<string>> ret = new Dictionary<byte[], List<string>>();
				lock (this.guiWindows)
				{
					foreach (KeyValuePair<string, List<string>> entry in this.guiWindows)
					{
						byte[] assembly = AssemblyManager.getInstance().getAssemblyBytes(entry.Key);
						if (assembly != null)
						{
							ret[assembly] = entry.Value;
						}
					}
					return ret;
				}
			}
		}

		public byte[] EmitedKernelAssembly
		{
			get
			{
				// Returns the WriteOnce wrapper through its conversion to byte[].
				return this.emitedAssembly;
			}
			private set
			{
				this.emitedAssembly.Value = value;
			}
		}


		/// <summary>
		/// Builds a new list under the lock so callers can iterate it without holding the lock;
		/// every entry is typed KERNEL.
		/// </summary>
		public ReadOnlyCollection<PluginMetadata> Plugins
		{
			get
			{
				lock (kernelPlugins)
				{
					List<PluginMetadata> metadata = new List<PluginMetadata>();
					foreach (IKernelPlugin plugin in this.kernelPlugins.Values)
					{
						metadata.Add(new PluginMetadata(plugin.ID, plugin.Name, EPluginType.KERNEL));
					}

					return metadata.AsReadOnly();
				}
			}
		}

		/// <summary>
		/// Returns null for an unknown ID.
		/// </summary>
		public PluginMetadata GetPluginMetadata(string pluginId)
		{
			lock (kernelPlugins)
			{
				if (this.kernelPlugins.ContainsKey(pluginId))
				{
					IKernelPlugin plugin = this.kernelPlugins[pluginId];
					return new PluginMetadata(plugin.ID, plugin.Name, EPluginType.KERNEL);
				}
				return null;
			}
		}

		/// <summary>
		/// An unknown ID reads as disabled even if the settings still hold a flag for it.
		/// </summary>
		public bool IsPluginEnabled(string pluginId)
		{
			lock (kernelPlugins)
			{
				return this.kernelPlugins.ContainsKey(pluginId) && this.getPluginEnabled(pluginId);
			}
		}

		/// <summary>
		/// The flag is stored only after startPlugin returns; if it throws, the error is logged and
		/// the plugin stays disabled. Unknown or already enabled IDs do nothing.
		/// </summary>
		public void EnablePlugin(string pluginId)
		{
			lock (kernelPlugins)
			{
				if (this.kernelPlugins.ContainsKey(pluginId))
				{
					if (!this.getPluginEnabled(pluginId))
					{
						IKernelPlugin plugin = this.kernelPlugins[pluginId];
						try
						{
							plugin.startPlugin();
							this.setPluginEnabled(pluginId, true);
						}
						catch (Exception exc)
						{
							this.log.Error("Error when enabling Plugin: {0}", exc, plugin.Name);
						}
					}
				}
			}
		}

		/// <summary>
		/// Unlike EnablePlugin, the flag is cleared even when stopPlugin throws, so a failing
		/// plugin still ends up disabled.
		/// </summary>
		public void DisablePlugin(string pluginId)
		{
			lock (kernelPlugins)
			{
				if (this.kernelPlugins.ContainsKey(pluginId))
				{
					if (this.getPluginEnabled(pluginId))
					{
						IKernelPlugin plugin = this.kernelPlugins[pluginId];
						try
						{
							plugin.stopPlugin();
						}
						catch (Exception exc)
						{
							this.log.Error("Error when disabling Plugin: {0}", exc, plugin.Name);
						}
						this.setPluginEnabled(pluginId, false);
					}
				}
			}
		}
		

		/// <summary>
		/// Creates the "PluginEnabled" child on first write; the tree is saved to the config file
		/// at shutdown.
		/// </summary>
		private void setPluginEnabled(string pluginId, bool enabled)
		{
			ManagedTreeItem child = this.pluginSettings.ManagedData.GetChild("PluginEnabled");
			if (child == null)
			{
				child = new ManagedTreeItem("PluginEnabled");
				this.pluginSettings.ManagedData.AddChild(child);
			}
			child.setValue<bool>(pluginId, enabled);
		}

		/// <summary>
		/// A missing child or a missing value reads as false, so a newly discovered plugin stays
		/// disabled until it is enabled.
		/// </summary>
		private bool getPluginEnabled(string pluginId)
		{
			ManagedTreeItem child = this.pluginSettings.ManagedData.GetChild("PluginEnabled");
			if (child != null && child.hasValue<bool>(pluginId))
			{
				return child.getValue<bool>(pluginId);
			}
			return false;
		}



		/// <summary>
		/// After the base hook runs, the factory's communication factory is replaced by a bridge
		/// built from its vendor ID.
		/// </summary>
		protected override void AddInterfaceFactoryHook(IDMXInterfaceFactory factory)
		{
			base.AddInterfaceFactoryHook(factory);

			//replace with our bridge version
			factory.CommunicationFactory = new KernelDMXInterfaceToUIBridge(factory.VendorID);
		}



		#region IManager implementation

		/// <summary>
		/// Registrations come first and initializeManager last, after pluginSettings has been
		/// assigned.
		/// </summary>
		void IManager.initialize()
		{
			//register ConsoleMenu
			KernelRunManager.getInstance().registerConsoleMenuProvider(this, false);
			//register naming
			NamingManager.getInstance().registerMapping("KernelPluginManager", this.lookupPluginManager);
			//register message producer
			MessageManager.getInstance().registerMessageProducer(this);

			//load/create settings
			if (ResourceManager.existsResource(EResourceType.CONFIG, pluginSettingsFile))
			{
				// An existing file supplies the tree; otherwise a new tree rooted at
				// "KernelPlugins" is used, and either one is saved back at shutdown.
				this.pluginSettings = ResourceManager.loadResource(EResourceAccess.READ_ONLY, EResourceType.CONFIG, pluginSettingsFile);
			}
			else
			{
				this.pluginSettings = new LumosResource(pluginSettingsFile.Name, new ManagedTreeItem("KernelPlugins"));
			}

			this.initializeManager();
		}

		void IManager.shutdown()
		{
			// Base shutdown runs first, then settings are saved, each plugin is disposed with
			// failures logged, and the registrations are undone in the reverse order of
			// initialize.
			this.shutdownManager();

			//save settings
			ResourceManager.saveResource(EResourceType.CONFIG, this.pluginSettings);

			//dispose kernelplugins
			lock (this.kernelPlugins)
			{
				foreach (IKernelPlugin plugin in this.kernelPlugins.Values)
				{
					try
					{
						plugin.Dispose();
					}
					catch (Exception e)
					{
						log.Error("Error when disposing Plugin {0}: {1}", e, plugin.Name, e.Message);
					}
				}
			}

			//deregister message producer
			try
			{
				MessageManager.getInstance().deregisterMessageProducer(this);
			}
			catch (NotRegisteredException)
			{
				//we don't care (TM)
			}
			//deregister naming
			NamingManager.getInstance().deregisterMapping("KernelPluginManager");
			//deregister ConsoleMenu
			KernelRunManager.getInstance().deregisterConsoleMenuProvider(this);
		}

		/// <summary>
		/// Manager dependencies declared for this manager; the list is rebuilt on each access.
		/// </summary>
		ReadOnlyCollection<Type> IManager.ManagerDependencies
		{
			get
			{
				List<Type> types = new List<Type>();

				types.Add(typeof(Run.KernelRunManager));
				types.Add(typeof(NamingManager));
				types.Add(typeof(CommandManager));
				types.Add(typeof(MessageManager));
				types.Add(typeof(DeviceManager));
				types.Add(typeof(SceneListManager));
				types.Add(typeof(PresetManager));
				types.Add(typeof(Resource.ResourceManager));
				types.Add(typeof(EffectManager));
				types.Add(typeof(FannedValueManager));
				types.Add(typeof(HandlerFactory));
				types.Add(typeof(ProjectManager));
				types.Add(typeof(Input.v2.InputManager));
				types.Add(typeof(AssemblyManager));

				types.Add(typeof(CurveManager));
				types.Add(typeof(ParameterManager));

				types.Add(typeof(KernelMonitoringManager));

				return types.AsReadOnly();
			}
		}


		/// <summary>
		/// Resolves a naming path from index pointer: with no part left it returns the manager
		/// itself; a part equal to "DmxInUniverse", ignoring case, returns FullInUniverse; anything
		/// else returns null. For example, a two-part path with pointer 1 and parts[1]
		/// "dmxinuniverse" yields FullInUniverse.
		/// </summary>
		private object lookupPluginManager(string[] parts, int pointer)
		{
			if (parts.Length == pointer)
			{
				return this;
			}
			else if (LumosTools.EqualsIgnoreCase(parts[pointer], "DmxInUniverse", true))
			{
				return this.FullInUniverse;
			}
			return null;
		}

		#endregion


		#region IConsoleMenuProvider implementation

		string IConsoleMenuProvider.MenuDescriptor
		{
			get
			{
				return "Plugins";
			}
		}

		int IConsoleMenuProvider.SortIndex
		{
			get
			{
				return 0;
			}
		}

		/// <summary>
		/// The "menu" line appears only after some plugin has registered a console sub-menu.
		/// </summary>
		string IConsoleMenuProvider.Menu
		{
			get
			{
				StringBuilder sb = new StringBuilder(64).AppendLine()
					.AppendLine("status: Prints the status of all plugins.");
				if (this.provider.MenuItemsCount > 0)
				{
					sb.AppendLine("menu: Provides a menu to access the plugins.");
				}
				sb.AppendLine("exit: Return to the main menu.")
					.AppendLine("help: Prints this help.")
					.AppendLine();

				return sb.ToString();
			}
		}

		/// <summary>
		/// With the provider reporting "Foo", the result is "Plugins/Foo"; a null or empty value
		/// gives "Plugins".
		/// </summary>
		string IConsoleMenuProvider.getPwd(string sessionID)
		{
			string pwd = this.provider.getMenuPwd(sessionID);
			if (string.IsNullOrEmpty(pwd))
			{
				return ((IConsoleMenuProvider)this).MenuDescriptor;
			}
			return ((IConsoleMenuProvider)this).MenuDescriptor + "/" + pwd;
		}

		/// <summary>
		/// All input goes to the provider, which calls back into handleNormalInput for the
		/// manager's own commands.
		/// </summary>
		string IConsoleMenuProvider.handleInput(string[] inputParts, string sessionID)
		{
			return this.provider.executeTerminalCommand(inputParts, sessionID);
		}

		/// <summary>
		/// "exit" returns null; "help", unknown commands and "menu" with no plugin sub-menus all
		/// return the help text. Expects at least one input part.
		/// </summary>
		private string handleNormalInput(string[] inputParts, string sessionID)
		{
			switch (inputParts[0].ToLowerInvariant())
			{
				case "status":
					return this.getStatus();
				case "menu":
					if (this.provider.MenuItemsCount > 0)
					{
						return this.provider.menuCalled(inputParts, sessionID);
					}
					break;
				case "exit":
					return null;
				case "help":
					break;
			}
			return ((IConsoleMenuProvider)this).Menu;
		}

		/// <summary>
		/// Uses the Plugins snapshot, so the plugin lock is not held while the text is built.
		/// </summary>
		private string getStatus()
		{
			StringBuilder sb = new StringBuilder().AppendLine();

			ReadOnlyCollection<PluginMetadata> plugins = this.Plugins;
			sb.Append("Plugins registered: ").Append(plugins.Count).AppendLine();
			foreach (PluginMetadata p in plugins)
			{
				sb.AppendFormat(" - {0}, {1}", p.Name, p.Type).AppendLine();
			}

			sb.AppendLine();

			return sb.ToString();
		}

		#endregion


		#region ILumosProjectManager implementation

		/// <summary>
		/// Project loading reaches this manager only after containers are loaded.
		/// </summary>
		ELoadTime ILumosProjectManager.LoadTime
		{
			get
			{
				return ELoadTime.AFTER_CONTAINERS;
			}
		}

		/// <summary>
		/// True if any plugin reports unsaved changes.
		/// </summary>
		bool ILumosProjectManager.Dirty
		{
			get
			{
				lock (this.kernelPlugins)
				{
					return this.kernelPlugins.Values.Any(c => c.Dirty);
				}
			}
		}

		/// <summary>
		/// A plugin that throws is logged and recorded as an IOError on the context, and loading
		/// continues with the next plugin; close and save only log.
		/// </summary>
		void ILumosProjectManager.loadProject(LumosIOContext context, ELoadTime time)
		{
			context.ActualMessage = "Loading Plugins";

			lock (this.kernelPlugins)
			{
				foreach (IKernelPlugin plugin in this.kernelPlugins.Values)
				{
					try
					{
						plugin.loadProject(context);
					}
					catch (Exception e)
					{
						log.Error("Error when loading Project in Plugin {0}: {1}", e, plugin.Name, e.Message);
						IOError error = new IOError(EErrorType.OTHER, Translatable._("Error loading Project in Plugin {0}", plugin.Name), plugin.Name, e);
						context.PushIOError(error);
					}
				}
			}
		}

		void ILumosProjectManager.closeProject(LumosIOContext context)
		{
			lock (this.kernelPlugins)
			{
				foreach (IKernelPlugin plugin in this.kernelPlugins.Values)
				{
					try
					{
						plugin.closeProject(context);
					}
					catch (Exception e)
					{
						log.Error("Error when closing Project in Plugin {0}: {1}", e, plugin.Name, e.Message);
					}
				}
			}
		}

		void ILumosProjectManager.saveProject(LumosIOContext context)
		{
			lock (this.kernelPlugins)
			{
				foreach (IKernelPlugin plugin in this.kernelPlugins.Values)
				{
					try
					{
						plugin.saveProject(context);
					}
					catch (Exception e)
					{
						log.Error("Error when saving Project in Plugin {0}: {1}", e, plugin.Name, e.Message);
					}
				}
			}
		}


		/// <summary>
		/// Subscribed in initializePlugin. An error that reports EnabledStatus false disables the
		/// plugin; other errors and senders that are not plugins are ignored.
		/// </summary>
		private void Plugin_PluginError(object sender, LumosLIB.Kernel.Plugin.ErrorEventArgs e)
		{
			IKernelPlugin plugin = sender as IKernelPlugin;
			if (plugin == null)
			{
				return; //some unknown sender...
			}

			if (e.EnabledStatus == false)
			{
				this.DisablePlugin(plugin.ID);
			}
		}

		#endregion


		#region IAssemblyListener implementation

		/// <summary>
		/// The three interface types this listener subscribes to.
		/// </summary>
		Type[] IAssemblyListener.ListeningTypes
		{
			get
			{
				return new Type[] { typeof(IKernelPlugin), typeof(IPluginWindow), typeof(IDMXInterfaceFactory) };
			}
		}

		/// <summary>
		/// Each type is tried as a plugin, a GUI window and an interface factory in turn; a failure
		/// in one check is logged and does not skip the others.
		/// </summary>
		void IAssemblyListener.scanNewType(Type t, EAssemblyType type)
		{
			try
			{
				this.initializePlugin(t);
			}
			catch (Exception exc)
			{
				this.log.Error("Error when initializing Plugin: {0}", exc, t.Name);
			}
			try
			{
				this.initializeGuiWindow(t);
			}
			catch (Exception exc)
			{
				this.log.Error("Error when initializing GUI Window: {0}", exc, t.Name);
			}
			try
			{
				this.initializeInterfaceFactory(t);
			}
			catch (Exception exc)
			{
				this.log.Error("Error when initializing Interface Factory: {0}", exc, t.Name);
			}
		}

		/// <summary>
		/// Types that are removed stay registered as plugins and windows.
		/// </summary>
		void IAssemblyListener.typeRemoved(Type t, EAssemblyType type)
		{
			//do nothing...
		}


		/// <summary>
		/// Accepts only concrete classes that implement IKernelPlugin and have an empty public
		/// constructor. The instance exists before the duplicate check, so a duplicate ID throws
		/// before the plugin is initialized, subscribed or added. If initializePlugin throws, the
		/// plugin is not added and the error is logged by scanNewType.
		/// </summary>
		private void initializePlugin(Type t)
		{
			if (t.IsClass && !t.IsAbstract
				&& ReflectionTools.implementsInterface(t, typeof(IKernelPlugin))
				&& ReflectionTools.hasEmptyPublicConstructor(t, false))
			{
				lock (this.kernelPlugins)
				{
					// Passing false means only a public constructor may be used.
					IKernelPlugin plugin = (IKernelPlugin)Activator.CreateInstance(t, false);
					if (this.kernelPlugins.ContainsKey(plugin.ID))
					{
						throw new AlreadyRegisteredException("A Plugin with the same ID is already registered: " + plugin.ID);
					}

					plugin.PluginError += Plugin_PluginError;

					plugin.initializePlugin(new PluginContext(plugin.ID, plugin.Name, new KernelPluginToUIBridge(plugin.Name)));

					//register ConsoleMenuProvider if implemented
					if (plugin is IConsoleMenuProvider)
					{
						this.provider.registerConsoleMenuProvider((IConsoleMenuProvider)plugin);
					}

					this.kernelPlugins.Add(plugin.ID, plugin);
					this.log.Debug("Successfully registered IKernelPlugin: {0}, Plugin DLL: {1}", t.Name, Path.GetFileName(ReflectionTools.GetFileLocation(t.Assembly)));
				}
			}
		}

		/// <summary>
		/// Window types are recorded by name only and are not instantiated; no constructor check is
		/// made.
		/// </summary>
		private void initializeGuiWindow(Type t)
		{
			if (t.IsClass && !t.IsAbstract && ReflectionTools.implementsInterface(t, typeof(IPluginWindow)))
			{
				lock (this.guiWindows)
				{
					if (!this.guiWindows.ContainsKey(t.Assembly.FullName))
					{
						this.guiWindows[t.Assembly.FullName] = new List<string>();
					}
					this.guiWindows[t.Assembly.FullName].Add(t.FullName);
					this.log.Debug("Successfully registered IPluginWindow: {0}, Plugin DLL: {1}", t.Name, Path.GetFileName(ReflectionTools.GetFileLocation(t.Assembly)));
				}
			}
		}

		/// <summary>
		/// True only when the assembly has at least one recorded window type.
		/// </summary>
		public bool IsGUIWindowAssembly(string fullName)
		{
			lock (this.guiWindows)
			{
				return this.guiWindows.ContainsKey(fullName) && this.guiWindows[fullName].Count > 0;
			}
		}


		#endregion


		#region IService implementation

		/// <summary>
		/// Plugins found through the listener exist before emit types are gathered. All plugins'
		/// emit types are combined into one set for a single emitted assembly, and each plugin then
		/// receives a mapping for its own types only. For example, if plugin A declares X and Y and
		/// plugin B declares Y, the set is {X, Y}, A gets mappings for X and Y, and B gets one for
		/// Y. The base startService runs last.
		/// </summary>
		void IService.startService()
		{
			//start assembly scan
			AssemblyManager.getInstance().registerAssemblyListener(this);
			
			//load offline interfaces -> after FactoryPlugins!
			this.loadOfflineInterfaces();
			KernelRunManager.getInstance().registerConsoleMenuProvider(new DMXConsoleMenuProvider());
			KernelRunManager.getInstance().registerConsoleMenuProvider(new RDMConsoleMenuProvider());

			lock (this.kernelPlugins)
			{
				//build EmitAssembly if we have at least one emittype...
				HashSet<Type> set = this.kernelPlugins.Values.SelectMany(c => c.EmitTypes.NullToEmpty()).ToHashSet();
				if (set.Count > 0)
				{
					Dictionary<Type, Type> emitedTypes;
					this.EmitedKernelAssembly = EmitAssemblyBuilder.EmitAssembly(EMIT_ASSEMBLY_NAME, set, out emitedTypes);

					//"registry"...
					foreach (IKernelPlugin plugin in this.kernelPlugins.Values.Where(c => c.EmitTypes.NotEmpty()))
					{
						Dictionary<Type, Type> mapping = new Dictionary<Type, Type>();
						foreach (Type type in plugin.EmitTypes)
						{
							if (emitedTypes.ContainsKey(type))
							{
								mapping[type] = emitedTypes[type];
							}
							else
							{
								// A type without an emitted counterpart is left out of that
								// plugin's mapping.
								log.Error("No Type emitted for KernelType {0} in Plugin {1}!", type, plugin.Name);
							}
						}

						plugin.EmitMapping = mapping;
					}
				}
			}

			this.startService();
		}

		/// <summary>
		/// The base service stops first; enabled flags are not changed, so the same plugins start
		/// again at the next startup.
		/// </summary>
		void IService.stopService()
		{
			//stop plugins
			this.stopService();
			lock (this.kernelPlugins)
			{
				foreach (IKernelPlugin plugin in this.kernelPlugins.Values)
				{
					// IsPluginEnabled takes the same lock again; C# lock is reentrant on the same
					// thread, so this nested lock does not block.
					if (this.IsPluginEnabled(plugin.ID))
					{
						try
						{
							plugin.stopPlugin();
						}
						catch (Exception e)
						{
							log.Error("Error when stopping Plugin {0}: {1}", e, plugin.Name, e.Message);
						}
					}
				}
			}
		}

		/// <summary>
		/// Only AssemblyManager is declared, since startService registers with it.
		/// </summary>
		ReadOnlyCollection<Type> IService.ServiceDependencies
		{
			get
			{
				List<Type> types = new List<Type>();

				types.Add(typeof(AssemblyManager));
				
				return types.AsReadOnly();
			}
		}

		/// <summary>
		/// Starts only plugins whose stored flag is true; a startPlugin failure is logged and
		/// leaves the flag as it was.
		/// </summary>
		public override void StartupFinished()
		{
			base.StartupFinished();

			//set all Plugins online
			lock (this.kernelPlugins)
			{
				foreach (IKernelPlugin plugin in kernelPlugins.Values)
				{
					if (this.IsPluginEnabled(plugin.ID))
					{
						try
						{
							plugin.startPlugin();
						}
						catch (Exception e)
						{
							log.Error("Error when starting Plugin {0}: {1}", e, plugin.Name, e.Message);
						}
					}
				}
			}
		}

		#endregion


		#region IMessageProducer implementation

		string IMessageProducer.ProducerID
		{
			get
			{
				return "KernelPluginManager";
			}
		}

		/// <summary>
		/// Base handling runs first, then subscribers receive the address and the values array as
		/// passed in.
		/// </summary>
		protected override void OnDMXInChanged(int inaddress, byte[] values)
		{
			base.OnDMXInChanged(inaddress, values);

			if (this.DMXInValuesChanged != null)
			{
				DMXInValuesChanged(new DMXValuesChangeMessage(inaddress, values));
			}
		}

		#endregion


	}

}
