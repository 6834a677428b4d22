/*
 * Declares a macro board manager that is also disposable and a project manager, and redeclares
 * Boards with new as a read-only collection of GUI boards.
 */
using log4net;
using LumosLIB.GUI.Windows.PropertyGrid;
using LumosLIB.Kernel;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.src.Kernel.Input.v2.GeneralInput;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using System;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.Input.Macroboard
{
    public interface IMacroBoardManager : IGUIMacroBoardManager, IDisposable, ILumosProjectManager
    {
        new IReadOnlyCollection<IGUIMacroBoard> Boards { get; }
    }
}
