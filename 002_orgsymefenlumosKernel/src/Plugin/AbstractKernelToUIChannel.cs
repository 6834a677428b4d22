/*
 * Routes plugin text messages to the user according to the channel's flag Type. Console messages
 * are formatted and written to the kernel log at once. User notifications are stored in a
 * concurrent queue, and a one-second timer forwards them to the kernel log manager, but only while
 * a GUI session is connected. SendMessage runs on the caller's thread and the timer callback on a
 * thread-pool thread, so the queue and the disposed flag are the state they share. Dispose only
 * sets that flag; the timer keeps draining and disposes itself once the queue is empty.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Plugin;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.Log;

namespace org.symefen.lumos.Kernel.Plugin {
    public abstract class AbstractKernelToUIChannel : IDisposable {
        private readonly ILumosLog log;

        private readonly string _sender;
        /// <summary>
        /// Started in the constructor and disposed only by its own callback.
        /// </summary>
        private readonly Timer _timer;
        private readonly ConcurrentQueue<MessageBag> _queue = new ConcurrentQueue<MessageBag>();
        private bool _disposed = false;

        protected AbstractKernelToUIChannel(string sender) {
            if (String.IsNullOrWhiteSpace(sender)) {
                throw new ArgumentException("sender");
            }
            log = LumosLogger.getInstance(GetType());
            _sender = sender;
            // The timer is created without a due time and started by Change: the first tick comes
            // after 1000 ms, then one every 1000 ms.
            _timer = new Timer(TimerCallback);
            _timer.Change(1000, 1000);
        }

        public virtual ECommunicationChannelType Type { get; set; }

        public virtual EChannelUrgency Urgency { get; set; }

        public String Sender {
            get { return _sender; }
        }

        public String Topic { get; set; }

        /// <summary>
        /// Type is a flag set, so one call can both log to the console and queue a notification.
        /// The result is true if either path took the message, and false for a blank message, for
        /// MESSAGE_NONE, or for a Type holding only the OK/CANCEL or YES/NO flags.
        /// </summary>
        public bool SendMessage(string message, Action<bool> resultCallback, params Object[] parameters) {
            if (_disposed) throw new ObjectDisposedException(ToString());
            bool result = false;
            if (!String.IsNullOrWhiteSpace(message) && Type != ECommunicationChannelType.MESSAGE_NONE) {
                if ((Type & ECommunicationChannelType.MESSAGE_CONSOLE) == ECommunicationChannelType.MESSAGE_CONSOLE) {
                    // Only the console path formats here; the queued notification keeps the raw
                    // template plus the parameters turned into strings.
                    string formated = parameters.Empty() ? message : String.Format(message, parameters);
                    SendMessageToConsole(formated);
                    result = true;
                }
                if ((Type & ECommunicationChannelType.MESSAGE_USER_NOTIFICATION) ==
                    ECommunicationChannelType.MESSAGE_USER_NOTIFICATION) {
                    // Topic, Type and Urgency are copied now, so changing the channel's properties
                    // later does not alter messages already queued.
                    var container = new MessageBag {
                        Message = message,
                        Callback = resultCallback,
                        Topic = Topic,
                        Type = Type,
                        Urgency = Urgency,
                        Parameters = parameters.Empty() ? null : parameters.Select(c => LumosTools.ObjectToString(c)).ToArray()
                    };
                    _queue.Enqueue(container);
                    result = true;
                }
                if ((Type & (ECommunicationChannelType.MESSAGE_OK_CANCEL | ECommunicationChannelType.MESSAGE_YES_NO)) !=
                    0) {
                    log.Warn("Sorry, MESSAGE_OK_CANCEL and MESSAGE_YES_NO are not yet implemented");
                }
            }
            return result;
        }

        private void TimerCallback(object state) {
            HandleQueuedMessages();
            // While the GUI stays disconnected the queue never empties, so a disposed channel's
            // timer keeps ticking until its messages are delivered.
            if (_queue.IsEmpty && _disposed) _timer.Dispose();
        }

        private void HandleQueuedMessages() {
            // No GUI: everything stays queued for the next tick.
            if (!SessionManager.getInstance().IsGUIConnected) {
                return;
            }
            MessageBag message;
            while (_queue.TryDequeue(out message)) {
                // Checked again for each message because the connection can drop while the queue
                // is being drained.
                if (SessionManager.getInstance().IsGUIConnected) {
                    if ((message.Type & ECommunicationChannelType.MESSAGE_USER_NOTIFICATION) ==
                        ECommunicationChannelType.MESSAGE_USER_NOTIFICATION) {
                        LogContainer container= new LogContainer {
                            Message = message.Message,
                            Parameters = message.Parameters,
                            Logger = Sender,
                            Category = message.Topic,
                            Level = message.Urgency == EChannelUrgency.HINT ? EventLogEntryType.Information : (message.Urgency == EChannelUrgency.MALFUNCTION ? EventLogEntryType.Error : EventLogEntryType.Warning)
                        };
                        KernelLogManager.getInstance().sendUserNotification(
                            container
                            );
                    }
                } else {
                    // The message goes back at the tail, behind any still queued, and draining
                    // stops until the next tick.
                    _queue.Enqueue(message);
                    return;
                }
            }
        }

        private void SendMessageToConsole(string message) {
            // WARNING shares the default branch, so unknown urgency values are logged as warnings.
            switch (Urgency) {
                case EChannelUrgency.HINT:
                    log.Info("{0} - {1} - {2}", Sender, Topic, message);
                    break;
                case EChannelUrgency.WARNING:
                default:
                    log.Warn("{0} - {1} - {2}", Sender, Topic, message);
                    break;
                case EChannelUrgency.MALFUNCTION:
                    log.Error("{0} - {1} - {2}", Sender, Topic, message);
                    break;
            }
        }

        public void Dispose() {
            // Further SendMessage calls throw ObjectDisposedException; notifications already
            // queued are still delivered.
            _disposed = true;
        }

        private class MessageBag {
            public String Message;
            public Action<bool> Callback;
            public EChannelUrgency Urgency;
            public String Topic;
            public ECommunicationChannelType Type;
            public String[] Parameters;
        }
    }
}
