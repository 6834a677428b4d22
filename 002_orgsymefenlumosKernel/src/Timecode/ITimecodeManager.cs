/*
 * Declares a manager for timecodes: enumeration, lookup by ID or number, creation, removal and
 * checks on which timecode numbers are taken.
 */
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Run;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.Timecode
{
	public interface ITimecodeManager : ILumosManager
	{
        IEnumerable<ITimecode> Timecodes { get; }

        ITimecode GetTimecodeByID(string timecodeId);

		bool removeTimecode(ITimecode timecode);

        ITimecode createNewTimecode();

        bool IsTimecodeNumberUnique(uint number);
        /// <summary>
        /// Returns a HashSet, so each number appears at most once.
        /// </summary>
        HashSet<uint> UsedTimecodeNumbers();
        ITimecode GetTimecodeByNumber(uint number);
    }
}
