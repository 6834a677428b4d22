using System;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Mixer.Register;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.DeviceProperties;

namespace org.symefen.lumos.Kernel.Devices {
    /// <summary>
    /// A fixture with properties, beams and optional sub devices, which also produces messages.
    /// </summary>
    public interface IDevice : IDeviceOrGroup, IGUIDevice, IParameterable<DeviceParameter>, org.symefen.lumos.Kernel.Messaging.Producer.IMessageProducer {

        event EventHandler EnabledChanged;

        event EventHandler SubDevicesChanged;

        /// <summary>
        /// Diese Property steht für das einmalig gesetzte Modell der Lampe
        /// </summary>
        string Model { get; set; }

        /// <summary>
        /// Diese Property steht für den einmalig gesetzten Hersteoller der Lampe
        /// </summary>
        string Vendor { get; set; }

        /// <summary>
        /// Mit dieser Property wird der Autor der Fixture erfasst
        /// </summary>
        string Author { get; set; }

        /// <summary>
        /// Gibt an ob für diese Lampe inzwischen effekte gezeigt werden. (Bypassed)
        /// also ob die Parameter swie Color, Intensity etc vom Nutzer gesetzt werden können.
        /// </summary>
        bool Enabled { get; set; }

        /// <summary>
        /// Gibt an ob dieses Device in einem geparkten Zustand ist oder noch nicht.
        /// </summary>
        bool Parked { get; set; }


        /// <summary>
        /// All properties of this device; also reachable by id through the indexer.
        /// </summary>
        IList<IDeviceProperty> Properties { get; }

        bool containsProperty(IDeviceProperty prop);

        IList<IDeviceBeam> Beams { get; }

        IDeviceProperty this[string propertyID] { get; }

        void addBeam(IDeviceBeam beam);

        /// <summary>
        /// Sub devices form a tree; ParentDevice points back up, and SubDevicesChanged reports
        /// changes.
        /// </summary>
        void AddSubDevice(IDevice subDevice);

        bool RemoveSubDevice(IDevice subDevice);

        IDevice GetSubDevice(string id);

        IList<IDevice> SubDevices { get; }

        IDevice ParentDevice { get; }


        /// <summary>
        /// parts is the split lookup path and pointer the index of the segment to resolve next.
        /// </summary>
        object lookupDevice(string[] parts, int pointer);

        /// <summary>
        /// True between initialize and shutdown.
        /// </summary>
        bool Initialized { get; }

        /// <summary>
        /// Must be paired with shutdown.
        /// </summary>
        void initialize();

        void shutdown();

        /// <summary>
        /// Sets this device's output to blackout in the given mixer register.
        /// </summary>
        void blackout(IMixerRegister targetRegister);

        /// <summary>
        /// A list of all project-items which are referenced by this value.
        /// </summary>
        IEnumerable<ResourceReference> ProjectReferences { get; }

        /// <summary>
        /// To avoid 'flash' after rebuild of whole cue store. Property should saved and loaded in specific order. 
        /// Default is 0.
        /// </summary>
        int SaveLoadOrder { get; }
    }




}
