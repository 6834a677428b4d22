using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using DMXLIB;
using LumosLIB.Kernel.Log;

namespace org.symefen.lumos.Kernel.DMX
{
    /// <summary>
    /// Base of the kernel's own DMX interfaces: checks the port and channel of every send and
    /// hands it to SendDMXInternal, either at once or, with asyncSend, on an own send thread so a
    /// slow device can't hold up the DMX output. Received DMX is reported through OnDMXInChanged.
    /// </summary>
    public abstract class AbstractDMXInterface : IDMXInterface
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(AbstractDMXInterface));

        private readonly BlockingCollection<Action> _sendQueue;
        private readonly Thread _sendThread;

        protected AbstractDMXInterface(DMXInterfaceMetadata metadata, bool asyncSend)
        {
            Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
            if (asyncSend)
            {
                _sendQueue = new BlockingCollection<Action>();
                _sendThread = new Thread(SendLoop) { IsBackground = true, Name = "DMX-Send " + metadata.Model };
                _sendThread.Start();
            }
        }

        public DMXInterfaceMetadata Metadata { get; }

        public abstract EInterfaceOptions Options { get; }

        public abstract ESendMode SendMode { get; }

        private bool IsDisposed { get; set; }

        public event EventHandler<DMXInChangedEventArgs> DMXInChanged;

        /// <summary>
        /// Sends values to the channels from address (0-based) on; values past the end of the
        /// universe are dropped.
        /// </summary>
        public void SendDMX(int port, int address, byte[] values)
        {
            if (!CheckSend(port, address) || values == null) return;
            int length = Math.Min(values.Length, LumosDMXConstants.UNIVERSE_SIZE - address);
            byte[] copy = new byte[length];
            Array.Copy(values, copy, length);
            Enqueue(() => SendDMXInternal(port, address, copy));
        }

        public void SendDMX(int port, int address, byte value)
        {
            if (!CheckSend(port, address)) return;
            Enqueue(() => SendDMXInternal(port, address, value));
        }

        protected abstract void SendDMXInternal(int port, int address, byte[] values);

        protected abstract void SendDMXInternal(int port, int address, byte value);

        /// <summary>
        /// RDM discovery; an interface without RDM finds nothing.
        /// </summary>
        public virtual IList<string> DiscoverDevices(int port)
        {
            return new List<string>();
        }

        protected void OnDMXInChanged(int port, int address, byte[] values)
        {
            DMXInChanged?.Invoke(this, new DMXInChangedEventArgs(port, address, values));
        }

        protected void OnDMXInChanged(int port, int address, byte value)
        {
            OnDMXInChanged(port, address, new[] { value });
        }

        private bool CheckSend(int port, int address)
        {
            if (IsDisposed) return false;
            if (!Metadata.OutputPorts.Contains(port))
            {
                log.Warn("{0} has no output port {1}", Metadata.Model, port);
                return false;
            }
            return address >= 0 && address < LumosDMXConstants.UNIVERSE_SIZE;
        }

        private void Enqueue(Action send)
        {
            if (_sendQueue == null)
            {
                send();
                return;
            }
            try
            {
                _sendQueue.Add(send);
            }
            catch (InvalidOperationException)
            {
                // Disposed meanwhile.
            }
        }

        private void SendLoop()
        {
            foreach (Action send in _sendQueue.GetConsumingEnumerable())
            {
                try
                {
                    send();
                }
                catch (Exception e)
                {
                    log.Error("Error sending DMX on {0}: {1}", e, Metadata.Model, e.Message);
                }
            }
        }

        public virtual void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            _sendQueue?.CompleteAdding();
        }
    }
}
