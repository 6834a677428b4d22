// Stand-in for the maker's shared library (DMXLIB): the plug-in API for DMX interfaces.
using System;
using System.Collections.Generic;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Plugin;

namespace DMXLIB
{
    /// <summary>
    /// What an interface can do beyond sending (flags).
    /// </summary>
    [Flags]
    public enum EInterfaceOptions
    {
        NONE = 0,
        /// <summary>receives DMX on its input ports</summary>
        DMX_IN = 1,
        /// <summary>speaks RDM</summary>
        RDM = 2
    }

    /// <summary>
    /// How the kernel hands values to an interface.
    /// </summary>
    public enum ESendMode
    {
        /// <summary>only the channels that changed</summary>
        CHANGED_VALUES = 0,
        /// <summary>the whole universe on every send</summary>
        FULL_UNIVERSE = 1
    }

    public class DMXInChangedEventArgs : EventArgs
    {
        public DMXInChangedEventArgs(int port, int address, byte[] values)
        {
            Port = port;
            Address = address;
            Values = values;
        }

        public int Port { get; }

        /// <summary>
        /// Channel (0 based) of the first value.
        /// </summary>
        public int Address { get; }

        public byte[] Values { get; }
    }

    public interface IDMXInterface : IDisposable
    {
        DMXInterfaceMetadata Metadata { get; }

        EInterfaceOptions Options { get; }

        ESendMode SendMode { get; }

        /// <summary>
        /// Sends values to port starting at channel address (0 based).
        /// </summary>
        void SendDMX(int port, int address, byte[] values);

        void SendDMX(int port, int address, byte value);

        /// <summary>
        /// Raised when DMX arrives on an input port.
        /// </summary>
        event EventHandler<DMXInChangedEventArgs> DMXInChanged;

        /// <summary>
        /// RDM discovery on port: the UIDs of the devices found (empty without RDM).
        /// </summary>
        IList<string> DiscoverDevices(int port);
    }

    /// <summary>
    /// A plug-in's factory of DMX interfaces; the plug-in manager sets Logger and
    /// CommunicationFactory, then calls initialize.
    /// </summary>
    public interface IDMXInterfaceFactory : IDisposable
    {
        ILog Logger { get; set; }

        IClientCommunicationFactory CommunicationFactory { get; set; }

        string VendorID { get; }

        void initialize();

        /// <summary>
        /// The interfaces present now.
        /// </summary>
        IEnumerable<DMXInterfaceMetadata> Interfaces { get; }

        /// <summary>
        /// Interfaces that can be configured without being present.
        /// </summary>
        IEnumerable<DMXInterfaceMetadata> SupportedInterfaces { get; }

        IDMXInterface CreateInterface(DMXInterfaceMetadata metadata);
    }

    /// <summary>
    /// A channel through which an interface plug-in sends messages to the user.
    /// </summary>
    public interface IClientCommunicationChannel : IDisposable
    {
        ECommunicationChannelType Type { get; set; }

        EChannelUrgency Urgency { get; set; }

        string Sender { get; }

        string Topic { get; set; }

        bool SendMessage(string message, Action<bool> resultCallback, params object[] parameters);
    }

    public interface IClientCommunicationFactory
    {
        IClientCommunicationChannel CreateChannel();

        /// <summary>
        /// A factory whose channels send in the name of one interface.
        /// </summary>
        IClientCommunicationFactory CreateInterfaceFactory(string interfaceName);
    }
}
