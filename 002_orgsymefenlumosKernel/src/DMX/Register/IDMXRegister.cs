using System;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.Mixer;

namespace org.symefen.lumos.Kernel.DMX.Register {
    /// <summary>
    /// Steht für ein Register (ähnlich der universe klasse des dmx4net.lib) um aufeinanderfolgende Addressen eines
    /// Ports aufzunehmen.
    /// 
    /// Filter und Mixer funktionalität wird unterstützt. 
    /// Die Setter sind im Gegensatz zum dmx4net.lib implementiert.
    /// </summary>
    public interface IDMXRegister : IDisposable {

        string Name {
            get;
        }

        int Count {
            get;
        }

        bool IsDisposed {
            get;
        }

        /// <summary>
        /// The addresses this register holds values for.
        /// </summary>
        IEnumerable<int> Addresses {
            get;
        }

        byte? getDMXValue(int address);

        byte? getDMXValue(int address, int port);

        bool setDMXValue(int address, byte value, IValueSource source);

        /// <summary>
        /// Filters run by default; executeOnFreeze controls whether the value is set while output
        /// is frozen.
        /// </summary>
        bool setDMXValue(int address, byte value, int port, IValueSource source, bool useFilter = true, bool executeOnFreeze = false);

        bool removeDMXValue(int address, int port);

        void clearRegister();

        /// <summary>
        /// Suspend and resume bracket processing; QueryProcessing tells whether processing is
        /// currently active.
        /// </summary>
        void SuspendProcessing();

        void ResumeProcessing();

        bool QueryProcessing { get; }

        /// <summary>
        /// Small explanation: The return value should be a reference of the object if the value had been changed.
        /// Otherwise a new instance of the kvp should be returned. So no instance of the queue entry will be changed
        /// and the calling method has the choice to discard new instances.
        /// </summary>
        IList<KeyValuePair<int, DMXValue>> process(bool onlyProcessOnFreezed);

    }
}
