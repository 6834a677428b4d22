/*
 * Declares an item with an ID and name that reports its draw in watts and raises
 * ConsumptionChanged.
 */
using org.symefen.lumos.Kernel.Naming;
using System;

namespace org.symefen.lumos.Kernel.Electricity
{
   public interface IElectricityConsumer
   {
      event EventHandler ConsumptionChanged;

      string ID { get; }

      string Name { get; }

      double ConsumptionInWatts { get; }
   }
}
