using System.Collections.Generic;
using System.Linq;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Fade;
using org.symefen.lumos.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
	/// <summary>
	/// Jede Implementierung filtert nur Radix Werte. Es wird immer ein key-frame (=Radix) errechnet. Die Inbetweens (Zwischenframes) werden linear berechnet.
	/// </summary>
	public abstract class AbstractFadeRxEffect : AbstractRxEffect
	{
	
		private long timeBackup;
		/// <summary>
		/// Radix Output for current Frame (key)
		/// </summary>
		private Radix radixBackup;
		/// <summary>
		/// Radix Output for next Frame (key)
		/// </summary>

		private Radix radixNext;

		private readonly IPropertyValueFader fader;
	
	
		/// <summary>
		/// Creates a new Filter
		/// </summary>
		protected AbstractFadeRxEffect(object speed, bool fade) : base(speed)
		{
			fader = new RadixFader();
			this.Fade = fade;
		}

		[UpdateParameter(true, false)]
		public bool Fade { get; set; }

		/// <returns> true on success (means that the output is not a backup). False if an error occurs and the output is a backup of the previous radix. </returns>
		protected abstract bool processRadix(Radix input, out Radix output);
	
		/// <summary>
		/// Factor applied to the speed. A factor below 1 results in a longer fade, a factor above 1 in a faster fade.
		/// </summary>
		protected virtual double SpeedFactor => 1;

		protected override IEnumerable<AttachableParameter> ParametersInternal
		{
			get
			{
				return base.ParametersInternal.Append(new AttachableParameter("Fade", null, typeof(bool)));
			}
		}

		protected override object getParameterInternal(string name)
		{
			if (name.Equals("Fade"))
			{
				return this.Fade;
			}
			return base.getParameterInternal(name);
		}

		protected override bool setParameterInternal(string name, object value)
		{
			if (name.Equals("Fade"))
			{
				if (value is bool)
				{
					this.Fade = (bool) value;
					return true;
				}
				return false;
			}
			return base.setParameterInternal(name, value);
		}

		/// <summary>
		/// A backwards jump in time (for example a restart) pulls timeBackup back, otherwise no new
		/// key frame would be computed until time caught up again.
		/// </summary>
		protected sealed override bool processRadix(Radix input, out Radix output, long timeInMs)
		{
				ResetBackupOnSizeChange(input);
				if (timeInMs < timeBackup)
				{
					timeBackup = timeInMs;
				}

				if (!this.Fade || fader == null)
				{
					return processRadixNonFade(input, out output, timeInMs);
				}
				return processRadixFade(input, out output, timeInMs);
		}

		/// <summary>
		/// A cached key frame with a different ring layout cannot be faded or merged with the
		/// current input, so both caches are dropped and the timer restarts.
		/// </summary>
		private void ResetBackupOnSizeChange(Radix input)
		{
			if (radixBackup != null && 
				(!radixBackup.RingSegments.EqualsContent(input.RingSegments)))
			{
				radixBackup = null;
				timeBackup = 0;
			}
			if (radixNext != null && 
				(!radixNext.RingSegments.EqualsContent(input.RingSegments)))
			{
				radixNext = null;
				timeBackup = 0;
			}
		}

		private bool processRadixFade(Radix input, out Radix output, long timeInMs)
		{
			// Milliseconds per key frame. Example: Speed 2 Hz with factor 1 gives 500 ms; Speed 0
			// gives infinity, so no new frame is ever computed after the first.
			double speedFactor = 1000 / (FannedValueManager.ToDouble(Speed, "Hz") * SpeedFactor);

			if (timeInMs >= timeBackup + speedFactor)
			{
				timeBackup = timeInMs;
				// Advance the pair: the old next frame becomes the start, and only the first time
				// is the start computed fresh.
				if (radixNext != null)
				{
					radixBackup = radixNext;
				}
				else
				{
					processRadix(input, out radixBackup);
				}
				if (processRadix(input, out output))
				{
					radixNext = output;
				}
				// At the key moment the start frame is shown, so the fade begins exactly at
				// radixBackup.
				output = radixBackup;
				return true;
			}
			if (radixBackup != null && radixNext != null)
			{
				// Progress runs from 0 to just under 1 across one period. Example: 250 ms into a
				// 500 ms period gives 0.5.
				double progress = (timeInMs - timeBackup) / speedFactor;
				output = (Radix) fader.fade(radixBackup, radixNext, progress);
				return true;
			}
			output = input;
			return false;
		}

		private bool processRadixNonFade(Radix input, out Radix output, long timeInMs)
		{
			double speedFactor = 1000 / (FannedValueManager.ToDouble(Speed, "Hz") * SpeedFactor);

			if (timeInMs >= timeBackup + speedFactor)
			{
				timeBackup = timeInMs;
				// On failure, output stays whatever processRadix set and the caches keep the
				// previous frame.
				if (processRadix(input, out output))
				{
					radixBackup = radixNext = output;
				}
				return true;
			}
			if (radixBackup != null)
			{
				output = radixBackup;
				return true;
			}
			output = input;
			return false;
		}
	
		/// <summary>
		/// Erstellt einen Clone
		/// </summary>
		/// <returns> ein Clone der Parameter dieser Instanz </returns>
		protected sealed override AbstractRxEffect cloneAbstractRxEffect()
		{
			AbstractFadeRxEffect clone = cloneAbstractFadeRxEffect();
			clone.Fade = this.Fade;
			return clone;
		}

		protected abstract AbstractFadeRxEffect cloneAbstractFadeRxEffect();
	}
}
