/*
 * Graph node with a single output port that mirrors the value of an attached input source.
 * Assigning Source moves the ValueProduced subscription, pushes the source's current value at once
 * and raises NodeChanged. The name falls back to the source's display name, or "Empty" without a
 * source. Disposal detaches the source.
 */
using org.symefen.lumos.src.Kernel.Input.v2;

namespace org.symefen.lumos.Kernel.Input.v2
{
    public class InputNode : AbstractNode
    {



        private IInputSource source;
        private readonly IGraphNodeOutputPort port;
        public InputNode( GraphNodeID id , GraphNodePortID? pid = null, string lastSourceId = null )
            : base( id , InputOutputNodeFactory.INPUT_TYPE )
        {
            this.port = AddOutputPort( pid , "Input Source" );
            // The category is read through a delegate each time, so it follows whichever source is
            // attached.
            this.port.CategoryFunc = () => this.Source?.Category;
            // Clearing the stored name makes the Name getter use its fallback; IsNameSet shows
            // whether a name was given explicitly.
            base.Name = null;
            // LastSourceID can hold an ID with no source attached; each non-null source assignment
            // replaces it, and clearing the source keeps it.
            this.LastSourceID = lastSourceId;
        }

        /// <summary>
        /// Adds no ports; the only port is the output created in the constructor.
        /// </summary>
        public override void AddDefaultPorts()
        {

        }

        public override string Name
        {
            get
            {
                return base.Name ?? ( this.Source != null ? this.Source.DisplayName : "Empty" );
            }
            set
            {
                base.Name = value;
            }
        }

        public bool IsNameSet{
            get
            {
                return base.Name != null;
            }
        }

        public string LastSourceID{
            get;
            private set;
        }

        public IInputSource Source
        {
            get
            {
                return this.source;
            }
            set
            {
                // Assigning the same source again returns here, so the handler is not subscribed
                // twice and no change event fires.
                if ( this.source == value )
                    return;
                if ( this.source != null )
                {
                    // The old source is unsubscribed first so it can no longer write into the
                    // port.
                    this.source.ValueProduced -= HandleValueProducedEvent;
                    this.source = null;
                }

                this.source = value;
                if ( this.source != null )
                {
                    this.LastSourceID = source.ID;
                    this.source.ValueProduced += HandleValueProducedEvent;
                    // Pushes CurrentValue right away so the port is filled without waiting for an
                    // event; the null session leaves Parent.LastUsedSession unchanged.
                    HandleValueProducedEvent( source , new ValueProducedEventArgs( source , source.CurrentValue, null ) );
                }
                // Also raised when the source is set to null.
                OnNodeChanged();
            }
        }

        private void HandleValueProducedEvent( object sender , ValueProducedEventArgs args )
        {
            // Only a non-null session on a node with a parent updates the graph's last used
            // session; the value is passed to the port either way.
            if ( args.SourceSession != null && Parent != null )
                Parent.LastUsedSession = args.SourceSession;

            this.port.Value = args.NewValue;
        }

        protected override void DisposeHook()
        {
            base.DisposeHook();
            // Setting Source to null unsubscribes and raises NodeChanged; the port keeps its last
            // value.
            this.Source = null;
        }
    }
}
