/*
 * Groups the handler nodes that serve one named dependency and arbitrates blocks on it. Nodes are
 * added with addHandlerNode, then ParsingCompleted, initialize and shutdown are passed on to them,
 * while value, type and parameter queries return the first non-null answer from a node. block and
 * unblock keep one DependencyBlockingBag per node in blockingHandlers and notify interested nodes,
 * merging their DependencyChangedBag results. The handler list and the block map each use their
 * own lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using log4net;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.Resource;
// ReSharper disable LoopCanBeConvertedToQuery

namespace org.symefen.lumos.Kernel.HAL.Handler {
  // ReSharper disable once ClassNeverInstantiated.Global
  public sealed class HandlerDependency : IDisposable {
    private static readonly ILumosLog log = LumosLogger.getInstance(typeof(HandlerDependency));

    private readonly HandlerRegistry rootRegistry;
    private readonly string dependency;

    private readonly System.Collections.Generic.List<IPropertyHandlerNode> handlers = new System.Collections.Generic.List<IPropertyHandlerNode>();
    private bool parsingCompleted = false;
    /// <summary>
    /// Holds at most one bag per node, and a node's later block replaces its earlier bag.
    /// </summary>
    private readonly Dictionary<IPropertyHandlerNode, DependencyBlockingBag> blockingHandlers = new Dictionary<IPropertyHandlerNode, DependencyBlockingBag>();

    internal HandlerDependency(HandlerRegistry rootRegistry, string dependency) {
      this.rootRegistry = rootRegistry;
      this.dependency = dependency;
    }

    /// <summary>
    /// ParsingCompleted relies on this to decide whether the one node becomes the dependency's
    /// owner.
    /// </summary>
    public bool IsSingleHandlerDependency {
      get {
        lock (handlers) {
          return handlers.Count == 1 && (handlers[0].NestedHandlers.Count == 0 || handlers[0].NestedHandlers.All(c => c.IsHelperHandler));
        }
      }
    }

    public IPropertyHandlerNode SingleHandlerNode {
      get {
        lock (handlers) {
          if (!IsSingleHandlerDependency) return null;
          return handlers[0];
        }
      }
    }

    // ReSharper disable once ReturnTypeCanBeEnumerable.Global
    public ReadOnlyCollection<IPropertyHandlerNode> HandlerNodes { get { return handlers.AsReadOnly(); } }

    /// <summary>
    /// A node added twice is ignored, so setHandlerDependency runs only once per node.
    /// </summary>
    public void addHandlerNode(IPropertyHandlerNode node) {
      lock (handlers) {
        if (!handlers.Contains(node)) {
          handlers.Add(node);
          node.setHandlerDependency(dependency, this);
        }
      }
    }

    /// <summary>
    /// The owner is set before any node's parsingCompleted runs, so the nodes see it; once the flag
    /// is set, later calls return at once.
    /// </summary>
    public void ParsingCompleted() {
      if (parsingCompleted) return;
      lock (handlers) {
        if(IsSingleHandlerDependency) handlers[0].setDependencyOwner(dependency);
        handlers.ForEach(c => c.parsingCompleted());
      }
      parsingCompleted = true;
    }

    /// <summary>
    /// Picks the notice from the node's previous bag: no bag gives ADD, a bag of another type gives
    /// CHANGE, and the same type gives UPDATE_TIMESTAMP. Example: a node blocks with type X (ADD),
    /// blocks again with X (UPDATE_TIMESTAMP), then with Y (CHANGE).
    /// </summary>
    public System.Collections.Generic.IEnumerable<DependencyChangedBag> block(DependencyBlockingBag bag, HALHandleContext ctx) {
      // A bag for another dependency is rejected before any state changes.
      if (!bag.Dependency.Equals(dependency)) throw new System.ArgumentException("Bag is not matching my Dependency!");
      lock (blockingHandlers) {
        DependencyBlockingBag old;
        var holdNew = blockingHandlers.TryGetValue(bag.BlockingNode, out old) && !(old.BlockType == bag.BlockType);
        var onlyTsChanged = old != null && old.BlockType == bag.BlockType;
        if(old == null) log.Debug("Handler {0} aquires {1}-Lock on {2}", bag.BlockingNode, bag.BlockType, bag.Dependency);
        // The new bag replaces the old one even when only its timestamp differs.
        blockingHandlers[bag.BlockingNode] = bag;
        if (holdNew) return InformHandlersBlock(bag, ctx, EBlockType.CHANGE);
        if (!onlyTsChanged) return InformHandlersBlock(bag, ctx, EBlockType.ADD);
        return InformHandlersBlock(bag, ctx, EBlockType.UPDATE_TIMESTAMP);
      }
    }

    /// <summary>
    /// Returns null without notifying anyone when the node holds no block; otherwise it drops the
    /// node's bag and sends RELEASE with that bag.
    /// </summary>
    public System.Collections.Generic.IEnumerable<DependencyChangedBag> unblock(IPropertyHandlerNode node, HALHandleContext ctx) {
      lock (blockingHandlers) {
        DependencyBlockingBag bag;
        if (blockingHandlers.TryGetValue(node, out bag)) {
          blockingHandlers.Remove(node);
          log.Debug("Handler {0} releases {1}-Lock on {2}", bag.BlockingNode, bag.BlockType.ToString(), bag.Dependency);

          return InformHandlersBlock(bag, ctx, EBlockType.RELEASE);
        }
        return null;
      }
    }

    /// <summary>
    /// Only nodes whose GetInformBlockRequested accepts this type are told, starting with the node
    /// that handled most recently. Non-null results are appended; null comes back when no node
    /// returned anything.
    /// </summary>
    private System.Collections.Generic.IEnumerable<DependencyChangedBag> InformHandlersBlock(DependencyBlockingBag bag, HALHandleContext ctx, EBlockType type) {
      lock (handlers) {
        List<DependencyChangedBag> chgBags = null;
        foreach (var v in handlers.Where(n => n.GetInformBlockRequested(type)).OrderByDescending(c => c.LastHandleTimestamp)) {
          var res = v.informBlock(bag, ctx, type);
          if (res != null) {
            if (chgBags != null) chgBags.AddRange(res);
            else chgBags = res.ToListIfRequired();
          }
        }
        return chgBags;
      }
    }

    /// <summary>
    /// Null if the node holds no block. Otherwise the node wins unless another bag has a greater
    /// BlockType, or the same type with a later timestamp. Example: A and B hold the same type, A
    /// blocked at 5 and B at 8; A gets false and B gets true.
    /// </summary>
    public bool? BlockHoldedByNode(IPropertyHandlerNode node) {
      lock (blockingHandlers) {
        DependencyBlockingBag bag;
        if (!blockingHandlers.TryGetValue(node, out bag)) return null;
        // A single bag must be this node's own, so it wins without comparison.
        if (blockingHandlers.Count == 1) return true;
        foreach (var n in blockingHandlers.Values) {
          if (n.BlockingNode == node) {
          }
          else {
            if (n.BlockType > bag.BlockType) return false;
            if (n.BlockType == bag.BlockType && n.BlockTimestamp > bag.BlockTimestamp) return false;
          }
        }
        return true;
      }
    }

    public bool NoBlockHolded { get { lock (blockingHandlers) { return blockingHandlers.Count == 0; } } }

    /// <summary>
    /// Among the nodes that can handle the value, it picks the one with the latest
    /// LastHandleTimestamp. With equal timestamps the earlier node in the list is kept, since only
    /// a strictly later one replaces it. Returns null if no node can handle the value.
    /// </summary>
    public IPropertyHandlerNode getHandlerNode(IPropertyValue val) {
      lock (handlers) {
        IPropertyHandlerNode best = null;
        HALTimestamp? bestTS = null;

        for (int i = 0; i < handlers.Count; ++i) {
          var v = handlers[i];
          if (!v.canHandleValue(val)) continue;
          if (best == null) best = v;
          else {
            var vTS = v.LastHandleTimestamp;
            if (!bestTS.HasValue) bestTS = best.LastHandleTimestamp;
            if (vTS > bestTS.Value) {
              best = v;
              bestTS = vTS;
            }
          }
        }
        return best;
      }
    }

    /// <summary>
    /// Skips initialized nodes, so a repeat call only initializes nodes added since.
    /// </summary>
    public void initialize() {
      lock (handlers) {
        foreach (var v in handlers.Where(c => !c.IsInitialized))
          v.initialize();
      }
    }

    public void shutdown() {
      lock (handlers) {
        foreach (var v in handlers.Where(c => c.IsInitialized))
          v.shutdown();
      }
    }

    /// <summary>
    /// The queries below ask nodes in insertion order through ForEachHandlerNode.
    /// </summary>
    public object getCurrentValue(IDeviceProperty prop) {
      return ForEachHandlerNode(n => n.getCurrentValue(prop));
    }

    public IPropertyType getTypeInstance(IDeviceProperty prop) {
      return ForEachHandlerNode(n => n.getTypeInstance(prop));
    }

    public System.Collections.Generic.List<DevicePropertyParameter> getParameters(IDevicePropertyBase prop) {
      return ForEachHandlerNode(n => n.getParameters(prop));
    }

    public object getParameter(DevicePropertyParameter parameter, IDevicePropertyBase prop) {
      return ForEachHandlerNode(n => n.getParameter(parameter, prop));
    }

    public bool? setParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop) {
      return ForEachHandlerNode(n => n.setParameter(parameter, value, prop));
    }

    public bool? testParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop) {
      return ForEachHandlerNode(n => n.testParameter(parameter, value, prop));
    }

    public object getHighlightValue(IDeviceProperty prop) {
      return ForEachHandlerNode(n => n.getHighlightValue(prop));
    }

    public object getBlackoutValue(IDeviceProperty prop) {
      return ForEachHandlerNode(n => n.getBlackoutValue(prop));
    }

    internal IEnumerable<HALDevicePropertyMetadata> getHalMetadatas(IDeviceProperty prop) {
      lock (handlers) {
        // Null metadata is dropped, and the list is built while the lock is held.
        return handlers.Select(c => c.getHalMetadata(prop)).NotNull().ToList();
      }
    }

    public System.Collections.Generic.IEnumerable<ResourceReference> ProjectReferences
    {
      get {
        lock (handlers) {
          // Merges the references of all nodes; a node with null references adds nothing, and the
          // set removes duplicates.
          return handlers.SelectMany(c => c.ProjectReferences.NullToEmpty()).ToHashSet();
        }
      }
    }

    /// <summary>
    /// Stops at the first non-null result in list order; if there is none it returns default(T),
    /// which is null for every caller here.
    /// </summary>
    private T ForEachHandlerNode<T>(System.Func<IPropertyHandlerNode, T> work) {
      lock (handlers) {
        foreach (var handler in handlers) {
          var ret = work(handler);
          if (ret != null) return ret;
        }
      }
      return default(T);
    }

    public void Dispose() {
      lock (handlers) {
        foreach (var v in handlers) v.Dispose();
      }
    }

    /// <summary>
    /// Delivers the event to a snapshot of the initialized nodes taken under the lock, so no node's
    /// handler runs while the handler-list lock is held.
    /// </summary>
    public void PushHandlerEvent(object sender, EventArgs e) {
      IEnumerable<IPropertyHandlerNode> handlers;
      lock (this.handlers) {
        handlers = this.handlers.Where(c => c.IsInitialized).ToList();
      }
      foreach (var v in handlers) v.PushHandlerEvent(sender, e);
    }
  }

  /// <summary>
  /// Carries a dependency's new value, as returned to block and unblock callers.
  /// </summary>
  public sealed class DependencyChangedBag {
    public readonly string Dependency;
    public readonly object NewValue;

    public DependencyChangedBag(string dependency, object val) {
      Dependency = dependency;
      NewValue = val;
    }

    public override string ToString() {
      return "DependencyChangedBag: " + Dependency + ", NewValue: " + NewValue;
    }
  }

  /// <summary>
  /// Records which node blocks a dependency, with what block type and when.
  /// </summary>
  public sealed class DependencyBlockingBag {
    public readonly IPropertyHandlerNode BlockingNode;
    public readonly string Dependency;
    public readonly EDependencyBlockType BlockType;
    public readonly HALTimestamp BlockTimestamp;

    public DependencyBlockingBag(IPropertyHandlerNode node, string dependency, EDependencyBlockType type, HALTimestamp blockts) {
      if (node == null) throw new ArgumentNullException("null");
      if (dependency == null) throw new ArgumentNullException("null");
      BlockingNode = node;
      Dependency = dependency;
      BlockType = type;
      BlockTimestamp = blockts;
    }

    /// <summary>
    /// Equality uses only the node and the dependency, ignoring type and timestamp, so two blocks
    /// by one node on one dependency compare equal. GetHashCode uses the same two fields.
    /// </summary>
    public override bool Equals(object obj) {
      var other = obj as DependencyBlockingBag;
      if (other != null) {
        return other.BlockingNode == BlockingNode && object.Equals(other.Dependency, Dependency);
      }
      return false;
    }

    public override int GetHashCode() {
      return BlockingNode.GetHashCode() + 17 * Dependency.GetHashCode();
    }

    public override string ToString() {
      return "DependencyBlockingBag: " + Dependency + ", Type: " + BlockType + ", Node: " + BlockingNode;
    }
  }
}
