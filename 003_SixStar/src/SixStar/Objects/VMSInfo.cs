/*
 * Nine TauntList entries, each an agency name and integer list, covering general, surrender,
 * per-character, cheater and warning messages.
 */
namespace SixStar.Objects {
	using System.Collections.Generic;

	public struct VMSInfo {
		public TauntList Taunts;
		public TauntList SurrenderTaunts;
		public TauntList TrevorTaunts;
		public TauntList FranklinTaunts;
		public TauntList MichaelTaunts;
		public TauntList CheaterTaunts;
		public TauntList PublicWarnings;
		public TauntList MilitaryWarnings;
		public TauntList LeaveAreaWarning;

		/// <summary>
		/// List is a reference type, so copies of a TauntList share one list.
		/// </summary>
		public struct TauntList {
			public string SpecificAgency;
			public List<int> List;
		}
	}
}
