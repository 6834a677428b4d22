/*
 * Declares four HAL option enums; each member carries a T attribute from the LumosLIB I18n tools
 * holding the member's own name.
 */
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.HAL
{
   public enum ESharedWheelMode
   {
      [T("FreeUp")]
      FreeUp,
      [T("LTP")]
      LTP
   }

   public enum EColorwheelMode
   {
      [T("Independent")]
      Independent,
      [T("Merge")]
      Merge
   }

   public enum EFixedStrobeType
   {
      [T("Fixed")]
      Fixed,
      [T("Default")]
      Default,
      [T("Any")]
      Any
   }
   public enum ECorrelationCPUUsage
   {
      [T("GPU")]
      GPU,
      [T("Normal")]
      Normal,
      [T("Force")]
      Force
   }
}
