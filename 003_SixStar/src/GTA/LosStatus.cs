namespace GTA {
	/// <summary>
	/// Line-of-sight state of a target entry, as the game stores it in the low three bits of the
	/// entry's status byte.
	/// </summary>
	public enum LosStatus {
		Unchecked = 0,
		Clear = 1,
		BlockedByFriendly = 3
	}
}
