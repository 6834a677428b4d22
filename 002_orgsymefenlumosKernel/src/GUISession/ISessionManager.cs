/*
 * Extends the GUI session and project managers with a SessionDeregistered event, a GUI-connection
 * flag, a settable ConnectingNotAllowed string, cross-session data transport and clearing of all
 * programmers.
 */
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Run;
using System;

namespace org.symefen.lumos.Kernel.GUISession
{
   public interface ISessionManager : IGUISessionManager, ILumosProjectManager
   {
      event EventHandler<SessionEventArgs> SessionDeregistered;

      bool IsGUIConnected { get; }

      String ConnectingNotAllowed { get; set; }

      /// <summary>
      /// destSessions is a params array, so callers may list any number of target sessions,
      /// including none.
      /// </summary>
      void transportData(byte[] data, string sourceSession, ESessionDataTransportType transportType, params string[] destSessions);

      void ClearAllProgrammers();
   }
}
