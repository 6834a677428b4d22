using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using org.symefen.lumos.Kernel.Command;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Net;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Settings;

namespace org.symefen.lumos.Kernel.GUISession
{
   /// <summary>
   /// Registers the user sessions (the kernel's own, GUIs, OSC), moves data between them and lets
   /// the GUI sessions take part in project load, save and close.
   /// </summary>
   public sealed class SessionManager : AbstractManagerAndService, ISessionManager, ILumosService
   {
      private static readonly SessionManager instance = new SessionManager();

      /// <summary>
      /// Name a GUI gets the session manager under: tcp://host:SESSIONMANAGER_LISTEN_PORT/SessionManager.
      /// </summary>
      public const string REMOTING_URI = "SessionManager";

      private TcpChannel channel;

      private SessionManager() { }

      public static SessionManager getInstance()
      {
         return instance;
      }

      public event EventHandler<SessionEventArgs> SessionDeregistered;

      /// <summary>
      /// While set, new sessions are refused with this text as the reason.
      /// </summary>
      public string ConnectingNotAllowed { get; set; }

      public ReadOnlyCollection<IGUISession> RegisteredSessions
      {
         get { return Session.GetAllSessions<IGUISession>(); }
      }

      private IEnumerable<ISession> Sessions
      {
         get { return Session.GetAllSessions<ISession>(); }
      }

      private IEnumerable<ISession> GUISessions
      {
         get { return Sessions.Where(c => c.IsGUISession); }
      }

      /// <summary>
      /// True while a GUI is connected to a session that is not suspended.
      /// </summary>
      public bool IsGUIConnected
      {
         get { return GUISessions.Any(c => !c.Suspended); }
      }

      public ISession registerSession(string name, string[] hosts, EConnectionType type)
      {
         if (ConnectingNotAllowed != null)
            throw new NotAllowedException(ConnectingNotAllowed);

         bool newSession;
         ISession session = Session.getSessionInstance(name, CommandManager.getInstance(), MessageManager.getInstance(), out newSession);
         try
         {
            session.initializeSession(hosts, type);
         }
         catch
         {
            if (newSession)
               Session.removeSessionInstance(name);
            throw;
         }
         log.Info("Session \"{0}\" registered ({1}).", name, type);
         return session;
      }

      public void deregisterSession(string name)
      {
         ISession session = Session.getSessionInstance(name);
         if (session == null)
            return;
         Session.removeSessionInstance(name);
         log.Info("Session \"{0}\" deregistered.", name);
         SessionDeregistered?.Invoke(this, new SessionEventArgs(session));
      }

      /// <summary>
      /// Without destSessions ALL sends to every session, ALL_OTHERS to all but the source.
      /// </summary>
      public void transportData(byte[] data, string sourceSession, ESessionDataTransportType transportType, params string[] destSessions)
      {
         IEnumerable<ISession> targets;
         if (destSessions != null && destSessions.Length > 0)
            targets = destSessions.Select(Session.getSessionInstance).Where(c => c != null);
         else if (transportType == ESessionDataTransportType.ALL)
            targets = Sessions;
         else
            targets = Sessions.Where(c => !c.Name.Equals(sourceSession));
         foreach (ISession target in targets.ToList())
            target.transportData(data, sourceSession);
      }

      public void ClearAllProgrammers()
      {
         foreach (ISession session in Sessions)
            session.SessionProgrammer.clear();
      }

      #region IManager

      void IManager.initialize()
      {
         initializeManager();
      }

      void IManager.shutdown()
      {
         foreach (ISession session in Sessions.ToList())
            deregisterSession(session.Name);
         shutdownManager();
      }

      ReadOnlyCollection<Type> IManager.ManagerDependencies
      {
         get
         {
            return new List<Type>
            {
               typeof(MessageManager),
               typeof(CommandManager),
               typeof(SettingsManager),
               typeof(ThreadManager)
            }.AsReadOnly();
         }
      }

      #endregion

      #region IService

      /// <summary>
      /// The kernel's own session needs the mixer (its programmer's register), so it is made once
      /// every manager is initialized. A normal run (not -nonetwork, no correlation-only run) opens
      /// the GUIs' channel; TypeFilterLevel.Full lets a GUI pass its own remote objects (listeners,
      /// its ConnectionManager).
      /// </summary>
      void IService.startService()
      {
         registerSession(Session.KERNEL_SESSION_NAME, new[] { "localhost" }, EConnectionType.LOCAL);
         IKernelRunManager run = KernelRunManager.getInstance();
         if (!run.NoNetwork && (run.CorrelationMode & ECorrelationMode.CPU_GPU) == 0)
         {
            channel = new TcpChannel(new Hashtable { { "port", NetConstants.SESSIONMANAGER_LISTEN_PORT } }, null,
               new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full });
            ChannelServices.RegisterChannel(channel, false);
            RemotingServices.Marshal(this, REMOTING_URI, typeof(IGUISessionManager));
            log.Info("GUIs connect on tcp port {0}, URI {1}.", NetConstants.SESSIONMANAGER_LISTEN_PORT, REMOTING_URI);
         }
         startService();
      }

      void IService.stopService()
      {
         if (channel != null)
         {
            RemotingServices.Disconnect(this);
            ChannelServices.UnregisterChannel(channel);
            channel = null;
         }
         stopService();
      }

      ReadOnlyCollection<Type> IService.ServiceDependencies
      {
         get { return new List<Type>().AsReadOnly(); }
      }

      #endregion

      #region ILumosProjectManager

      /// <summary>
      /// The GUIs load after all kernel content.
      /// </summary>
      ELoadTime ILumosProjectManager.LoadTime
      {
         get { return ELoadTime.AT_END; }
      }

      bool ILumosProjectManager.Dirty
      {
         get { return GUISessions.Any(c => c.Dirty); }
      }

      void ILumosProjectManager.loadProject(LumosIOContext context, ELoadTime time)
      {
         foreach (ISession session in GUISessions.ToList())
            context.PushIOError(session.loadProject());
      }

      void ILumosProjectManager.closeProject(LumosIOContext context)
      {
         foreach (ISession session in GUISessions.ToList())
            context.PushIOError(session.closeProject());
      }

      void ILumosProjectManager.saveProject(LumosIOContext context)
      {
         foreach (ISession session in GUISessions.ToList())
            context.PushIOError(session.saveProject());
      }

      #endregion
   }
}
