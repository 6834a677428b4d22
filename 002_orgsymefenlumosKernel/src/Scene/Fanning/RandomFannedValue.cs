using System;
using System.Linq;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.PropertyType.Converter;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.Scene.Fanning
{
    /// <summary>
    /// For each fixture, picks a random value between two neighbouring stored values, per
    /// component.
    /// </summary>
    public class RandomFannedValue : ListFannedValue
    {

	    /// <summary>
	    /// One shared generator avoids seeding several instances with the same time; the lock
	    /// serialises access.
	    /// </summary>
	    static readonly Random _rng = new Random();


        public RandomFannedValue()
        {
        }

  public RandomFannedValue(string op, object[] paras)
  {
      if (op == null) throw new ArgumentException("Operator can not be null!", "op");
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
	
	  var oo = FannedValues;
	  // The type of the first value decides the converter used for every value.
	  Type t = oo[0].GetType();
  	if (!ConverterManager.getInstance().SupportedTypes.Contains(t)) throw new UnsupportedConvertionException("Fanning not possible for that Type: " + t);

	  object[] vv = new object[count];
	  
	  var conv = ConverterManager.getInstance().getDefaultConverterInstance(t);
	
	  // More stored values than fixtures: fixture i draws between value i and value i+1, and value
	  // i+1 exists because i < count < oo.Count.
	  if (oo.Count > count) {
		  for (int i = 0; i < count; i++) {
			  TypeConverterContext scene = conv.convertToDoubleVector(oo[i]);
              TypeConverterContext targetScene = conv.convertToDoubleVector(oo[i + 1]);
			  double[] calc = new double[scene.Value.Length];
			  for (int j = 0; j < calc.Length; j++) {
				  // Equal components are kept as they are; otherwise the 0..1 random number is
				  // mapped onto the range between the two values.
				  calc[j] = (targetScene.Value[j] == scene.Value[j]) ? targetScene.Value[j] : NextDouble().RuleOfThree(1,0,targetScene.Value[j],scene.Value[j]);
			  }
              vv[i] = conv.convertFromDoubleVector(TypeConverterContext.FromTemplate(targetScene, calc));
		  }
	  } else if (oo.Count == count) {
          TypeConverterContext scene = conv.convertToDoubleVector(oo.First());
          TypeConverterContext targetScene = conv.convertToDoubleVector(oo.Last());
		  for (int i = 0; i < count; i++) {
			  double[] calc = new double[scene.Value.Length];
			  for (int j = 0; j < calc.Length; j++) {
				  calc[j] = (targetScene.Value[j] == scene.Value[j]) ? targetScene.Value[j] : NextDouble().RuleOfThree(1,0,targetScene.Value[j],scene.Value[j]);
			  }
               vv[i] = conv.convertFromDoubleVector(TypeConverterContext.FromTemplate(targetScene, calc));
		  }
	  } else {
		  int fFannDistance = oo.Count - 1;
		  // Fewer values than fixtures: fixtures are handed out over the gaps in blocks. Example:
		  // 3 values and 7 fixtures give 2 gaps with blocks of 4 and 3.
		  int fAnzFanning = (int) Math.Ceiling((double) count / fFannDistance);
		  int xxFanned = 0;
		  int iFrom = 1;
		  do{
			  int minFann = Math.Min(fAnzFanning,count - xxFanned);
              TypeConverterContext scene = conv.convertToDoubleVector(oo[iFrom - 1]);
              TypeConverterContext targetScene = conv.convertToDoubleVector(oo[iFrom]);
			  for (int i = 0; i < minFann; i++) {
				  double[] calc = new double[scene.Value.Length];
				  for (int j = 0; j < calc.Length; j++) {
					  calc[j] = (targetScene.Value[j] == scene.Value[j]) ? targetScene.Value[j] : NextDouble().RuleOfThree(1,0,targetScene.Value[j],scene.Value[j]);
				  }
                  vv[xxFanned++] = conv.convertFromDoubleVector(TypeConverterContext.FromTemplate(targetScene,calc));
			  }
			  iFrom++;
		  }while(xxFanned < count);
          
	  }
	 return vv;
  }
}
}
