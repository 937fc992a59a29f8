namespace SixStar {
	/// <summary>
	/// The game's task type ids of the tasks the mod asks about; the ids are not contiguous, so each
	/// value is written out.
	/// </summary>
	public enum TaskType {
		CTaskArrestPed = 62,
		CTaskBusted = 64,
		CTaskHeliOrderResponse = 66,
		CTaskSwatWantedResponse = 72,
		CTaskSwatOrderResponse = 73,
		CTaskCarDriveWander = 151,
		CTaskVehicleMountedWeapon = 199,
		CTaskWander = 221,
		CTaskHelicopterStrafe = 254,
		CTaskVehicleCombat = 361,
		CTaskHeliChase = 374,
		CTaskHeliCombat = 375,
		/// <summary>
		/// One past the highest task id; the mod uses it as "no task".
		/// </summary>
		MaxNumTasks = 531
	}
}
