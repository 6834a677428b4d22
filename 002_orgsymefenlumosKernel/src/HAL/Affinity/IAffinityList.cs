/*
 * Declares two internal contracts. One is a saveable list mapping affine objects of type T to a
 * percentage value for one reference object, with reordering. The other is a crosscorrelation
 * worker that is set up with loaded gobo images and a repository, then given a status object to
 * run.
 */
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Resource;
using System.Collections.Generic;
using System.Drawing;

namespace org.symefen.lumos.Kernel.HAL.Affinity
{
   internal interface IAffinityList<T> : ILumosSaveable where T : class, IEnumObject
   {
      T ReferenceObject { get; }

      void addAffineObject(T item, double percentageValue);

      T getAffineObject(IEnumerable<T> possibleObjects);

      Dictionary<T, double> AffineObjects { get; }

      void moveObject(string objectID, int newPosition);

      void resetOrder();
   }

   internal interface ICrosscorrelation
   {
      void Init(IReadOnlyDictionary<Gobo, Image> loadedGobos, CorrelationRepository repo);

      void DoCorrelation(CorrelationStatus status);
   }
}
