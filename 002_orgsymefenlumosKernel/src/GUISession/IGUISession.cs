using org.symefen.lumos.Kernel.Devices;

namespace org.symefen.lumos.Kernel.GUISession
{
   /// <summary>
   /// The part of a session its GUI or another remote program (OSC, the input graph) uses.
   /// </summary>
   public interface IGUISession
   {
      string Name { get; }

      IGUIDeviceGroup SelectedDeviceGroup { get; }

      /// <summary>
      /// While set, the session's selected device group is highlighted.
      /// </summary>
      bool Highlight { get; set; }

      /// <summary>
      /// Sets a value of a device group's property in the session's programmer; relative adds it
      /// to the current value.
      /// </summary>
      void setProgrammerValue(string deviceGroupID, string propID, object value, bool relative);
   }
}
