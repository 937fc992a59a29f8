/*
 * Contract for a vehicle AI object with an Update step, a Dispose flag, phase and timing counters,
 * and a release call.
 */
namespace SixStar.AI.Definitions {
	public interface IVehicleAI {
		bool Dispose { get; }
		int TimeRef { get; set; }
		int Phase { get; set; }
		int PhaseTime { get; set; }
		int PhaseInterval { get; }
		void Update();
		void MarkAsNoLongerNeeded();
	}
}
