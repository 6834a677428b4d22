/*
 * Moves a point around the outline of a star polygon built from P corners stepped Q at a time, for
 * use as a 2D effect vector. calc_Points builds the vertex list and calcdistances the cumulative
 * edge lengths; both are cached in fields and rebuilt only when the limited P or Q changes or
 * Movingtype is set. getEffectVector2D turns a timestamp into a position along that outline
 * through GetXY, then rotates it by the Index angle plus any running rotation. GetPictureData
 * samples the same outline with equal time per edge for a preview, and PeriodicTime and
 * SideDuration derive the timing from Frequency, P and Q.
 */
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using LumosLIB.Tools.XML;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Resource;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect {

  /// <summary>
  /// Needs its public parameterless constructor, because the base creates fanned children through
  /// Activator.CreateInstance on the runtime type.
  /// </summary>
  public class Starpolygon : Abstract2DFrequentFunctionEffect {

    #region Fields

    /// <summary>
    /// Vertices in drawing order; the outline closes from the last entry back to the first.
    /// </summary>
    private PointF[] Pointlist;

    /// <summary>
    /// Pointdist[i] is the running length from vertex 0 to the end of edge i, so the last entry
    /// equals Pointdistsum.
    /// </summary>
    private double[] Pointdist;

    private double Pointdistsum;

    #endregion Fields

    private const double default_Phase = 0.0;

    private const double default_Index = 0.0;

    private const double default_Corner = 4.00;

    private const double default_RotationFrequency = 0.0;

    protected const string INDEXROTATION = "Indexing";
    protected const string PARAMETER_Corners = "Corners";
    protected const string PARAMETER_Amplitude_X = "Amplitude X";
    protected const string PARAMETER_Amplitude_Y = "Amplitude Y";
    protected const string PARAMETER_Index = "Index";
    protected const string PARAMETER_RotationFrequency = "RotationFrequency";

    [UpdateParameter(true, false)]
    public object Frequency { get; set; }

    [UpdateParameter(true, false)]
    public object RotationFrequency { get; set; }

    [UpdateParameter(true, false)]
    public object Phase { get; set; }

    [UpdateParameter(true, false)]
    public object Index { get; set; }

    /// <summary>
    /// Setting this forces a rebuild of the point list, and a null value throws.
    /// </summary>
    [UpdateParameter(true, false)]
    public string Movingtype { get => _movingtype; set { if (value == null) throw new NullReferenceException(); _movingtype = value; calc_Points(true); } }

    [UpdateParameter(true, false)]
    public object P { get => _p; set { if (value == null) throw new NullReferenceException(); _p = value; } }

    /// <summary>
    /// The value is read as an integer and limited to 5..15, which matches the P parameter's
    /// bounds; QLimited does the same with 2..7.
    /// </summary>
    int PLimited => LumosTools.Limit(FannedValueManager.ToInt(P, "Hz"), 5, 15);

    private object _p = 6.0;

    [UpdateParameter(true, false)]
    public object Q { get => _q; set { if (value == null) throw new NullReferenceException(); _q = value; } }

    int QLimited => LumosTools.Limit(FannedValueManager.ToInt(Q, "Hz"), 2, 7);

    private object _q = 2.0;

    private string _movingtype = "Normal";

    private bool constantspeed = true;

    /// <summary>
    /// -1 never matches a limited value, so the first calc_Points call always builds the list.
    /// </summary>
    private int calcP = -1;
    private int calcQ = -1;

    /// <summary>
    /// p_ and q_ let callers pass values they have already limited; without force, the call returns
    /// early when they match the cached pair.
    /// </summary>
    private void calc_Points(bool force, int? p_ = null, int? q_ = null) {
      int P = p_ ?? PLimited;
      int Q = q_ ?? QLimited;

      if (P == calcP && Q == calcQ && !force) return;
      calcP = P;
      calcQ = Q;

      // Inner vertices lie on the unit circle at steps of 2π/P, starting at angle 0.
      PointF[] innerpoints = new PointF[P];
      double rawangle = 0.0;
      for (int i = 0; i < P; i++) {
        innerpoints[i] = new PointF((float)Math.Cos(rawangle), (float)Math.Sin(rawangle));
        rawangle += (2 * Math.PI) / P;
      }

      PointF[] outerpoints = new PointF[P];
      // Outer vertices are shifted half a step (π/P) so each one falls between two neighbouring
      // inner vertices.
      rawangle = Math.PI / P;

      // num is the effective step, taken as Q or as P−Q, whichever this comparison selects.
      float num;
      if (P - Q > Q)
        num = Q % P;
      else
        num = Math.Abs(P - Q) % P;

      // The outer radius r is a ratio of sines built from alpha; for P=6, Q=2: num=2, alpha=π/3,
      // r=sin(π/6)/sin(2π/3)≈0.577.
      var alpha = Math.PI - ((2 * Math.PI) * num / P);
      var r = Math.Sin((0.5 * alpha)) / Math.Sin((Math.PI - (0.5 * alpha) - (2 * Math.PI) / (2 * P)));

      for (int i = 0; i < P; i++) {
        outerpoints[i] = new PointF((float)(Math.Cos(rawangle) * r), (float)(Math.Sin(rawangle) * r));
        rawangle += (2 * Math.PI) / P;
      }

      var pointlist = new List<PointF>();

      int Point2 = 0;
      int greatestcommondivisor = LumosTools.GreatestCommonDivisor(P, Q);

      // When P and Q share no divisor, stepping by Q visits every inner vertex once; for P=5, Q=2
      // the order is 0,2,4,1,3.
      if (greatestcommondivisor == 1) {
        for (int i = 0; i < P; i++) {
          pointlist.Add(innerpoints[Point2]);
          Point2 = (Point2 + Q) % P;
        }
      }
      else {
        // With a shared divisor g the outline is several closed sub-polygons joined through outer
        // vertices; for P=6, Q=2 it runs 24 iterations and adds 30 points.
        int counter = 0;
        int counter2 = P / greatestcommondivisor;
        for (int i = 0; i < ((P / greatestcommondivisor) + 1) * P; i++) {
          pointlist.Add(innerpoints[Point2]);
          // After P/g steps the walk is back at its starting vertex, so an outer vertex is added
          // and the walk moves on to the next inner vertex (e.g. 0,2,4,0, outer 0, then 1,3,5,1,
          // outer 1).
          if (counter == counter2) {
            pointlist.Add(outerpoints[Point2]);
            Point2 = (Point2 + 1) % P;
            counter = 0;
          }
          else {
            counter++;
            Point2 = (Point2 + Q) % P;
          }
        }
      }

      Pointlist = pointlist.ToArray();
      calcdistances();
    }

    /// <summary>
    /// Must run after Pointlist is replaced, because GetXY and SideDuration read these arrays
    /// together.
    /// </summary>
    private void calcdistances() {
      Pointdistsum = 0.0;
      Pointdist = new double[Pointlist.Length];

      for (int i = 0; i < Pointlist.Length; i++) {
        var pointA = Pointlist[i];
        // The modulo adds the closing edge from the last vertex back to the first.
        var pointB = Pointlist[(i + 1) % (Pointlist.Length)];
        // von PointA zu PointB
        Pointdist[i] = Pointdistsum + Math.Sqrt(Math.Pow(Math.Abs(pointA.X - pointB.X), 2) + Math.Pow(Math.Abs(pointA.Y - pointB.Y), 2));
        Pointdistsum = Pointdist[i];
      }
    }

    #region Constructors and Destructors

    /// <summary>
    /// With these defaults (P=6, Q=2, frequency 0.1) one full pass lasts 1000/0.1·6/2 = 30000 ms.
    /// </summary>
    public Starpolygon()
      : this(100.0,
          100.0,
          frequency: 0.1,
          phase: default_Phase,
          index: default_Index,
          movingtype: "Normal",
          p: 6.0,
          q: 2.0,
          rotationFrequency: default_RotationFrequency
          )
    {
    }

    protected Starpolygon(object amplitudeX, object amplitudeY, object frequency, object phase, object index, string movingtype, object p, object q, object rotationFrequency)
      : base(Guid.NewGuid().ToString()) {
      AmplitudeX = amplitudeX;
      AmplitudeY = amplitudeY;
      Frequency = frequency;
      RotationFrequency = rotationFrequency;
      Phase = phase;
      Index = index;
      // Movingtype is set before P and Q, so the forced build here uses the field defaults of _p
      // and _q; later P or Q changes are picked up lazily.
      Movingtype = movingtype;
      P = p;
      Q = q;
    }

    #endregion Constructors and Destructors

    #region Properties
    public override String Name {
      get { return "Starpolygon"; }
    }

    private static readonly ILumosLog log = LumosLogger.getInstance(typeof(Starpolygon));

    protected override ILumosLog Log {
      get { return log; }
    }
    #endregion

    #region Methods and Operators
    /// <summary>
    /// Returns the rotated outline position for the timestamp; the base class multiplies the two
    /// components by the amplitudes.
    /// </summary>
    protected override double[] getEffectVector2D(long timeInMs) {
      double phase_value = FannedValueManager.ToDouble(Phase, "Hz");
      double rotation = FannedValueManager.ToDouble(RotationFrequency, "Hz");

      int P_limited = PLimited;
      int Q_limited = QLimited;
      // The same P/Q factor stretches PeriodicTime, so the rotation is slowed to match; for P=6,
      // Q=2 a rotation of 0.3 becomes 0.1.
      if (P_limited % Q_limited == 0) { // macht nur Sinn wenn p w.r.t q als teiler mit rest aufgeht
        rotation = rotation / (P_limited / Q_limited);
      }

      calc_Points(false, P_limited, Q_limited);

      // Phase is in degrees of one period; 90° with a 30000 ms period shifts the position by 7500
      // ms.
      var relativessessionstart = (PeriodicTime) * phase_value / 360.0;
      // A Frequency of 0 makes PeriodicTime and SideDuration infinite, which is rejected here
      // rather than yielding NaN positions.
      if (double.IsInfinity(SideDuration)) throw new System.NotFiniteNumberException(string.Empty, SideDuration);
      if (double.IsInfinity(PeriodicTime)) throw new System.NotFiniteNumberException(string.Empty, PeriodicTime);
      var relativesessionTime = (timeInMs + relativessessionstart) % PeriodicTime;
      var pt = GetXY(relativesessionTime, SideDuration, constantspeed);
      var y = pt[1];
      var x = pt[0];

      // Index is converted from degrees to radians; the running rotation adds full turns per
      // second of the timestamp.
      double index_value = FannedValueManager.ToDouble(Index, "Hz") * 2.0 * Math.PI / 360.0; ;
      if (rotation != 0) {
        index_value += (timeInMs / 1000.0) * rotation * 2.0 * Math.PI;
      }

      // GetXY returns the Y coordinate first, so x and y here hold those swapped values before the
      // rotation is applied.
      return new double[] { (y * Math.Cos(index_value) - x * Math.Sin(index_value)), (x * -1.0) * Math.Cos(index_value) - y * Math.Sin(index_value) };
    }

    /// <summary>
    /// Samples dataCount points for a preview using equal time per edge and the negated Index
    /// angle, without the Phase or running rotation.
    /// </summary>
    public sealed override double[,] GetPictureData(int dataCount) {
      int P_limited = PLimited;
      int Q_limited = QLimited;
      // The P·Q product is capped at the vertex count; for P=5, Q=2 it becomes 5, so with
      // dataCount=100 each edge gets 20 samples.
      int composition_of_alllegs = P_limited * Q_limited;
      if (composition_of_alllegs > Pointlist.Length) {
        composition_of_alllegs = Pointlist.Length;
      }
      calc_Points(false, P_limited, Q_limited);

      double index_value = -FannedValueManager.ToDouble(Index, "Hz") * 2.0 * Math.PI / 360.0;
      int stalength = Pointlist.Length;


      double[,] data = new double[2, dataCount];
      for (int i = 0; i < dataCount; i++) {
        var pt = GetXY(i, ((double)dataCount / composition_of_alllegs), false);
        data[0, i] = pt[0] * Math.Cos(index_value) - pt[1] * Math.Sin(index_value);
        data[1, i] = pt[1] * Math.Cos(index_value) + pt[0] * Math.Sin(index_value);
      }
      return data;
    }

    /// <summary>
    /// Interpolates between two consecutive vertices and returns (Y, X); any exception is logged
    /// and yields (0, 0).
    /// </summary>
    public double[] GetXY(double time, double sideDuration, bool constantspeed) {
      int value = 0;
      double indicator;
      var startpointindex = 0.0;
      double progression = 0.0;
      try {
        if (constantspeed == true) {
          var periodictime = PeriodicTime;
          // At constant speed the fraction of the period becomes a distance along the outline, so
          // longer edges take proportionally longer.
          var overall = (time % periodictime) / periodictime;
          var relative = Pointdistsum * overall;
          value = Pointlist.Length;//Durchgänge
          int relativeendpointindex = 0;
          // Finds the first edge whose cumulative end exceeds that distance; the break stops the
          // search at the array end.
          while (relative >= Pointdist[relativeendpointindex % value]) {
            relativeendpointindex++;
            if (relativeendpointindex == Pointdist.Length) {
              break;
            }
          }
          var last = relative;
          if (relativeendpointindex != 0)
            last = last - Pointdist[relativeendpointindex - 1 % value];
          var Dist = Pointdist[relativeendpointindex];
          if (relativeendpointindex != 0)
            Dist = Dist - Pointdist[relativeendpointindex - 1];
          // fraq is the share of the found edge already covered, and its index plus fraq gives a
          // fractional vertex position.
          var fraq = last / Dist;
          startpointindex = relativeendpointindex + fraq;
          progression = startpointindex - (int)startpointindex;
        }
        else {
          value = Pointlist.Length;
          // Otherwise every edge takes sideDuration regardless of its length, wrapping after the
          // last vertex.
          startpointindex = (time / sideDuration) % (value);
          progression = startpointindex - ((int)startpointindex);
        }
        var startPoint = Pointlist[(int)startpointindex];
        // The edge from the last vertex leads back to vertex 0, closing the outline.
        var endPoint = (int)startpointindex == (value - 1) ? Pointlist[0] : Pointlist[(int)startpointindex + 1];
        var deltaX = endPoint.X - startPoint.X;
        var deltaY = endPoint.Y - startPoint.Y;
        return new double[] { startPoint.Y + deltaY * progression, startPoint.X + deltaX * progression };
      }
      catch (Exception e) {
        log.Error(string.Empty, e);
      }
      return new double[2];
    }
    #endregion

    /// <summary>
    /// Copies every parameter into a new instance, which gets a fresh Guid as its id.
    /// </summary>
    protected override AbstractEffect cloneAbstractEffect() {
      return new Starpolygon(AmplitudeX, AmplitudeY, Frequency, Phase, Index, Movingtype, P, Q, RotationFrequency);
    }

    protected override IEnumerable<AttachableParameter> ParametersInternal {
      get {
        var corners = new AttachableParameter("Q", (string)null, typeof(NumericFannedValue)) { LowerBound = 2.0, UpperBound = 7.0 };
        ((ParameterBase)corners).ValueType = Lumos.GUI.UICustomization.EUiValueType.Integer;

        var frequency = new AttachableParameter(FREQUENCY, (string)null, typeof(NumericFannedValue)) { LowerBound = 0.001, UpperBound = 15.0 };
        ((ParameterBase)frequency).ValueType = Lumos.GUI.UICustomization.EUiValueType.Float;
        frequency.UpperBoundObject.OnlyFader = true;

        var p = new AttachableParameter("P", (string)null, typeof(NumericFannedValue)) { LowerBound = 5.0, UpperBound = 15.0 };
        p.UpperBoundObject.OnlyFader = true;

        var rotationFrequency = new AttachableParameter(PARAMETER_RotationFrequency, (string)null, typeof(NumericFannedValue)) { LowerBound = 0.0, UpperBound = 1.0 };
        rotationFrequency.UpperBoundObject.OnlyFader = true;

        // Amplitude bounds default to ±90 and follow the property's Position filter bounds when it
        // has them.
        var lower = new Position(-90.0, -90.0);
        var upper = new Position(90.0, 90.0);
        if (UsingPropertyContext != null && UsingPropertyContext.ValueType == typeof(Position) && UsingPropertyContext.HasFilterBounds) {
          lower = (Position)UsingPropertyContext.LowerBound;
          upper = (Position)UsingPropertyContext.UpperBound;
        }

        var parameters = new List<AttachableParameter>();
        parameters.Add(new AttachableParameter(PARAMETER_Amplitude_X, (string)null, typeof(NumericFannedValue)) { LowerBound = lower.Pan, UpperBound = upper.Pan });
        parameters.Add(new AttachableParameter(PARAMETER_Amplitude_Y, (string)null, typeof(NumericFannedValue)) { LowerBound = lower.Tilt, UpperBound = upper.Tilt });
        parameters.Add(corners);
        parameters.Add(frequency);

        // Phase allows up to three full turns, 1080°.
        var phase = new AttachableParameter(PHASE, "°", typeof(NumericFannedValue)) { LowerBound = 0.0, UpperBound = 3 * 360.0 };
        ((ParameterBase)phase).ValueType = Lumos.GUI.UICustomization.EUiValueType.Integer;
        parameters.Add(phase);

        var indexing = new AttachableParameter(INDEXROTATION, "°", typeof(NumericFannedValue)) { LowerBound = 0.0, UpperBound = 360.0 };
        ((ParameterBase)indexing).ValueType = Lumos.GUI.UICustomization.EUiValueType.Integer;
        parameters.Add(indexing);

        parameters.Add(p);
        parameters.Add(rotationFrequency);
        return parameters;
      }
    }

    /// <summary>
    /// Movingtype is matched case-insensitively and stored as a string; every other name is handled
    /// only if its value converts to a fanned value, otherwise the base class decides.
    /// </summary>
    protected override bool setParameterInternal(string name, Object value) {
      if ("movingtype".EqualsIgnoreCase(name)) {
        Movingtype = (string)value;
        return true;
      }

      if (FannedValueManager.getInstance().canConvertToValueInstance(value)) {
        IFannedValue convertedvalue = FannedValueManager.getInstance().convertToValueInstance(value);

        switch (name) {
          case PARAMETER_Amplitude_X:
            AmplitudeX = convertedvalue;
            return true;

          case PARAMETER_Amplitude_Y:
            AmplitudeY = convertedvalue;
            return true;

          case "P":
            P = convertedvalue;
            return true;

          case FREQUENCY:
            Frequency = convertedvalue;
            return true;

          case INDEXROTATION:
            Index = convertedvalue;
            return true;

          case PHASE:
            Phase = convertedvalue;
            return true;

          case PARAMETER_RotationFrequency:
            RotationFrequency = convertedvalue;
            return true;

          case "Q":
            Q = convertedvalue;
            return true;
        }
      }

      return base.setParameterInternal(name, value);
    }

    /// <summary>
    /// Names that match no case leave result null, which is still passed to the container
    /// conversion.
    /// </summary>
    protected override Object getParameterInternal(string name) {
      object result = null;
      switch (name) {
        case PARAMETER_Amplitude_X:
          result = AmplitudeX;
          break;

        case PARAMETER_Amplitude_Y:
          result = AmplitudeY;
          break;

        case "P":
          result = P;
          break;

        case FREQUENCY:
          result = Frequency;
          break;

        case INDEXROTATION:
          result = Index;
          break;

        case PHASE:
          result = Phase;
          break;

        case PARAMETER_RotationFrequency:
          result = RotationFrequency;
          break;

        case "Q":
          result = Q;
          break;

        // Movingtype is returned as is, without the container conversion.
        case "Movingtype":
          return Movingtype;
      }

      return FannedValueManager.getInstance().convertToContainerInstance(result, Lumos.GUI.UICustomization.EUiValueType.Unset);
    }


    protected override void SetInitialValuesFromUsingContext() {
      base.SetInitialValuesFromUsingContext();

      // Amplitudes are derived only from Position properties that have filter bounds.
      if (UsingPropertyContext.ValueType != typeof(Position) || !UsingPropertyContext.HasFilterBounds)
        return;

      var unPropertyValue = (Position)UsingPropertyContext.UpperBound;
      var loPropertyValue = (Position)UsingPropertyContext.LowerBound;

      // Each amplitude is half the bound range; pan bounds of -270..270 give 270.
      setUsingTypeParameter(PARAMETER_Amplitude_X, (unPropertyValue.Pan - loPropertyValue.Pan) / 2.0);
      setUsingTypeParameter(PARAMETER_Amplitude_Y, (unPropertyValue.Tilt - loPropertyValue.Tilt) / 2.0);
    }

    public override double PeriodicTime {
      get {
        double periodictime;
        int P_limited = PLimited;
        int Q_limited = QLimited;
        try {
          // One pass takes 1000/Frequency ms; when P is a multiple of Q it is stretched by P/Q,
          // e.g. 10000 ms becomes 30000 ms for P=6, Q=2.
          periodictime = (1000.0 / FannedValueManager.ToDouble(Frequency, "Hz"));
          if (P_limited % Q_limited == 0) { // macht nur Sinn wenn p w.r.t q als teiler mit rest aufgeht
            periodictime = (periodictime * P_limited) / Q_limited;
          }

          return periodictime;
        }
        catch {
          return 0;
        }
      }
    }

    /// <summary>
    /// The time spent on each edge when all edges take the same time.
    /// </summary>
    public double SideDuration => PeriodicTime / Pointlist.Length;

  }
}
