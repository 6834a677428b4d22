/*
 * Declares two callback contracts, one told of added edges and one of removed edges, each split
 * into output and input ports by GraphNodePortID.
 */
namespace org.symefen.lumos.Kernel.Input.v2
{
   public interface IEdgeAddConnectNotify
   {
      void OutputPortEdgeAdded(GraphNodePortID portId);

      void InputPortEdgeAdded(GraphNodePortID portId);
   }

   public interface IEdgeRemoveConnectNotify
   {
      void OutputPortEdgeRemoved(GraphNodePortID portId);

      void InputPortEdgeRemoved(GraphNodePortID portId);
   }
}
