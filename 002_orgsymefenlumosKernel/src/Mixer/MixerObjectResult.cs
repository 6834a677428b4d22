/*
 * Holds an immutable absolute half and relative half of a mixer result, each with a value, a
 * mixable and a fade percent; only the absolute half has a mixer mode. FromValue files a value
 * under one half. The Set methods and Merge build new instances, and JoinRelativeValue folds the
 * relative half into the absolute one.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.PropertyValue.Dimm;

namespace org.symefen.lumos.Kernel.Mixer
{
	public struct MixerObjectResult
	{
		public readonly IPropertyValue AbsValue;
		public readonly IPropertyValue RelValue;

		public readonly IMixable AbsMixable;
		public readonly IMixable RelMixable;
		public readonly EMixerMode? AbsMixerMode;
		public readonly double? AbsFadePercent;
		public readonly double? RelFadePercent;


		public MixerObjectResult(IPropertyValue absValue = null, IPropertyValue relValue = null, IMixable absMixable = null, IMixable relMixable = null, EMixerMode? absMixerMode = null, double? absFadePercent = null, double? relFadePercent = null)
		{
			AbsValue = absValue;
			RelValue = relValue;
			AbsMixable = absMixable;
			RelMixable = relMixable;
			AbsMixerMode = absMixerMode;
			AbsFadePercent = absFadePercent;
			RelFadePercent = relFadePercent;
		}


		public static MixerObjectResult FromValue(IPropertyValue value, IMixable mixable, EMixerMode mode, double fadePercent)
		{
			// A relative value gets no mixer mode, so the mode argument is used only for absolute
			// values.
			return value.IsRelativeValue ? new MixerObjectResult(relValue: value, relMixable: mixable, relFadePercent: fadePercent) : new MixerObjectResult(absValue: value, absMixable: mixable, absMixerMode: mode, absFadePercent: fadePercent);
		}

		public MixerObjectResult SetAbsValue(IPropertyValue propertyValue)
		{
			return new MixerObjectResult(propertyValue, RelValue, AbsMixable, RelMixable, AbsMixerMode, AbsFadePercent, RelFadePercent);
		}

		public MixerObjectResult SetRelValue(IPropertyValue propertyValue)
		{
			return new MixerObjectResult(AbsValue, propertyValue, AbsMixable, RelMixable, AbsMixerMode, AbsFadePercent, RelFadePercent);
		}

		public MixerObjectResult JoinRelativeValue(IPropertyValueDimmer dimmer)
		{
			if (RelValue == null)
				return this;

			if (AbsValue == null)
				return new MixerObjectResult(absValue: RelValue, absMixable: RelMixable, absFadePercent: RelFadePercent);

			// If joining isn't possible here, or addRelativeValue fails below, this result is
			// returned unchanged, relative half included.
			if(!AbsValue.Type.AddRelativePossible)
				return this;

			var absClone = AbsValue.flatClone();
			// Missing fade percentages count as 1. The returned result holds only the joined
			// value, so the relative half is dropped.
			var absFade = AbsFadePercent ?? 1d;
			var relFade = RelFadePercent ?? 1d;
			if (!absClone.addRelativeValue(RelValue, relFade))
				return this;

			return FromValue(absClone, AbsMixable, AbsMixerMode.GetValueOrDefault(), absFade);
		}

		public MixerObjectResult Merge(MixerObjectResult b)
		{
			// Each field of b wins when it is set, so merging an absolute-only result with a
			// relative-only b yields both halves.
			return new MixerObjectResult(b.AbsValue ?? AbsValue, b.RelValue ?? RelValue, (b.AbsMixable ?? AbsMixable), (b.RelMixable ?? RelMixable), b.AbsMixerMode ?? AbsMixerMode, b.AbsFadePercent ?? AbsFadePercent, b.RelFadePercent ?? RelFadePercent);

		}
	}
	
}
