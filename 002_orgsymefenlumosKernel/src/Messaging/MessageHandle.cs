/*
 * Collects the messages raised by one event of one producer and hands them to registered
 * listeners, each optionally behind its own filter. The event is bound by reflection to a private
 * handler only while at least one listener exists. That handler stamps each message, queues it and
 * wakes the consumer. Delivery runs either on a worker started in the constructor, or by posting
 * this handle to a shared queue whose consumer calls SendQueuedMessages. Whenever both locks are
 * held, the message-queue lock is taken before the listener lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using org.symefen.lumos.Kernel.Messaging.Listener;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Run;
using System.Threading;

namespace org.symefen.lumos.Kernel.Messaging {
    internal sealed class MessageHandle {
        /// <summary>
        /// Shared by all handles; each constructor takes the next value, so the first handle gets
        /// 0.
        /// </summary>
        private static int idCounter = 0;

        private readonly EventInfo messageEvent;
        private readonly IMessageProducer producer;
        /// <summary>
        /// Locking this list also guards listenerFilters and the event subscription.
        /// </summary>
        private readonly IList<IMessageListener> listeners = new List<IMessageListener>();                         // Listeners ergeben eine Zuordnung von IMessages::Message->EventArgs (sprich zur Laufzeit registriert man sich für den Eventtyp)

        /// <summary>
        /// A listener without an entry here receives every message.
        /// </summary>
        private readonly Dictionary<IMessageListener, MessageFilter> listenerFilters = new Dictionary<IMessageListener, MessageFilter>();       // Optional registriert sich der Enginge gezielt nur für ein event bei einem bestimmten Producer

        /// <summary>
        /// Set only when the handle owns a worker; it stays null in the shared-queue variant.
        /// </summary>
        private readonly ILumosRunable messageThread;

        /// <summary>
        /// Milliseconds: the pause per worker run, the slice of each wait for messages and the
        /// first retry timeout for the shared queue.
        /// </summary>
        private const int THREAD_INTERVAL = 0x0A;//10

        private readonly Queue<MessageHandle> sharedQueue;
        private readonly Queue<IMessage> _queuedMessages = new Queue<IMessage>();

        private readonly int id;

        private ulong messageRuns = 0;
        
        /// <summary>
        /// The same delegate instance is both attached and detached on the producer's event.
        /// </summary>
        private readonly LumosMessageEvent eventDelegate = null;
        
        private MessageHandle(EventInfo messageEvent, IMessageProducer producer, bool useThread) {
            this.id = idCounter++;
            this.messageEvent = messageEvent;
            this.producer = producer;
            this.eventDelegate = new LumosMessageEvent(onMessageEvent);
            // Only the two-argument constructor passes true, so only it gets a named, started
            // worker running threadDelegate.
            if (useThread) {
                this.messageThread = ThreadManager.getInstance().ProcessAction(threadDelegate, EActionType.MESSAGING, 100);
                this.messageThread.Name = "MessageThread-" + this.messageEvent.Name;
                this.messageThread.Start();
            }
        }

        public MessageHandle(EventInfo messageEvent, IMessageProducer producer)
            : this(messageEvent, producer, true) {

        }

        /// <summary>
        /// No worker is started, so delivery depends on whoever takes this handle off sharedQueue
        /// and calls SendQueuedMessages.
        /// </summary>
        public MessageHandle(EventInfo messageEvent, IMessageProducer producer, Queue<MessageHandle> sharedQueue)
            : this(messageEvent, producer, false) {
            this.sharedQueue = sharedQueue;
        }

        public void addMessageListener(IMessageListener listener) {

            lock (this.listeners) {

                // Subscribing only for the first listener keeps a single handler on the producer,
                // and a duplicate listener is not added twice.
                if (this.listeners.Count == 0) {
                    this.messageEvent.AddEventHandler(this.producer, this.eventDelegate);
                }
                if (!this.listeners.Contains(listener)) {
                    this.listeners.Add(listener);
                }
            }
        }
        public void removeMessageListener(IMessageListener listener) {
            lock (this.listeners) {
                this.listeners.Remove(listener);

                // The filter is dropped too, so a listener added again later starts unfiltered.
                removeMessageFilter(listener);

                // Unhooks once the last listener is gone, so no messages are queued while nobody
                // listens.
                if (this.listeners.Count == 0) {
                    this.messageEvent.RemoveEventHandler(this.producer, this.eventDelegate);
                }
            }
        }
        public void clearMessageListeners() {
            lock (this.listeners) {
                this.listeners.Clear();
                this.messageEvent.RemoveEventHandler(this.producer, this.eventDelegate);
            }
        }
        public void setMessageFilter(MessageFilter filter, IMessageListener listener) {
            lock (this.listeners) {
                // A filter for an unregistered listener is ignored, and a second call replaces the
                // earlier filter.
                if (this.listeners.Contains(listener)) {
                    this.listenerFilters[listener] = filter;
                }
            }
        }
        public void removeMessageFilter(IMessageListener listener) {
            lock (this.listeners) {
                this.listenerFilters.Remove(listener);
            }
        }
        /// <summary>
        /// Runs on whichever thread raises the event and only queues, leaving delivery to the
        /// worker or to the shared-queue consumer.
        /// </summary>
        private void onMessageEvent(IMessage message) {
            message.MessageID = this.messageEvent.Name;
            message.ProducerID = this.producer.ProducerID;

            lock (this._queuedMessages) {
                this._queuedMessages.Enqueue(message);
                // Wakes a worker blocked in Monitor.Wait inside threadDelegate.
                Monitor.Pulse(this._queuedMessages);
            }

            if (sharedQueue != null) {
                // The first try does not wait. On failure, thread-pool retries use timeouts of 10,
                // 20, 40, 80, 160, 320, 640 and 1280 ms, doubling each time, and they stop after
                // the 1280 ms attempt because 1280 > 1000.
                if (!AddToSharedQueue(0)) {
                    //if the queue is not available, check time delayed
                    WaitCallback retry = null;
                    retry = delegate (Object o) {
                        int waittime = (int)o;
                        if (!AddToSharedQueue(waittime) && waittime <= 1000) {
                            ThreadPool.QueueUserWorkItem(retry, waittime * 2);
                        }
                    };
                    ThreadPool.QueueUserWorkItem(retry, THREAD_INTERVAL);
                }
            }
        }

        /// <summary>
        /// Posts this handle, not the message. A waittime of 0 makes TryEnter return at once, and
        /// Pulse wakes one thread waiting on the shared queue.
        /// </summary>
        private bool AddToSharedQueue(int waittime) {
            if (sharedQueue == null) return true;

            if (Monitor.TryEnter(this.sharedQueue, waittime)) {
                try {
                    this.sharedQueue.Enqueue(this);
                    Monitor.Pulse(this.sharedQueue);
                    return true;
                }
                finally {
                    Monitor.Exit(this.sharedQueue);
                }
            } else {
                return false;
            }
        }

        private bool ThreadDelegatePredicate {
            get {
                return KernelRunManager.getInstance().KernelStartupOrRunning;
            }
        }
        /// <summary>
        /// Returns false once the kernel is neither starting nor running; otherwise it does one
        /// pass: a pause on its own thread, an optional wait, then delivery.
        /// </summary>
        private bool threadDelegate(RunContext ctx) {
            if (!ThreadDelegatePredicate) return false;
            if(ctx.IsOwnThread) Thread.Sleep(THREAD_INTERVAL);
            this.messageRuns++;

            lock (this._queuedMessages) {
                if (ctx.BlockAllowed) {
                    while (this._queuedMessages.Count == 0 && ThreadDelegatePredicate) Monitor.Wait(this._queuedMessages, THREAD_INTERVAL);
                }
                SendQueuedMessages();
            }
            return true;
        }

        /// <summary>
        /// Holds the listener lock for each message, so the listener set cannot change
        /// mid-delivery, and listener callbacks run with both locks held.
        /// </summary>
        public void SendQueuedMessages() {
            lock (this._queuedMessages) {
                while (this._queuedMessages.Count > 0) {
                    lock (this.listeners) {
                        IMessage message = this._queuedMessages.Dequeue();
                        foreach (IMessageListener listener in this.listeners) {
                            // Example: listener A has a filter that rejects the message and
                            // listener B has none, so only B's onMessage runs.
                            if (!this.listenerFilters.ContainsKey(listener) || this.listenerFilters[listener].CanPass(message)) listener.onMessage(message);
                        }
                    }
                }
            }
        }
    }
}
