using System.Collections.Generic;
using System.Drawing;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.HAL.Affinity
{
    /// <summary>
    /// Contract for scoring how alike every pair of equally sized gobo images is. Call Init before
    /// DoCorrelation. Scores go into the repository and are stored in both directions.
    /// </summary>
    public interface ICrosscorrelation
    {
        /// <summary>
        /// Initializes correlation method using given Gobos & Repository
        /// </summary>
        /// <param name="gobos">Gobos to compare</param>
        /// <param name="repo">Repo to write results to</param>
        void Init(IReadOnlyDictionary<Gobo, Image> gobos, CorrelationRepository repo);

        /// <summary>
        /// Do correlating of all initialized Gobos.
        /// Parameter Degree specifies how many resources to use for correlating.
        /// </summary>
        /// <param name="status">Current Status at correlation startup.</param>
        void DoCorrelation(CorrelationStatus status);
    }
}
