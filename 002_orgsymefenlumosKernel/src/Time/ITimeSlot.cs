/*
 * Declares a time slot: ID, settable TimeFactor, NowTicks and initialize.
 */
namespace org.symefen.lumos.Kernel.Time {
	public interface ITimeSlot {
		string ID { get; }
		double TimeFactor { get; set; }
		long NowTicks { get; }

		void initialize();
	}
}
