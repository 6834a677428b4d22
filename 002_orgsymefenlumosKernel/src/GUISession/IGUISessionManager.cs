using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.GUISession
{
   /// <summary>
   /// The part of the session manager a GUI connects through.
   /// </summary>
   public interface IGUISessionManager
   {
      ReadOnlyCollection<IGUISession> RegisteredSessions { get; }

      /// <summary>
      /// Creates the session of this name, or takes the existing one, and connects it to the
      /// first of the hosts that answers.
      /// </summary>
      ISession registerSession(string name, string[] hosts, EConnectionType type);

      void deregisterSession(string name);
   }
}
