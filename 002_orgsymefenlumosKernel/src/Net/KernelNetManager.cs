/*
 * Kernel network service, reached through a static instance. It opens the kernel UDP listen port
 * and an optional broadcast sender, and turns OSC messages from the message manager into device
 * actions. Incoming payloads are parsed by a DefaultOscCommandProvider into a command and path
 * parameters, then dispatched. A device-list request renders all devices through an XML template
 * and answers through the "OSC"/"SendOSC" command. Set requests write converted values into the
 * programmer of one anonymous session that is created on first use and then reused. The OSC
 * listener is registered in startService and removed in stopService.
 */
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using LumosProto;
using LumosProto.Net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using org.symefen.lumos.Kernel.Command;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Listener;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Settings;
using LumosLIB.Tools.XML;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue;

namespace org.symefen.lumos.Kernel.Net
{
    public sealed class KernelNetManager : AbstractNetManager, INetManager, ILumosService, IMessageListener
    {
        #region singleton

        private static readonly KernelNetManager instance = new KernelNetManager();
        private static readonly string KERNEL_UDP_BROADCAST = "NET.KERNEL_UDP_BROADCAST";

        private KernelNetManager()
        { }

        public static INetManager getInstance()
        {
            return instance;
        }

        #endregion

        /// <summary>
        /// With -nonetwork the UDP services stay closed.
        /// </summary>
        void IService.startService()
        {
            bool network = !KernelRunManager.getInstance().NoNetwork;
            if ( network ) startUdpListenService( NetConstants.NETMANAGER_KERNEL_UDP_LISTEN_PORT, false );
            // The broadcast setting is registered before it is read, and it is read with true as
            // the fallback, so broadcasting runs unless a user setting turns it off or the network
            // is disabled.
            SettingsManager.getInstance().registerSetting( new SettingsMetadata( ESettingsRegisterType.DONT_OVERWRITE_SAVED_DEFAULT, "Settings:General", new[] { DummyT._( "Network" ) }, DummyT._( "Kernel send Broadcast" ), KERNEL_UDP_BROADCAST, String.Empty ), true );
            bool sendBroadcast = SettingsManager.getInstance().getSetting( ESettingsType.BY_USER, KERNEL_UDP_BROADCAST, true );
            if ( sendBroadcast && network ) startUdpSendService();
            // OSC listener registration comes last, after the UDP services and the base service
            // are up.
            startService();
            registerForOSCMessages();
        }

        void IService.stopService()
        {
            if ( owin != null ) owin.Dispose();
            // Shutdown deregisters from OSC messages before stopping the base service and the UDP
            // services.
            deregisterForOSCMessages();
            stopService();
            stopUdpSendService();
            stopUdpListenServices();
        }

        ReadOnlyCollection<Type> IService.ServiceDependencies
        {
            get
            {
                var ret = new List<Type>() { typeof( Project.ProjectManager ) };
                return ret.AsReadOnly();
            }
        }

        public void registerNetListener( INetListener listener )
        {
            registerNetListener( listener, NetConstants.NETMANAGER_KERNEL_UDP_LISTEN_PORT );
        }

        public void deregisterNetListener( INetListener listener )
        {
            deregisterNetListener( listener, NetConstants.NETMANAGER_KERNEL_UDP_LISTEN_PORT );
        }

        protected override LumosSystemInfo SystemInfo
        {
            get { return KernelRunManager.getInstance().SystemInfo; }
        }

        #region OSC

        private IGUISession anonymousUserSession;
        private readonly IOSCCommandProvider oscProvider = new DefaultOscCommandProvider();
        private IDisposable owin;

        void IMessageListener.onMessage( IMessage message )
        {
            // Only GenericMessage instances from producer "OSC" with a non-empty payload are
            // handled; anything else is ignored.
            if ( message.ProducerID.Equals( "OSC" ) && message is GenericMessage )
            {
                GenericMessage osc = ( GenericMessage )message;
                if ( !String.IsNullOrEmpty( osc.Payload ) )
                {
                    var command = oscProvider.GetCommand( osc.Payload );
                    log.Debug( "OSC Command received: {0}", osc.Payload );
                    // MessageData is cast to object[] and carries the arguments for the set
                    // handlers; an unprocessed command is only logged as a warning.
                    if ( !handleOscCommand( command.Left, osc.UniqueID, command.Right, ( object[] )osc.MessageData ) )
                        log.Warn( "OSC Command {0} hasn't been processed", osc.Payload );
                }
            }
        }

        private void registerForOSCMessages()
        {
            MessageManager.getInstance().registerMessageListener( this, "OSC", AbstractOscCommandProvider.Concat( oscProvider.Base, "*" ) );
        }

        private void deregisterForOSCMessages()
        {
            MessageManager.getInstance().deregisterMessageListener( this, "OSC", AbstractOscCommandProvider.Concat( oscProvider.Base, "*" ) );
        }

        private static readonly LumosResourceMetadata DEVICE_LIST_TEMPLATE = new LumosResourceMetadata( "OscDeviceListTemplate.xml", ELumosResourceType.XML );

        private bool handleOscCommand( EOscRemoteCommand command, string connectionID, string[] parts, object[] paras )
        {
            // Any other command, including UNKNOWN from an unmatched address, returns false so
            // onMessage logs it.
            switch ( command )
            {
                case EOscRemoteCommand.GET_DEVICE_LIST:
                    return handle_GET_DEVICE_LIST( connectionID );
                case EOscRemoteCommand.SET_DEVICE:
                    return handle_SET_DEVICE( connectionID, parts, paras );
                case EOscRemoteCommand.SET_DEVICE_GROUP:
                    return handle_SET_DEVICE_GROUP( connectionID, parts, paras );
                default:
                    return false;
            }
        }

        private bool handle_GET_DEVICE_LIST( string connectionID )
        {
            // Without the template resource no answer is sent and the request counts as
            // unprocessed.
            if ( ResourceManager.getInstance().existsResource( EResourceType.LUMOS_RESOURCE, DEVICE_LIST_TEMPLATE ) )
            {
                using ( Stream stream = ResourceManager.getInstance().loadResource( EResourceAccess.USER, EResourceType.LUMOS_RESOURCE, DEVICE_LIST_TEMPLATE ).RawData.ToMS() )
                {
                    LumosXmlTransformer templTransf = new LumosXmlTransformer( stream );
                    XDocument result = templTransf.Convert( DeviceManager.getInstance().Devices );
                    // The XML goes out unformatted as the single data item of the DEVICE_LIST
                    // answer to the requesting connection.
                    sendOscCommand( EOscAnswerCommand.DEVICE_LIST, connectionID, result.ToString( SaveOptions.DisableFormatting ) );
                    return true;
                }
            }
            return false;
        }

        private bool handle_SET_DEVICE( string connectionID, string[] parts, object[] paras )
        {
            // Expects exactly three path parts: device numbers, beam numbers and property name,
            // e.g. "1/2/Dimmer"; any other count returns false.
            if ( parts.Length == 3 )
            {
                log.Debug( "Setting Device: {0}", parts.Implode( "/" ) );
                // The anonymous OSC session is created here on first use and shared by both set
                // handlers and SetProperty, which relies on it being set.
                if ( anonymousUserSession == null )
                {
                    anonymousUserSession = SessionManager.getInstance().registerSession( Session.ANONYMOUS_OSC_SESSION, new[] { this.HostName }, org.symefen.lumos.Kernel.GUISession.EConnectionType.DIRECT_PROGRAM );
                }
                uint[] deviceNos = GetDeviceOrGroupNumbers( parts, 0 );
                uint[] deviceBeams = GetDeviceOrGroupNumbers( parts, 1 );
                string property = parts[2];
                // A null from the number parser rejects the request, while an empty array means no
                // filter: all devices here, or all beams below.
                if ( deviceNos != null && deviceBeams != null && !String.IsNullOrEmpty( property ) )
                {
                    IEnumerable<IDevice> devices = null;
                    // Distinct removes repeated numbers before each one is looked up.
                    if ( deviceNos.Any() ) devices = deviceNos.Distinct().Select( c => DeviceManager.getInstance().GetDeviceByDeviceNumber( c ) ).NotNull();
                    else devices = DeviceManager.getInstance().Devices;
                    // The devices are wrapped in a selected device group for the anonymous
                    // session, because programmer values are set per group and property.
                    ICommand cmd = CommandManager.getInstance().getCommandInstance( Command.Commands.KernelFactory, Command.Commands.CreateSelectedDeviceGroup );
                    string groupID = ( string )cmd.execute( anonymousUserSession.Name, devices.Select( c => c.ID ).ToArray(), null );
                    IDeviceGroup group = DeviceManager.getInstance().GetDeviceGroupByID( groupID );
                    // Property names are compared with EqualsIgnoreCase; the handler returns true
                    // even when no property matches.
                    var properties = group.GUIProperties.Where( c => c.Name.EqualsIgnoreCase( property, true ) );
                    if ( deviceBeams.Any() ) properties = properties.Where( c => deviceBeams.Contains( c.ParentGUIBeam.BeamNumber ) );
                    foreach ( IDeviceProperty p in properties ) SetProperty( p, group, paras );
                    return true;
                }
            }
            return false;
        }

        private bool handle_SET_DEVICE_GROUP( string connectionID, string[] parts, object[] paras )
        {
            if ( parts.Length == 3 )
            {
                log.Debug( "Setting DeviceGroup: {0}", parts.Implode( "/" ) );
                if ( anonymousUserSession == null )
                {
                    anonymousUserSession = SessionManager.getInstance().registerSession( Session.ANONYMOUS_OSC_SESSION, new[] { this.HostName }, org.symefen.lumos.Kernel.GUISession.EConnectionType.DIRECT_PROGRAM );
                }
                uint[] groupNos = GetDeviceOrGroupNumbers( parts, 0 );
                uint[] groupBeams = GetDeviceOrGroupNumbers( parts, 1 );
                string property = parts[2];
                if ( groupNos != null && groupBeams != null && !String.IsNullOrEmpty( property ) )
                {
                    IEnumerable<IDeviceGroup> groups = null;
                    // Same number rules as for devices, but values are written into each existing
                    // group directly, with no new group created.
                    if ( groupNos.Any() ) groups = groupNos.Distinct().Select( c => DeviceManager.getInstance().GetDeviceGroupByGroupNumber( c ) ).NotNull();
                    else groups = DeviceManager.getInstance().DeviceGroups;
                    foreach ( IDeviceGroup group in groups )
                    {
                        var properties = group.GUIProperties.Where( c => c.Name.EqualsIgnoreCase( property, true ) );
                        if ( groupBeams.Any() ) properties = properties.Where( c => groupBeams.Contains( c.ParentGUIBeam.BeamNumber ) );
                        foreach ( IDeviceProperty p in properties ) SetProperty( p, group, paras );
                    }
                    return true;
                }
            }
            return false;
        }

        private void SetProperty( IDeviceProperty p, IGUIDeviceGroup g, object[] paras )
        {
            IPropertyValue pv = p.getValueInstance();
            // The raw OSC arguments are converted by the property's value type; a null result
            // skips the write.
            object val = pv.Type.ConvertToValue( paras, EConvertContext.NONE );
            if ( val != null ) anonymousUserSession.setProgrammerValue( g.ID, p.ID, val, false );
        }

        private void sendOscCommand( EOscAnswerCommand command, string connectionID, params object[] data )
        {
            ICommand cmd = CommandManager.getInstance().getCommandInstance( "OSC", "SendOSC" );
            // The answer address comes from the provider, so it lies under "/BrisaBex".
            string oscCmd = oscProvider.GetOscCommand( command );
            cmd.execute( oscCmd, connectionID, data );
        }

        private uint[] GetDeviceOrGroupNumbers( string[] parts, int index )
        {
            // Returns null when the part is missing; otherwise the text is parsed by
            // DeviceOrGroupTools.
            if ( parts.Length <= index ) return null;
            string val = parts[index];
            return LumosLIB.Kernel.Devices.DeviceOrGroupTools.GetDeviceOrGroupNumbers( val );
        }

        #endregion
    }
}
