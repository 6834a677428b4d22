/*
 * A scene holding a settable scene list reference and a settable EScenelistAction, in addition to
 * the scene container link that IScene already has.
 */
using System;

using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.SceneList;
using org.symefen.lumos.Kernel.Scene.Trigger;
using org.symefen.lumos.Kernel.Log;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Resource.Datastore;
using org.symefen.lumos.Kernel.Scene.Preset;
using org.symefen.lumos.Kernel.SceneList.ValuesStack;

namespace org.symefen.lumos.Kernel.Scene {
    public interface IScenelistScene : IScene {
        ISceneList Scenelist { get; set; }
        EScenelistAction Action { get; set; }
    }
}
