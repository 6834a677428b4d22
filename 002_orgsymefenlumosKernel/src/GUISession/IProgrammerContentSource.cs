/*
 * Declares a disposable content source refreshed by Update with a session name and a
 * ProgrammerFilterPredicate, exposing a Valid flag and raising PropertyChanged.
 */
using LumosLIB.GUI.Windows.Programmer;
using org.symefen.lumos.Kernel.Naming;
using System;

namespace org.symefen.lumos.Kernel.GUISession
{
   public interface IProgrammerContentSource : IDisposable
   {
      event PropertyChangedEvent PropertyChanged;

      bool Valid { get; }

      void Update(string sessionName, ProgrammerFilterPredicate predicate);
   }
}
