using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.Resource;
using System;
using System.Collections.Generic;
using System.Linq;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect {

  /// <summary>
  /// An AttachablImplementation that resolves directly to double value instead of an attachable parameter.
  /// </summary>
  public abstract class AbstractEffect : AbstractAttachable, IPropertyValueEffect, IGUIPropertyValueEffect {

    public sealed override string Type => "Effect";
    public sealed override string FQN => "/effect/" + Name;

    /// <summary>
    /// Blocks are kept per requested size and reused, so repeated fanning with the same count
    /// returns the same child instances.
    /// </summary>
    private readonly List<List<IPropertyValueEffect>> _fannedChildrenBlocks = new List<List<IPropertyValueEffect>>();

    protected AbstractEffect(string id)
      : base(id, AttachableConstants.EFFECT_TYPE_DISPLAYNAME) {
    }

    public void clearFannedChildrenBlocks() {
      lock (_fannedChildrenBlocks) {
        _fannedChildrenBlocks.Clear();
      }
    }

    /// <summary>
    /// Returns the block of fanned child effects with the length specified, creating and keeping it on first request.
    /// </summary>
    /// <param name="count">The length of the resulting array</param>
    /// <returns>The new array</returns>
    public IPropertyValueEffect[] getFannedChildrenBlock(int count) {
      lock (_fannedChildrenBlocks) {
        // Only a block of exactly the requested count is reused; any other size creates and keeps
        // a new block.
        List<IPropertyValueEffect> currentFreeChildren = _fannedChildrenBlocks.FirstOrDefault(c => c.Count == count);

        if (currentFreeChildren == null) {
          currentFreeChildren = new List<IPropertyValueEffect>();
          for (int i = 0; i < count; i++) {
            AbstractEffect abstractEffect = getFannedChild();
            // Children inherit the context, timestamp and parent ID before their first parameter
            // update.
            abstractEffect.setUsingContext(UsingContext);
            abstractEffect.setUsingPropertyContext(UsingPropertyContext, false);
            abstractEffect.Timestamp = Timestamp;
            abstractEffect.ParentID = ID;
            currentFreeChildren.Add(abstractEffect);
          }
          _fannedChildrenBlocks.Add(currentFreeChildren);
        }

        // Parameters are pushed again on every request, so reused children reflect the current
        // settings.
        updateChildParameters(currentFreeChildren);

        return currentFreeChildren.ToArray();
      }
    }

    public int FannedChildrenCount {
      get {
        lock (_fannedChildrenBlocks) {
          return _fannedChildrenBlocks.Sum(c => c.Count);
        }
      }
    }

    public IEnumerable<IPropertyValueEffect> FannedChildren {
      get {
        lock (_fannedChildrenBlocks) {
          // Returns a copied list taken under the lock, so callers can enumerate it while blocks
          // change.
          return _fannedChildrenBlocks.SelectMany(c => c).ToList();
        }
      }
    }

    protected override void TimestampSetHook() {
      lock (_fannedChildrenBlocks) {
        // Propagates a new timestamp to every fanned child so all stay on the same clock.
        _fannedChildrenBlocks.ForEach(c => c.ForEach(e => e.Timestamp = Timestamp));
      }
      base.TimestampSetHook();
    }

    /// <summary>
    /// UpdatePropertiedResult
    /// </summary>
    /// <returns>Ein <see cref="UpdatePropertiesResult"/>, dass die aggregierten Ergebnise der Child-Instanzen enthält, ansonsten <see cref="UpdatePropertiesResult.EMPTY"/></returns>
    private UpdatePropertiesResult updateAllChildParameters() {
      lock (_fannedChildrenBlocks) {
        return UpdatePropertiesResult.Union(_fannedChildrenBlocks.Select(c => updateChildParameters(c)));
      }
    }

    private UpdatePropertiesResult updateChildParameters(IEnumerable<IPropertyValueEffect> children) {
      if (preUpdateChildParametersHook()) {
        UpdatePropertiesResult result = AttachableTools.UpdateProperties(this, children, Log);
        postUpdateChildParametersHook();
        return result;
      }
      else
        return UpdatePropertiesResult.EMPTY;
    }

    protected override void AfterParameterSet(AttachableParameter parameter, object value) {
      base.AfterParameterSet(parameter, value);
      // Every parameter change is pushed to all existing child blocks.
      updateAllChildParameters();
    }

    public abstract double[] GetEffectVector();

    protected abstract AbstractEffect getFannedChild();

    protected virtual bool preUpdateChildParametersHook() {
      return true;
    }

    protected virtual void postUpdateChildParametersHook() {
    }

    protected sealed override AbstractAttachable cloneAbstractAttachable() {
      AbstractEffect effect = cloneAbstractEffect();

      return effect;
    }

    public abstract int Cardinality { get; }

    public abstract double PeriodicTime { get; }

    public abstract double[,] GetPictureData(int dataCount);

    #region Internals

    /// <summary>
    /// Klone die AbstractEffect, d.h. briungt Instanzen mit den gesetzten Parametern hevor, die nur noch an anderer Stelle hinzugefügt werden müssen (AttachTo)
    /// </summary>
    /// <returns>Die neue geklonte Abstract Effect Instanz</returns>
    protected abstract AbstractEffect cloneAbstractEffect();

    #endregion Internals
  }
}
