/*
 * Base class for node factories that keeps a fixed ID, lists the node metadata it can build, and
 * resolves a type name to metadata before handing it to the subclass's own creation method. Static
 * helpers store a node's input and output port IDs and names in a tree item under zero-based
 * indexed keys, and read them back in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Input.v2
{
	public abstract class AbstractNodeFactory : INodeFactory
	{

		#region fields

		private readonly string _id;

		#endregion

		#region constructor

		protected AbstractNodeFactory( string id )
		{

			this._id = id;

		}

		#endregion

		#region properties

		/// <summary>
		/// Gets the ID of the node factory
		/// </summary>
		/// <value>The ID</value>
		public string ID { get
		{

			return _id;

		} }

		public virtual IEnumerable< GraphNodeMetadata > AvailableNodes { get
		{

			// An empty default means the string-based createNewInstance returns null unless a
			// subclass overrides this list.
			return Enumerable.Empty< GraphNodeMetadata >();

		} }

		#endregion

		#region methods

		public abstract IGraphNode createNewInstance( GraphNodeID newId, GraphNodeMetadata m );

		public IGraphNode createNewInstance( GraphNodeID newId, string nodeType )
		{

			// If several entries share a Type, the first one is used; no match gives null instead
			// of an exception.
			GraphNodeMetadata m = AvailableNodes.FirstOrDefault( n => n.Type == nodeType );

			if ( null == m ) return null;

			return createNewInstance( newId, m );

		}

		public abstract IGraphNode createSavedInstance( ManagedTreeItem item );

		public static void SaveInputAndOutputPortIDsAndNames( IGraphNode node, ManagedTreeItem item )
		{

			// Numbering starts at zero and has no gaps, which the loaders rely on.
			int i = 0;
			foreach( var n in node.Inputs )
			{

				item.setValue( "InputID_" + i, n.ID );
				item.setValue( "InputName_" + i, n.Name );
				++i;

			}

			i = 0;
			foreach( var n in node.Outputs )
			{

				item.setValue( "OutputID_" + i, n.ID );
				item.setValue( "OutputName_" + i, n.Name );
				++i;

			}

		}

		public static IEnumerable< Tuple< GraphNodePortID, string > > LoadInputPortIDsAndNames( ManagedTreeItem item )
		{

			// Reading is lazy and stops at the first missing ID index; a missing name becomes an
			// empty string.
			for ( int i = 0; item.hasValue< GraphNodePortID >( "InputID_" + i ); ++i )
				yield return Tuple.Create( 
					item.getValue< GraphNodePortID >( "InputID_" + i ),
					item.getValueOrDefault< String >( "InputName_" + i, "" )
				);

		}

		public static IEnumerable< Tuple< GraphNodePortID, string > > LoadOutputPortIDsAndNames( ManagedTreeItem item )
		{

			for ( int i = 0; item.hasValue< GraphNodePortID >( "OutputID_" + i ); ++i )
				yield return Tuple.Create( 
					item.getValue< GraphNodePortID >( "OutputID_" + i ),
					item.getValueOrDefault< String >( "OutputName_" + i, "" )
				);

		}

		#endregion

	}
}
