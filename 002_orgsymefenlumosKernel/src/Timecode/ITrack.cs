/*
 * Declares a timecode track with a parent ITimecode, change and action-node events, and the
 * processing methods processInitialize, processStart, proccessNextFrame and processStop.
 */
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Timecode.Tracks;
using LumosLIB.Kernel;
using System;

namespace org.symefen.lumos.Kernel.Timecode
{
	public interface ITrack : IGUITrack, ITrackDefaultableParameter
		, IGUITimecodeChild, ILookupable, IParameterable<TrackParameter>, IMessageProducer, ILumosSaveable, IProjectItem
	{
		event LumosMessageEvent OnTrackChanged;
		event EventHandler ActionNodeAdded;
		event EventHandler ActionNodeRemoved;
		event EventHandler ActionNodeChanged;

		bool RecordingDisabled { get; set; }
		ITimecode Parent { get; }
		void processInitialize();
		void processStart();
		/// <summary>
		/// Takes the tick as a long, the same type as ITimeSlot.NowTicks and this track's Duration.
		/// </summary>
		void proccessNextFrame(long tick);
		void processStop();

		#region properties
		uint Number { get; set; }
		string[] Childs { get; set; }
		/// <summary>
		/// TrackType and Duration are get-only, while Number, Childs and Name can be set.
		/// </summary>
		ETrackType TrackType { get; }
		string Name { get; set; }
		long Duration { get; }
		#endregion

		#region methods
		/***** GUI extras *****/

		object lookupTrack(string[] parts, int pointer);

		void registerTrack();
		void unregisterTrack();

		#endregion
	}
}
