// Stand-in for the script host's enumerations (GTA namespace): only the members the parts call, with the
// values of the host's 3.7 nightly. A few members the parts call are not in the public list of that
// nightly (the part was built against another one); those carry values of the stand-in's own, above the
// public range, and are marked "not in the public list".
using System;

namespace GTA;

public enum BlipSprite
{
	Standard = 1,
	BigBlip = 2,
	PoliceOfficer = 3,
	PoliceArea = 4,
	BigCircle = 9,
	PoliceHelicopterAnimated = 15,
	Jet = 16,
	PoliceOfficer2 = 41,
	PoliceCarDot = 42,
	PoliceHelicopter = 43,
	PoliceCar = 56,
	PoliceStation = 60,
	Helicopter = 64,
	Enemy = 270,
	Sub = 308,
	Boat = 410,
	Tank = 421,
	HelicopterAnimated = 422,
	Plane = 423,
	Minisub = 746,
	Kosatka = 760,
}

public enum BlipColor
{
	White = 0,
	Red = 1,
	Green = 2,
	Blue = 3,
	WhiteNotPure = 4,
	Yellow2 = 5,
	Freemode = 38,
	InactiveMission = 39,
	GreyDark = 40,
	RedLight = 41,
	Michael = 42,
	Franklin = 43,
	Trevor = 44,
	Red2 = 49,
	Purple = 50,
	Orange = 51,
	GreenDark = 52,
	BlueLight = 53,
	BlueDark = 54,
	Grey = 55,
	YellowDark = 56,
	Blue2 = 57,
	PurpleDark = 58,
	Red3 = 59,
	Yellow3 = 60,
	Pink = 61,
	GreyLight = 62,
	Yellow = 66,
	Blue3 = 67,
	Green2 = 69,
	RedDark = 76,
	Waypoint = 82,
	/// <summary>Not in the public list.</summary>
	BriefcaseGreen = 1000,
}

public enum BlipDisplayType
{
	NoDisplay = 0,
	BothMapSelectable = 2,
	MainMapSelectable = 3,
	Default = 4,
	MiniMapOnly = 5,
	BothMapNoSelectable = 8,
	/// <summary>Not in the public list.</summary>
	NoBlip = 1000,
	/// <summary>Not in the public list.</summary>
	OnlyMarker = 1001,
}

public enum BlipCategoryType
{
	NoDistanceShown = 1,
	DistanceShown = 2,
	OtherPlayers = 7,
	Property = 10,
	OwnedProperty = 11,
	/// <summary>Not in the public list.</summary>
	Personnel = 1000,
}

[Flags]
public enum BoatMissionFlags
{
	StopAtEnd = 1,
	StopAtShore = 2,
	AvoidShore = 4,
	PreferForward = 8,
	NeverStop = 16,
	NeverNavMesh = 32,
	NeverRoute = 64,
	ForceBeached = 128,
	UseWanderRoute = 256,
	UseFleeRoute = 512,
	NeverPause = 1024,
	DefaultSettings = 7,
	OpenOceanSettings = 111,
}

public enum CombatAttributes
{
	CanUseVehicles = 1,
	CanDoDrivebys = 2,
	CanLeaveVehicle = 3,
	AlwaysFight = 5,
	FleeWhilstInVehicle = 6,
	AlwaysFlee = 17,
	CanTauntInVehicle = 20,
	CanFightArmedPedsWhenNotArmed = 46,
	UseVehicleAttack = 52,
	AlwaysEquipBestWeapon = 54,
	CanSeeUnderwaterPeds = 55,
	DisableFleeFromCombat = 58,
	RestrictInVehicleAimingToCurrentSide = 81,
	CanCruiseAndBlockInVehicle = 84,
	AllowDogFighting = 86,
	ForceCheckAttackAngleForMountedGuns = 89,
	/// <summary>Not in the public list.</summary>
	AggressiveInVehicle = 1000,
	/// <summary>Not in the public list.</summary>
	DisableBust = 1001,
	/// <summary>Not in the public list.</summary>
	FightEvenIfUnarmed = 1002,
	/// <summary>Not in the public list.</summary>
	ProtectVehicleMembersFromFlamesOrExplosions = 1003,
	/// <summary>Not in the public list.</summary>
	UseMaxSenseRangeWhenEngaging = 1004,
}

public enum CombatFloatAttributes
{
	TimeToInvalidateInjuredTarget = 12,
}

public enum CombatMovement { Stationary, Defensive, WillAdvance, WillRetreat }

public enum CombatRange { Near, Medium, Far, VeryFar }

public enum CombatAbility { Poor, Average, Professional }

public enum PedConfigFlagToggles
{
	IsInTheAir = 76,
	RunFromFiresAndExplosions = 118,
	CanBeAgitated = 128,
	WillJackAnyPlayer = 141,
	ForceDirectEntry = 170,
	DisableHurt = 188,
	ForcedToUseSpecificGroupSeatIndex = 206,
	DisableShockingEvents = 294,
	UseTargetPerceptionForCreatingAimedAtEvents = 433,
	/// <summary>Not in the public list.</summary>
	AllowedToControlHelicopterWithoutDriver = 1000,
	/// <summary>Not in the public list.</summary>
	CanAttachToFriendlyPlayerParachute = 1001,
	/// <summary>Not in the public list.</summary>
	CanBeAssignedToGroup = 1002,
	/// <summary>Not in the public list.</summary>
	CanBeGivenOrders = 1003,
	/// <summary>Not in the public list.</summary>
	DisableStarburstAndFlares = 1004,
	/// <summary>Not in the public list.</summary>
	DisableWrithe = 1005,
	/// <summary>Not in the public list.</summary>
	ForceActiveVisionWhilstInVehicle = 1006,
	/// <summary>Not in the public list.</summary>
	ForceCombatRoleToSeekCover = 1007,
	/// <summary>Not in the public list.</summary>
	IsStopped = 1008,
	/// <summary>Not in the public list.</summary>
	PreventAllMeleeTakedowns = 1009,
	/// <summary>Not in the public list.</summary>
	PreventFiringCountermeasures = 1010,
	/// <summary>Not in the public list.</summary>
	RagdollFromPlayerImpact = 1011,
	/// <summary>Not in the public list.</summary>
	RagdollOnCollision = 1012,
}

/// <summary>None of these names is in the public list; the values are the stand-in's own.</summary>
public enum PedResetFlagToggles
{
	AlwaysRespondToCrimes = 1000,
	DisableExplosionReactions,
	DisableNightVision,
	DisablePotentialFleeForPlayer,
	DisableReactToBuddyShot,
	DisableSeekCoverOnWeaponThreatAppearance,
	FiresAtPlayerThisUpdate,
	GiveWeaponOnGetup,
	InCombatMarkedAsFront,
	IsNearTargetToTaskPlane,
	KillOnFootWhenInVeh,
	NeverAllowJackingAnyone,
	RemoveLastVehicle,
	ResetSecondaryCombatTask,
	SetNoRagdollFromPlayerImpact,
	SuppressNeverLeavesGroup,
	UseLowestLoadedMeshLOD,
	UsesVehicleWeaponFiringPattern,
}

public enum PedType
{
	Invalid = -1,
	Player0 = 0,
	Player1 = 1,
	NetworkPlayer = 2,
	Player2 = 3,
	CivMale = 4,
	CivFemale = 5,
	Cop = 6,
	Medic = 20,
	Fire = 21,
	/// <summary>The name the parts call for <see cref="Fire"/>.</summary>
	Fireman = 21,
	Criminal = 22,
	Mission = 26,
	Swat = 27,
	Animal = 28,
	Army = 29,
}

public enum PedComponentType { Face, Head, Hair, Torso, Legs, Hands, Shoes, Special1, Special2, Special3, Textures, Torso2 }

public enum PedPropAnchorPoint { Head, Eyes, Ears, Mouth, LeftHand, RightHand, LeftWrist, RightWrist, Hip }

[Flags]
public enum RagdollBlockingFlags
{
	None = 0,
	BulletImpact = 1,
	VehicleImpact = 2,
	Fire = 4,
	Electrocution = 8,
	PlayerImpact = 16,
	Explosion = 32,
	Melee = 128,
	/// <summary>Not in the public list.</summary>
	BulletImpactRagdollImpulse = 1 << 20,
	/// <summary>Not in the public list.</summary>
	BulletReaction = 1 << 21,
	/// <summary>Not in the public list.</summary>
	ElectrocutionRagdollImpulse = 1 << 22,
}

public enum RagdollType { Relax = 0, ScriptControl = 1, Balance = 2 }

public enum Relationship { Companion, Respect, Like, Neutral, Dislike, Hate, Dead, Pedestrians = 255 }

public enum RelationshipGroupHash : uint
{
	Player = 1862763509,
	CivilianMale = 45677184,
	CivilianFemale = 1191392768,
	Cop = 2761840924,
	Fireman = 4230784871,
	HatesPlayer = 2229074605,
	WildAnimal = 2078959127,
	Army = 3822679795,
	Medic = 2957130400,
}

public enum TargetLossResponse
{
	ExitTask = 0,
	/// <summary>The name the parts call for <see cref="ExitTask"/>.</summary>
	ExitCombat = 0,
	NeverLoseTarget = 1,
	SearchForTarget = 2,
}

[Flags]
public enum FleeAttributes
{
	UseCover = 1,
	UseVehicle = 2,
	CanScream = 4,
	/// <summary>Not in the public list.</summary>
	PanicExemptFromCombat = 1 << 20,
}

public enum FiringPattern : uint
{
	Default = 0,
	FullAuto = 3337513804,
	BurstFire = 3607063905,
}

public enum EntityPopulationType
{
	Unknown = 0,
	RandomPermanent = 1,
	RandomParked = 2,
	RandomPatrol = 3,
	RandomScenario = 4,
	RandomAmbient = 5,
	Permanent = 6,
	Mission = 7,
	Replay = 8,
	Cache = 9,
	Tool = 10,
}

public enum EntityType { Invalid, Ped, Vehicle, Prop }

[Flags]
public enum IntersectFlags
{
	Map = 1,
	Vehicles = 2,
	PedCapsules = 4,
	Ragdolls = 8,
	Peds = 12,
	Objects = 16,
	Pickups = 32,
	Glass = 64,
	Rivers = 128,
	Foliage = 256,
	Everything = 511,
	LosToEntity = 17,
}

[Flags]
public enum ShapeTestOptions { IgnoreGlass = 1, IgnoreSeeThrough = 2, IgnoreNoCollision = 4, Default = 7 }

public enum ShapeTestStatus
{
	NonExistent = 0,
	/// <summary>The spelling the parts call for <see cref="NonExistent"/>.</summary>
	Nonexistent = 0,
	NotReady = 1,
	Ready = 2,
}

[Flags]
public enum GetSafePositionFlags
{
	Default = 0,
	OnlyPavement = 1,
	NotIsolated = 2,
	NotInterior = 4,
	NotWater = 8,
	OnlyNetworkSpawn = 16,
	UseFloodFill = 128,
	/// <summary>Not in the public list.</summary>
	Navigatable = 1 << 20,
	/// <summary>Not in the public list.</summary>
	AllowVehicleNetworkNode = 1 << 21,
	/// <summary>Not in the public list.</summary>
	PreferPavement = 1 << 22,
	/// <summary>Not in the public list.</summary>
	SpawnCandidate = 1 << 23,
}

[Flags]
public enum GetClosestVehicleNodeFlags { None = 0, IncludeSwitchedOffNodes = 1, IncludeBoatNodes = 2, IgnoreSlipLanes = 4, IgnoreSwitchedOffDeadEnds = 8 }

public enum GetGroundHeightMode
{
	Normal,
	ConsiderWaterAsGround,
	ConsiderWaterAsGroundNoWaves,
	/// <summary>Not in the public list.</summary>
	ConsiderFoliageAsGround = 1000,
}

[Flags]
public enum VehiclePathNodePropertyFlags
{
	None = 0,
	OffRoad = 1,
	OnPlayersRoad = 2,
	NoBigVehicles = 4,
	SwitchedOff = 8,
	TunnelOrInterior = 16,
	LeadsToDeadEnd = 32,
	Highway = 64,
	Junction = 128,
	TrafficLight = 256,
	GiveWay = 512,
	Boat = 1024,
	DontAllowGps = 2048,
	/// <summary>Not in the public list.</summary>
	RestrictedArea = 1 << 20,
}

public enum Direction
{
	Any = -1,
	Forwards = 0,
	Backwards = 1,
	/// <summary>Not in the public list.</summary>
	RandomLeftOrRight = 1000,
}

public enum MarkerType { UpsideDownCone = 0, VerticalCylinder = 1, ChevronUpx1 = 20 }

public enum ParachuteState { None = -1, FreeFalling = 0, Deploying = 1, Gliding = 2, LandingOrFallingToDoom = 3 }

[Flags]
public enum VehicleDrivingFlags : uint
{
	None = 0,
	StopForVehicles = 1,
	StopForPeds = 2,
	SwerveAroundAllVehicles = 4,
	SteerAroundStationaryVehicles = 8,
	SteerAroundPeds = 16,
	SteerAroundObjects = 32,
	StopAtTrafficLights = 128,
	AllowGoingWrongWay = 512,
	DrivingModeStopForVehicles = 786603,
	DrivingModeAvoidVehicles = 786469,
	DrivingModeAvoidVehiclesReckless = 786468,
}

public enum VehicleMissionType
{
	None = 0,
	Cruise = 1,
	Ram = 2,
	Block = 3,
	GoTo = 4,
	Stop = 5,
	Attack = 6,
	Follow = 7,
	Flee = 8,
	Circle = 9,
	PoliceBehaviour = 16,
	Land = 19,
	LandAndWait = 20,
	Crash = 21,
	PullOver = 22,
	HeliProtect = 23,
}

[Flags]
public enum HeliMissionFlags
{
	None = 0,
	AttainRequestedOrientation = 1,
	DontModifyOrientation = 2,
	LandOnArrival = 32,
	DontDoAvoidance = 64,
	StartEngineImmediately = 128,
	ForceHeightMapAvoidance = 256,
	HeightMapOnlyAvoidance = 320,
}

[Flags]
public enum EnterVehicleFlags { None = 0, ResumeIfInterupted = 1, WarpToDoor = 2, JackAnyone = 8, WarpIn = 16 }

[Flags]
public enum LeaveVehicleFlags { None = 0, WarpOut = 16, DontWaitForVehicleToStop = 64, LeaveDoorOpen = 256, BailOut = 4096 }

[Flags]
public enum TaskCombatFlags { None = 0 }

[Flags]
public enum TaskThreatResponseFlags
{
	None = 0,
	CanFightArmedPedsWhenNotArmed = 16,
	/// <summary>Not in the public list.</summary>
	AlwaysFight = 1 << 20,
	/// <summary>Not in the public list.</summary>
	ExtraReactionTime = 1 << 21,
	/// <summary>Not in the public list.</summary>
	PreferFight = 1 << 22,
}

[Flags]
public enum FollowNavMeshFlags
{
	Default = 0,
	NoStopping = 1,
	/// <summary>Not in the public list.</summary>
	Unk1 = 1 << 20,
}

[Flags]
public enum AnimationFlags { None = 0, Loop = 1, StayInEndFrame = 2, UpperBodyOnly = 16, Secondary = 32 }

[Flags]
public enum AnimationIKControlFlags
{
	None = 0,
	/// <summary>Not in the public list.</summary>
	LookAt = 1 << 20,
}

[Flags]
public enum SyncedSceneFlags
{
	None = 0,
	UseKinematicPhysics = 1,
	TagSyncOut = 2,
	DontInterrupt = 4,
	OnAbortStopScene = 8,
	AbortOnWeaponDamage = 16,
	AbortOnDeath = 2048,
	SetPedOutOfVehicleAtStart = 65536,
}

public enum EulerRotationOrder { XYZ, XZY, YXZ, YZX, ZXY, ZYX }

public enum EntityAnimationType { Script = 1, SyncedScene = 2, Default = 3 }

public enum ScriptTaskStatus
{
	WaitingToStart = 0,
	Performing = 1,
	Dormant = 2,
	Vacant = 3,
	Finished = 7,
	/// <summary>Not in the public list.</summary>
	Interrupted = 1000,
}

/// <summary>The parts name the tasks they look for by value; these are the few with names.</summary>
public enum ScriptTaskNameHash : uint
{
	Any = 1435919172,
	Invalid = 2166240316,
	EnterVehicle = 2500551826,
	LeaveVehicle = 451360105,
	Combat = 780511057,
	VehicleMission = 3021937204,
	PlayAnim = 2277090178,
	SynchronizedScene = 1785177548,
	FollowToOffsetOfEntity = 1056466932,
	TurnPedToFaceEntity = 3419293077,
	RappelFromHeli = 4019022656,
	Parachute = 1992968846,
}

public enum Gender { Male, Female }

public enum VehicleType
{
	None = -1,
	Automobile = 0,
	Plane = 1,
	Trailer = 2,
	QuadBike = 3,
	SubmarineCar = 5,
	AmphibiousAutomobile = 6,
	AmphibiousQuadBike = 7,
	Helicopter = 8,
	/// <summary>The name the parts call for <see cref="Helicopter"/>.</summary>
	Heli = 8,
	Blimp = 9,
	Autogyro = 10,
	Motorcycle = 11,
	Bicycle = 12,
	Boat = 13,
	Train = 14,
	Submarine = 15,
}

public enum VehicleDoorIndex { FrontLeftDoor = 0, FrontRightDoor = 1, BackLeftDoor = 2, BackRightDoor = 3, Hood = 4, Trunk = 5 }

public enum VehicleLandingGearState { Deployed = 0, Retracting = 1, Deploying = 3, Retracted = 4, Broken = 5 }

public enum VehicleModType
{
	None = -1,
	Spoilers = 0,
	Armor = 16,
	Livery = 48,
}

public enum VehicleWeaponHash : uint
{
	Invalid = 4294967295,
	Tank = 1945616459,
	SpaceRocket = 4171469727,
	PlaneRocket = 3473446624,
	PlayerLaser = 4026335563,
	PlayerBullet = 1259576109,
	PlayerBuzzard = 1186503822,
	PlayerHunter = 2669318622,
	PlayerLazer = 3800181289,
	EnemyLaser = 1566990507,
	SearchLight = 3450622333,
	Radar = 3530961278,
	WaterCannon = 1741783703,
}

public enum WeaponHash : uint
{
	Unarmed = 2725352035,
	Knife = 2578778090,
	Nightstick = 1737195953,
	Flashlight = 2343591895,
	Pistol = 453432689,
	CombatPistol = 1593441988,
	APPistol = 584646201,
	Pistol50 = 2578377531,
	HeavyPistol = 3523564046,
	FlareGun = 1198879012,
	StunGun = 911657153,
	SMG = 736523883,
	MicroSMG = 324215364,
	AssaultRifle = 3220176749,
	CarbineRifle = 2210333304,
	SpecialCarbine = 3231910285,
	AdvancedRifle = 2937143193,
	MG = 2634544996,
	CombatMG = 2144741730,
	PumpShotgun = 487013001,
	SniperRifle = 100416529,
	HeavySniper = 205991906,
	RPG = 2982836145,
	Minigun = 1119849093,
	Grenade = 2481070269,
	SmokeGrenade = 4256991824,
	BZGas = 2694266206,
	FireExtinguisher = 101631238,
	Flare = 1233104067,
	Parachute = 4222310262,
}

public enum WeaponGroup : uint
{
	Unarmed = 2685387236,
	Melee = 3566412244,
	Pistol = 416676503,
	SMG = 3337201093,
	AssaultRifle = 970310034,
	FireExtinguisher = 4257178988,
	MG = 1159398588,
	Parachute = 431593103,
	Shotgun = 860033945,
	Sniper = 3082541095,
	Stungun = 690389602,
	Heavy = 2725924767,
	Thrown = 1548507267,
}

public enum VehicleHash : uint
{
	Akula = 1181327175,
	Alkonost = 3929093893,
	AlphaZ1 = 2771347558,
	Avenger = 2176659152,
	Bombushka = 4262088844,
	Cuban800 = 3650256867,
	Havok = 2310691317,
	Howard = 3287439187,
	Hunter = 4252008158,
	Lazer = 3013282534,
	Microlight = 2531412055,
	Mogul = 3545667823,
	Molotok = 1565978651,
	Nokota = 1036591958,
	Predator = 3806844075,
	Pyro = 2908775872,
	Rogue = 3319621991,
	Seabreeze = 3902291871,
	Starling = 2594093022,
	Thruster = 1489874736,
	Tula = 1043222410,
	Volatol = 447548909,
}

public enum Weather
{
	Unknown = -1,
	ExtraSunny = 0,
	Clear = 1,
	Clouds = 2,
	Smog = 3,
	Foggy = 4,
	Overcast = 5,
	Raining = 6,
	ThunderStorm = 7,
	Clearing = 8,
	Neutral = 9,
	Snowing = 10,
	Blizzard = 11,
	Snowlight = 12,
	Christmas = 13,
	Halloween = 14,
}

public enum CrimeType { None = 0 }

public enum NavMeshRouteResult { TaskNotFound = 0, RouteNotYetTried = 1, RouteNotFound = 2, RouteFound = 3 }
