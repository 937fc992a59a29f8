namespace GTA {
	/// <summary>
	/// Unknown is the zero value, so a default WeaponDamageType reads as Unknown, not None.
	/// </summary>
	public enum WeaponDamageType {
		Unknown,
		None,
		Melee,
		Bullet,
		RubberBullet,
		Explosive,
		Fire,
		Collision,
		Fall,
		Drown,
		Electric,
		BarbedWire,
		FireExtinguisher,
		Smoke,
		WaterCannon,
		Tranquilizer
	}
}
