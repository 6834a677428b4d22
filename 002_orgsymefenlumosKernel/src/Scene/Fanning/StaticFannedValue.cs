/*
 * A fan that yields one fixed value whatever count is asked for. It keeps its value in
 * LinearFannedValue's list and always asks that class for count 1, which returns the first stored
 * value. ValuesCount, ToString and ToObjectArray all follow that single value.
 */
using System;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.PropertyType.Converter;

namespace org.symefen.lumos.Kernel.Scene.Fanning
{
    public sealed class StaticFannedValue : LinearFannedValue
    {

  public StaticFannedValue() {
      
  }
        
  /// <summary>
  /// The single-value form passes an empty operator, the only kind, along with null, that this type
  /// accepts.
  /// </summary>
  public StaticFannedValue(object value) : this(string.Empty, new[] { value })
  {
  }

  public StaticFannedValue(string op, object[] paras) {
            if (!String.IsNullOrEmpty(op))
                throw new ArgumentException("Operator must be null or empty", "op");
            if (LumosTools.Empty(paras) || LumosTools.Empty(LumosTools.NotNull(paras)))
                throw new ArgumentException("Paras.length must have size >= 1", "paras");

            ClearCheckAndAdd(LumosTools.NotNull(paras),false);
	    }

        public override int ValuesCount
        {
            get { return 1; }

        }

        /// <summary>
        /// count is ignored, so a request for 5 fixtures still gets a one-element array.
        /// </summary>
        public override object[] getFannedValues(int count) {
		    return base.getFannedValues(1);	
	    }

        public override string ToString() 
        {
            object[] oo = getFannedValues(1);
            return oo[0].ToString();
        }

        public override string[] Operators => new[] { "" };

  public override object[] ToObjectArray() {
      object[] oo = getFannedValues(1);
       // The one-element result is passed on as is; any other length is logged and cut down to its
       // first element.
       if (oo.Length == 1) {
              return oo;
      } 
      log.Warn("For whatever reason call to getFannedValues(1) returned a not Size 1 Array!");
       return new[] { oo[0] };
  }

  private static readonly LumosLIB.Kernel.Log.ILumosLog log = LumosLIB.Kernel.Log.LumosLogger.getInstance(typeof(StaticFannedValue));
    }
}
