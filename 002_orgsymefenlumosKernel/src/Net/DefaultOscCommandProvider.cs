/*
 * Builds OSC addresses under "/BrisaBex" for command enum values and parses incoming addresses
 * back into a remote command. An enum name is first looked up among this class's string constants
 * and static readonly strings, so SET_DEVICE maps to "Fixture". Any other name is turned into a
 * camel-case segment. GetCommand reverses the mapping by testing each remote command's address as
 * a prefix of the incoming string.
 */
using System;
using LumosLIB.Tools;
using LumosProto;
using System.Linq;

namespace org.symefen.lumos.Kernel.Net
{
    public sealed class DefaultOscCommandProvider : AbstractOscCommandProvider
    {
        public static readonly string OSC_NAMESPACE = "/BrisaBex";
        public static readonly string SET_DEVICE = "Fixture";
        public static readonly string SET_DEVICE_GROUP = "Group";

        public override string Base
        {
            get { return OSC_NAMESPACE; }
        }

        public override string GetOscCommand( EOscRemoteCommand command )
        {
            if ( command == EOscRemoteCommand.UNKNOWN ) return null;
            string oscCommand = GetStaticOSCCommand( command );
            // GetStaticOSCCommand returns null for every command, so the name lookup always runs.
            if ( oscCommand == null ) { oscCommand = GetOscCommand( command.ToString() ); }
            if ( oscCommand != null )
            {
                return Concat( OSC_NAMESPACE, oscCommand );
            }
            return null;
        }

        public override string GetOscCommand( EOscAnswerCommand command )
        {
            if ( command == EOscAnswerCommand.UNKNOWN ) return null;
            string oscCommand = GetStaticOSCCommand( command );
            if ( oscCommand == null ) { oscCommand = GetOscCommand( command.ToString() ); }
            if ( oscCommand != null ) return Concat( OSC_NAMESPACE, oscCommand );
            return null;
        }

        private string GetOscCommand( string command )
        {
            // Matches the enum member's name against field names, e.g. "SET_DEVICE_GROUP" finds
            // the field holding "Group", giving "/BrisaBex/Group".
            string oscCommand = ReflectionTools.getStringConstants( GetType() ).Concat( ReflectionTools.getStringStaticReadonlys( GetType() ) )
                .Where( c => c.Name.Equals( command ) ).Select( c => c.Value ).FirstOrDefault();
            if ( oscCommand == null )
            {
                //command ist ein enum
                var parts = command.Split( '_' ).Select( c => c.ToCamelcase() );
                oscCommand = parts.Implode( null );
            }
            return oscCommand;
        }

        public override Pair<EOscRemoteCommand, string[]> GetCommand( string osc )
        {
            EOscRemoteCommand command = EOscRemoteCommand.UNKNOWN;
            string[] parameters = new string[0];
            if ( !string.IsNullOrEmpty( osc ) )
            {
                // Enum values are tried in declaration order and the first case-insensitive prefix
                // match wins; UNKNOWN drops out because its address is null.
                var parts = Enum.GetValues( typeof( EOscRemoteCommand ) ).Cast<EOscRemoteCommand>()
                    .Select( c => new { COMMAND = c, OSC = GetOscCommand( c ) } ).Where( c => c.OSC != null )
                    .FirstOrDefault( c => osc.ToLowerInvariant().StartsWith( c.OSC.ToLowerInvariant() ) );
                if ( parts != null )
                {
                    // The remainder after the matched address loses its leading slashes and is
                    // split into parameters, so "/BrisaBex/Fixture/1/2/Dimmer" matched on
                    // "/BrisaBex/Fixture" gives "1", "2" and "Dimmer".
                    osc = osc.Substring( parts.OSC.Length ).TrimStart( '/' );
                    if ( !String.IsNullOrEmpty( osc ) ) parameters = osc.Split( '/' );
                    command = parts.COMMAND;
                }
            }
            return Pair.Create( command, parameters );
        }

        private string GetStaticOSCCommand( EOscRemoteCommand command )
        {
            return null;
        }

        private string GetStaticOSCCommand( EOscAnswerCommand command )
        {
            return null;
        }

        public override string ToString()
        {
            return GetType().Name;
        }
    }
}
