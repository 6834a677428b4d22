/*
 * Factory bound to one plugin name that creates a new notification channel, sending under that
 * name, on every CreateChannel call; the channel class adds only the interface to the abstract
 * base.
 */
using System;
using System.Runtime.Remoting.Messaging;
using LumosLIB.Kernel.Plugin;

namespace org.symefen.lumos.Kernel.Plugin {
    class KernelPluginToUIBridge : IGUICommunicationFactory {
        readonly String _pluginName;

        public KernelPluginToUIBridge(String pluginName) {
            if (String.IsNullOrWhiteSpace(pluginName)) {
                throw new ArgumentException("pluginName");
            }
            _pluginName = pluginName;
        }

        public IGUICommunicationChannel CreateChannel() {
            return new KernelPluginToUIChannel(_pluginName);
        }
    }

    class KernelPluginToUIChannel : AbstractKernelToUIChannel, IGUICommunicationChannel {
        public KernelPluginToUIChannel(string sender) : base(sender) { }
    }
}
