/*
 * Routes messages from producers to listeners through a process-wide singleton. A producer that
 * manages its own listeners is stored whole, and listener and filter calls are forwarded to it.
 * For any other producer, each public event of type LumosMessageEvent is found by reflection and
 * wrapped in a MessageHandle, stored under producer ID and event name. A listener registered for a
 * producer that is not known yet is cached under a combined message key, and the cache is emptied
 * into the producer when it registers. With the configured ONE_THREAD style, all handles get one
 * shared queue, which a dispatcher thread started in initialize drains. The registries are guarded
 * by messageLocker, and the queue by its own monitor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Messaging.Listener;
using org.symefen.lumos.Kernel.Exceptions;
using System.Text;
using System.Xml.Serialization;

namespace org.symefen.lumos.Kernel.Messaging
{
	/// <summary>
	/// The message manager manages the messages and
	/// message listeners for a lumos system.
	/// </summary>
	public sealed class MessageManager : AbstractManagerAndService, ILumosManager, IMessageManager, IConsoleMenuProvider
	{
		/// <summary>
		/// Created eagerly when the type is initialized; with the private constructor this is the
		/// only instance.
		/// </summary>
		private static readonly MessageManager instance = new MessageManager();
		/// <summary>
		/// Style of message dispatching.
		/// </summary>
		private enum EMessageDispatchStyle
		{
			/// <summary>
			/// Use a separate thread-per-handle 
			/// </summary>
			THREAD_PER_HANDLE,
			/// <summary>
			/// One shared thread is called by all handles
			/// to dispatch the messages.
			/// </summary>
			ONE_DISPATCHER, 
			/// <summary>
			/// Queue messages for dispatching but use only
			/// one thread to dispatch them
			/// </summary>
			ONE_THREAD
		}
		
		// ---------------------------------------------- CLASS CONFIGURATION: Begin
		// This defines the message dispatch style for this class.
		private readonly EMessageDispatchStyle dispatchStyle = EMessageDispatchStyle.ONE_THREAD;
		/// <summary>
		/// Milliseconds the dispatcher sleeps before each pass, and only when it runs on its own
		/// thread.
		/// </summary>
		private const int THREAD_INTERVAL = 10;
		// ---------------------------------------------- CLASS CONFIGURATION: End
		
		// The lock for the messaging system
		private readonly object messageLocker = new object();
		
		// This Dictionary consists of dictionaries:
		// The first dictionary have the producerID as key, the second dictionary have the
		// message id as key and the message handle as value.
		private readonly Dictionary<string, Dictionary<string, MessageHandle>> handledMessages = new Dictionary<string, Dictionary<string, MessageHandle>>();
		
		// Dictionary of preregistered listeners
		private readonly Dictionary<string, List<IMessageListener>> preregisteredListeners = new Dictionary<string, List<IMessageListener>>();
		
		// Dictionary of self handled producers
		private readonly Dictionary<string, ISelfHandledMessageProducer> selfHandledProducers = new Dictionary<string, ISelfHandledMessageProducer>();
		
		// shared queue
		private readonly Queue<MessageHandle> sharedQueue = new Queue<MessageHandle>();
		
		
		/// <summary>
		/// Only set in initialize, and only when the dispatch style is not THREAD_PER_HANDLE.
		/// </summary>
		private ILumosRunable messageThread = null;
		
		// stat
		private ulong messageRuns = 0;
		
		private MessageManager()
		{
		}
		
		public static MessageManager getInstance()
		{
			return instance;
		}
		
		// ---------------------------------------------- IMessageManager: Begin
		/// <see>IMessageManager.MessageProducers</see>
		public ReadOnlyCollection<string> MessageProducers
		{
			get
			{
				lock(messageLocker) {
					// A copied snapshot, so later registrations do not change it.
					// registerMessageProducer rejects an ID found in either dictionary, so no ID
					// appears twice.
					return handledMessages.Keys.Concat<string>(selfHandledProducers.Keys).ToList().AsReadOnly();
				}
			}
		}
		
		/// <see>IMessageManager.getProducersMessages</see>
		public ReadOnlyCollection<string> getProducersMessages(string producerID)
		{
			lock(messageLocker) {
				List<string> ret = new List<string>();
				// A producer that is unknown or self-handled yields an empty list rather than an
				// exception.
				if (handledMessages.ContainsKey(producerID))
					ret.AddRange(handledMessages[producerID].Keys);
				return ret.AsReadOnly();
			}
		}
		
		/// <see>IMessageManager.registerMessageProducer</see>
		public void registerMessageProducer(IMessageProducer producer)
		{
			lock(messageLocker) {
				// Checks both registries, so a handled producer and a self-handled producer can
				// never share an ID.
				if (handledMessages.ContainsKey(producer.ProducerID) || selfHandledProducers.ContainsKey(producer.ProducerID)) 
					throw new AlreadyRegisteredException("A Producer with this ID is already registered!");
				if (producer is ISelfHandledMessageProducer) {
					ISelfHandledMessageProducer smp = (ISelfHandledMessageProducer)producer;
					selfHandledProducers.Add(producer.ProducerID, smp);
					
					// register pre-registered listeners
					List<string> plistenerkeys = preregisteredListeners.Keys.Where(c => smp.ProducerID.Equals(AbstractMessage.GetProducerIDFromKey(c))).ToList();
					foreach (string key in plistenerkeys) {
						string id = AbstractMessage.GetMessageIDFromKey(key);
						foreach (IMessageListener l in preregisteredListeners[key])
							smp.registerMessageListener(l, id);
						preregisteredListeners.Remove(key);
					}
					
				} else {				
					// Create the handled messages dictionary for this producer
					handledMessages[producer.ProducerID] = new Dictionary<string, MessageHandle>();
					// Get all events (shall be equal to messages)
					foreach (System.Reflection.EventInfo message in producer.GetType().GetEvents()) {
						// handle only events of type LumosMessageEvent
						if (message.EventHandlerType == typeof(LumosMessageEvent)) {
							// Only THREAD_PER_HANDLE gives each handle no shared queue. The other
							// styles pass sharedQueue, which threadDelegate drains.
							MessageHandle mh = dispatchStyle == EMessageDispatchStyle.THREAD_PER_HANDLE ? 
								new MessageHandle(message, producer) : new MessageHandle(message, producer, sharedQueue);
							handledMessages[producer.ProducerID].Add(message.Name, mh);
							// Built the same way as the key in registerMessageListener, so
							// listeners cached before this producer existed match here and are
							// moved onto the new handle.
							string key = AbstractMessage.CreateMessageKey(message.Name, producer.ProducerID);
							if (preregisteredListeners.ContainsKey(key)) {
								List<IMessageListener> listeners = preregisteredListeners[key];
								foreach (IMessageListener l in listeners)
									mh.addMessageListener(l);
								preregisteredListeners.Remove(key);
							}
						}
					}					
				}
			}
		}
		
		/// <see>IMessageManager.registerMessageListener</see>
		public void registerMessageListener(IMessageListener listener, string producerID, string messageID)
		{
			lock(messageLocker) {
				// Three cases. A self-handled producer gets the listener forwarded. An unknown
				// producer gets the listener cached until it registers. A known handled producer
				// must offer messageID, or NotRegisteredException is thrown.
				if (selfHandledProducers.ContainsKey(producerID)) {
					selfHandledProducers[producerID].registerMessageListener(listener, messageID);
				} else if (!handledMessages.ContainsKey(producerID)) {
					// Cache all forthcoming requests 
					string key = AbstractMessage.CreateMessageKey(messageID, producerID);
					if (!preregisteredListeners.ContainsKey(key))
						preregisteredListeners[key] = new List<IMessageListener>();
					preregisteredListeners[key].Add(listener);
				} else {
					Dictionary<string, MessageHandle> msgs = handledMessages[producerID];
					if (msgs.ContainsKey(messageID)) {
						msgs[messageID].addMessageListener(listener);
					} else {
						throw new NotRegisteredException("The Producer doesn't provide the requested Message.");
					}
				}
			}
		}
		
		/// <see>IMessageManager.setMessageFilter</see>
		public void setMessageFilter(MessageFilter filter, IMessageListener listener, string producerID, string messageID)
		{
			lock(messageLocker) {
				// If neither registry matches, the call does nothing and throws nothing;
				// removeMessageFilter behaves the same way.
				if (handledMessages.ContainsKey(producerID) && handledMessages[producerID].ContainsKey(messageID)) {
					handledMessages[producerID][messageID].setMessageFilter(filter, listener);
				} else if (selfHandledProducers.ContainsKey(producerID)) {
					selfHandledProducers[producerID].setMessageFilter(filter, listener, messageID);
				}
			}
		}
		
		/// <see>IMessageManager.removeMessageFilter</see>
		public void removeMessageFilter(IMessageListener listener, string producerID, string messageID)
		{
			lock(messageLocker) {
				if (handledMessages.ContainsKey(producerID) && handledMessages[producerID].ContainsKey(messageID)) {
					handledMessages[producerID][messageID].removeMessageFilter(listener);
				} else if (selfHandledProducers.ContainsKey(producerID)) {
					selfHandledProducers[producerID].removeMessageFilter(listener, messageID);
				}
			}
		}
		
		/// <see>IMessageManager.deregisterMessageProducer</see>
		public void deregisterMessageProducer(IMessageProducer producer)
		{
			lock(messageLocker) {
				// Listeners are cleared and not cached again, so if the producer registers again,
				// it starts with no listeners.
				if (handledMessages.ContainsKey(producer.ProducerID)) {
					Dictionary<string, MessageHandle> ret = handledMessages[producer.ProducerID];
					
					// Remove listeners from the corresponding internal message handler
					foreach (var mh in ret.Values)
						mh.clearMessageListeners();
					
					// Remove the messages from the internal map
					handledMessages.Remove(producer.ProducerID);
				} else {
					// Only an ID found in neither registry throws.
					if (!selfHandledProducers.Remove(producer.ProducerID))
						throw new NotRegisteredException("A Producer with this ID is not registered!");
				}
			}
		}	
		
		/// <see>IMessageManager.deregisterMessageListener</see>
		public void deregisterMessageListener(IMessageListener listener, string producerID, string messageID)
		{
			lock(messageLocker) {
				// An unknown producer or message is ignored without error.
				if (handledMessages.ContainsKey(producerID)) {
					Dictionary<string, MessageHandle> mh = handledMessages[producerID];
					if (mh.ContainsKey(messageID))
						mh[messageID].removeMessageListener(listener);
				} else if (selfHandledProducers.ContainsKey(producerID)) {
					selfHandledProducers[producerID].deregisterMessageListener(listener, messageID);
				}
			}
		}
		// ---------------------------------------------- IMessageManager: End
		
		// delegate for dispatchting queue
		private bool threadDelegate(RunContext ctx)
		{
			// Returns false without dispatching until the manager is initialized.
			if(!IsInitialized) {
				return false;
			}
			
			// Sleeps only when running on its own thread, so a caller that runs the delegate
			// inline is not slowed down.
			if (ctx.IsOwnThread)
				Thread.Sleep(THREAD_INTERVAL);
			++messageRuns; // assumes atomic read/write
			
			// Waiting and dequeuing both hold the queue's monitor, so the check and the Dequeue
			// calls below cannot interleave with other code that locks sharedQueue.
			lock(sharedQueue) {
				// wait, if blocking is active
				if (ctx.BlockAllowed) {
					// A loop rather than a single Wait, so a wakeup while the queue is still empty
					// waits again. Monitor.Wait releases the lock while waiting.
					while(sharedQueue.Count == 0)
						Monitor.Wait(sharedQueue);
				}
				
				// dispatch messages in queue
				while(sharedQueue.Count > 0) {
					MessageHandle mh = sharedQueue.Dequeue(); 
					// ONE_THREAD sends on this thread while the queue lock is held. Other styles
					// hand the work to the ThreadPool. mh is declared inside the loop, so each
					// lambda captures its own handle.
					if (dispatchStyle == EMessageDispatchStyle.ONE_THREAD)
						mh.SendQueuedMessages();
					else 
						ThreadPool.QueueUserWorkItem(o => mh.SendQueuedMessages());
				}
			}
			
			return true;
		}
		
		#region IManager implementation
		void IManager.initialize()
		{
			// Base initialization runs before the dispatcher starts, so IsInitialized is already
			// true when threadDelegate first runs and it does not return false at once.
			KernelRunManager.getInstance().registerConsoleMenuProvider(this, true);
			
			initializeManager();
			if (dispatchStyle != EMessageDispatchStyle.THREAD_PER_HANDLE) {
				messageThread = ThreadManager.getInstance().ProcessAction(threadDelegate, EActionType.MESSAGING, 100);
				messageThread.Name = "MessageManagerDispatcherThread";
				messageThread.Start();
			}

		}
		
		void IManager.shutdown()
		{
			shutdownManager();
		}
		
		/// <summary>
		/// Lists the managers this one calls during initialize: the console menu registration and
		/// the thread creation.
		/// </summary>
		ReadOnlyCollection<Type> IManager.ManagerDependencies {
			get {
				List<Type> ret = new List<Type>();
				ret.Add(typeof(KernelRunManager));
				ret.Add(typeof(ThreadManager));
				return ret.AsReadOnly();
			}
		}
		bool IManager.IsInitialized { 
			get { return base.IsInitialized; }
		}
		#endregion
		
		#region IConsoleMenuProvider implementation
		string IConsoleMenuProvider.MenuDescriptor {
			get { return "Messaging"; }
		}
		int IConsoleMenuProvider.SortIndex {
			get { return 0; }
		}
		
		
		string IConsoleMenuProvider.Menu {
			get {	
				return Environment.NewLine  
					+ "status: Prints the status of the MessageManager." + Environment.NewLine
					+ "exit: Return to the main menu." + Environment.NewLine
					+ "help: Prints this help." + Environment.NewLine
					+ Environment.NewLine; 
						}
		}
		
		string IConsoleMenuProvider.getPwd(string sessionID)
		{
			return ((IConsoleMenuProvider)this).MenuDescriptor;
		}
		
		string IConsoleMenuProvider.handleInput(string[] inputParts, string sessionID)
		{
			// inputParts must hold at least one element; only the first word is matched, ignoring
			// case.
			switch (inputParts[0].ToLowerInvariant()) {
				case "status" : return printStatus();
				// Returns null instead of text for exit.
				case "exit" : return null;
				case "help" :	return ((IConsoleMenuProvider)this).Menu;
			}
			// An unknown command gets the menu text, the same answer as help.
			return ((IConsoleMenuProvider)this).Menu;
		}
		
		/// <summary>
		/// Reads handledMessages under messageLocker; self-handled producers are not counted.
		/// </summary>
		private string printStatus()
		{
			StringBuilder builder = new StringBuilder().AppendLine();
			lock(messageLocker) {
				// Example: two producers with 3 and 2 messages give "MessageProducers: 2" and
				// "Messages: 5".
				builder.Append("MessageProducers: ").Append(handledMessages.Count).AppendLine();
				int anz = 0;
				foreach (Dictionary<string, MessageHandle> p in handledMessages.Values)
					anz += p.Count;
				builder.Append("Messages: ").Append(anz).AppendLine();
			}
			return builder.AppendLine().ToString();
		}
		#endregion
	}
}
