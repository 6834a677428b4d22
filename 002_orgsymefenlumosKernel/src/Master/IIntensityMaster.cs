using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Master
{
    /// <summary>
    /// Supplies an intensity value on demand, so the caller reads the current value at the moment
    /// of calculation.
    /// </summary>
    public delegate double IntensityCallback();

    /// <summary>
    /// A named intensity master whose fader, flash and stomp settings feed MasterIntensity; its
    /// settings persist through a managed tree item.
    /// </summary>
    public interface IIntensityMaster
    {
        /// <summary>
        /// The name of this master.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The current master intening.
        /// </summary>
        double MasterIntensity { get; }

        /// <summary>
        /// Direct fader access. This invokes intensity recalculation.
        /// </summary>
        double FaderValue { get; set; }

        /// <summary>
        /// Whether this master is a flash master.
        /// </summary>
        bool Flash { get; set; }

        /// <summary>
        /// Whether this master is a stomp master.
        /// </summary>
        bool Stomp { get; set; }

        /// <summary>
        /// Set this master to full.
        /// </summary>
        void Full();

        /// <summary>
        /// Set this master to black.
        /// </summary>
        void Black();

        /// <summary>
        /// Populate this master with settings from a managed tree node.
        /// </summary>
        void LoadFromManagedTree(ManagedTreeItem m);

        /// <summary>
        /// Save the settings of this master in a managed tree node.
        /// </summary>
        void SaveToManagedTree(ManagedTreeItem m);
    }
}
