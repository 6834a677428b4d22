/*
 * Base class for graph nodes: it owns a node's input and output ports, runs its processing step
 * and exposes its settings as parameters. Port IDs must carry this node's ID, and every port added
 * or removed raises NodeChanged. process calls the subclass's processInternal, then raises
 * ProcessDone, and logs any exception instead of passing it on. The name parameter and the input
 * ports shown as parameters are handled here; all other parameters go to the virtual *Internal
 * hooks. Dispose ends the node's life: after it, process does nothing and loading or adding ports
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using org.symefen.lumos.Kernel.Naming;
using log4net;

using LumosLIB.Tools;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.GUISession;


namespace org.symefen.lumos.Kernel.Input.v2
{
    /// <summary>
    /// Has no members besides an empty constructor; process hands it unchanged to processInternal.
    /// </summary>
    public sealed class NodeProcessContext
    {

        public NodeProcessContext()
        {
        }

    }


    public abstract class AbstractNode : IGraphNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance( typeof( AbstractNode ) );
        /// <summary>
        /// Kept in insertion order; Inputs and Outputs wrap these lists read-only.
        /// </summary>
        private readonly List<IGraphNodeInputPort> _inputs = new List<IGraphNodeInputPort>();
        private readonly List<IGraphNodeOutputPort> _outputs = new List<IGraphNodeOutputPort>();
        private IGraph _parent;

        /// <summary>
        /// The ID is fixed here, and AddInputPort and AddOutputPort reject any port ID whose NodeID
        /// differs from it.
        /// </summary>
        protected AbstractNode( GraphNodeID nodeId , string type , ParameterCategory cat = null )
        {
            this.ID = nodeId;
            this.Type = type;
            this.Category = cat;
        }

        public string Type { get; }
        public ParameterCategory Category { get; }

        public event EventHandler<EventArgs> ProcessRequested;
        public event EventHandler<EventArgs> ProcessDone;
        public event EventHandler<EventArgs> NodeChanged;
        public event PropertyChangedEvent PropertyChanged;
        /// <summary>
        /// Subclasses create their ports here; this class never calls it itself.
        /// </summary>
        public abstract void AddDefaultPorts();
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Picks a session in this order: the only registered session, if exactly one exists; the
        /// session named by Parent.LastUsedSession; otherwise the first one not Disconnected. For
        /// example, with two sessions and no parent, the name step is skipped and the first
        /// connected session wins. With no sessions, the result is null.
        /// </summary>
        protected ISession SessionToUse
        {
            get
            {
                ReadOnlyCollection<IGUISession> sessions = ( ( IGUISessionManager )SessionManager.getInstance() ).RegisteredSessions;
                if ( sessions.Count == 1 )
                    return ( ISession )sessions[0];

                string name = Parent?.LastUsedSession;
                if ( !string.IsNullOrEmpty( name ) )
                {
                    IGUISession session = sessions.FirstOrDefault( c => c.Name == name );
                    if ( session != null )
                        return ( ISession )session;
                }

                return sessions.Cast<ISession>().FirstOrDefault( c => c.Connection != EConnectionType.Disconnected );
            }
        }

        public IGraph Parent
        {
            get
            {
                return this._parent;
            }
            set
            {
                // The check runs before the field is stored, so a node given a graph with another
                // ID keeps its old parent.
                if ( value != null && value.ID != ID.GraphID )
                    throw new InvalidOperationException( "Node belongs to other Graph!" );

                this._parent = value;

                // The hooks run after the field is set, so they can read Parent. Setting null
                // calls OnRemovedFromGraph even when the node had no parent.
                if ( value != null )
                    OnAddedToGraph();
                else
                    OnRemovedFromGraph();
            }
        }

        protected virtual void OnAddedToGraph()
        {

        }

        protected virtual void OnRemovedFromGraph()
        {

        }

        /// <summary>
        /// Passes the load flag to every port, inputs first; overrides should call the base to keep
        /// this.
        /// </summary>
        public virtual void InitAfterLoadOrCreate( bool load )
        {
            _inputs.ForEach( c => c.InitAfterLoadOrCreate( load ) );
            _outputs.ForEach( c => c.InitAfterLoadOrCreate( load ) );
        }

        public void ParentActiveForProcessChanged()
        {
            _inputs.ForEach( c => c.ParentActiveForProcessChanged() );
            _outputs.ForEach( c => c.ParentActiveForProcessChanged() );
        }


        /// <summary>
        /// Replaces all input ports: the old ones are dropped without being disposed or detached,
        /// and a null sequence leaves none. Each loaded port raises NodeChanged through
        /// AddInputPort. A duplicate ID throws partway through, leaving only the ports loaded
        /// before it.
        /// </summary>
        public virtual void LoadInputPorts( IEnumerable<Tuple<GraphNodePortID , string>> inputs )
        {
            if ( IsDisposed )
                throw new ObjectDisposedException( ToString() );

            this._inputs.Clear();
            foreach ( Tuple<GraphNodePortID , string> input in inputs.NullToEmpty() )
            {
                this.AddInputPort( input.Item1 , input.Item2 );
            }
        }

        public virtual void LoadOutputPorts( IEnumerable<Tuple<GraphNodePortID , string>> outputs )
        {
            if ( IsDisposed )
                throw new ObjectDisposedException( ToString() );

            this._outputs.Clear();
            foreach ( Tuple<GraphNodePortID , string> output in outputs.NullToEmpty() )
            {
                this.AddOutputPort( output.Item1 , output.Item2 );
            }
        }

        /// <summary>
        /// Without an ID, a new one is made from this node's ID and a fresh GUID. Duplicates are
        /// checked before ownership. The port gets this node as Parent before it joins the list.
        /// </summary>
        protected IGraphNodeInputPort AddInputPort( GraphNodePortID? pid = null , string name = null )
        {
            if ( IsDisposed )
                throw new ObjectDisposedException( ToString() );

            GraphNodePortID id = pid ?? CreatePort();
            if ( this._inputs.Any( p => p.ID.Equals( id ) ) )
                throw new ArgumentException( "There is already an input port registered with this ID" , "port" );
            if ( !id.NodeID.Equals( this.ID ) )
                throw new ArgumentException( "Port doesn't belong to this Node!" );
            GraphNodeInputPort p = new GraphNodeInputPort( id , name ) { Parent = this };
            this._inputs.Add( p );
            OnNodeChanged();
            return p;
        }

        protected IGraphNodeOutputPort AddOutputPort( GraphNodePortID? pid = null , string name = null )
        {
            if ( IsDisposed )
                throw new ObjectDisposedException( ToString() );

            GraphNodePortID id = pid ?? CreatePort();
            if ( this._outputs.Any( p => p.ID.Equals( id ) ) )
                throw new ArgumentException( "There is already an output port registered with this ID" , "port" );
            if ( !id.NodeID.Equals( this.ID ) )
                throw new ArgumentException( "Port doesn't belong to this Node!" );
            GraphNodeOutputPort p = new GraphNodeOutputPort( id , name ) { Parent = this };
            this._outputs.Add( p );
            OnNodeChanged();
            return p;
        }

        protected IGraphNodeInputPort AddInputPort( string inputName )
        {
            return AddInputPort( null , inputName );
        }

        protected IGraphNodeOutputPort AddOutputPort( string outputName )
        {
            return AddOutputPort( null , outputName );
        }

        /// <summary>
        /// Throws when no input port has this ID. The port is detached (Parent set to null) but not
        /// disposed.
        /// </summary>
        protected void RemovePort( IGraphNodeInputPort port )
        {
            if ( !this._inputs.Any( p => p.ID.Equals( port.ID ) ) )
                throw new ArgumentException( "There is no input port registered with this ID" , "port" );
            this._inputs.Remove( port );
            port.Parent = null;
            OnNodeChanged();
        }

        protected void RemovePort( IGraphNodeOutputPort port )
        {
            if ( !this._outputs.Any( p => p.ID.Equals( port.ID ) ) )
                throw new ArgumentException( "There is no output port registered with this ID" , "port" );
            this._outputs.Remove( port );
            port.Parent = null;
            OnNodeChanged();
        }

        /// <summary>
        /// The wrapper reads the live list, so it shows ports added or removed after it was
        /// fetched.
        /// </summary>
        public ReadOnlyCollection<IGraphNodeInputPort> Inputs
        {
            get
            {
                return this._inputs.AsReadOnly();
            }
        }

        public ReadOnlyCollection<IGraphNodeOutputPort> Outputs
        {
            get
            {
                return this._outputs.AsReadOnly();
            }
        }

        /// <summary>
        /// The order matters. Ports are disposed and cleared first. Only the ProcessDone and
        /// ProcessRequested handlers are dropped; NodeChanged and PropertyChanged keep theirs.
        /// IsDisposed is set before DisposeHook, so the hook already sees the node as disposed. A
        /// hook exception is logged and not rethrown.
        /// </summary>
        public void Dispose()
        {
            this._inputs.ForEach( c => c.Dispose() );
            this._inputs.Clear();
            this._outputs.ForEach( c => c.Dispose() );
            this._outputs.Clear();

            this.ProcessDone = null;
            this.ProcessRequested = null;

            this.IsDisposed = true;

            try
            {
                DisposeHook();
            }
            catch ( Exception ex )
            {
                log.Error( "DisposeHook Exception in {0}: {1}" , ex , ToString() , ex.Message );
            }

        }
        /// <summary>
        /// For subclass cleanup; Dispose catches and logs what it throws.
        /// </summary>
        protected virtual void DisposeHook()
        {

        }

        public GraphNodeID ID
        {
            get;
            private set;
        }

        public virtual string Name
        {
            get;
            set;
        }


        public virtual string Description
        {
            get;
            set;
        }


        public int Level
        {
            get;
            set;
        }

        /// <summary>
        /// Joining the node ID with a new GUID string keeps port IDs unique within the node without
        /// any counter.
        /// </summary>
        public GraphNodePortID CreatePort()
        {
            return new GraphNodePortID( this.ID , Guid.NewGuid().ToString() );
        }


        /// <summary>
        /// ProcessDone is raised only when processInternal returns normally. Exceptions from
        /// processInternal or from ProcessDone handlers are logged and swallowed, so the caller
        /// never sees them.
        /// </summary>
        public void process( NodeProcessContext context )
        {
            if ( IsDisposed )
                return;
            try
            {
                processInternal( context );
                OnProcessDone();
            }
            catch ( Exception ex )
            {
                //suppress
                log.Error( String.Empty , ex );
            }
        }


        protected virtual void processInternal( NodeProcessContext context )
        {

        }





        private void OnProcessDone()
        {
            if ( ProcessDone != null )
                ProcessDone( this , EventArgs.Empty );
        }

        /// <summary>
        /// Only raises ProcessRequested; what happens next is up to its subscribers.
        /// </summary>
        protected void OnProcessRequested()
        {
            if ( ProcessRequested != null )
                ProcessRequested( this , EventArgs.Empty );
        }

        protected void OnNodeChanged()
        {
            if ( NodeChanged != null )
                NodeChanged( this , EventArgs.Empty );
        }

        protected void OnPropertyChanged( PropertyChangedEventArgs args )
        {
            if ( PropertyChanged != null )
                PropertyChanged( this , args );
        }


        /// <summary>
        /// Built new on each call: the name parameter comes first, then ParametersInternal, then
        /// one optional, readable parameter in category "Inputs" per input port with a
        /// DefaultParameterType and ShowAsParameter. For example, a port "Speed" of type double?
        /// gives a parameter "Speed" typed double? with IsNullable set.
        /// </summary>
        public List<GraphNodeParameter> Parameters
        {
            get
            {
                List<GraphNodeParameter> result = new List<GraphNodeParameter> {
                    new GraphNodeParameter( ParameterBase.PARA_NAME , typeof ( string ) ) 
                };

                IEnumerable<GraphNodeParameter> para = ParametersInternal;
                if ( para != null )
                    result.AddRange( para.NotNull() );

                if ( AddInputParameters )
                {
                    foreach ( IGraphNodeInputPort i in Inputs.Where( c => c.DefaultParameterType != null && c.ShowAsParameter ) )
                    {
                        var rawType = i.DefaultParameterType;
                        // Null for non-nullable types; for int? it gives int, which marks the
                        // parameter nullable.
                        var underlyingType = Nullable.GetUnderlyingType( rawType );

                        GraphNodeParameter para2 = new GraphNodeParameter( i.Name , rawType , EGenericParameterOptions.Optional | EGenericParameterOptions.Readable , GetPortParameterEnumValues(i.Name) );
                        para2.SetCategory( new ParameterCategory( LumosLIB.Tools.I18n.DummyT._( "Inputs" ) ) );
                        if(underlyingType != null)
                        {
                            ((ParameterBase)para2).IsNullable = true;
                        }

                        result.Add( para2 );
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Lets a subclass offer a fixed choice list for the port's parameter; null leaves the
        /// value free.
        /// </summary>
        protected virtual object[] GetPortParameterEnumValues( string portName )
        {
            return null;
        }

        /// <summary>
        /// The name comes first. Next comes the first shown input port whose name matches: it gives
        /// the port's Value, else GetDefaultValueForInput, else the type's default via Activator.
        /// For example, int gives 0, while int? and reference types stay null. If no port matches,
        /// getParameterInternal answers.
        /// </summary>
        public object getParameter( GraphNodeParameter parameter )
        {
            if ( parameter == null )
                throw new ArgumentNullException( "parameter" );

            if ( parameter.Name.Equals( ParameterBase.PARA_NAME ) )
                return this.Name;

            else if ( AddInputParameters )
            {
                IGraphNodeInputPort p = Inputs.Where( i => i.ShowAsParameter ).FirstOrDefault( c => parameter.Name.Equals( c.Name ) );
                if ( p != null )
                {
                    object result = p.Value ?? GetDefaultValueForInput( p );

                    if ( p.DefaultParameterType != null )
                    {

                        if ( result == null && p.DefaultParameterType.IsValueType )
                            result = Activator.CreateInstance( p.DefaultParameterType );

                    }

                    return result;
                }

            }
            return getParameterInternal( parameter );
        }


        /// <summary>
        /// A NameNumberIDValue is unwrapped to its Value before anything else. The name parameter
        /// is cast to string. A port value is stored without a type check, since testParameter does
        /// that. PropertyChanged is raised only when some branch handled the value, and it carries
        /// the unwrapped value.
        /// </summary>
        public bool setParameter( GraphNodeParameter parameter , object value )
        {
            if ( parameter == null )
                throw new ArgumentNullException( "parameter" );
            if ( value is NameNumberIDValue )
                value = ( ( NameNumberIDValue )value ).Value;

            bool handled = false;
            if ( parameter.Name.Equals( ParameterBase.PARA_NAME ) )
            {
                this.Name = ( string )value;
                handled = true;
            }
            else if ( AddInputParameters )
            {
                IGraphNodeInputPort p = Inputs.Where( i => i.ShowAsParameter ).FirstOrDefault( c => parameter.Name.Equals( c.Name ) );
                if ( p != null )
                {
                    p.Value = value;
                    handled = true;
                }
            }

            if ( !handled )
                handled = setParameterInternal( parameter , value );

            if ( handled )
                OnPropertyChanged( new ParameterChangedEventArgs( "Parameter" , parameter.Name , value ) );

            return handled;
        }

        /// <summary>
        /// A name must be a non-blank string. A string is accepted for a NameNumberIDValue port;
        /// otherwise the runtime type must equal the declared type or its nullable underlying type.
        /// For example, with double? declared, 2.5 and null pass and 2 (an int) fails.
        /// </summary>
        public bool testParameter( GraphNodeParameter parameter , object value )
        {
            if ( parameter == null )
                throw new ArgumentNullException( "parameter" );

            if ( value is NameNumberIDValue )
                value = ( ( NameNumberIDValue )value ).Value;

            if ( parameter.Name.Equals( ParameterBase.PARA_NAME ) )
                return !string.IsNullOrWhiteSpace( value as string );

            else if ( AddInputParameters )
            {
                IGraphNodeInputPort p = Inputs.Where( i => i.ShowAsParameter ).FirstOrDefault( c => parameter.Name.Equals( c.Name ) );
                if ( p != null )
                {
                    if (value is string)
                    {
                        if (p.DefaultParameterType == typeof(NameNumberIDValue))
                            return true;
                    }

                    var underlyingType = Nullable.GetUnderlyingType(p.DefaultParameterType);
                    Type valueType = value?.GetType();
                    return p.DefaultParameterType == valueType ||
                           underlyingType == valueType ||
                           (underlyingType != null && value == null) ;
                }
            }

            return this.testParameterInternal( parameter , value );
        }

        /// <summary>
        /// Default hooks: no extra parameters, get returns null, set reports unhandled, test
        /// accepts.
        /// </summary>
        protected virtual IEnumerable<GraphNodeParameter> ParametersInternal
        {
            get
            {
                return null;
            }
        }

        protected virtual object getParameterInternal( GraphNodeParameter parameter )
        {
            return null;
        }
        protected virtual bool setParameterInternal( GraphNodeParameter parameter , object value )
        {
            return false;
        }

        protected virtual bool testParameterInternal( GraphNodeParameter parameter , object value )
        {
            return true;
        }



        /// <summary>
        /// Override to false to hide port parameters; get, set and test then go from the name check
        /// straight to the internal hooks.
        /// </summary>
        protected virtual bool AddInputParameters { get => true; }

        /// <summary>
        /// Consulted by getParameter only when the port's Value is null.
        /// </summary>
        protected virtual object GetDefaultValueForInput( IGraphNodeInputPort p ) => null;


        /// <summary>
        /// A value LumosTools can read as bool is used as is. Otherwise a number counts as true
        /// from 1 up, so 0.5 gives false and 1.0 gives true. Null means neither conversion worked.
        /// </summary>
        protected static bool? ConvertToBoolResult( object o )
        {
            bool b;
            if ( LumosTools.TryConvertToBool( o , out b ) )
                return b;

            double ds;
            if ( LumosTools.TryConvertToDouble( o , out ds ) )
                return ds >= 1;

            return null;
        }

    }
}
