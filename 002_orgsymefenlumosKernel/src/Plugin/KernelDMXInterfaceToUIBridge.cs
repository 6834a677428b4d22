/*
 * Factory that creates UI channels under a stored name that must not be blank, and hands out new
 * factories for other interface names.
 */
using System;
using DMXLIB;
using org.symefen.lumos.Kernel.Messaging;

namespace org.symefen.lumos.Kernel.Plugin
{
    class KernelDMXInterfaceToUIBridge : IClientCommunicationFactory
    {
        private readonly string _vendorIdOrInterface;
        public KernelDMXInterfaceToUIBridge(string vendorIdOrInterface)
        {
            if (String.IsNullOrWhiteSpace(vendorIdOrInterface)) throw new ArgumentException("vendorIdOrInterface");
            _vendorIdOrInterface = vendorIdOrInterface;
        }
        public IClientCommunicationChannel CreateChannel()
        {
            return new KernelDMXInterfaceToUIChannel(_vendorIdOrInterface);
        }

        /// <summary>
        /// interfaceName goes through the same constructor check, so a null or blank name throws
        /// ArgumentException.
        /// </summary>
        public IClientCommunicationFactory CreateInterfaceFactory(string interfaceName)
        {
            return new KernelDMXInterfaceToUIBridge(interfaceName);
        }
    }
}
