namespace SixStar {
	/// <summary>
	/// The game's dispatch services, in the game's order; the values cross to the auxiliary plugin
	/// and to the natives as plain ints.
	/// </summary>
	public enum DispatchType {
		DT_Invalid = 0,
		DT_PoliceAutomobile,
		DT_PoliceHelicopter,
		DT_FireDepartment,
		DT_SwatAutomobile,
		DT_AmbulanceDepartment,
		DT_PoliceRiders,
		DT_PoliceVehicleRequest,
		DT_PoliceRoadBlock,
		DT_PoliceAutomobileWaitPulledOver,
		DT_PoliceAutomobileWaitCruising,
		DT_Gangs,
		DT_SwatHelicopter,
		DT_PoliceBoat,
		DT_ArmyVehicle,
		DT_BikerBackup,
		DT_Assassins
	}
}
