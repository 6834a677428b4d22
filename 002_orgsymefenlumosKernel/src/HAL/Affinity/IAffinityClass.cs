/*
 * Declares a saveable affinity class tied to an AffinityType, with initialize and shutdown,
 * project loading at a given ELoadTime, and per-reference ordering of objects by ID.
 */
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using System;

namespace org.symefen.lumos.Kernel.HAL.Affinity
{
   public interface IAffinityClass : ILumosSaveable
   {
      Type AffinityType { get; }

      /// <summary>
      /// Generic over any reference type K, so one of possibleObjects can be returned for
      /// referenceObject without a compile-time tie to AffinityType.
      /// </summary>
      K getAffineObject<K>(K referenceObject, System.Collections.Generic.IEnumerable<K> possibleObjects) where K : class;

      // Initialization
      bool IsInitialized { get; }

      void initialize();

      void shutdown();

      void loadProject(LumosIOContext context, ELoadTime time);

      object lookupAffinityClass(string[] parts, int pointer);

      void moveObject(string referenceObjectID, string objectID, int newPosition);

      void resetOrder(string referenceObjectID);
   }
}
