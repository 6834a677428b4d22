/*
 * Declares a session that combines command and message management with a connection set up by
 * initializeSession from a host array and connection type. It exposes a programmer, dirty and
 * suspended flags, and project load, close and save steps, each returning IOError collections.
 */
using org.symefen.lumos.Kernel.Command;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Resource;
using System;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.GUISession
{
   public interface ISession : IGUISession, ICommandManager, IMessageManager, IDisposable
   {
      event EventHandler HighlightChanged;

      EConnectionType Connection { get; }

      bool IsGUISession { get; }

      bool Dirty { get; }

      bool Suspended { get; }

      Programmer SessionProgrammer { get; }

      bool initializeSession(String[] hosts, EConnectionType type);

      object lookupSession(string[] parts, int pointer);

      bool beforeLoadProject();

      IEnumerable<IOError> loadProject();

      bool askCloseProject(string sourceSession);

      IEnumerable<IOError> closeProject();

      IEnumerable<IOError> saveProject();

      /// <summary>
      /// Takes raw bytes plus the sending session's name, matching the per-session half of
      /// ISessionManager.transportData.
      /// </summary>
      void transportData(byte[] data, string sourceSession);
   }
}
