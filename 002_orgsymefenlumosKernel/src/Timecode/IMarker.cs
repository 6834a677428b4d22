/*
 * Declares a timecode marker that combines GUI, defaultable-parameter, lookup, messaging, saving
 * and project-item roles. It carries a change event, a number, a name and a Childs array.
 */
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Timecode.Markers;
using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.Timecode {
	public interface IMarker : IGUIMarker, IMarkerDefaultableParameter, IGUITimecodeChild 
		, ILookupable, IParameterable<MarkerParameter>, IMessageProducer, ILumosSaveable, IProjectItem {
		event LumosMessageEvent OnMarkerChanged;

		#region properties
		uint MarkerNumber { get; set; }
		string Name { get; set; }
		string[] Childs { get; set; }
		#endregion

		#region methods

		/***** GUI extras *****/

		object lookupMarker(string[] parts, int pointer);

		/// <summary>
		/// registerMarker and unregisterMarker form a pair, like registerTrack and unregisterTrack
		/// on ITrack.
		/// </summary>
		void registerMarker();
		void unregisterMarker();
		#endregion
	}
}
