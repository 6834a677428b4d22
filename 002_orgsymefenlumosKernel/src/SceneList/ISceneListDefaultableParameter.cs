/*
 * Exposes read-only defaults for a scene list, mostly as pairs: an ESceneListDefaultSource
 * property followed by the value it belongs to. The pairs cover trigger, name, fade and fade-down
 * times, delay and delay-down times, active, autoprepare, take-fades and comment. LastUsedUpdate
 * and MixerMode stand alone, with no source property.
 */
using org.symefen.lumos.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Scene.Trigger;

namespace org.symefen.lumos.Kernel.SceneList {
	public interface ISceneListDefaultableParameter : IGUISceneListDefaultableParameter {
		/// <summary>
		/// Get-only here; ISceneList redeclares both with setters.
		/// </summary>
		ELastUsedUpdate LastUsedUpdate { get; }
		Mixer.EMixerMode MixerMode { get; }

		ESceneListDefaultSource DefaultTriggerSource { get; }
		TriggerValue DefaultTrigger { get; }

		ESceneListDefaultSource DefaultNameSource { get; }
		string DefaultName { get; }

		ESceneListDefaultSource DefaultFadeTimeSource { get; }
		IFannedValue DefaultFadeTime { get; }
		ESceneListDefaultSource DefaultFadeDownTimeSource { get; }
		IFannedValue DefaultFadeDownTime { get; }

		ESceneListDefaultSource DefaultDelayTimeSource { get; }
		IFannedValue DefaultDelayTime { get; }
		ESceneListDefaultSource DefaultDelayDownTimeSource { get; }
		IFannedValue DefaultDelayDownTime { get; }

		ESceneListDefaultSource DefaultActiveSource { get; }
		bool DefaultActive { get; }

		ESceneListDefaultSource DefaultAutoprepareSource { get; }
		bool DefaultAutoprepare { get; }

		ESceneListDefaultSource DefaultTakeFadesSource { get; }
		bool DefaultTakeFades { get; }

		ESceneListDefaultSource DefaultCommentSource { get; }
		string DefaultComment { get; }
	}
}
