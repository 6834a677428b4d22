// Stand-in for the OSC plug-in (outside code that isn't in the tree): a kernel plug-in that receives OSC
// over UDP and posts each message as producer "OSC" (the address as Payload, the sender's connection as
// UniqueID, the arguments as MessageData), and offers the command "SendOSC" of factory "OSC", which sends
// an OSC message to such a connection. Its user is the kernel's Net/KernelNetManager.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Messaging.Listener;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Plugin;
using org.symefen.lumos.Kernel.Settings;

namespace Osc
{
    /// <summary>
    /// Plug-in "OSC" (its ID names its command factory and message producer). While enabled it
    /// listens on 127.0.0.1, UDP port of the setting OSC.UDP_LISTEN_PORT (default 8000). Listeners
    /// register for a message ID that is an OSC address, or an address ending in "*" for all
    /// addresses that start so (e.g. "/BrisaBex/*").
    /// </summary>
    public class OscPlugin : KernelPluginBase, ISelfHandledMessageProducer
    {
        public const string LISTEN_PORT_SETTING = "OSC.UDP_LISTEN_PORT";
        public const int DEFAULT_LISTEN_PORT = 8000;

        private readonly ILumosLog log;
        // message ID -> listener -> its filter (null: none)
        private readonly Dictionary<string, Dictionary<IMessageListener, MessageFilter>> listeners = new Dictionary<string, Dictionary<IMessageListener, MessageFilter>>();
        private UdpClient client;

        public OscPlugin() : base("OSC", "OSC")
        {
            log = LumosLogger.getInstance(typeof(OscPlugin));
        }

        protected override void initializePlugin()
        {
            registerMethod("SendOSC");
            SettingsManager.getInstance().registerSetting(new SettingsMetadata(ESettingsRegisterType.COMPLETE, "Settings:General", new[] { DummyT._("Network") },
                DummyT._("OSC UDP Port"), LISTEN_PORT_SETTING), DEFAULT_LISTEN_PORT);
        }

        protected override void startupPlugin()
        {
            int port = SettingsManager.getInstance().getSetting<int>(ESettingsType.APPLICATION, LISTEN_PORT_SETTING, false);
            UdpClient c;
            try
            {
                c = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            }
            catch (SocketException e)
            {
                log.Warn("Unable to listen on UDP port {0}: {1}", e, port, e.Message);
                return;
            }
            client = c;
            new Thread(() => receive(c)) { Name = "OSC-Listen-" + port, IsBackground = true }.Start();
            log.Info("OSC listening on UDP {0}", c.Client.LocalEndPoint);
        }

        protected override void shutdownPlugin()
        {
            client?.Close();
            client = null;
        }

        /// <summary>
        /// Sends an OSC message to a connection as posted in a message's UniqueID ("address:port").
        /// </summary>
        public void SendOSC(string address, string connection, object[] data)
        {
            int colon = connection.LastIndexOf(':');
            var to = new IPEndPoint(IPAddress.Parse(connection.Substring(0, colon).Trim('[', ']')), int.Parse(connection.Substring(colon + 1)));
            byte[] packet = OscPacket.Write(address, data ?? new object[0]);
            client.Send(packet, packet.Length, to);
            log.Debug("OSC sent {0} to {1}", address, connection);
        }

        private void receive(UdpClient c)
        {
            while (true)
            {
                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try
                {
                    data = c.Receive(ref sender);
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                try
                {
                    foreach (var message in OscPacket.Read(data)) post(message.Key, message.Value, sender.ToString());
                }
                catch (Exception e)
                {
                    log.Warn("OSC packet from {0} not read: {1}", sender, e.Message);
                }
            }
        }

        private void post(string address, object[] args, string connection)
        {
            var message = new GenericMessage(connection, args) { Payload = address, MessageID = address, ProducerID = ((IMessageProducer)this).ProducerID };
            List<IMessageListener> receivers;
            lock (listeners)
            {
                receivers = listeners.Where(c => matches(c.Key, address)).SelectMany(c => c.Value)
                    .Where(c => c.Value == null || c.Value.CanPass(message)).Select(c => c.Key).Distinct().ToList();
            }
            foreach (IMessageListener listener in receivers)
            {
                try
                {
                    listener.onMessage(message);
                }
                catch (Exception e)
                {
                    log.Error("Error in MessageListener {0}: {1}", e, listener, e.Message);
                }
            }
        }

        private static bool matches(string messageID, string address)
        {
            return messageID.EndsWith("*") ? address.StartsWith(messageID.Substring(0, messageID.Length - 1), StringComparison.OrdinalIgnoreCase)
                : address.Equals(messageID, StringComparison.OrdinalIgnoreCase);
        }

        void ISelfHandledMessageProducer.registerMessageListener(IMessageListener listener, string messageID)
        {
            lock (listeners)
            {
                if (!listeners.ContainsKey(messageID)) listeners[messageID] = new Dictionary<IMessageListener, MessageFilter>();
                if (!listeners[messageID].ContainsKey(listener)) listeners[messageID][listener] = null;
            }
        }

        void ISelfHandledMessageProducer.deregisterMessageListener(IMessageListener listener, string messageID)
        {
            lock (listeners)
            {
                if (listeners.ContainsKey(messageID)) listeners[messageID].Remove(listener);
            }
        }

        void ISelfHandledMessageProducer.setMessageFilter(MessageFilter filter, IMessageListener listener, string messageID)
        {
            lock (listeners)
            {
                if (listeners.ContainsKey(messageID) && listeners[messageID].ContainsKey(listener)) listeners[messageID][listener] = filter;
            }
        }

        void ISelfHandledMessageProducer.removeMessageFilter(IMessageListener listener, string messageID)
        {
            lock (listeners)
            {
                if (listeners.ContainsKey(messageID) && listeners[messageID].ContainsKey(listener)) listeners[messageID][listener] = null;
            }
        }
    }
}
