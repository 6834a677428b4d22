using System.Collections.Generic;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Messaging.Listener {
    /// <summary>
    /// The GUI side of a session (reached by remoting): gets the messages and takes part in
    /// loading, saving and closing projects.
    /// </summary>
    public interface IGUIConnectionManager {
        /// <summary>
        /// Returns the given text, to check the connection.
        /// </summary>
        string sendPing(string ping);
        void onMessage(IMessage message);
        void onMessage(IMessage[] messages);
        /// <summary>
        /// True when the GUI has unsaved changes.
        /// </summary>
        bool Dirty { get; }
        bool beforeLoadProject();
        IEnumerable<IOError> loadProject();
        bool askCloseProject(string sessionName);
        IEnumerable<IOError> closeProject();
        IEnumerable<IOError> saveProject();
        void transportData(byte[] data, string sourceSession);
        void informSessionDisposed();
    }
}
