/*
 * Gives each fixture a random value between neighbouring stored values. The default converter from
 * the ConverterManager turns them into double vectors, and each differing component is drawn
 * separately. Which pair of stored values a fixture draws between depends on whether there are
 * more stored values than fixtures, as many, or fewer.
 */
using System;
using System.Linq;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.PropertyType.Converter;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.Scene.Fanning
{
    public class RandomFannedValue : ListFannedValue
    {

	    /// <summary>
	    /// One generator shared by all instances; NextDouble locks it because Random is not
	    /// thread-safe.
	    /// </summary>
	    static readonly Random _rng = new Random();


        public RandomFannedValue()
        {
        }

  public RandomFannedValue(string op, object[] paras)
  {
      if (op == null) throw new ArgumentException("Operator can not be null!", "op");
      // Accepts only '?', with at least two values.
      if (LumosTools.Empty(paras) || LumosTools.LessThen(LumosTools.NotNull(paras),2,false))
          throw new ArgumentException("Paras.length must have size >= 2", "paras");
      if (op.Equals("?")) ClearCheckAndAdd(LumosTools.NotNull(paras),false);
      else throw new ArgumentException("Invalid Operator", "op");      
  }

  public override string[] Operators => new[] { "?" };

  static double NextDouble(){
		lock(_rng)
			return _rng.NextDouble();
	}

  public override object[] getFannedValues(int count) {
	  if (count <= 0) throw new ValueOutOfRangeException("Count is lower or equal to 0.", count);
	
	  var values = FannedValues;
	  // The first stored value's type picks the converter, and all stored values are converted
	  // with it.
	  Type t = values[0].GetType();
  	if (!ConverterManager.getInstance().SupportedTypes.Contains(t)) throw new UnsupportedConvertionException("Fanning not possible for that Type: " + t);

	  object[] vv = new object[count];
	  
	  var conv = ConverterManager.getInstance().getDefaultConverterInstance(t);
	
	  // More stored values than fixtures: fixture i draws between value i and value i+1, and value
	  // i+1 exists because i < count < values.Count.
	  if (values.Count > count) {
		  for (int i = 0; i < count; i++) {
			  TypeConverterContext fromValue = conv.convertToDoubleVector(values[i]);
              TypeConverterContext toValue = conv.convertToDoubleVector(values[i + 1]);
			  double[] calc = new double[fromValue.Value.Length];
			  for (int j = 0; j < calc.Length; j++) {
				  // Components that are equal at both ends are copied without a draw; the others
				  // take a random fraction scaled by RuleOfThree with the two component values.
				  calc[j] = (toValue.Value[j] == fromValue.Value[j]) ? toValue.Value[j] : NextDouble().RuleOfThree(1,0,toValue.Value[j],fromValue.Value[j]);
			  }
              vv[i] = conv.convertFromDoubleVector(TypeConverterContext.FromTemplate(toValue, calc));
		  }
	  } else if (values.Count == count) {
          // With as many values as fixtures, every fixture draws across the whole range from the
          // first value to the last.
          TypeConverterContext fromValue = conv.convertToDoubleVector(values.First());
          TypeConverterContext toValue = conv.convertToDoubleVector(values.Last());
		  for (int i = 0; i < count; i++) {
			  double[] calc = new double[fromValue.Value.Length];
			  for (int j = 0; j < calc.Length; j++) {
				  calc[j] = (toValue.Value[j] == fromValue.Value[j]) ? toValue.Value[j] : NextDouble().RuleOfThree(1,0,toValue.Value[j],fromValue.Value[j]);
			  }
               vv[i] = conv.convertFromDoubleVector(TypeConverterContext.FromTemplate(toValue, calc));
		  }
	  } else {
		  int fFannDistance = values.Count - 1;
		  // With fewer values, each gap serves up to fAnzFanning fixtures: 3 values and count 5
		  // give 2 gaps and ceil(5 / 2) = 3, so fixtures 0–2 draw between values 0 and 1 and
		  // fixtures 3–4 between values 1 and 2. Since fAnzFanning × gaps ≥ count, iFrom never
		  // passes the last value.
		  int fAnzFanning = (int) Math.Ceiling((double) count / fFannDistance);
		  int xxFanned = 0;
		  int iFrom = 1;
		  do{
			  int minFann = Math.Min(fAnzFanning,count - xxFanned);
              TypeConverterContext fromValue = conv.convertToDoubleVector(values[iFrom - 1]);
              TypeConverterContext toValue = conv.convertToDoubleVector(values[iFrom]);
			  for (int i = 0; i < minFann; i++) {
				  double[] calc = new double[fromValue.Value.Length];
				  for (int j = 0; j < calc.Length; j++) {
					  calc[j] = (toValue.Value[j] == fromValue.Value[j]) ? toValue.Value[j] : NextDouble().RuleOfThree(1,0,toValue.Value[j],fromValue.Value[j]);
				  }
                  vv[xxFanned++] = conv.convertFromDoubleVector(TypeConverterContext.FromTemplate(toValue,calc));
			  }
			  iFrom++;
		  }while(xxFanned < count);
          
	  }
	 return vv;
  }
}
}
