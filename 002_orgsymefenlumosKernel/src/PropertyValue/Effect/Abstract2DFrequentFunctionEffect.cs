using LumosLIB.Kernel;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.EffectVisalizationData;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Resource;
using System;
using System.Linq;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect {
  /// <summary>
  /// Base for effects yielding two normalized components that are scaled by AmplitudeX and
  /// AmplitudeY on output.
  /// </summary>
  public abstract class Abstract2DFrequentFunctionEffect : AbstractEffect, ILastEffectVector {

    #region Constants

    protected const string FREQUENCY_X = "Frequency X";
    protected const string FREQUENCY_Y = "Frequency Y";

    protected const string FREQUENCY = "Frequency";

    protected const string PHASE_X = "Phase X";
    protected const string PHASE_Y = "Phase Y";

    protected const string PHASE = "Phase";

    protected const string AMPLITUDE_X = "Amplitude X";
    protected const string AMPLITUDE_Y = "Amplitude Y";

    protected const string AMPLITUDE = "Amplitude";

    #endregion Constants

    public EffectVector lastEffectVector;

    #region Public Properties

    [UpdateParameter(true, false)]
    public object AmplitudeX { get; set; }

    [UpdateParameter(true, false)]
    public object AmplitudeY { get; set; }

    [UpdateParameter(false, false)]
    public virtual object FrequencyX { get; set; }

    [UpdateParameter(false, false)]
    public virtual object FrequencyY { get; set; }

    [UpdateParameter(false, false)]
    public virtual object PhaseX { get; set; }

    [UpdateParameter(false, false)]
    public virtual object PhaseY { get; set; }

    public sealed override int Cardinality => 2;

    public EffectVector LastEffectVector => lastEffectVector;

    #endregion Public Properties

    protected readonly MsDeltaSupport msDelta = new MsDeltaSupport();

    protected abstract double[] getEffectVector2D(long timeInMs);

    protected Abstract2DFrequentFunctionEffect(string id)
      : base(id) {
    }

    public sealed override double[] GetEffectVector() {
      long currentTimestamp = Timestamp.RealTimestampMillisecondsDelta;
      double[] rawvalue = getEffectVector2D(currentTimestamp);
      // Records the unscaled vector with its timestamp and period; the clone keeps the stored copy
      // apart from the returned array.
      lastEffectVector = new EffectVector(currentTimestamp, PeriodicTime, 1, 0, (double[])rawvalue.Clone());
      return new double[] { rawvalue[0] * FannedValueManager.ToDouble(AmplitudeX, "Hz"), rawvalue[1] * FannedValueManager.ToDouble(AmplitudeY, "Hz") };
    }

    protected override AbstractEffect getFannedChild() {
      // Fanned children are created with the parameterless constructor, so their parameters come
      // only from the later parameter update.
      AbstractEffect abstractEffect = (AbstractEffect)Activator.CreateInstance(GetType());
      return abstractEffect;
    }

    protected override void AfterParameterSet(AttachableParameter parameter, object value) {
      base.AfterParameterSet(parameter, value);
      if (FREQUENCY.Equals(parameter.Name)) {
        // A frequency change resets every child's time delta, so its next Update restarts from the
        // current timestamp.
        LumosTools.ForEach(FannedChildren.OfType<Abstract2DFrequentFunctionEffect>(), c => c.msDelta.Reset());
      }
    }
  }

  /// <summary>
  /// Keeps track of the time delta since it's last update while also adding in a user specified delta factor.
  /// </summary>
  /// <remarks>
  /// This class is thread-safe.
  /// </remarks>
  public class MsDeltaSupport {

    /// <summary>
    /// The current timestamp in ms, see <see cref="Update"/>.
    /// </summary>
    private double timeInMs;

    /// <summary>
    /// The last absolutive real-time timestamp
    /// </summary>
    private long lastUpdateBackup;

    /// <summary>
    /// The current timestamp in ms, deltas added by <see cref="Update"/> are effectively the same, but times the parameter.
    /// </summary>
    public double TimeInMs => timeInMs;

    /// <summary>
    /// Updates with the deltas since the last call.
    /// The deltas are multiplied by <paramref name="deltaFactor"/>.
    /// </summary>
    /// <param name="newTimeInMs"></param>
    /// <param name="deltaFactor"></param>
    /// <returns>The new, calculated time in ms.</returns>
    public double Update(long newTimeInMs, double deltaFactor) {
      // Time is accumulated as deltas times the factor, so changing the factor changes the speed
      // without jumping the position.
      lock (this) {
        // after a reset or when time went backwards, restart from the new timestamp
        if (lastUpdateBackup > newTimeInMs) {
          lastUpdateBackup = newTimeInMs;
          timeInMs = newTimeInMs * deltaFactor;
          return TimeInMs;
        }

        long removedFromPeriodic = newTimeInMs - lastUpdateBackup;

        lastUpdateBackup = newTimeInMs;
        timeInMs += removedFromPeriodic * deltaFactor;

      }

      return TimeInMs;
    }

    /// <summary>
    /// Resets this delta support.
    /// </summary>
    public void Reset() {
      lock (this) {
        // MaxValue makes the next Update take the restart branch.
        lastUpdateBackup = long.MaxValue;
      }
    }
  }
}
