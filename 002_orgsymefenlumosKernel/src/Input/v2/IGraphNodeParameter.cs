/*
 * Declares graph node ports. The common base has an ID, names, descriptions, parent node, value,
 * hidden flag and a category function. Input and output variants each raise an event carrying the
 * port ID and new object value, and input ports add a default parameter type and a
 * show-as-parameter flag.
 */
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Resource;
using System;

namespace org.symefen.lumos.Kernel.Input.v2
{
   public interface IGraphNodeInputPort : IGraphNodePort, IDisposable
   {
      event Action<GraphNodePortID, Object> InputValueChanged;

      Type DefaultParameterType { get; set; }

      bool ShowAsParameter { get; set; }
   }

   public interface IGraphNodeOutputPort : IGraphNodePort, IDisposable
   {
      event Action<GraphNodePortID, Object> ValueChanged;
   }

   public interface IGraphNodePort : IDisposable
   {
      GraphNodePortID ID { get; }
      string Name { get; }
      string DisplayName { get; set; }

      IGraphNode Parent { get; set; }

      string ShortName { get; set; }
      string Description { get; set; }
      string ShortDescription { get; set; }

      Boolean IsDefaultHidden { get; set; }

      Object Value { get; set; }

      Func<ParameterCategory> CategoryFunc { get; set; }

      /// <summary>
      /// One method serves both paths; the load flag tells a loaded port from a freshly created
      /// one.
      /// </summary>
      void InitAfterLoadOrCreate(bool load);
      void ParentActiveForProcessChanged();
   }
}
