/*
 * Finds, among candidate gobos, the one that stands for a given gobo. getMatchingGobo screens out
 * null and open inputs, asks the affinity manager when the gobo has no numeric value, and
 * otherwise hands off to getNumericMatchingGobo. That method matches on gobo index plus wheel
 * index and, for gobos with no wheel index, falls back to caption checks. Whenever the result,
 * possibly null, differs from the input, it is logged at debug level.
 */
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.HAL.Affinity;
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
    public static class GoboTools
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(GoboTools));

        public static Gobo getMatchingGobo(Gobo g, IEnumerable<Gobo> possibleGobos)
        {
            // If either input is null, the result is null and nothing is logged.
            if (g == null || possibleGobos == null) return null;
            var input = g;

            var why = "Gobo Open";

            // An open gobo is returned unchanged, and since it equals the input nothing is logged.
            if (!g.IsOpen)
            {

                // The list is taken once and shared by the affinity lookup and the numeric search.
                var lpg = possibleGobos.ToListIfRequired();
                var numeric = true;

                if (!g.IsNumeric)
                {
                    //input gobo has no numeric value, try to get it via affinity manager
                    Gobo affine;
                    var state = AffinityManager.getInstance().getAffineObject(g, lpg, out affine);

                    switch (state)
                    {
                        // On NONE and INPUT, numeric stays true, so the numeric search still runs
                        // on the original gobo.
                        case AffinityManager.EAffineObjectType.NONE:
                            log.Warn("Unable to find Affinity Class for Gobo {0}. Correlation didn't process it.", g);
                            break;
                        case AffinityManager.EAffineObjectType.AFFINE:
                            why = "Affinity search";
                            g = affine;
                            // The affine gobo is the final answer; skipping the numeric search
                            // keeps it from being replaced.
                            numeric = false;
                            break;

                        case AffinityManager.EAffineObjectType.INPUT:
                            //nothing to do
                            break;
                        default:
                            log.Error("Unknown Result of AffinityManager: {0}", state);
                            break;
                    }

                }

                if (numeric)
                {
                    g = getNumericMatchingGobo(g, lpg);
                    why = "Numeric search";
                }
            }



            // The comparison also catches a null result, which is logged as "null".
            if (!Equals(input, g))
            {
                log.Debug("For Gobo {0}, {1} will be used, because: {2}.", input.ToString("D"),
                    g != null ? g.ToString("D") : "null",why
                    );

               
            }

            return g;
        }

        private static Gobo getNumericMatchingGobo(Gobo g, IList<Gobo> possibleGobos)
        {
            if (possibleGobos.Empty()) return null;

            // goboindex is the only important value. goboIndex +  wheelindex should be same, if not take 
            //wheelindex
            var goboWheel = g.GobowheelIndex == -1 ? g.SourceWheelIndex : g.GobowheelIndex;
            // The first pass needs the same gobo index and the effective wheel. For example,
            // GoboIndex 3 with GobowheelIndex -1 and SourceWheelIndex 1 looks for gobo 3 on wheel
            // 1.
            foreach (var gobo in possibleGobos)
                if (gobo.GoboIndex == g.GoboIndex && gobo.GobowheelIndex == goboWheel)
                {
                    return gobo;
                }

            //still nothing. 
            if (g.GobowheelIndex == -1)
            {
                //check goboIndex and caption
                foreach (var gobo in possibleGobos)
                    if (
                        gobo.GoboIndex == g.GoboIndex && Equals(gobo.Caption, g.Caption)
                        )
                    {
                        return gobo;
                    }

                //no gobo has the gobo index, take the first one with the same caption
                if (possibleGobos.All(c=>c.GoboIndex != g.GoboIndex))
                {
                    // This applies only when no candidate shares the gobo index: it takes the
                    // first caption match, or null if there is none.
                    return possibleGobos.FirstOrDefault(c => Equals(c.Caption, g.Caption));
                }

                // When Same holds for the candidates' wheel indices, the first candidate with the
                // same gobo index is taken whatever its caption.
                if (possibleGobos.Select(c=>c.GobowheelIndex).Same())
                {
                    return possibleGobos.FirstOrDefault(c => c.GoboIndex == g.GoboIndex);
                }
            }

            //no matching gobo found
            return null;
        }

    }
}
