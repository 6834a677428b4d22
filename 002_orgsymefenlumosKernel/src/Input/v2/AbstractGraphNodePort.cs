/*
 * Base for a graph node port that holds an ID, a name, a parent node and one stored value, plus
 * display text with fallbacks. Setting Value stores a differing object and then calls the subclass
 * hook OnValueChanged, whose result is not used here. InitAfterLoadOrCreate records whether the
 * port was loaded or created, and subclasses read that through InitState.
 */
using System;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;

namespace org.symefen.lumos.Kernel.Input.v2
{
  public abstract class AbstractGraphNodePort : IGraphNodePort
  {
    private static readonly ILumosLog log = LumosLogger.getInstance(typeof(AbstractGraphNodePort));
    private string _description;

    private string _displayName;

    private EInitState _initDone = EInitState.NONE;
    private string _shortDescription;
    private string _shortName;

    private object _value;

    protected AbstractGraphNodePort(GraphNodePortID id, string name, object initialValue = null)
    {
      ID = id;

      // rename old labels
      if (name.Equals("Scenelist")) name = "Cuelist";
      if (name.Equals("Scene")) name = "Cue";

      Name = name;
      // The initial value goes straight into the field, so OnValueChanged is not called for it.
      _value = initialValue;
    }

    public GraphNodePortID ID { get; private set; }

    public string Name { get; }

    public IGraphNode Parent { get; set; }

    protected EInitState InitState
    {
      get { return _initDone; }
    }

    public string DisplayName
    {
      // An empty or whitespace-only display name falls back to Name.
      get { return string.IsNullOrWhiteSpace(_displayName) ? Name : _displayName; }
      set { _displayName = value; }
    }

    public string ShortName
    {
      // Without a short name, the first character of DisplayName is used; for example, "Cuelist"
      // gives "C".
      get { return string.IsNullOrWhiteSpace(_shortName) ? DisplayName?.Substring(0, 1) : _shortName; }
      set { _shortName = value; }
    }

    public string Description
    {
      get { return _description; }
      set { _description = value; }
    }

    public string ShortDescription
    {
      get { return _shortDescription; }
      set { _shortDescription = value; }
    }


    public Boolean IsDefaultHidden { get; set; }
    public Func<ParameterCategory> CategoryFunc { get; set; }
    protected abstract bool OnValueChanged();

    public virtual void Dispose()
    {
    }

    public virtual void InitAfterLoadOrCreate(bool load)
    {
      // The state moves from NONE to LOAD or CREATE, and no code here sets it back.
      _initDone = load ? EInitState.LOAD : EInitState.CREATE;
    }

    public abstract void ParentActiveForProcessChanged();

    #region Nested type: EInitState

    protected enum EInitState
    {
      NONE,
      CREATE,
      LOAD
    }

    /// <summary>
    /// Init states under which value changes are not held back for a later replay.
    /// </summary>
    protected static class PortInitStates
    {
      /// <summary>
      /// Before InitAfterLoadOrCreate has run.
      /// </summary>
      public const EInitState Initializing = EInitState.NONE;
    }

    #endregion

    #region Properties

    #region Converter

    public virtual object Value
    {
      get { return _value; }

      set
      {
        // same values not update
        if (Equals(_value, value)) return;

        _value = value;

        // call value change handler
        OnValueChanged();
      }
    }

    #endregion

    #endregion
  }
}
