/*
 * Holds an ordered list of key values and spreads them over a requested number of fixtures, so the
 * first and last fixtures get the first and last keys and the rest are filled in between.
 * getFannedValues picks the path. Short cases return stored values directly. If both endpoints ask
 * for IFanningSupport, the values fill the gaps with their own fannTo. Any other type is turned
 * into double vectors by the ConverterManager's default converter and interpolated piecewise
 * linearly. The list is filled through ListFannedValue.ClearCheckAndAdd and is only read here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.PropertyType.Converter;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.Scene.Fanning
{
    public class LinearFannedValue :  ListFannedValue
    {

	    private static readonly ILumosLog log = LumosLogger.getInstance(typeof(LinearFannedValue));

        public LinearFannedValue()
        {
        }

  /// <summary>
  /// Operator '&gt;' keeps the given order and '&lt;' stores the values reversed. Any other
  /// operator, a null operator or fewer than two values throws ArgumentException.
  /// </summary>
  public LinearFannedValue(string op, object[] paras)
  {
            if (op == null) throw new ArgumentException("Operator can not be null!", "op");
            if (LumosTools.Empty(paras) || LumosTools.LessThen(LumosTools.NotNull(paras), 2, false))
                throw new ArgumentException("Paras.length must be >= 2!", "paras");
            if (op.Equals(">")) ClearCheckAndAdd(LumosTools.NotNull(paras),false);
            else if (op.Equals("<"))  ClearCheckAndAdd(LumosTools.NotNull(paras),true);
            else throw new ArgumentException("Invalid Operator", "op");
  }
	
	

	 public override int ValuesCount {
            get { 
                // Two stored values that are equal count as one, so a fan from a value to itself
                // reports a count of 1.
                if (base.ValuesCount == 2 && FanningStart.Equals(FanningStop))
			        return 1;
		        else
			        return base.ValuesCount;
            }
         }

        protected Object FanningStart
        {
            get { return FannedValues[0]; }
        }

        protected Object FanningStop
        {
            get { return FannedValues[FannedValues.Count - 1]; }
        }

	    public override object[] getFannedValues(int count) {
		    if (count <= 0) throw new ValueOutOfRangeException("Count is lower or equal to 0.", count);
		
		    // Short cases need no interpolation: one fixture gets the start, two get start and
		    // stop, and a count equal to the stored count returns the stored values unchanged.
		    if (count == 1)
			    return new[] {FanningStart};
		    if (count == 2)
			    return new[] {FanningStart, FanningStop};
		    if (count == FannedValues.Count)
			    return FannedValues.ToArray();

            IFanningSupport start = FanningStart as IFanningSupport;
            IFanningSupport stop = FanningStop as IFanningSupport;
            // The support path is taken only when both endpoints implement IFanningSupport and
            // both set SupportNeeded. Otherwise the start value's type must be one that the
            // ConverterManager supports.
            Boolean supportfound = start != null && stop != null && start.SupportNeeded && stop.SupportNeeded;

            if (supportfound) return getIFanningSupportFannedValues(count);
            if (!ConverterManager.getInstance().SupportedTypes.Contains(FanningStart.GetType()))
                throw new UnsupportedConvertionException("Fanning not possible for that Type: " + FanningStart.GetType());
            return getObjectFannedValues(count);
	    }

	    /// <summary>
	    /// Maps output position i to the fraction i/(count−1) of the whole fan and stored value k
	    /// to k/(n−1), then interpolates inside the stored segment that holds the output fraction.
	    /// </summary>
	    private object[] getObjectFannedValues(int count) {
		    object[] oo = new object[count];
		    oo[0] = FanningStart;
		    if (count > 1) {
			    oo[count - 1] = FanningStop;
			    if (count > 2) {
                    ReadOnlyCollection<object> objs = FannedValues;
                    IPropertyTypeConverter converter = ConverterManager.getInstance().getDefaultConverterInstance(FanningStart.GetType());
				    double countOO = 1.0 / (count - 1);
				    double countObjs = 1.0 / (objs.Count - 1);
				    int iObjs = 0;
				    double abvObjs = 0;
				    TypeConverterContext fanFrom = converter.convertToDoubleVector(objs[iObjs]);
				    TypeConverterContext fanTo = converter.convertToDoubleVector(objs[iObjs + 1]);
				    for (int i = 1; i < count - 1; i++) {
					    // Moves to the next stored segment once the output fraction passes the
					    // current segment's end. abvObjs adds up the fractions passed, so the
					    // position inside the new segment starts from zero; the do/while can pass
					    // several segments in one step.
					    if (i * countOO > ((iObjs + 1) * countObjs)) {
						    do {
							    abvObjs += countObjs;
						    } while (i * countOO > (++iObjs + 1) * countObjs);
						    fanFrom = converter.convertToDoubleVector(objs[iObjs]);
						    fanTo = converter.convertToDoubleVector(objs[iObjs + 1]);
						
					    }
					    double[] calc = new double[fanFrom.Value.Length];
					    for (int j = 0; j < calc.Length; j++) {
						    double toSub = fanTo.Value[j] - fanFrom.Value[j];
						    // Example: stored vectors [0], [10] and [20] with count 5 give countOO
						    // 0.25 and countObjs 0.5. At i = 3 the fraction passes 0.5, so the
						    // segment is 10→20 with abvObjs 0.5, and 10 + 10 × (0.75 − 0.5) / 0.5
						    // = 15. The full result is 0, 5, 10, 15, 20.
						    double bop = toSub * ((countOO * i - abvObjs) / countObjs);
						    calc[j] = fanFrom.Value[j] + bop;
					    }
					    // The value is rebuilt with the segment end's context as template and the
					    // interpolated components.
					    oo[i] = converter.convertFromDoubleVector(TypeConverterContext.FromTemplate(fanTo, calc));
                    }
                }
		    }
		    return oo;
	    }


	    /// <summary>
	    /// Fills the fan for values that do their own in-between stepping; the first and last slots
	    /// always keep the stored endpoints.
	    /// </summary>
	    private object[] getIFanningSupportFannedValues(int count) {
		    object[] oo = new Object[count];
		    oo[0] = FanningStart;
		    if (count > 1) {
			    oo[count - 1] = FanningStop;
			    if (count > 2) {
                    ReadOnlyCollection<object> objs = FannedValues;
				    // With more stored values than outputs, values are taken alternately from the
				    // front and the back: six stored values a–f and count 4 give a, b, e, f.
				    if (objs.Count >= count) {
					    for (int yyCount = 1, xxCount = 1; yyCount < count - 1; yyCount++) {
						    if (yyCount % 2 == 1) {
							    oo[xxCount] = objs[xxCount];
							    xxCount++;
						    } else {
							    oo[count - xxCount] = objs[objs.Count - xxCount];
						    }
					    }
				    } else {
					    List<IFanningSupport> fSupports = FannedValues.Cast<IFanningSupport>().ToList();
					
					    // Otherwise new values from fannTo are inserted into the gaps, at most
					    // distance1 per gap: 3 stored values and count 7 give 2 gaps and distance1
					    // = ceil(4 / 2) = 2.
					    int oldDistance1 = fSupports.Count - 1;
					    int distance1 = (int) Math.Ceiling((double) (count - fSupports.Count) / oldDistance1);

					    int iSucheIndex1 = 1;
					    bool swFromStart = false;
					    do {
						    // Each step inserts no more than the number still missing. Steps
						    // alternate between the gap counted iSucheIndex1 from the front and
						    // the one counted iSucheIndex1 from the back.
						    int anzFanning = Math.Min(distance1, (int) (count - fSupports.Count));

						    if (!swFromStart) {
							    IList<IFanningSupport> insert = ((object[]) fSupports[iSucheIndex1 - 1].fannTo(fSupports[iSucheIndex1], anzFanning)).Cast<IFanningSupport>().ToList();
							    fSupports.InsertRange(iSucheIndex1, insert);
						    } else {
							    IList<IFanningSupport> insert = ((object[]) fSupports[fSupports.Count - 1 - iSucheIndex1].fannTo(fSupports[fSupports.Count - iSucheIndex1], anzFanning)).Cast<IFanningSupport>().ToList();
							    fSupports.InsertRange(fSupports.Count - iSucheIndex1, insert);
							    // The index that both sides share moves on by distance1 + 1 only
							    // after the back-side step.
							    iSucheIndex1 += (distance1 + 1);
						    }
						    swFromStart = !swFromStart;
					    } while (fSupports.Count < count);
					    // The loop stops once the list holds at least count items. Only slots 1 to
					    // count−2 are copied, so any extra items are dropped and the ends stay the
					    // stored endpoints.
					    for (int i = 1; i < count - 1; i++) {
						    oo[i] = fSupports[i];
					    }
				    }
			    }
		    }
		    return oo;
	    }
	    public override string[] Operators => new[] { ">", "<" };
    }
}
