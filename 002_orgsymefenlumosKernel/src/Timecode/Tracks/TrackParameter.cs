using System;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Naming;

namespace org.symefen.lumos.Kernel.Timecode.Tracks
{
	/// <summary>
	/// A parameter of a timecode track or its configuration. NAME is a display name; TRACK_TYPE
	/// is the name the track type is changed and read under.
	/// </summary>
	[Serializable]
	public class TrackParameter : GenericParameter
	{
		public const string NAME = "Name";
		public const string TRACK_TYPE = "TrackType";

		public TrackParameter(string name, string displayName, Type type, params object[] enumValues)
			: base(name, type, default(EGenericParameterOptions), enumValues)
		{
			DisplayName = displayName;
		}
	}
}
