// Stand-in for the GUI program's connection manager: the kernel calls it over .NET Remoting (ping, messages, project load/save/close); it prints what it gets.
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Log;
using org.symefen.lumos.Kernel.Messaging.Listener;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Resource;

namespace GUI
{
    /// <summary>
    /// Served at tcp://host:9191/ConnectionManager. Agrees to every load and close and has nothing
    /// of its own to save.
    /// </summary>
    public sealed class ConnectionManager : MarshalByRefObject, IGUIConnectionManager
    {
        public override object InitializeLifetimeService() => null;

        public string sendPing(string ping) => ping;

        public void onMessage(IMessage message)
        {
            string text = (message as GenericMessage)?.MessageData is object[] data
                ? string.Concat(data.OfType<LogContainer>().Select(c => ": " + c.Message)) : "";
            Program.Print("message " + message.GetType().Name + " " + message.MessageID + text);
        }

        public void onMessage(IMessage[] messages)
        {
            foreach (IMessage message in messages)
                onMessage(message);
        }

        public bool Dirty => false;

        public bool beforeLoadProject()
        {
            Program.Print("kernel: before load project -> yes");
            return true;
        }

        public IEnumerable<IOError> loadProject()
        {
            Program.Print("kernel: load project");
            return new IOError[0];
        }

        public bool askCloseProject(string sessionName)
        {
            Program.Print("kernel: close project (asked by " + sessionName + ") -> yes");
            return true;
        }

        public IEnumerable<IOError> closeProject()
        {
            Program.Print("kernel: close project");
            return new IOError[0];
        }

        public IEnumerable<IOError> saveProject()
        {
            Program.Print("kernel: save project");
            return new IOError[0];
        }

        public void transportData(byte[] data, string sourceSession)
        {
            Program.Print("data from " + sourceSession + ": " + data.Length + " bytes");
        }

        public void informSessionDisposed()
        {
            Program.Print("kernel: session disposed");
        }
    }
}
