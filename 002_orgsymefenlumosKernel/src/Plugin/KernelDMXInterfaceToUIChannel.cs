/*
 * Channel that passes its sender name to AbstractKernelToUIChannel and maps the interface's Type
 * and Urgency explicitly onto the inherited members, so both views read and write the same values.
 */
using System;
using DMXLIB;
using LumosLIB.Kernel.Plugin;
using org.symefen.lumos.Kernel.Messaging;

namespace org.symefen.lumos.Kernel.Plugin
{
    class KernelDMXInterfaceToUIChannel : AbstractKernelToUIChannel, IClientCommunicationChannel, IDisposable
    {
        public KernelDMXInterfaceToUIChannel(string sender) : base(sender)
        {
        }
        ECommunicationChannelType IClientCommunicationChannel.Type
        {
            get { return Type; }
            set { Type = value; }
        }

        EChannelUrgency IClientCommunicationChannel.Urgency
        {
            get { return Urgency; }
            set { Urgency = value; }
        }
    }
}
