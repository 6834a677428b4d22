using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using System;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
   /// <summary>
   /// What happened to a dependency block, passed to informBlock.
   /// </summary>
   public enum EBlockType
   {
      ADD = 0,
      RELEASE = 1,
      CHANGE = 2,
      UPDATE_TIMESTAMP = 3
   };

   /// <summary>
   /// Byte width of a value: coarse DMX, then fine, ultra and ultrafine.
   /// </summary>
   public enum EDMXRangeType
   {
      DMX = 0,
      FINE = 1,
      ULTRA = 2,
      ULTRAFINE = 3
   };

   /// <summary>
   /// Values are spaced apart and not in declaration order, so code that compares them should use
   /// these numbers.
   /// </summary>
   public enum EDependencyBlockType
   {
      BY_TIMESTAMP = 20,
      BELOW_TIMESTAMP = 10,
      SINGLE = 0,
      EXCLUSIVE = 30,
      // loses against every other block (support channels following a DMX parent)
      NONE = -10
   };

   public enum EHandlerValueType
   {
      ALL = 0,
      POSSIBLE = 1
   };

   /// <summary>
   /// BOTH is MIN | MAX.
   /// </summary>
   [Flags]
   public enum EUserDefinedValueType
   {
      NONE = 0,
      MIN = 1,
      MAX = 2,
      BOTH = 3
   };

   /// <summary>
   /// RANGE and VALUE can be combined.
   /// </summary>
   [Flags]
   public enum EValueChangeType
   {
      NONE = 0,
      RANGE = 1,
      VALUE = 2
   };

   [Flags]
   public enum EValueOptions
   {
      NONE = 0,
      INVERT = 1
   };

   /// <summary>
   /// Define what is done with a property that has no p:value element for a state
   /// </summary>
   public enum EZeroValueHandling
   {
      // will be set to 0 if another handler writes values in the same byterange
      NORMAL = 20,
      // will be set to 0 and will block byterange from other handlers
      BLOCKING = 30,
      // will be set to 0 and will block byterange from other handlers, not changeable by the user
      RELEASE = 31
   };
}
