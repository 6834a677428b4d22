/*
 * Exposes one shared macroboard manager instance built on AbstractMacroBoardManager, wiring it to
 * the kernel's input manager and net manager singletons. Its initialize runs the base manager
 * setup first and then loads connected boards, while shutdown only delegates to the base shutdown.
 * It declares InputManager as its single dependency, and it reports initialization state through
 * the base class.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.Input.Macroboard;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.Kernel.Log;
using org.symefen.lumos.Kernel.Net;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.Input.Macroboard
{
    public class MacroBoardManager : AbstractMacroBoardManager, ILumosManager
    {
        private static readonly MacroBoardManager instance = new MacroBoardManager();

        protected override bool RunDMXDudeReceiver
        {
            get { return true; }
        }

        public static MacroBoardManager getInstance()
        {
            return instance;
        }

        protected override AbstractInputManager inputManager
        {
            get { return InputManager.getInstance() as AbstractInputManager; }
        }

        protected override AbstractNetManager netManager
        {
            get { return KernelNetManager.getInstance() as AbstractNetManager; }
        }

        /// <summary>
        /// The new keyword hides any base initialize rather than overriding it, so this version
        /// only runs when called through this type; initializeManager runs before
        /// LoadConnectedBoards so boards load into a set-up manager.
        /// </summary>
        public new void initialize()
        {
            initializeManager();

            LoadConnectedBoards();
        }

        public new void shutdown()
        {
            shutdownManager();
        }

        /// <summary>
        /// Explicit interface member, reachable only through IManager, forwarding to the base
        /// IsInitialized.
        /// </summary>
        bool IManager.IsInitialized
        {
            get { return base.IsInitialized; }
        }


        public ReadOnlyCollection<Type> ManagerDependencies
        {
            get
            {
                // A fresh read-only list is built on every get, so callers never share or change
                // one stored copy.
                return new List<Type>
                {
                    typeof(InputManager)
                }.AsReadOnly();
            }
        }
        
    }
}
