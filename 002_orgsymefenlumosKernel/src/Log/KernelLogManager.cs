/*
 * Receives log4net events forwarded by the appender and keeps the most recent ones in a ring
 * buffer. While GUI delivery is enabled, each event is also published as a "log" message. Events
 * whose message object is a LocalLogMessage are skipped. The last non-empty rendered text is
 * remembered separately. User notifications are wrapped as messages and raised through
 * OnNotificationEvent, optionally addressed to named sessions. initialize registers a naming
 * mapping and a message producer and reads the GUI setting; shutdown undoes both, and the mapping
 * can resolve either the manager itself or a snapshot of its buffered events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.Collections;
using log4net.Core;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Settings;

namespace org.symefen.lumos.Kernel.Log
{
    /// <summary>
    /// Logmanager for LumosKernel
    /// Events are transported to the UI via Message
    /// Event Message Type: Log
    /// </summary>
    public sealed class KernelLogManager : AbstractManagerAndService, ILumosManager, IMessageProducer
    {
        /// <summary>
        /// Capacity 1000; only filled while SendLogsToGUI is true, so events logged before
        /// initialize, or while the setting is off, never appear here.
        /// </summary>
        private readonly CircularBuffer<LogContainer> guilogs = new CircularBuffer<LogContainer>(1000);
        private static readonly KernelLogManager instance = new KernelLogManager();
        /// <summary>
        /// Stays false until initialize reads the persistent setting.
        /// </summary>
        private bool sendLogsToGui = false;
        /// <summary>
        /// Updated whether or not GUI sending is on.
        /// </summary>
        private string lastLog = null;


        private KernelLogManager()
        {
        }

        /// <summary>
        /// returns an instance of the KernelLogManager (singleton).
        /// </summary>
        public static KernelLogManager getInstance()
        {
            return instance;
        }

        public bool SendLogsToGUI { get => sendLogsToGui; private set => sendLogsToGui = value; }

        public string LastKernelLog => lastLog;

        /// <summary>
        /// returns all log events
        /// </summary>
        public IEnumerable<LogContainer> LogEvents => guilogs.ToList();

        /// <summary>
        /// Event on receive a log event
        /// </summary>
        public event LumosMessageEvent OnLogEvent;

        /// <summary>
        /// Event to receive a notification message to send to the user.
        /// </summary>
        public event LumosMessageEvent OnNotificationEvent;

        /// <summary>
        /// gets called by the LumosLogAppender class
        /// </summary>
        /// <param name="log">the log event</param>
        public void appendLog(LoggingEvent log)
        {
            // LocalLogMessage events are not buffered, not published and do not update lastLog.
            if (log.MessageObject is LocalLogMessage)
            {
                // local logpoint
                return;
            }

            if (SendLogsToGUI)
            {
                var lc = convertLoggingEvent(log);
                guilogs.Add(lc);
                // The null check skips publishing when nobody subscribed; the buffer still keeps
                // the event.
                if (OnLogEvent != null)
                    OnLogEvent(new GenericMessage("log", lc));
            }

            if (!string.IsNullOrEmpty(log.RenderedMessage))
                lastLog = log.RenderedMessage;
        }


        /// <summary>
        /// Wraps plain text in a LogContainer whose Logger is a fixed label including
        /// SYMEFEN_VERSION, then uses the overload below.
        /// </summary>
        public void sendUserNotification(string message, EventLogEntryType level, params string[] sessionName)
        {
            LogContainer log = new LogContainer
            {
                Logger = "Message from BrisaBex V" + LumosConstants.SYMEFEN_VERSION,
                Level = level,
                Message = message
            };
            sendUserNotification(log, sessionName);
        }

        public void sendUserNotification(LogContainer log,  params string[] sessionName)
        {
            if (OnNotificationEvent != null)
            {
                // Each notification gets a fresh GUID string as its message name.
                var m = new GenericMessage(Guid.NewGuid().ToString(), log);
                // Without session names the message keeps its default transport type; with names
                // it becomes a LIST transport aimed at those sessions.
                if (sessionName != null && sessionName.Length > 0)
                {
                    m.TransportType = EMessageTransportType.LIST;
                    m.AddSessionNames(sessionName);
                }

                // With no subscriber the notification is silently dropped.
                OnNotificationEvent(m);
            }
        }

        void IManager.initialize()
        {
            NamingManager.getInstance().registerMapping("LogManager", lookupLogManager);
            MessageManager.getInstance().registerMessageProducer(this);
            // Passes true as the fallback for this setting.
            SendLogsToGUI = SettingsManager.getInstance().getUnregisteredSetting(ESettingsType.PersistentSettings, "LOG.SEND_LOGS_TO_GUI",
                true);
            initializeManager();
        }

        void IManager.shutdown()
        {
            // Teardown runs before deregistration, the reverse of initialize.
            shutdownManager();
            NamingManager.getInstance().deregisterMapping("LogManager");
            // Swallowing NotRegisteredException lets shutdown finish even if the producer is not
            // registered.
            try
            {
                MessageManager.getInstance().deregisterMessageProducer(this);
            }
            catch (NotRegisteredException)
            {
            }
        }

        bool IManager.IsInitialized => IsInitialized;

        ReadOnlyCollection<Type> IManager.ManagerDependencies
        {
            get
            {
                var l = new List<Type>();
                l.Add(typeof(NamingManager));
                l.Add(typeof(MessageManager));
                l.Add(typeof(SettingsManager));

                return l.AsReadOnly();
            }
        }

        public string ProducerID => "KernelLogManager";

        /// <summary>
        /// pointer indexes the next unresolved part. When no parts remain, the manager itself is
        /// returned. For example, with parts {x, "Logs"} and pointer 1, a read-only snapshot of the
        /// buffered events is returned. Any other part yields null.
        /// </summary>
        private object lookupLogManager(string[] parts, int pointer)
        {
            if (parts.Length == pointer)
                return this;

            else if (LumosTools.EqualsIgnoreCase(parts[pointer], "Logs", true))
            {
                var l = LogEvents;
                // LogEvents already builds a fresh list, so this wraps that copy without copying
                // again.
                if (l is IList<LogContainer>)
                    return new ReadOnlyCollection<LogContainer>((IList<LogContainer>) l);
                
                return l.ToList().AsReadOnly();
            }

            else return null;
        }

        private LogContainer convertLoggingEvent(LoggingEvent e)
        {
            LogContainer lc = default(LogContainer);
            lc.Message = e.RenderedMessage;
            lc.Logger = e.LoggerName;
            lc.Level = EventLogEntryType.Information;
            // Debug marks levels below Info, such as DEBUG, while their Level stays Information.
            lc.Debug = e.Level < Level.Info;
            // Levels above WARN, such as ERROR or FATAL, map to Error and exactly WARN maps to
            // Warning. INFO and anything lower keeps Information.
            if (e.Level > Level.Warn)
                lc.Level = EventLogEntryType.Error;
            else if (e.Level == Level.Warn)
                lc.Level = EventLogEntryType.Warning;
            lc.Category = e.Identity;
            lc.Timestamp = e.TimeStamp;
            lc.System = "Kernel";

            return lc;
        }
    }
}
