/*
 * Keeps a process-wide registry of named sessions. Each session pairs its own Programmer with a
 * GUI connection manager reached in one of three ways: set locally, over TCP remoting, or over
 * IPC. Messages from the message manager are filtered by transport type. They are then either
 * pushed straight to the GUI or coalesced by key into one of two dictionaries, which a background
 * runnable swaps and flushes in batches. The lock object usedMessageContainerLocker guards the
 * active container, the suspended flag and the connection manager handoff. It is pulsed whenever
 * the sender may have new work. Messages reach the GUI only once a connection manager is set,
 * through initializeSession or setEmbededConnectionManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Collections.ObjectModel;
using System.Net.NetworkInformation;
using org.symefen.lumos.Kernel.Command;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Executor;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Listener;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Net;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Misc;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Resource;
using LumosLIB.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Settings;
using System.Diagnostics;
using System.Threading;
using org.symefen.lumos.Kernel.Project;
using System.Threading.Tasks;
using EventHandler = System.EventHandler;

namespace org.symefen.lumos.Kernel.GUISession
{
	public sealed class Session : LumosRemoteObject, ISession, IMessageListener, ILookupable, IValueSource, IMixerUser
	{
		private static readonly ILumosLog log = LumosLogger.getInstance(typeof(Session));
		/// <summary>
		/// Separate logger category, so tracing of overwritten bulk messages can be switched on
		/// without enabling all session debug output.
		/// </summary>
		private static readonly ILumosLog messageOverwriteLog = LumosLogger.getInstance(typeof(Session), "MessageOverwrite");

		public static readonly String KERNEL_SESSION_NAME = "Kernel";
		public static readonly String ANONYMOUS_OSC_SESSION = "Anonymous OSC";
		/// <summary>
		/// Registry of every live session keyed by name; each static accessor locks this dictionary
		/// itself.
		/// </summary>
		private static readonly Dictionary<string, ISession> activeSessions = new Dictionary<string, ISession>();
		private readonly String name;
		private readonly Programmer programmer;
		private readonly ICommandManager _commandManager;
		private readonly IMessageManager _messageManager;
		/// <summary>
		/// Filled when getCommandInstance hands out an undoable command, not when the command runs;
		/// undo pops the most recently handed-out one.
		/// </summary>
		private readonly Stack<ICommand> commandUndoStack = new Stack<ICommand>();
		/// <summary>
		/// The two containers are used alternately. Producers write into whichever one
		/// usedMessageContainer points to, while the sender delivers the other one outside the
		/// lock, so producers never wait on a remote call. Keys come from CreateUniqueMessageKey,
		/// so a newer message with the same key replaces an unsent older one.
		/// </summary>
		private readonly Dictionary<String, IMessage> bulkMessageContainer_1 = new Dictionary<String, IMessage>(1000);
		private readonly Dictionary<String, IMessage> bulkMessageContainer_2 = new Dictionary<String, IMessage>(1000);
		/// <summary>
		/// Guards usedMessageContainer, usedMessageContainerSending, writes to suspended and the
		/// assignment of _connectionManager; its monitor is also the wake-up signal for the waiting
		/// sender.
		/// </summary>
		private readonly object usedMessageContainerLocker = new object();
		private IGUIConnectionManager _connectionManager;
		/// <summary>
		/// True while a swapped-out batch may still be in flight; HasMessagesToDeliver reads it so
		/// loadProject waits for that batch as well as for queued messages.
		/// </summary>
		private bool usedMessageContainerSending = false;
		private Dictionary<String, IMessage> usedMessageContainer;
		private readonly ILumosRunable messageSendThread;
		private readonly Stopwatch sendWatch = new Stopwatch();

		/// <summary>
		/// Milliseconds slept before each pass when the sender has its own thread; with 25 this
		/// allows at most 40 passes per second, before counting send time.
		/// </summary>
		private const int MESSAGE_SEND_INTERVAL = 25;
		/// <summary>
		/// Gates the stopwatch timing of each batch; timing is also only logged when debug logging
		/// is enabled.
		/// </summary>
		private readonly bool PRINT_WATCH = false;
		
		private bool highlight;
		private string highlightedFQN = null;
		private IMixerRegister highlightRegister = null;
		private bool suspended = false;

		/// <summary>
		/// Only reachable through getSessionInstance, which registers the result.
		/// usedMessageContainer is assigned before the send runnable starts, so the first pass
		/// always finds a container.
		/// </summary>
		private Session(string name, ICommandManager commandManager, IMessageManager messageManager)
		{
			this.name = name;
			_commandManager = commandManager;
			_messageManager = messageManager;
			
			programmer = new Programmer(this);
			programmer.PropertyChanged += Programmer_PropertyChanged;
			
			usedMessageContainer = bulkMessageContainer_1;
			messageSendThread = ThreadManager.getInstance().ProcessAction(sendMessagesAsynchron, EActionType.MESSAGING, 40);
			// Putting the session name in the thread name makes each session's sender
			// distinguishable in thread listings and logs.
			messageSendThread.Name = "Session-" + name + "-MessageThread";
			messageSendThread.Start();
		}

		/// <summary>
		/// Returns null for an unknown name instead of creating a session.
		/// </summary>
		public static ISession getSessionInstance(String name)
		{
			lock (activeSessions)
			{
				if (activeSessions.ContainsKey(name))
					return activeSessions[name];
				return null;
			}
		}
		
		/// <summary>
		/// Get-or-create is atomic under the registry lock, so concurrent callers with the same
		/// name receive the same instance. When the name exists, the passed managers are ignored
		/// and newSession stays false, telling the caller it did not create the session.
		/// </summary>
		public static ISession getSessionInstance(String name, ICommandManager commandManager, IMessageManager messageManager, out bool newSession)
		{
			newSession = false;
			lock (activeSessions)
			{
				if (activeSessions.ContainsKey(name))
					return activeSessions[name];
				
				Session instance = new Session(name, commandManager, messageManager);
				activeSessions[name] = instance;
				newSession = true;
				return instance;
			}
		}
		
		/// <summary>
		/// The session is removed under the lock but disposed after releasing it, so a slow Dispose
		/// does not block other registry calls; an unknown name does nothing. Dispose can wait up
		/// to five seconds on the GUI.
		/// </summary>
		public static void removeSessionInstance(string name)
		{
			ISession removedSession = null;
			lock (activeSessions)
			{
				activeSessions.TryGetValue(name, out removedSession);
				activeSessions.Remove(name);
			}
			if (removedSession != null)
				removedSession.Dispose();
		}

		public static bool existsSessionInstance(string name)
		{
			lock (activeSessions)
			{
				return activeSessions.ContainsKey(name);
			}
		}
		
		/// <summary>
		/// The values are copied into a new list inside the lock, so callers iterate a snapshot.
		/// Cast throws if any registered session does not implement T.
		/// </summary>
		public static ReadOnlyCollection<T> GetAllSessions<T>() where T : IGUISession
		{
			lock (activeSessions)
			{
				return activeSessions.Values.Cast<T>().ToList().AsReadOnly();
			}
		}

		public String Name
		{
			get { return name; }
		}

		public bool IsGUISession { get; private set; }

		public String RemoteGuiHost { get; private set; }

		public String ProducerID
		{
			get { return "Session/" + Name; }
		}

		public int SecurityLevel
		{
			// Fixed level compared with each command's SecurityLevel; a command requiring 10 or
			// more is hidden by getCommandFactorysCommands and refused by getCommandInstance.
			get { return 9; }
		}

		public Programmer SessionProgrammer
		{
			get { return programmer; }
		}

		public bool ProgrammerSourceUpdatePossible
		{
			get { return SessionProgrammer.ProgrammerSourceUpdatePossible; }
		}

		public EConnectionType Connection { get; private set; }

		public IGUIDeviceGroup SelectedDeviceGroup
		{
			get
			{
				if (Suspended)
					throw new SessionSuspendedException("This Session is Suspended: " + Name);
				return DeviceManager.getInstance().getSelectedDeviceGroup(Name);
			}
		}

		public IGUIExecutorPage SelectedExecutorPage
		{
			get
			{
				if (Suspended)
					throw new SessionSuspendedException("This Session is Suspended: " + Name);
				return ExecutorManager.getInstance().getSelectedExecutorPage(Name);
			}
		}

		public bool Suspended
		{
			get { return suspended; }
			// Pulses only on the transition from suspended to active, because only that change can
			// release a sender waiting on the suspended condition.
			private set
			{
				lock (usedMessageContainerLocker)
				{
					if (suspended && !value)
						Monitor.Pulse(usedMessageContainerLocker);
					suspended = value;
				}
			}
		}

		public event EventHandler HighlightChanged;
		public bool Highlight
		{
			get { return highlight; }
			// Detaching before attaching keeps the handler subscribed at most once. Turning
			// highlight on reads SelectedDeviceGroup, which throws SessionSuspendedException on a
			// suspended session. Turning it off clears HighlightedFQN, which disposes the
			// highlight register.
			set
			{
				if (highlight != value)
				{
					highlight = value;
					if (highlight)
					{
						DeviceManager.getInstance().SelectedDeviceGroupChanged -= Session_SelectedDeviceGroupChanged;
						DeviceManager.getInstance().SelectedDeviceGroupChanged += Session_SelectedDeviceGroupChanged;
						HighlightedFQN = SelectedDeviceGroup?.FQN;
					}
					else
					{
						DeviceManager.getInstance().SelectedDeviceGroupChanged -= Session_SelectedDeviceGroupChanged;
						HighlightedFQN = null;
					}
					HighlightChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}
		
		private void Session_SelectedDeviceGroupChanged(IMessage message)
		{
			// Follows the selection only while highlight is on; a group that is no longer selected
			// results in a null FQN, which drops the highlight.
			if (highlight)
				HighlightedFQN = DeviceManager.getInstance().getSelectedDeviceGroup(Name)?.FQN;
		}

		public string HighlightedFQN
		{
			get
			{
				if (Suspended)
					throw new SessionSuspendedException("This Session is Suspended: " + Name);
				return highlightedFQN;
			}
			// Setting the same value again is a no-op. Otherwise any previous register is disposed
			// first, so at most one highlight register exists per session. If the lookup does not
			// yield an IHighlightable, including for null, the stored FQN becomes null rather than
			// the requested value. Unlike the getter, this setter does not check suspension.
			set
			{
				if (Equals(value, highlightedFQN))
					return;
				highlightRegister?.Dispose();
				highlightRegister = null;
				IHighlightable highlightable = NamingManager.getInstance().lookup(value) as IHighlightable;
				if (highlightable != null)
				{
					highlightRegister = SYMEFENMixer.getInstance().getRegister("HighlightRegister", this);
					highlightRegister.UseIntensity = false;
					highlightRegister.Priority = 1000;
					highlightable.highlight(highlightRegister);
					highlightedFQN = value;
				}
				else
					highlightedFQN = null;
			}
		}

		/// <summary>
		/// Starts false, so before initializeSession each forwarded message goes synchronously
		/// through onMessageNonBulk; every branch of initializeSession switches to the batched
		/// path.
		/// </summary>
		private bool BulkMessaging { get; set; }

		/// <summary>
		/// Tries the hosts in order and returns true on the first one that connects. A
		/// RemotingException, which includes ConnectionException, moves on to the next host; any
		/// other exception propagates at once. Afterwards a single failure is rethrown as is, while
		/// several are wrapped. For example, hosts "a" and "b" that both fail to ping yield one
		/// ConnectionException with two inner exceptions.
		/// </summary>
		public bool initializeSession(string[] remoteGuiHosts, EConnectionType type)
		{
			// A host list without a usable entry is rejected before any connection attempt.
			if (remoteGuiHosts.NullToEmpty().NotNullOrEmpty().Empty())
			{
				throw new ArgumentException("host can't be null or empty or contain only null values", "host");
			}
			
			List<RemotingException> innerExceptions = new List<RemotingException>();
			foreach(string remoteHost in remoteGuiHosts.NotNullOrEmpty())
			{
				try
				{
					String uri;
					switch (type)
					{
						// No URI means no connection manager is created, so IsGUISession ends up
						// false. Messages queue in the bulk containers until
						// setEmbededConnectionManager supplies a manager.
						case EConnectionType.LOCAL:
							BulkMessaging = true;
							uri = null;
							break;
						case EConnectionType.NETWORK:
							// check if host can be pinged
							try
							{
								using (Ping pinger = new Ping())
								{
									PingReply reply =
										pinger.Send(remoteHost,
											SettingsManager.getInstance()
												.getSetting<int>(ESettingsType.LOCAL, "CONNECTION.PING_TIMEOUT", true));
									if (reply.Status == IPStatus.Success)
										uri = "tcp://" + remoteHost + ":" + NetConstants.CONNECTIONMANAGER_LISTEN_PORT +
											  "/ConnectionManager";
									else
									{
										log.Error("Error when opening connection from {0}. RemoteHost not Pingable!", remoteHost);
										ConnectionException connectionException =
											new ConnectionException("Unable to ping RemoteHost: " + remoteHost);
										connectionException.RemoteHost = remoteHost;
										throw connectionException;
									}
								}
							} catch (PingException e)
							{
								log.Error("Error when opening connection from {0}. RemoteHost not Pingable!", remoteHost, e);
								ConnectionException connectionException = new ConnectionException("Unable to ping RemoteHost: " + remoteHost);
								connectionException.RemoteHost = remoteHost;
								throw connectionException;
							}
							BulkMessaging = true;
							break;
						case EConnectionType.EMBEDDED:
						default:
							// Embedded, and any unlisted connection type, use the fixed IPC
							// endpoint.
							uri = "ipc://LumosClient/ConnectionManager";
							BulkMessaging = true;
							break;
					}

					IGUIConnectionManager cm = null;
					if (uri != null)
					{
						// GetObject only builds a proxy. Real contact happens in the
						// ConnectionManager setter's ping, and its exceptions land in the catch
						// below.
						cm = (IGUIConnectionManager) Activator.GetObject(typeof (IGUIConnectionManager), uri);
					}
					return initializeSession(remoteHost, type, cm);
				}
				catch (RemotingException e)
				{
					log.Info("Unable to Connect to {0}", remoteHost);
					ConnectionException ce = e as ConnectionException;
					// Fills in the host only when the exception does not already name one.
					if (ce != null && string.IsNullOrEmpty(ce.RemoteHost))
						ce.RemoteHost = remoteHost;
					innerExceptions.Add(e);
				}
			}
			if (innerExceptions.Count == 1)
				throw innerExceptions[0];
			if (innerExceptions.Count > 1)
			{
				ConnectionException connectionException = new ConnectionException("Unable to Connect to all hosts!");
				connectionException.InnerExceptions = innerExceptions.ToArray();
				throw connectionException;
			}
			return false;
		}
		/// <summary>
		/// The connection manager is assigned, and therefore pinged, before activation. If the ping
		/// throws, activateSession is never reached and the suspended state is left as it was.
		/// </summary>
		private bool initializeSession(string remoteGuiHost, EConnectionType type, IGUIConnectionManager cm)
		{
			RemoteGuiHost = remoteGuiHost;
			Connection = type;
			ConnectionManager = cm;

			activateSession();

			IsGUISession = cm != null;
			return true;
		}

		public bool closeSession()
		{
			((IGUISessionManager)SessionManager.getInstance()).deregisterSession(Name);
			return true;
		}

		/// <summary>
		/// Setting Suspended first makes onMessage drop new messages before the connection is
		/// cleared. Messages already queued stay in the container until the session is active again
		/// and has a connection manager.
		/// </summary>
		public bool suspendSession()
		{
			Suspended = true;
			ConnectionManager = null;
			
			log.Info("Session \"{0}\" has been suspended.", Name);
			return true;
		}
		
		private void activateSession()
		{
			Suspended = false;

			log.Info("Session \"{0}\" has been activated.", Name);
		}

		public ReadOnlyCollection<string> CommandFactorys
		{
			get
			{
				return _commandManager.CommandFactorys;
			}
		}

		/// <summary>
		/// Goes through the same pinging setter as every other assignment; null simply clears the
		/// manager.
		/// </summary>
		public void setEmbededConnectionManager(IGUIConnectionManager manager)
		{
			ConnectionManager = manager;
		}

		/// <summary>
		/// A non-null manager must echo a fresh GUID through sendPing. A mismatch throws
		/// RemotingException and a socket error throws ConnectionException, and in both cases the
		/// old manager is kept. Clearing with null takes no lock and sends no pulse.
		/// </summary>
		private IGUIConnectionManager ConnectionManager
		{
			get { return _connectionManager; }
			set
			{
				if (value == null)
					_connectionManager = null;
				else
				{
					// Ping
					try
					{
						String ping = Guid.NewGuid().ToString();
						if (!ping.Equals(value.sendPing(ping)))
							throw new RemotingException("Unable to Ping remote ConnectionManager!");
					}
					catch (System.Net.Sockets.SocketException)
					{
						throw new ConnectionException("Unable to Ping remote ConnectionManager!");
					}
					lock (usedMessageContainerLocker)
					{
						// Pulsing before the assignment is harmless, because the woken sender
						// cannot re-enter until this lock is released, and by then the new manager
						// is set.
						Monitor.Pulse(usedMessageContainerLocker);
						_connectionManager = value;
					}
				}
			}
		}

		/// <summary>
		/// Echoes the argument, the same contract this session checks against the GUI's connection
		/// manager.
		/// </summary>
		public String sendPing(String s)
		{
			return s;
		}
		
		public ReadOnlyCollection<string> getCommandFactorysCommands(string factoryID)
		{
			// Each command is instantiated only to read its level, directly from the command
			// manager, so nothing is pushed onto the undo stack here.
			ReadOnlyCollection<string> allCommands = _commandManager.getCommandFactorysCommands(factoryID);
			List<string> filteredCommands = new List<string>();
			foreach (string command in allCommands)
			{
				ICommand instance = _commandManager.getCommandInstance(factoryID, command);
				// only add if securityLevel for user is high enough
				if (instance.SecurityLevel <= SecurityLevel)
					filteredCommands.Add(command);
			}

			return filteredCommands.AsReadOnly();
		}

		/// <summary>
		/// A null instance from the manager becomes a NotRegisteredException; a too-high level
		/// throws before the command reaches the undo stack.
		/// </summary>
		public ICommand getCommandInstance(string factoryID, string command)
		{
			ICommand instance = _commandManager.getCommandInstance(factoryID, command);
			
			if (instance != null)
			{
				if (instance.SecurityLevel > SecurityLevel)
					throw new NotAllowedException("User SecurityLevel is to low. A Level of " + instance.SecurityLevel + " is required.");
				
				if (instance.CanUndo)
					commandUndoStack.Push(instance);
				return instance;
			}
			throw new NotRegisteredException("The Command \"" + command + "\" has not been found in Factory " + factoryID);
		}

		/// <summary>
		/// Does nothing on an empty stack; each call undoes exactly one command.
		/// </summary>
		public void undo()
		{
			if (Suspended)
				throw new SessionSuspendedException("This Session is Suspended: " + Name);

			if (commandUndoStack.Count > 0)
			{
				ICommand command = commandUndoStack.Pop();
				command.undo();
			}
		}
		
		/// <summary>
		/// Falls back to the most verbose level that is still enabled, from Info down to Fatal; if
		/// none are enabled, the message is dropped.
		/// </summary>
		public void WriteMessageToConsole(String message)
		{
			if (log.IsInfoEnabled)
				log.Info(message);
			else if (log.IsWarnEnabled)
			{
				log.Warn("Info for Session is disabled, but Message recieved, printing as Warn. Modify log4net config!");
				log.Warn(message);
			}
			else if (log.IsErrorEnabled)
			{
				log.Error("Info and Warn for Session is disabled, but Message recieved, printing as Error. Modify log4net config!");
				log.Error(message);
			}
			else if (log.IsFatalEnabled)
			{
				log.Fatal("Info, Warn and Error for Session is disabled, but Message recieved, printing as Fatal. Modify log4net config!");
				log.Fatal(message);
			}
		}
		
		public ReadOnlyCollection<string> MessageProducers
		{
			get
			{
				return _messageManager.MessageProducers;
			}
		}

		public ReadOnlyCollection<string> getProducersMessages(string producerID)
		{
			return _messageManager.getProducersMessages(producerID);
		}

		/// <summary>
		/// A null listener registers the session itself, so messages then arrive in onMessage
		/// below; the three methods after this one treat null the same way.
		/// </summary>
		public void registerMessageListener(IMessageListener listener, string producerID, string messageID)
		{
			if (listener != null)
				_messageManager.registerMessageListener(listener, producerID, messageID);
			else
				_messageManager.registerMessageListener(this, producerID, messageID);
		}

		public void deregisterMessageListener (IMessageListener listener, string producerID, string messageID)
		{
			if (listener != null)
				_messageManager.deregisterMessageListener (listener, producerID, messageID);
			else
				_messageManager.deregisterMessageListener(this, producerID, messageID);
		}

		public void setMessageFilter(MessageFilter filter, IMessageListener listener, string producerID, string messageID)
		{
			if (listener != null)
				_messageManager.setMessageFilter(filter, listener, producerID, messageID);
			else
				_messageManager.setMessageFilter(filter, this, producerID, messageID);
		}

		public void removeMessageFilter(IMessageListener listener, string producerID, string messageID)
		{
			if (listener != null)
				_messageManager.removeMessageFilter(listener, producerID, messageID);
			else
				_messageManager.removeMessageFilter(this, producerID, messageID);
		}

		/// <summary>
		/// Suspended sessions drop everything. EXCLUDING reaches every session not named in
		/// SessionNames, DEDICATED only the named ones, LOCAL none, and any other type all
		/// sessions. For example, a DEDICATED message naming only "Kernel" is forwarded solely by
		/// the session called "Kernel".
		/// </summary>
		void IMessageListener.onMessage(IMessage message)
		{
			if (Suspended)
				return;

			bool forward;
			switch (message.TransportType)
			{
				case EMessageTransportType.EXCLUDING:
					forward = !message.SessionNames.Contains(Name);
					break;
				case EMessageTransportType.DEDICATED:
					forward = message.SessionNames.Contains(Name);
					break;
				case EMessageTransportType.LOCAL:
					forward = false;
					break;
				default:
					forward = true;
					break;
			}
			
			if (forward)
			{
				if (BulkMessaging)
					onMessageBulk(message);
				else
					onMessageNonBulk(message);
			}
		}
		
		/// <summary>
		/// If a key is written twice before a pass, only the later message is sent. The pulse wakes
		/// a sender that was waiting for an empty container to fill.
		/// </summary>
		private void onMessageBulk(IMessage message)
		{
			var key = AbstractMessage.CreateUniqueMessageKey(message);
			lock (usedMessageContainerLocker)
			{
				if (messageOverwriteLog.IsDebugEnabled && usedMessageContainer.ContainsKey(key))
					messageOverwriteLog.Debug("Overwriting existing Message. {0} of type {1}", key, message.GetType().Name);
				usedMessageContainer[key] = message;
				Monitor.Pulse(usedMessageContainerLocker);
			}
		}
		
		/// <summary>
		/// Runs synchronously on the producer's thread, and a failure goes through the shared
		/// handler rather than to the producer.
		/// </summary>
		private void onMessageNonBulk(IMessage message)
		{
			if (ConnectionManager != null)
			{
				try
				{
					ConnectionManager.onMessage(message);
				}
				catch (Exception e)
				{
					HandleConnectionManagerException(e, "Error when Transmitting Message to GUI");
				}
			}
		}
		
		private bool SendMessagesAsynchronPredicate
		{
			// Once the kernel stops running or this session is disposed, the sender returns false.
			get { return KernelRunManager.getInstance().KernelStartupOrRunning && !IsDisposed; }
		}

		/// <summary>
		/// Performs one sending pass. In blocking mode it waits on the monitor until there are
		/// messages, no suspension and a connection manager; otherwise it returns at once when any
		/// of these is missing. The swap happens under the lock and the delivery outside it.
		/// </summary>
		private bool sendMessagesAsynchron(RunContext ctx)
		{
			if (!SendMessagesAsynchronPredicate)
				return false;
			
			if (ctx.IsOwnThread)
				Thread.Sleep(MESSAGE_SEND_INTERVAL);

			Dictionary<String, IMessage> localMessageContainer = null;
			lock (usedMessageContainerLocker)
			{
				if (ctx.BlockAllowed)
				{
					// The condition is rechecked after every wake, because pulses also come from
					// suspension changes, new managers and dispose. Dispose's PulseAll makes the
					// predicate check return false.
					while (usedMessageContainer.Count == 0 || Suspended || ConnectionManager == null)
					{
						// Cleared only when a pass finds nothing to send, so HasMessagesToDeliver
						// stays true from a delivery until the following empty pass.
						usedMessageContainerSending = false;
						Monitor.Wait(usedMessageContainerLocker);
						if (!SendMessagesAsynchronPredicate)
							return false;
					}
				}
				else if (usedMessageContainer.Count == 0 || Suspended || ConnectionManager == null)
				{
					usedMessageContainerSending = false;
					
					return true;
				}
				
				usedMessageContainerSending = true;
				localMessageContainer = usedMessageContainer;
				usedMessageContainer = localMessageContainer == bulkMessageContainer_1
					? bulkMessageContainer_2
					: bulkMessageContainer_1;
				// The container becoming current holds the batch delivered in an earlier pass, so
				// it is cleared here rather than straight after sending.
				usedMessageContainer.Clear();
			}

			try
			{
				IMessage[] messagesArray = localMessageContainer.Values.ToArray();
				if (PRINT_WATCH && log.IsDebugEnabled)
				{
					sendWatch.Reset();
					sendWatch.Start();
				}
				// The manager is read again, because it may have been cleared after the lock was
				// released; in that case the batch is discarded without being sent.
				if (ConnectionManager != null)
					ConnectionManager.onMessage(messagesArray);
				if (PRINT_WATCH && log.IsDebugEnabled)
				{
					sendWatch.Stop();
					log.Debug("Sending {0} Messages to GUI took {1} ms.", localMessageContainer.Count, sendWatch.ElapsedMilliseconds);
				}
			}
			catch (Exception ex)
			{
				// Every message in the failed batch is logged, using its debug string or a
				// fallback built from its IDs. The batch is not retried, and a remoting or socket
				// failure also drops the connection.
				var messages = localMessageContainer.Values.Select(m => m.ToDebugString() ?? $"Message: {m.MessageID}, Producer: {m.ProducerID}, Type: {m.TransportType}").ToList();
				foreach (var message in messages)
				{
					log.Error(message);
				}
				HandleConnectionManagerException(ex, "Error when Transmitting Messages to GUI");
			}
			return true;
		}

		public override string ToString()
		{
			String text = Name;
			if (RemoteGuiHost != null)
				text += " [" + RemoteGuiHost + "]";
			return text;
		}

		/// <summary>
		/// pointer indexes the next path part: reaching the end returns this session, "Programmer"
		/// hands the rest of the path to the programmer, and "SelectedDeviceGroup" ignores any
		/// later parts. For example, parts of length 3 with pointer 3 return the session itself.
		/// </summary>
		public object lookupSession(string[] parts, int pointer)
		{
			if (parts.Length == pointer)
				return this;
			
			if (parts[pointer].EqualsIgnoreCase("Programmer", true))
			{
				return SessionProgrammer.lookupProgrammer(parts, pointer + 1);
			}
			if (parts[pointer].EqualsIgnoreCase("SelectedDeviceGroup", true))
			{
				return SelectedDeviceGroup;
			}
			return null;
		}

		public IGUIPropertyValue getProgrammerValue(string deviceGroupID, string propID)
		{
			return SessionProgrammer.getPropertyValue(deviceGroupID, propID, null, null, true);
		}

		public IGUIPropertyValue getRelativeProgrammerValue(string deviceGroupID, string propID)
		{
			return SessionProgrammer.getRelativePropertyValue(deviceGroupID, propID);
		}

		public bool setAttachableParameter(AttachableParameter parameter, object value)
		{
			return SessionProgrammer.setAttachableParameter(parameter,value);
		}

		public object getAttachableParameter(AttachableParameter parameter)
		{
			return SessionProgrammer.getAttachableParameter(parameter);
		}

		public void setProgrammerValue(string deviceGroupID, string propID, object value, bool relative)
		{
			SessionProgrammer.setPropertyValue(deviceGroupID, propID, value, relative);
		}

		public void setProgrammerGroupHandling(string deviceGroupID, string propID, EPropertyValueGroupHandling handling)
		{
			SessionProgrammer.setPropertyGroupHandling(deviceGroupID, propID, handling);
		}

		public void setProgrammerGroupSize(string deviceGroupID, string propID, int groupSize)
		{
			SessionProgrammer.setPropertyGroupSize(deviceGroupID, propID, groupSize);
		}

		public NumericFannedValue getProgrammerFade(string deviceGroupID, string propID)
		{
			return SessionProgrammer.getPropertyFade(deviceGroupID, propID);
		}

		public void setProgrammerFade(string deviceGroupID, string propID, NumericFannedValue fade)
		{
			SessionProgrammer.setPropertyFade(deviceGroupID, propID, fade);
		}

		public NumericFannedValue getProgrammerDelay(string deviceGroupID, string propID)
		{
			return SessionProgrammer.getPropertyDelay(deviceGroupID, propID);
		}

		public void setProgrammerDelay(string deviceGroupID, string propID, NumericFannedValue delay)
		{
			SessionProgrammer.setPropertyDelay(deviceGroupID, propID, delay);
		}

		public event PropertyChangedEvent PropertyChanged;
		
		private void OnPropertyChanged(PropertyChangedEventArgs args)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, args);
		}
		
		private bool HasMessagesToDeliver
		{
			get
			{
				lock (usedMessageContainerLocker)
				{
					return usedMessageContainerSending || usedMessageContainer.Count > 0;
				}
			}
		}

		/// <summary>
		/// Unlike the project calls below, this remote call is not wrapped, so a connection error
		/// reaches the caller.
		/// </summary>
		public bool Dirty
		{
			get
			{
				if (Suspended)
					return false;
				if (ConnectionManager != null)
					return ConnectionManager.Dirty;
				return false;
			}
		}

		/// <summary>
		/// Returns false when suspended, when no connection manager is set, or after a handled
		/// error.
		/// </summary>
		public bool beforeLoadProject()
		{
			if (Suspended)
				return false;
			
			if (ConnectionManager != null)
			{
				try
				{
					return ConnectionManager.beforeLoadProject();
				}
				catch (Exception e)
				{
					HandleConnectionManagerException(e, "Error when preparing loading Project in GUI");
				}
			}
			return false;
		}

		/// <summary>
		/// The programmer is cleared even when suspended. Before loading, it waits up to 300 × 100
		/// ms, that is 30 seconds, for pending bulk messages, so the GUI receives the old state
		/// before the load call.
		/// </summary>
		public IEnumerable<IOError> loadProject()
		{
			SessionProgrammer.clear();
			
			if (Suspended)
				return Enumerable.Empty<IOError>();

			if (ConnectionManager != null)
			{
				// wait for Messages beeing delivered
				int i = 1;
				while (HasMessagesToDeliver && i <= 300)
				{
					Thread.Sleep(100);
					if (i % 10 == 0)
						log.Debug("Session {0} waited {1} Seconds for Messages beeing delivered.", Name, i/10);
					i++;
				}
				if (i >= 300)
					log.Warn("Security Breaker in Session load! That should not happen!");
				try
				{
					return ConnectionManager.loadProject();
				}
				catch(Exception e)
				{
					HandleConnectionManagerException(e, "Error when loading Project in GUI");
				}
			}
			var error = new IOError(EErrorType.NORMAL, "Unable to Load Project in GUI, because ConnectionManager is not available".@_(), Name);
			return error.ToEnumerable();
		}

		/// <summary>
		/// Returns true, meaning no objection, when suspended, when no connection manager is set,
		/// or after a handled error.
		/// </summary>
		public bool askCloseProject(string sessionName)
		{
			if (Suspended)
				return true;

			if (ConnectionManager != null)
			{
				try
				{
					return ConnectionManager.askCloseProject(sessionName);
				}
				catch (Exception e)
				{
					HandleConnectionManagerException(e, "Error when asking for Project Close in GUI");
				}
			}
			return true;
		}

		/// <summary>
		/// Returns an empty list when suspended, and a single IOError when there is no connection
		/// manager or the call failed.
		/// </summary>
		public IEnumerable<IOError> closeProject()
		{
			SessionProgrammer.clear();
			
			if (Suspended)
				return Enumerable.Empty<IOError>();

			if (ConnectionManager != null)
			{
				try
				{
					return ConnectionManager.closeProject();
				}
				catch(Exception e)
				{
					HandleConnectionManagerException(e, "Error when closing Project in GUI");
				}
			}
			var error = new IOError(EErrorType.NORMAL, "Unable to Close Project in GUI, because ConnectionManager is not available".@_(), Name);
			return error.ToEnumerable();
		}

		/// <summary>
		/// Same result rules as closeProject, but the programmer is left untouched.
		/// </summary>
		public IEnumerable<IOError> saveProject()
		{
			if (Suspended)
				return Enumerable.Empty<IOError>();
			
			if (ConnectionManager != null)
			{
				try
				{
					return ConnectionManager.saveProject();
				}
				catch(Exception e)
				{
					HandleConnectionManagerException(e, "Error when saving Project in GUI");
				}
			}
			var error = new IOError(EErrorType.NORMAL, "Unable to Save Project in GUI, because ConnectionManager is not available".@_(), Name);
			return error.ToEnumerable();
		}

		/// <summary>
		/// Outgoing data, routed through the session manager with this session as source; throws if
		/// suspended.
		/// </summary>
		public void transportData(byte[] data, ESessionDataTransportType transportType, params String[] destSessions)
		{
			if (Suspended)
				throw new SessionSuspendedException("This Session is Suspended: " + Name);
			SessionManager.getInstance().transportData(data, Name, transportType, destSessions);
		}
		
		/// <summary>
		/// Incoming data for the GUI; it is silently dropped when suspended or when no manager is
		/// set.
		/// </summary>
		public void transportData(byte[] data, string sourceSession)
		{
			if (Suspended)
				return;

			if (ConnectionManager != null)
			{
				try
				{
					ConnectionManager.transportData(data, sourceSession);
				}
				catch (Exception e)
				{
					HandleConnectionManagerException(e, "Error when transporting Data to GUI");
				}
			}
		}

		/// <summary>
		/// A socket or remoting error drops the connection. Later calls then take the no-connection
		/// paths and the sender waits until a new manager is set. Any other error is logged with
		/// the context message, and the connection is kept.
		/// </summary>
		private void HandleConnectionManagerException(Exception ex, string message)
		{
			if (ex is System.Net.Sockets.SocketException || ex is RemotingException)
			{
				log.Warn("GUI \"{0}\" is not reachable. Connection is broken: {1}", ex, Name, ex.Message);
				ConnectionManager = null;
			}
			else
				log.Error("{2} \"{0}\": {1}", ex, Name, ex.Message, message);
		}

		/// <summary>
		/// Re-raises the programmer's changes with the session as the sender.
		/// </summary>
		private void Programmer_PropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			OnPropertyChanged(args);
		}

		String ILookupable.FQN
		{
			get { return "/Session/" + Name; }
		}
		
		/// <summary>
		/// Highlight is switched off first, releasing the register and the selection subscription.
		/// PulseAll wakes every thread waiting in sendMessagesAsynchron so it rechecks a predicate
		/// that includes IsDisposed. The GUI is told about the disposal with a five-second limit,
		/// and the Disposed event is raised last.
		/// </summary>
		protected override void DisposeHook(bool disposing)
		{
			if (log != null)
				log.Info("Session {0} disposing!", Name);
			
			Highlight = false;
			
			base.DisposeHook(disposing);
			
			lock (usedMessageContainerLocker)
			{
				Monitor.PulseAll(usedMessageContainerLocker);
			}
			
			// when disposed and a connection manager exists, tell it to free the resources
			if (ConnectionManager != null)
			{
				if (log != null)
					log.Info("Session {0} disposing => Forward to ConnectionManager", Name);
				
				CancellationTokenSource source = new CancellationTokenSource();
				Task task = Task.Factory.StartNew(() => {
					try
					{
						ConnectionManager.informSessionDisposed();
					}
					catch { }
				}, source.Token);
				if (!task.Wait(5000))
				{
					// Cancelling only prevents a task that has not started yet; a remote call that
					// is already running is not interrupted.
					source.Cancel(false);
					if (log != null)
						log.Info("ConnectionManager didn't react, killing Task!");
				}
			}
			
			// Cleared without a ping, because the setter only validates non-null values.
			ConnectionManager = null;
			
			if (SessionProgrammer != null)
				SessionProgrammer.Dispose();
			
			OnDisposed();
		}

		private void OnDisposed()
		{
			if (Disposed != null)
				Disposed(this, EventArgs.Empty);
		}
		
		public event EventHandler Disposed;

		String IValueSource.SourceID
		{
			get { return "Session-" + Name; }
		}

		bool IValueSource.Active
		{
			// Active exactly while a highlight register is held, which is between a successful
			// HighlightedFQN assignment and the next change or dispose.
			get { return highlightRegister != null; }
		}

		bool IMixerUser.IsSystemUser => false;
	}
}
