/*
 * Creates a scene trigger from a given Type.
 */
using System;

namespace org.symefen.lumos.Kernel.Scene.Trigger {
    public interface ITriggerFactory{
        ISceneTrigger CreateTrigger(Type type);
    }
}
