/*
 * Describes the numeric range a value may take as a tree. Each leaf holds min, max and the
 * severity reported when a value falls outside, and & and | join nodes under AND or OR parents.
 * IsSupported walks the tree: an AND node returns its children's worst severity and an OR node
 * their best.
 */
using System;
using System.Linq;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.HAL.Handler {
  
  public class SupportedRanges {
    private readonly double? _min = null;
    private readonly double? _max = null;
    private readonly ESeveraty _severaty = ESeveraty.NONE;
    private readonly EOperator _op = EOperator.NONE;
    private readonly System.Collections.Generic.List<SupportedRanges> _children = new System.Collections.Generic.List<SupportedRanges>();

    public SupportedRanges(double min, double max, ESeveraty severaty){
      // NONE means the value is supported, so a leaf must carry a real severity.
      if(severaty == ESeveraty.NONE) throw new System.ArgumentException("severaty cant be NONE");
      _min = min;
      _max = max;
      _severaty = severaty;
    }

    private SupportedRanges(EOperator op) {
      _op = op;
    }

    public double? Min { get { return _min; } }
    public double? Max { get { return _max; } }

    public static SupportedRanges CreateError(double min, double max) {
      return new SupportedRanges(min, max, ESeveraty.ERROR);
    }

    public static SupportedRanges CreateWarn(double min, double max){
      return new SupportedRanges(min, max, ESeveraty.WARN);
    }

    public static SupportedRanges CreateInfo(double min, double max) {
      return new SupportedRanges(min, max, ESeveraty.INFO);
    }

    public static SupportedRanges CreateDebug(double min, double max) {
      return new SupportedRanges(min, max, ESeveraty.DEBUG);
    }

    /// <summary>
    /// For a composite it gives the highest child severity under AND and the lowest under OR,
    /// ranked in ESeveraty order with NONE lowest.
    /// </summary>
    public ESeveraty Severaty {
      get{
        switch(_op){
          case EOperator.NONE: 
            return _severaty;
          case EOperator.AND:
            if (LumosTools.Empty(_children)) return _severaty;
            return _children.Max(c => c.Severaty);
          case EOperator.OR:
            if (LumosTools.Empty(_children)) return _severaty;
            return _children.Min(c => c.Severaty);
        }
        return _severaty;
      }
    }

    /// <summary>
    /// Example with CreateWarn(0,10) | CreateError(5,20): 7 gives NONE, 15 gives min(WARN, NONE) =
    /// NONE, and 25 gives min(WARN, ERROR) = WARN; with &amp; instead, 15 gives WARN.
    /// </summary>
    public ESeveraty IsSupported(double value) {
      switch(_op){
        case EOperator.NONE:
          // Null bounds fall back to 0 and 100.
          if (value.Between(_min ?? 0, _max ?? 100)) return ESeveraty.NONE;
          return _severaty;
        case EOperator.AND:
          if (LumosTools.Empty(_children)) return ESeveraty.NONE;
          return _children.Max(c => c.IsSupported(value));
        case EOperator.OR:
          if (LumosTools.Empty(_children)) return ESeveraty.NONE;
          return _children.Min(c => c.IsSupported(value));
      }
      return ESeveraty.NONE;
    }

    /// <summary>
    /// If either operand is already an AND node, the other is appended to it and that operand is
    /// returned, so the existing object changes in place; otherwise a new AND node wraps both.
    /// </summary>
    public static SupportedRanges And(SupportedRanges a, SupportedRanges b) {
      if (a._op == EOperator.AND) {
        a._children.Add(b);
        return a;
      }
      if (b._op == EOperator.AND) {
        b._children.Add(a);
        return b;
      }
      var c = new SupportedRanges(EOperator.AND);
      c._children.Add(a);
      c._children.Add(b);
      return c;
    }

    /// <summary>
    /// Works like And, but for OR nodes.
    /// </summary>
    public static SupportedRanges Or(SupportedRanges a, SupportedRanges b) {
      if (a._op == EOperator.OR) {
        a._children.Add(b);
        return a;
      }
      if (b._op == EOperator.OR) {
        b._children.Add(a);
        return b;
      }
      var c = new SupportedRanges(EOperator.OR);
      c._children.Add(a);
      c._children.Add(b);
      return c;
    }

    public static SupportedRanges operator |(SupportedRanges a, SupportedRanges b) {
      return Or(a, b);
    }

    public static SupportedRanges operator &(SupportedRanges a, SupportedRanges b) {
      return And(a, b);
    }

    /// <summary>
    /// The values are declared in ascending order, so Max and Min over children pick the worst and
    /// best severity.
    /// </summary>
    public enum ESeveraty{
      NONE,
      DEBUG,
      INFO,
      WARN,
      ERROR
    }

    private enum EOperator{
      NONE,
      AND,
      OR
    }
  }
}
