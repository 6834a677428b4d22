using System;
using org.symefen.lumos.Kernel.Scene;

namespace org.symefen.lumos.src.Kernel.Scene
{
	/// <summary>
	/// Wraps real time timestamp as decorator and makes real time beat driven
	/// </summary>
	public class RealtimeTimestampBeatDecorator : IRealtimeTimestamp
	{
		/// <summary>
		/// Every member except RealTimestampMillisecondsDelta passes straight through to this
		/// instance.
		/// </summary>
		private readonly IRealtimeTimestamp _member;

		/// <summary>
		/// Creates RealtimeTimestampBeatDecorator for member
		/// </summary>
		/// <param name='member'>
		/// Real time timestamp instance which should act driven by beat durations
		/// </param>
		public RealtimeTimestampBeatDecorator(IRealtimeTimestamp member) {
			// Null is rejected at construction so the delegating members never have to check.
			if (member == null) throw new ArgumentNullException("member");
			_member = member;
		}
		
		/// <see cref="org.symefen.lumos.Kernel.Scene.IRealtimeTimestamp.initialize"/>
		public void initialize()
		{
			_member.initialize();
		}

		/// <see cref="org.symefen.lumos.Kernel.Scene.IRealtimeTimestamp.TriggerBeat"/>
		public void TriggerBeat()
		{
			_member.TriggerBeat();
		}

		/// <see cref="org.symefen.lumos.Kernel.Scene.IRealtimeTimestamp.TriggerStyle"/>
		public EBeatTriggerStyle TriggerStyle {
			get {
				return _member.TriggerStyle;
			}
			set {
				_member.TriggerStyle = value;
			}
		}

		/// <see cref="org.symefen.lumos.Kernel.Scene.IRealtimeTimestamp.TimestampFactor"/>
		public double TimestampFactor {
			get {
				return _member.TimestampFactor;
			}
			set {
				_member.TimestampFactor = value;
			}
		}

		/// <see cref="org.symefen.lumos.Kernel.Scene.IRealtimeTimestamp.RealTimestampFactor"/>
		public double RealTimestampFactor {
			get {
				return _member.RealTimestampFactor;
			}
			set {
				_member.RealTimestampFactor = value;
			}
		}

		/// <see cref="org.symefen.lumos.Kernel.Scene.IRealtimeTimestamp.Timestamp100NanosecondsDelta"/>
		public long Timestamp100NanosecondsDelta {
			get {
				return _member.Timestamp100NanosecondsDelta;
			}
		}

		/// <see cref="org.symefen.lumos.Kernel.Scene.IRealtimeTimestamp.TimestampMilliseconds"/>
		public long TimestampMilliseconds {
			get {
				return _member.TimestampMilliseconds;
			}
		}

		/// <see cref="org.symefen.lumos.Kernel.Scene.IRealtimeTimestamp.TimestampMillisecondsDelta"/>
		public long TimestampMillisecondsDelta {
			get {
				return _member.TimestampMillisecondsDelta;
			}
		}

		/// <see cref="org.symefen.lumos.Kernel.Scene.IRealtimeTimestamp.Stopped"/>
		public bool Stopped {
			get {
				return _member.Stopped;
			}
			set {
				_member.Stopped = value;
			}
		}

		/// <see cref="org.symefen.lumos.Kernel.Scene.IRealtimeTimestamp.RealTimestampMillisecondsDelta"/>
		public long RealTimestampMillisecondsDelta {
			get {
				// When the trigger style is anything other than BEAT_OFF, the real delta reports
				// the beat delta, so callers run on beat time.
				return TriggerStyle == EBeatTriggerStyle.BEAT_OFF ? _member.RealTimestampMillisecondsDelta : _member.BeatTimestampMillisecondsDelta;
			}
		}

		/// <see cref="org.symefen.lumos.Kernel.Scene.IRealtimeTimestamp.BeatTimestampMillisecondsDelta"/>
		public long BeatTimestampMillisecondsDelta {
			get {
				return _member.BeatTimestampMillisecondsDelta;
			}
		}
	}
}
