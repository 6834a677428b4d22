/*
 * Keeps two maps keyed by port: the UDP clients bound on the loopback address and the listeners
 * for each port. Each started port gets a background thread that receives datagrams and passes
 * them to a copy of that port's listener list. A separate send thread broadcasts the text of
 * SystemInfo until stopUdpSendService clears the sending flag. Each map is guarded by its own
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LumosProto.Net;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.Net
{
    /// <summary>
    /// Base of the kernel's UDP services. It listens on ports of this machine (127.0.0.1) and
    /// hands every datagram to the listeners registered for that port; the send service
    /// announces SystemInfo to the broadcast address on the kernel discovery port once a second.
    /// </summary>
    public abstract class AbstractNetManager : AbstractManagerAndService
    {
        /// <summary>
        /// Milliseconds slept after each send attempt, so announcements come at least this far
        /// apart.
        /// </summary>
        private const int SEND_INTERVAL = 1000;

        private readonly Dictionary<int, UdpClient> listenClients = new Dictionary<int, UdpClient>();
        /// <summary>
        /// Listeners can be registered for a port before or without a listen service on it.
        /// </summary>
        private readonly Dictionary<int, List<INetListener>> listeners = new Dictionary<int, List<INetListener>>();
        private Thread sendThread;
        /// <summary>
        /// Volatile so the send thread sees the change made by stopUdpSendService.
        /// </summary>
        private volatile bool sending;

        /// <summary>
        /// What the send service announces.
        /// </summary>
        protected abstract LumosSystemInfo SystemInfo { get; }

        /// <summary>
        /// The host the services run on.
        /// </summary>
        public string HostName
        {
            get { return IPAddress.Loopback.ToString(); }
        }

        public void registerNetListener(INetListener listener, int port)
        {
            lock (listeners)
            {
                List<INetListener> l;
                // Creates the list on first use; registering the same listener twice is ignored.
                if (!listeners.TryGetValue(port, out l)) listeners[port] = l = new List<INetListener>();
                if (!l.Contains(listener)) l.Add(listener);
            }
        }

        public void deregisterNetListener(INetListener listener, int port)
        {
            lock (listeners)
            {
                List<INetListener> l;
                // Unknown ports are a no-op; an emptied list stays in the map.
                if (listeners.TryGetValue(port, out l)) l.Remove(listener);
            }
        }

        /// <summary>
        /// Starts receiving on port; shared lets other sockets use the port too.
        /// </summary>
        protected void startUdpListenService(int port, bool shared)
        {
            lock (listenClients)
            {
                // A second start for the same port does nothing, even if shared differs.
                if (listenClients.ContainsKey(port)) return;
                UdpClient client = new UdpClient();
                // Set before Bind, since address reuse only affects binding.
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, shared);
                try
                {
                    client.Client.Bind(new IPEndPoint(IPAddress.Loopback, port));
                }
                catch (SocketException e)
                {
                    log.Warn("Unable to listen on UDP port {0}: {1}", e, port, e.Message);
                    // The failed client is closed and not stored, so a later call may try the port
                    // again.
                    client.Close();
                    return;
                }
                listenClients[port] = client;
                // A background thread, so it doesn't keep the process alive.
                Thread t = new Thread(() => receive(port, client)) { Name = "UDP-Listen-" + port, IsBackground = true };
                t.Start();
            }
        }

        private void receive(int port, UdpClient client)
        {
            while (true)
            {
                // Receive overwrites this with the sender's address.
                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try
                {
                    data = client.Receive(ref sender);
                }
                catch (SocketException)
                {
                    // A socket error or a closed client ends this thread for good;
                    // stopUdpListenServices closes the clients this way.
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                List<INetListener> l;
                lock (listeners)
                {
                    // Datagrams for a port with no listener list are dropped.
                    if (!listeners.TryGetValue(port, out l)) continue;
                    // The copy lets listeners register or deregister while being called, since the
                    // lock is released before the calls; a listener that throws is logged and the
                    // rest still get the data.
                    l = l.ToList();
                }
                foreach (INetListener listener in l)
                {
                    try
                    {
                        listener.onNetMessage(port, data, sender);
                    }
                    catch (Exception e)
                    {
                        log.Error("Error in NetListener {0}: {1}", e, listener, e.Message);
                    }
                }
            }
        }

        protected void stopUdpListenServices()
        {
            lock (listenClients)
            {
                foreach (UdpClient client in listenClients.Values) client.Close();
                // Clearing the map lets startUdpListenService bind these ports again.
                listenClients.Clear();
            }
        }

        protected void startUdpSendService()
        {
            if (sending) return;
            // Set before the thread starts, so the loop's first check passes.
            sending = true;
            sendThread = new Thread(send) { Name = "UDP-Send", IsBackground = true };
            sendThread.Start();
        }

        private void send()
        {
            using (UdpClient client = new UdpClient() { EnableBroadcast = true })
            {
                IPEndPoint target = new IPEndPoint(IPAddress.Broadcast, NetConstants.NETMANAGER_KERNEL_UDP_LISTEN_PORT);
                while (sending)
                {
                    try
                    {
                        // SystemInfo is read again each round, so a change shows in the next
                        // announcement.
                        byte[] data = Encoding.UTF8.GetBytes(SystemInfo.ToString());
                        client.Send(data, data.Length, target);
                    }
                    catch (SocketException e)
                    {
                        log.Debug("Unable to send UDP announcement: {0}", e.Message);
                    }
                    Thread.Sleep(SEND_INTERVAL);
                }
            }
        }

        protected void stopUdpSendService()
        {
            // The send thread notices this after its current sleep, so it stops within about one
            // interval.
            sending = false;
        }
    }
}
