/*
 * Declares a timecode made of tracks and markers, each exposed as a read-only collection and
 * edited through add, remove and move methods. Each of these methods has a single-item overload
 * and a sequence overload. Children of either kind can be fetched by string ID through the
 * indexer, typed as IGUITimecodeChild, which both ITrack and IMarker extend. Transport runs
 * through Play, Record, Break, Stop and Clear, and IsRecording has no setter.
 */
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using LumosLIB.Kernel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.Timecode
{
	public interface ITimecode : IGUITimecode, ITimecodeDefaultableParameter
		, ILookupable, IParameterable<TimecodeParameter>, ILumosSaveable, IProjectItem, IDisposable
	{
		#region properties
		uint Number { get; set; }
		bool IsRecording { get; }
		ReadOnlyCollection<ITrack> Tracks { get;  }
		ReadOnlyCollection<IMarker> Markers { get;  }
		IGUITimecodeChild this[string childID] { get; }
		#endregion

		#region methods
		bool containsTrack(ITrack track);
		bool containsMarker(IMarker marker);
		bool addTrack(ITrack track);
		bool addTrack(IEnumerable<ITrack> track);
		bool addMarker(IMarker marker);
		bool addMarker(IEnumerable<IMarker> marker);
		bool removeTrack(ITrack track);
		bool removeTrack(IEnumerable<ITrack> track);
		bool removeMarker(IMarker marker);
		bool removeMarker(IEnumerable<IMarker> marker);
		/// <summary>
		/// Moves can target a child either by reference or by its ID, with the destination given as
		/// an index.
		/// </summary>
		void moveTrack(ITrack track, int destIndex);
		void moveTrack(string trackId, int destIndex);
		void moveMarker(IMarker marker, int destIndex);
		void moveMarker(string markerId, int destIndex);

		void Play();
		void Record();
		void Break();
		void Stop();
		void Clear();

		/***** GUI extras *****/

		object lookupTimecode(string[] parts, int pointer);
		#endregion
	}
}
