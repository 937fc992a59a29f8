/*
 * Runs a police dog ped as a state machine on top of FSM_Task. The dog rides in a vehicle with
 * looping sit clips and occasional barks, leaves it through a synchronized scene anchored to a
 * seat bone, and on foot chases, taunts or fights its target. It searches when the target's
 * whereabouts are unknown, and runs back to climb into its owner's vehicle. Each frame
 * ProcessPreFSM picks Target and the arrest flag, ProcessFSM runs the current state's OnEnter,
 * OnUpdate or OnExit handler, and ProcessPostFSM sets the population type, keeps targetting alive
 * and shouts the target's location. Most OnUpdate handlers first ask ChooseNextState and switch if
 * the answer differs. Vehicle, Seat, Door, Scene and VehicleDictionary are set by the vehicle
 * states and released by the Clear helpers on exit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using GTA;
using GTA.Math;
using GTA.Native;

using SixStar.Helpers;
namespace SixStar.AI.Definitions
{
	public partial class K9_AI : FSM_Task
	{
		// Constants
		private const bool DebugSearch = false;

		/// <summary>
		/// ProcessPoptype uses these two distances, measured from the dog to Me.Position. At 400 or
		/// more the dog is always made ambient. Between 200 and 400 it is made ambient only when
		/// the owner is not healthy; otherwise the wanted and target checks decide.
		/// </summary>
		private const float DespawnDistance = 200f;
		private const float MaxDespawnDistance = 400f;

		/// <summary>
		/// ShouldTauntOnFoot switches from following to turning or taunting inside this range. It
		/// uses the larger vehicle range when the target sits in a vehicle.
		/// </summary>
		private const float TauntRange = 6f;
		private const float TauntRangeVehicle = 10f;

		/// <summary>
		/// These drive SearchArea_OnEnter. MaxSearchRadius scales the middle-ground blend and caps
		/// how far a search point may lie from Me.Position. MaxSearchDistance scales the search
		/// radius and is also the radius passed to ShoutTargetLocation. MinSearchDistance is the
		/// base "close" threshold.
		/// </summary>
		private const float MaxSearchRadius = 200f;
		private const float MaxSearchDistance = 50f;
		private const float MinSearchDistance = 10f;

		/// <summary>
		/// These are seconds; they are multiplied by 1000 to pick a random delay before the next
		/// in-vehicle bark, so for example 8000 to 16000 ms.
		/// </summary>
		private const int MinTimeBetweenTauntsInVehicle = 8;
		private const int MaxTimeBetweenTauntsInVehicle = 16;

		/// <summary>
		/// Seconds counted from TimeCanLeaveVehicleForSearch. Within this window ChooseSearchState
		/// keeps heading for a vehicle. Once it is over, ShouldLeaveVehicle lets a stopped dog out
		/// to search.
		/// </summary>
		private const int SearchFromVehicleTimeThresold = 8;

		/// <summary>
		/// Seconds of sniffing. They become a random 2000 to 6000 ms value in
		/// TimeCanPerformNextSearch, which is compared against GameTimeInState.
		/// </summary>
		private const int MinSniffingTime = 2;
		private const int MaxSniffingTime = 6;

		private const bool DisableRagdollWhenShot = true;

		/// <summary>
		/// Each hash is passed to GetScriptTaskStatus to poll the native task that one of the
		/// states started, such as the enter-vehicle task, a played clip, a synced scene, following
		/// or turning.
		/// </summary>
		private const ScriptTaskNameHash NativePedTask_EnterVehicle = unchecked((ScriptTaskNameHash)0x950B6492);
		private const ScriptTaskNameHash NativePedTask_PlayAnimation = unchecked((ScriptTaskNameHash)0x87B9A382);
		private const ScriptTaskNameHash NativePedTask_SynchronizedScene = unchecked((ScriptTaskNameHash)0x6A67A5CC);
		private const ScriptTaskNameHash NativePedTask_FollowToOffsetOfEntity = unchecked((ScriptTaskNameHash)0x3EF867F4);
		private const ScriptTaskNameHash NativePedTask_TurnToFaceEntity = unchecked((ScriptTaskNameHash)0xCBCE4595);

		// Classes
		private enum Task
		{
			/// <summary>
			/// None is the DefaultState. Start_OnUpdate leaves it on the first update, and
			/// ShouldLeaveVehicle returns false while in it. The values are cast to int for the
			/// base state machine.
			/// </summary>
			None = -1,
			IdleInVehicle,
			TauntInVehicle,
			GoToVehicleEntryPoint,
			WaitToExitVehicle,
			ExitVehicle,
			EnterVehicle,
			FollowTarget,
			TurnToTarget,
			TauntOnFoot,
			CombatTarget,
			SearchArea,
			SearchLastSeenPosition,
			SearchAnimation,
			WanderOnFoot
		}

		/// <summary>
		/// This enum keys VehicleDictionarySets. Each key selects the clip dictionary for one body
		/// style.
		/// </summary>
		private enum VehicleAnim
		{
			StandardCar,
			LowCar,
			SUV,
			Van
		}

		/// <summary>
		/// Each dictionary must provide the "sit", "bark", "get_in" and "get_out" clips that the
		/// vehicle states build by name.
		/// </summary>
		private static readonly Dictionary<VehicleAnim, CrClipDictionary> VehicleDictionarySets = new Dictionary<VehicleAnim, CrClipDictionary>()
		{
			[VehicleAnim.Van] = new CrClipDictionary("creatures@rottweiler@in_vehicle@van"),
			[VehicleAnim.LowCar] = new CrClipDictionary("creatures@rottweiler@in_vehicle@low_car"),
			[VehicleAnim.SUV] = new CrClipDictionary("creatures@rottweiler@in_vehicle@4x4"),
			[VehicleAnim.StandardCar] = new CrClipDictionary("creatures@rottweiler@in_vehicle@std_car")
		};

		/// <summary>
		/// A vehicle whose layout hash is in this list gets no animated entry or exit.
		/// GoToVehicleEntryPoint warps the dog in and WaitToExitVehicle warps it out instead. The
		/// check compares GetLayout cast to uint against these hashes.
		/// </summary>
		private static readonly List<uint> BannedVehicleLayouts = new List<uint>()
		{
			StringHash.AtStringHash("layout_van"),
			StringHash.AtStringHash("layout_van_boxville"),
			StringHash.AtStringHash("layout_van_trash"),
			StringHash.AtStringHash("layout_van_police"),
			StringHash.AtStringHash("layout_van_bodhi"),
			StringHash.AtStringHash("layout_van_mule")
		};

		// These vehicles have the rear seats facing the front, which needs special handling
		private static readonly Dictionary<uint, CrClipDictionary> CustomVehicleLayouts = new Dictionary<uint, CrClipDictionary>()
		{
			// Vans
			[StringHash.AtStringHash("layout_van_caddy")] = VehicleDictionarySets[VehicleAnim.Van],
			[StringHash.AtStringHash("layout_van_journey")] = VehicleDictionarySets[VehicleAnim.Van],
			[StringHash.AtStringHash("layout_van_roosevelt")] = VehicleDictionarySets[VehicleAnim.Van],
			[StringHash.AtStringHash("layout_4x4_dubsta")] = VehicleDictionarySets[VehicleAnim.Van],

			// Low Cars
			[StringHash.AtStringHash("layout_low")] = VehicleDictionarySets[VehicleAnim.LowCar],
			[StringHash.AtStringHash("layout_low_cheetah")] = VehicleDictionarySets[VehicleAnim.LowCar],
			[StringHash.AtStringHash("layout_low_restricted")] = VehicleDictionarySets[VehicleAnim.LowCar],
			[StringHash.AtStringHash("layout_low_infernus")] = VehicleDictionarySets[VehicleAnim.LowCar],
			[StringHash.AtStringHash("layout_low_dune")] = VehicleDictionarySets[VehicleAnim.LowCar],
			[StringHash.AtStringHash("layout_low_turismor")] = VehicleDictionarySets[VehicleAnim.LowCar],
			[StringHash.AtStringHash("layout_low_sentinel2")] = VehicleDictionarySets[VehicleAnim.LowCar],
			[StringHash.AtStringHash("layout_low_furore")] = VehicleDictionarySets[VehicleAnim.LowCar],
			[StringHash.AtStringHash("layout_low_osiris")] = VehicleDictionarySets[VehicleAnim.LowCar],
			[StringHash.AtStringHash("layout_low_blade")] = VehicleDictionarySets[VehicleAnim.LowCar],

			// SUVs
			[StringHash.AtStringHash("layout_4x4")] = VehicleDictionarySets[VehicleAnim.SUV],
			[StringHash.AtStringHash("layout_bison")] = VehicleDictionarySets[VehicleAnim.SUV],
			[StringHash.AtStringHash("layout_ranger")] = VehicleDictionarySets[VehicleAnim.SUV],
			[StringHash.AtStringHash("layout_ranger_swat")] = VehicleDictionarySets[VehicleAnim.SUV],
			[StringHash.AtStringHash("layout_std_highwindow")] = VehicleDictionarySets[VehicleAnim.SUV]
		};

		// Static Members
		private static readonly CrClipDictionary TauntDictionary = new CrClipDictionary("creatures@rottweiler@melee@streamed_taunts@");
		/// <summary>
		/// SearchDictionary is loaded when a search state starts and removed again on each search
		/// state's exit. SearchAnimation loops its sniffing clip.
		/// </summary>
		private static readonly CrClipDictionary SearchDictionary = new CrClipDictionary("missfra0_chop_find");

		/// <summary>
		/// TauntAnimation loops in TauntOnFoot until the state changes.
		/// </summary>
		private static readonly CrClipAsset TauntAnimation = new CrClipAsset(TauntDictionary, "taunt_01");
		private static readonly CrClipAsset SearchAnimation = new CrClipAsset(SearchDictionary, "FRA0_IG_14_CHOP_SNIFF_FWDS");

		/// <summary>
		/// These two fields are static, so they are shared by every dog. DefaultScoringFn keeps the
		/// scoring function the game had before SetDogAttributes replaced it with
		/// PoliceDogScoringFn. CalculateTargetScore calls through it.
		/// </summary>
		private static readonly TargetScoringFunc PoliceDogScoringFn = CalculateTargetScore;
		private static TargetScoringFunc DefaultScoringFn;

		// Getters
		private int IntervalBetweenShoutsForThreatLocation => (int)(3000f * RandomNumber.GetFloat(0.90f, 1.10f));

		// Members
		private VehicleSeat Seat = VehicleSeat.RightRear;
		/// <summary>
		/// Scene holds the synced scene of the current entry or exit, whose phase OnUpdate polls.
		/// The warp helpers set it to null.
		/// </summary>
		private FwSyncedScene Scene;

		/// <summary>
		/// LongAnimationFlag is set by EnterVehicle_OnEnter for the van and SUV dictionaries. It
		/// raises the door-close threshold from 0.3 to 0.4 and the warp-in threshold from 0.8 to
		/// 1.0.
		/// </summary>
		private bool LongAnimationFlag;
		/// <summary>
		/// UpdateArrestState refreshes this at most every 2 s. While it is true and the target is
		/// Me.Ped on foot, ChooseNextStateOnFoot chases or taunts instead of starting combat.
		/// </summary>
		private bool ArrestTaskInProgress;

		/// <summary>
		/// Time.Current when the door was first pulled open near the entry point. Two seconds later
		/// the dog is warped in. ClearDoor resets it to 0.
		/// </summary>
		private int OpenDoorAttemptTime;
		/// <summary>
		/// Absolute Time.Current value before which no in-vehicle bark starts. It is re-rolled each
		/// time the idle or bark state is entered.
		/// </summary>
		private int TimeCanTauntInVehicle;
		/// <summary>
		/// Set when GoToVehicleEntryPoint starts. Both ChooseSearchState and ShouldLeaveVehicle add
		/// the 8 s threshold to it.
		/// </summary>
		private int TimeCanLeaveVehicleForSearch;
		/// <summary>
		/// This holds a duration in ms, not a timestamp. It is compared with GameTimeInState by
		/// SearchAnimation and by the TauntOnFoot branch of ChooseSearchState.
		/// </summary>
		private int TimeCanPerformNextSearch;
		/// <summary>
		/// Environment.TickCount of the last frame whose navmesh result was RouteFound. The search
		/// states switch or restart 3000 ms after it.
		/// </summary>
		private int TimeSinceLastGoodRouteWasFound;
		/// <summary>
		/// Time.Current before which ShoutTargetLocation does nothing.
		/// </summary>
		private int TimeCanShoutTargetLocation;
		/// <summary>
		/// Time.Current of the last arrest-state evaluation, used for the 2000 ms throttle.
		/// </summary>
		private int TimeLastArrestStateUpdate;
		/// <summary>
		/// Environment.TickCount of the last verbose target dump, used for the 1000 ms throttle.
		/// </summary>
		private int TimeLastTargetDebugNotification;
		/// <summary>
		/// This counts 3-second route failures. It is reset on entering SearchLastSeenPosition and
		/// on arriving in SearchArea. At 2 or more, SearchArea skips the plain safe-position
		/// lookup. At 3 or more, it widens the close threshold by 10 per step.
		/// </summary>
		private int TicksSearchRestartForBadRoute;

		/// <summary>
		/// Dog and Owner are fixed for the life of the task. Target is rebuilt every frame by
		/// PreUpdateTargetting and may be null.
		/// </summary>
		private readonly Ped Dog;
		private readonly Ped Owner;
		private Ped Target;

		/// <summary>
		/// Vehicle and Seat are the vehicle and seat the dog is heading for, entering or leaving.
		/// Door is the door being held open for that seat. VehicleDictionary is the clip dictionary
		/// to release on exit.
		/// </summary>
		private Vehicle Vehicle;
		private VehicleDoor Door;
		private CrClipDictionary? VehicleDictionary;

		/// <summary>
		/// Layout and LayoutDictionary come from the second constructor. When the first constructor
		/// is used, Layout is 0 and LayoutDictionary is null, so GetVehicleDictionary never takes
		/// the override.
		/// </summary>
		private readonly int Layout;
		private readonly CrClipDictionary? LayoutDictionary;
		private Blip SearchBlip, OriginBlip;

		/// <summary>
		/// Only stores the two peds; every other field keeps its default until the state machine
		/// runs.
		/// </summary>
		public K9_AI(Ped dog, Ped owner)
		{
			Dog = dog;
			Owner = owner;
		}

		/// <summary>
		/// The vehicle is read only for its layout hash and is not stored in Vehicle. Its layout is
		/// paired with vehicleDict, so GetVehicleDictionary later uses that dictionary for any
		/// vehicle with the same layout.
		/// </summary>
		public K9_AI(Ped dog, Ped owner, Vehicle vehicle, CrClipDictionary? vehicleDict)
			: this(dog, owner)
		{
			Layout = vehicle.GetLayout();
			LayoutDictionary = vehicleDict;
		}

		#region Construction

		/// <summary>
		/// The base state machine starts in None, whose only handler is Start_OnUpdate.
		/// </summary>
		protected override int DefaultState => (int)Task.None;

		// Convenience method
		private Task State
		{
			// Reading casts the base int state. Writing goes through SetState rather than storing
			// the value.
			get => (Task)base.State;
			set => SetState((int)value);
		}

		/// <summary>
		/// Applies the ped settings a police dog needs directly on the ped, so it is called
		/// separately from any K9_AI instance. When the ped has intelligence, it also replaces that
		/// intelligence's default targetting scoring function with CalculateTargetScore.
		/// </summary>
		public static void SetDogAttributes(Ped dog)
		{
			dog.CanBeDraggedOutOfVehicle = false;
			dog.CanFlyThroughWindscreen = false;
			dog.TargetLossResponse = TargetLossResponse.SearchForTarget;
			// ShoutTargetLocation passes the same relationship group value when it broadcasts.
			dog.SetDefaultRelationshipGroup((RelationshipGroup)(-1533126372));

			PedIntelligence intelligence = dog.GetIntelligence();
			intelligence?.ResetRelationshipGroup();

			dog.SetConfigFlag((PedConfigFlagToggles)249, false);
			dog.SetConfigFlag((PedConfigFlagToggles)437, false);
			dog.SetConfigFlag((PedConfigFlagToggles)443, true);
			dog.SetConfigFlag((PedConfigFlagToggles)16, true);
			dog.SetConfigFlag((PedConfigFlagToggles)397, true);
			dog.SetConfigFlag((PedConfigFlagToggles)132, true);
			dog.SetConfigFlag((PedConfigFlagToggles)342, true);

			dog.SetCombatAttribute((CombatAttributes)17, false);
			dog.SetCombatAttribute((CombatAttributes)5, true);
			dog.SetCombatAttribute(CombatAttributes.CanLeaveVehicle, false);
			dog.SetCombatAttribute((CombatAttributes)41, false);
			dog.SetCombatAttribute(CombatAttributes.CanDoDrivebys, false);
			dog.SetCombatAttribute(CombatAttributes.CanTauntInVehicle, false);
			dog.SetCombatAttribute((CombatAttributes)46, true);
			dog.SetCombatAttribute((CombatAttributes)58, true);
			dog.SetCombatAttribute((CombatAttributes)78, true);
			dog.SetCombatAttribute((CombatAttributes)88, true);

			// Ragdolls will break certain gotos and may cause issues designating a vehicle
			dog.SetRagdollBlockingFlags(RagdollBlockingFlags.BulletReaction);

			dog.DecisionMaker = (DecisionMaker)(-1962314949);
			dog.DecisionMaker = (DecisionMaker)StringHash.AtStringHash("POLICE_DOG");

			if (intelligence != null)
			{
				// The ?? keeps the first default ever captured. Later dogs do not overwrite it
				// with a function that may already be PoliceDogScoringFn. The swap happens only
				// when a default exists, so CalculateTargetScore never invokes a null default.
				DefaultScoringFn = DefaultScoringFn ?? intelligence.DefaultTargettingScoringFn;

				if (DefaultScoringFn != null)
					intelligence.DefaultTargettingScoringFn = PoliceDogScoringFn;
			}
		}

		/// <summary>
		/// Seats a dog with no entry animation. It does nothing when the dictionary is missing,
		/// does not exist, or WaitToLoad fails. Otherwise it enables vehicle use, warps the ped
		/// into the seat and starts the looping "sit" clip at once.
		/// </summary>
		public static void SetDogInsideVehicle(Ped dog, Vehicle vehicle, VehicleSeat seat, CrClipDictionary? crVehicleDict = null)
		{
			if (crVehicleDict?.Exists != true)
				return;

			CrClipAsset crClip = new CrClipAsset(crVehicleDict.Value, "sit");
			if (!StreamingController.WaitToLoad(crVehicleDict.Value, 1000, 5000))
				return;

			dog.BlockPermanentEvents = true;
			dog.SetAllowVehiclesOverride(true);
			dog.SetCombatAttribute(CombatAttributes.CanUseVehicles, true);

			// The ped is made RandomAmbient, the same type ProcessPoptype uses for a dog in a
			// vehicle.
			dog.SetPopulationType(EntityPopulationType.RandomAmbient, false);
			dog.SetIntoVehicle(vehicle, seat);

			dog.Task.PlayAnimation(crClip, AnimationBlendDelta.InstantBlendIn, AnimationBlendDelta.NormalBlendOut, -1, (AnimationFlags)9);
			dog.ForceAIAndAnimationUpdate(false);
		}
		#endregion

		/// <summary>
		/// Starts from the saved default score and only changes the case of a target sitting in a
		/// vehicle. If the scoring ped also tracks any other target that is not in a vehicle, the
		/// in-vehicle target scores 0. For example, with A in a car and B on foot, A scores 0 and B
		/// keeps its base score, so the dog prefers B.
		/// </summary>
		private static float CalculateTargetScore(IntPtr pTargettingPed, IntPtr pTargetEntity)
		{
			float fBaseScore = DefaultScoringFn.Invoke(pTargettingPed, pTargetEntity);
			if (fBaseScore == 0) // Ignore invalid or impossible target, trust GTA's evaluation
				return 0f;

			Ped target = pTargetEntity.ToEntity() as Ped;
			if (target?.IsInVehicle() != true) // Only evaluate players in vehicles
				return fBaseScore;

			Ped pedTargettingMe = pTargettingPed.ToEntity() as Ped;
			PedTargetting targetting = pedTargettingMe?.GetTargetting();
			// With one or no tracked targets there is nothing to compare against, so the base
			// score stands.
			if (targetting?.TargetCount > 1)
			{
				foreach (SingleTargetInfo test in targetting.GetTargetList())
				{
					Ped otherTarget = test.Entity as Ped;
					if (target == otherTarget)
						continue;

					// We have more targets than the 1 player in a vehicle, fall back to GTA's scoring
					if (otherTarget?.IsInVehicle() != true)
						return 0f;
				}
			}

			return fBaseScore;
		}

		/// <summary>
		/// The layout hash is cast to uint to match the StringHash values in BannedVehicleLayouts.
		/// </summary>
		private static bool IsVehicleLayoutAllowed(Vehicle vehicle)
		{
			uint layout = (uint)vehicle.GetLayout();
			return !BannedVehicleLayouts.Contains(layout);
		}

		/// <summary>
		/// Only these four seats have a seat bone and clip pairing for the animated entry and exit.
		/// Any other seat makes the callers warp the dog.
		/// </summary>
		private static bool IsSeatValidForAnimation(VehicleSeat seat)
		{
			switch (seat)
			{
				case VehicleSeat.RightRear:
				case VehicleSeat.LeftRear:
				case VehicleSeat.RightFront:
				case VehicleSeat.LeftFront:
					return true;

				default:
					return false;
			}
		}

		/// <summary>
		/// Being alive and driveable is required in every case. bIgnoreCheck skips only the driver
		/// and last-vehicle rules, which ChooseSuitableVehicle does for a vehicle the owner is
		/// still trying to enter.
		/// </summary>
		private static bool IsVehicleUsable(Vehicle pVehicle, bool bRequiresDriver, bool bIgnoreCheck = false)
		{
			if (!pVehicle.IsAlive())
				return false;

			if (!pVehicle.IsDriveable(true, true))
				return false;

			if (bIgnoreCheck)
				return true;

			if (!IsVehicleValid(pVehicle, bRequiresDriver))
				return false;

			return true;
		}

		/// <summary>
		/// Rejects Me.LastVehicle. A healthy driver must be law enforcement. A vehicle with no
		/// healthy driver passes only when bDriverRequired is false.
		/// </summary>
		private static bool IsVehicleValid(Vehicle pVehicle, bool bDriverRequired)
		{
			if (Me.LastVehicle == pVehicle)
				return false;

			// Will not follow a vehicle that isn't law enforcement with a driver
			Ped driver = pVehicle.Driver;
			if (!driver.IsHealthy())
			{
				if (bDriverRequired)
					return false;
			}
			else if (!driver.IsLawEnforcement())
				return false;

			return true;
		}

		/// <summary>
		/// Every condition must hold for a warp: the vehicle has a healthy driver, the target is
		/// Me.Ped, Me.IsWanted is true, the dog is at least 15 away from Me.Position, config flag
		/// 195 is off, and the vehicle is not on screen.
		/// </summary>
		private bool ShouldWarpIntoVehicleIfPossibile(Ped dog, Vehicle vehicle)
		{
			if (!vehicle.Driver.IsHealthy())
				return false;

			if (Target != Me.Ped)
				return false;

			if (!Me.IsWanted)
				return false;

			Vector3 vPlayerPosition = Me.Position;
			if (dog.Position.DistanceTo(vPlayerPosition) < 15f)
				return false;

			if (dog.GetConfigFlag((PedConfigFlagToggles)195))
				return false;

			if (vehicle.IsOnScreen)
				return false;

			return true;
		}

		/// <summary>
		/// The van and SUV entry clips run longer, so EnterVehicle_OnUpdate waits for a later scene
		/// phase.
		/// </summary>
		private static bool DoesUseLongerEntryAnimation(CrClipDictionary anim)
		{
			return anim == VehicleDictionarySets[VehicleAnim.Van] ||
					anim == VehicleDictionarySets[VehicleAnim.SUV];
		}

		/// <summary>
		/// Returns null for any other seat. Every caller uses the door through ?. for that reason.
		/// </summary>
		private static VehicleDoor GetDoorFromSeat(Vehicle veh, VehicleSeat seat)
		{
			switch (seat)
			{
				case VehicleSeat.RightRear:
					return veh.Doors[VehicleDoorIndex.BackRightDoor];
				case VehicleSeat.RightFront:
					return veh.Doors[VehicleDoorIndex.FrontRightDoor];
				case VehicleSeat.Driver:
					return veh.Doors[VehicleDoorIndex.FrontLeftDoor];
				case VehicleSeat.LeftRear:
					return veh.Doors[VehicleDoorIndex.BackLeftDoor];
				default:
					return null;
			}
		}

		/// <summary>
		/// The bone names pair each seat with its side and row. A null result is treated by callers
		/// the same as an invalid bone, which means warp or abort.
		/// </summary>
		private static EntityBone GetBoneFromSeat(Vehicle veh, VehicleSeat seat)
		{
			switch (seat)
			{
				case VehicleSeat.LeftRear:
					return veh.Bones["seat_dside_r"];
				case VehicleSeat.RightRear:
					return veh.Bones["seat_pside_r"];
				case VehicleSeat.RightFront:
					return veh.Bones["seat_pside_f"];
				case VehicleSeat.Driver:
					return veh.Bones["seat_dside_f"];
				default:
					return null;
			}
		}

		/// <summary>
		/// Because the loop runs while i &lt;= iMaxTries, it samples iMaxTries + 1 random points,
		/// which is 6 with the default. Vector3.Zero is returned when every point fails, and
		/// callers treat it as "not found".
		/// </summary>
		private static Vector3 RandomSafeCoordForPed(Vector3 vCenter, float fRadius, GetSafePositionFlags eFlags, int iMaxTries = 5)
		{
			for (int i = 0; i <= iMaxTries; i++)
			{
				Vector3 safepos;
				if (World.GetSafePositionForPed(vCenter.RandomPointInsideCircle(fRadius), out safepos, eFlags))
					return safepos;
			}

			return Vector3.Zero;
		}

		/// <summary>
		/// The constructor's dictionary wins when the layout matches. Otherwise a
		/// CustomVehicleLayouts entry is used, and failing that the standard car set. For example,
		/// layout_bison resolves to the SUV set and an unlisted layout resolves to std_car.
		/// </summary>
		private CrClipDictionary GetVehicleDictionary(Vehicle vehicle)
		{
			uint uLayout = (uint)vehicle.GetLayout();
			if (uLayout == Layout && LayoutDictionary?.Exists == true)
				return LayoutDictionary.Value;

			CrClipDictionary dict = VehicleDictionarySets[VehicleAnim.StandardCar];
			if (CustomVehicleLayouts.ContainsKey(uLayout))
				dict = CustomVehicleLayouts[uLayout];

			return dict;
		}

		private void DeleteSearchBlip()
		{
			SearchBlip?.RemoveBlip();
			SearchBlip = null;
		}

		private void DeleteOriginBlip()
		{
			OriginBlip?.RemoveBlip();
			OriginBlip = null;
		}

		private void DeleteDebugBlips()
		{
			DeleteSearchBlip();
			DeleteOriginBlip();
		}

		/// <summary>
		/// Releases the streaming request made by whichever vehicle state loaded the dictionary,
		/// then forgets it so a second call does nothing.
		/// </summary>
		private void ClearDictionary()
		{
			if (VehicleDictionary != null)
			{
				StreamingController.Remove(VehicleDictionary);
				VehicleDictionary = null;
			}
		}

		/// <summary>
		/// Lifts the CannotRemoveFromWorld flag set by the entry and exit states, except on Unknown
		/// or Mission vehicles, which are left alone. Vehicle is nulled in every case.
		/// </summary>
		private void ClearVehicle()
		{
			if (Vehicle.IsUsable() && Vehicle.PopulationType != EntityPopulationType.Unknown && Vehicle.PopulationType != EntityPopulationType.Mission)
				Vehicle.SetConfigFlag(VehicleConfigFlags.CannotRemoveFromWorld, false);

			Vehicle = null;
		}

		/// <summary>
		/// The door is left open loosely rather than held, and the attempt timer is reset so the
		/// next approach starts a fresh 2-second window.
		/// </summary>
		private void ClearDoor()
		{
			OpenDoorAttemptTime = 0;
			Door?.Open(loose: true);
			Door = null;
		}

		private void ClearAssets()
		{
			ClearDictionary();
			ClearVehicle();
			ClearDoor();
		}

		/// <summary>
		/// Runs once the dog is no longer healthy. A dog still in a vehicle is removed outright,
		/// while one on foot is handed back as ambient. All assets and both static dictionaries are
		/// released.
		/// </summary>
		private void ProcessRemoval()
		{
			if (Dog.IsUsable())
			{
				if (Dog.IsInVehicle())
					Dog.RemoveEntity();
				else
					Dog.SetPopulationType(EntityPopulationType.RandomAmbient, false);
			}

			ClearAssets();
			DeleteDebugBlips();

			StreamingController.Remove(SearchDictionary);
			StreamingController.Remove(TauntDictionary);
		}

		/// <summary>
		/// RandomPermanent keeps the dog in the world, and RandomAmbient leaves it to the game's
		/// cleanup. The checks run in order and the first match wins. For example, a dog 250 away
		/// while Me.IsWanted stays permanent when the owner is healthy, but becomes ambient once
		/// the owner is not healthy.
		/// </summary>
		private void ProcessPoptype()
		{
			// In a vehicle
			if (Dog.IsInVehicle())
			{
				Dog.SetPopulationType(EntityPopulationType.RandomAmbient, false);
				return;
			}

			if (Dog.PopulationType == EntityPopulationType.RandomScenario)
				return;

			// Don't despawn while roaming
			if (!Me.IsPlaying)
			{
				Dog.SetPopulationType(EntityPopulationType.RandomAmbient, false);
				return;
			}

			// Don't despawn if we're going to a vehicle or we're in one
			switch (State)
			{
				case Task.GoToVehicleEntryPoint:
				case Task.ExitVehicle:
				case Task.EnterVehicle:
					Dog.SetPopulationType(EntityPopulationType.RandomPermanent, false);
					return;
			}

			// Past this point the dog is on foot, Me.IsPlaying is true and the dog is not in a
			// vehicle state, so distance decides.
			float fDistance = Dog.Position.DistanceTo(Me.Position);

			// Despawn beyond max distance
			if (fDistance >= MaxDespawnDistance)
			{
				Dog.SetPopulationType(EntityPopulationType.RandomAmbient, false);
				return;
			}

			// Despawn if player is out of sight, despawn range, no handler, not being chased
			if (fDistance >= DespawnDistance && !Owner.IsHealthy())
			{
				Dog.SetPopulationType(EntityPopulationType.RandomAmbient, false);
				return;
			}

			// Maintain presence while being chased, it's within despawn distance and the target is near
			if (Me.IsWanted || Target.IsHealthy())
			{
				Dog.SetPopulationType(EntityPopulationType.RandomPermanent, false);
				return;
			}

			// if none of the above is true, let GTA decide if it wants to despawn
			Dog.SetPopulationType(EntityPopulationType.RandomAmbient, false);
		}

		/// <summary>
		/// Throttled by a randomized interval of 3000 ms times 0.9 to 1.1, which is 2700 to 3300 ms
		/// between broadcasts. The broadcast radius is MaxSearchDistance.
		/// </summary>
		private void ShoutTargetLocation(Ped target)
		{
			int iCurrentTime = Time.Current;
			if (iCurrentTime <= TimeCanShoutTargetLocation)
				return;

			Dog.ShoutTargetLocation(target, MaxSearchDistance, (RelationshipGroup)(-1533126372));

			TimeCanShoutTargetLocation = iCurrentTime + IntervalBetweenShoutsForThreatLocation;
		}

		/// <summary>
		/// Warps the dog out instantly, revokes its vehicle permissions and releases the door.
		/// Scene and Vehicle are nulled so no entry or exit state keeps polling them. The state is
		/// not changed here; the next ChooseNextState sees the dog on foot.
		/// </summary>
		private void ForceDogOutsideVehicle()
		{
			Dog.SetAllowVehiclesOverride(false);
			Dog.SetCombatAttribute(CombatAttributes.CanUseVehicles, false);
			Dog.SetConfigFlag((PedConfigFlagToggles)136, false);

			Dog.Task.LeaveVehicle(LeaveVehicleFlags.WarpOut);
			ClearDoor();

			Scene = null;
			Vehicle = null;
		}

		/// <summary>
		/// Warps the dog into the seat and closes the seat's door, looking it up if none is
		/// tracked. Scene is dropped. On the next update Dog.IsInVehicle makes ChooseNextState pick
		/// an in-vehicle state.
		/// </summary>
		private void ForceDogInsideVehicle(Vehicle vehicle, VehicleSeat seat)
		{
			Dog.SetAllowVehiclesOverride(true);
			Dog.SetCombatAttribute(CombatAttributes.CanUseVehicles, true);
			Dog.SetConfigFlag((PedConfigFlagToggles)136, false);

			Dog.Task.EnterVehicle(vehicle, seat, -1, 1.0f, EnterVehicleFlags.WarpIn); // Force warp
			vehicle.CanPretendOccupants = false;

			Door = Door ?? GetDoorFromSeat(vehicle, seat);
			Door?.Close(instantly: false);
			Door = null;

			Scene = null;
			// Lifts the removal block that an entry scene put on the vehicle.
			ClearVehicle();
		}

		/// <summary>
		/// Always false in None, and true once the vehicle is dead or not driveable. Otherwise the
		/// dog only considers leaving when the vehicle moves slower than 2. For example, a stopped
		/// owner's vehicle with no healthy driver, a known target and a target on foot means leave.
		/// If a healthy driver is present, the dog leaves only when that driver is not law
		/// enforcement.
		/// </summary>
		private bool ShouldLeaveVehicle(Vehicle pVehicle, Ped pTarget)
		{
			if (State == Task.None)
				return false;

			if (!pVehicle.IsAlive())
				return true;

			if (!pVehicle.IsDriveable(false, true))
				return true;

			if (pVehicle.Speed < 2.0f)
			{
				Ped pDriver = pVehicle.Driver;
				if (!pDriver.IsHealthy())
				{
					// In case we are entering the roof of the vehicle, then flipped upside down blocking entry
					if (pVehicle.IsUpsideDown)
						return true;

					if (!Owner.IsHealthy())
						return true;

					// The vehicle the dog sits in must be the owner's last vehicle, or the one the
					// owner is entering; otherwise the dog gets out.
					Vehicle pOwnersVehicle = Owner.LastVehicle ?? Owner.VehicleTryingToEnter;
					if (pVehicle != pOwnersVehicle)
						return true;

					PedTargetting pDogTargetting = Dog.GetTargetting();
					if (pDogTargetting?.AreTargetWhereaboutsKnown(Target) == true)
					{
						if (!pTarget.IsInVehicle())
							return true;
					}
					// let owner know her dog has fallen behind for any reason
					else if (Me.IsWanted && Me.IsPlaying)
					{
						int iCurrentTime = Time.Current;

						// Only when whereabouts are unknown during an active chase: the dog waits
						// 8000 ms past TimeCanLeaveVehicleForSearch before leaving to search.
						if (iCurrentTime > TimeCanLeaveVehicleForSearch + (SearchFromVehicleTimeThresold * 1000))
							return true;
					}
				}
				else if (!pDriver.IsLawEnforcement())
					return true;
			}

			return false;
		}

		/// <summary>
		/// Only IdleInVehicle can start a bark, so while barking this returns false and
		/// TauntInVehicle_OnUpdate ignores the Idle answer. A bark needs a healthy target within 20
		/// m whose whereabouts the dog knows, and an expired bark timer.
		/// </summary>
		private bool ShouldTauntInVehicle(Ped pTarget)
		{
			if (State != Task.IdleInVehicle)
				return false;

			if (!pTarget.IsHealthy())
				return false;

			int iCurrentTime = Time.Current;
			if (iCurrentTime < TimeCanTauntInVehicle)
				return false;

			if (Dog.Position.DistanceTo(pTarget.Position) > 20f)
				return false;

			PedTargetting pDogTargetting = Dog.GetTargetting();
			if (pDogTargetting?.AreTargetWhereaboutsKnown(pTarget) != true)
				return false;

			return true;
		}

		private bool ShouldTauntOnFoot(Ped pTarget)
		{
			if (!pTarget.IsHealthy())
				return false;

			// A target in a vehicle is taunted from further away, since the dog stays outside the
			// car's body.
			float fTauntRange = pTarget.IsInVehicle() ? TauntRangeVehicle : TauntRange;
			return Dog.Position.DistanceTo(pTarget.Position) <= fTauntRange;
		}

		private bool ShouldTurnToTarget(Ped pTarget)
		{
			// The tolerance gives hysteresis: turning starts when the dog is off by more than 45
			// and continues until it is within 2. This stops the dog flickering between turning
			// and taunting.
			return !Dog.IsFacingPed(pTarget, State == Task.TurnToTarget ? 2f : 45f);
		}

		private bool ShouldRestartStateOnTargetSwitch()
		{
			// These states track a specific ped, so PreUpdateTargetting restarts them when Target
			// changes; the other states do not.
			switch (State)
			{
				case Task.FollowTarget:
				case Task.TurnToTarget:
				case Task.TauntOnFoot:
					return true;
				default:
					return false;
			}
		}

		private Task ChooseNextState()
		{
			// The dog's vehicle status picks the chooser. Both ExitVehicle and EnterVehicle rely
			// on this to hand off once the dog is out or in.
			if (Dog.IsInVehicle())
				return ChooseStateInVehicle();
			return ChooseNextStateOnFoot();
		}

		/// <summary>
		/// The rules are checked in order. While Me is wanted and playing and the target's
		/// whereabouts are unknown, the dog searches. With no healthy target it heads for a vehicle
		/// or wanders. A target in a vehicle sends the dog to the owner's vehicle if one qualifies,
		/// or else chases. A target on foot gets combat unless it is Me.Ped during an arrest.
		/// </summary>
		private Task ChooseNextStateOnFoot()
		{
			if (Me.IsWanted && Me.IsPlaying)
			{
				PedTargetting targetting = Dog.GetTargetting();
				if (targetting?.AreTargetWhereaboutsKnown(Target) != true)
					return ChooseSearchState();
			}

			if (!Target.IsHealthy())
				return ChooseUnalertedState();

			if (Target.IsInVehicle())
			{
				if (FindSuitableVehicleAndSeat(out Vehicle veh, out VehicleSeat seat))
				{
					// Vehicle and Seat are written here as a side effect. A new pairing flags a
					// restart so GoToVehicleEntryPoint_OnEnter reissues the enter task for the new
					// vehicle or seat.
					bool changedVariables = Vehicle != veh || Seat != seat;

					Seat = seat;
					Vehicle = veh;

					if (changedVariables)
						Flags |= FSM_Flags.RestartCurrentState;

					return Task.GoToVehicleEntryPoint;
				}
				else return ChooseChaseState();
			}
			else
			{
				if (Target == Me.Ped && ArrestTaskInProgress)
					return ChooseChaseState();
				else
					return Task.CombatTarget;
			}
		}

		/// <summary>
		/// The answer depends on the current state. A dog heading to a vehicle keeps at it for up
		/// to 8 s. The turn and taunt states are reached after SearchArea arrives near Me.Ped. The
		/// search states keep themselves, and any other state starts at the last seen position.
		/// </summary>
		private Task ChooseSearchState()
		{
			switch (State)
			{
				case Task.GoToVehicleEntryPoint:
					int iCurrentTime = Time.Current;

					// Lingering around the last vehicle they got out of for a bit before searching
					if (iCurrentTime <= TimeCanLeaveVehicleForSearch + (SearchFromVehicleTimeThresold * 1000))
					{
						if (FindSuitableVehicleAndSeat(out Vehicle vehicle, out VehicleSeat seat))
						{
							bool changedVariables = Vehicle != vehicle || Seat != seat;

							Seat = seat;
							Vehicle = vehicle;

							if (changedVariables)
								Flags |= FSM_Flags.RestartCurrentState;

							return Task.GoToVehicleEntryPoint;
						}
					}
					return Task.SearchLastSeenPosition;

				case Task.TurnToTarget:
					if (ShouldTurnToTarget(Me.Ped))
						return Task.TurnToTarget;
					return Task.TauntOnFoot;

				case Task.TauntOnFoot:
					// TimeCanPerformNextSearch still holds the 2000 to 6000 ms picked by
					// SearchArea_OnEnter, so the taunt lasts that long before the area search
					// resumes.
					if (GameTimeInState > TimeCanPerformNextSearch)
						return Task.SearchArea;
					return Task.TauntOnFoot;

				case Task.SearchArea:
				case Task.SearchLastSeenPosition:
				case Task.SearchAnimation:
					return State;

				default:
					return Task.SearchLastSeenPosition;
			}
		}

		/// <summary>
		/// With no healthy target the dog returns to the owner's vehicle when
		/// FindSuitableVehicleAndSeat succeeds, and otherwise wanders.
		/// </summary>
		private Task ChooseUnalertedState()
		{
			if (FindSuitableVehicleAndSeat(out Vehicle vehicle, out VehicleSeat seat))
			{
				bool changedVariables = Vehicle != vehicle || Seat != seat;

				Seat = seat;
				Vehicle = vehicle;

				if (changedVariables)
					Flags |= FSM_Flags.RestartCurrentState;

				return Task.GoToVehicleEntryPoint;
			}
			else return Task.WanderOnFoot;
		}

		/// <summary>
		/// Inside taunt range the dog first turns until it faces the target, then taunts. Outside
		/// the range it follows.
		/// </summary>
		private Task ChooseChaseState()
		{
			if (ShouldTauntOnFoot(Target))
			{
				if (ShouldTurnToTarget(Target))
					return Task.TurnToTarget;
				return Task.TauntOnFoot;
			}
			else return Task.FollowTarget;
		}

		/// <summary>
		/// ShouldLeaveVehicle takes priority over barking, and idling is the fallback.
		/// </summary>
		private Task ChooseStateInVehicle()
		{
			Vehicle pVehicle = Dog.CurrentVehicle;
			if (ShouldLeaveVehicle(pVehicle, Target))
				return Task.WaitToExitVehicle;

			if (ShouldTauntInVehicle(Target))
				return Task.TauntInVehicle;

			return Task.IdleInVehicle;
		}

		/// <summary>
		/// Seats are tried in the fixed order right rear, right front, left rear. The driver side
		/// front seat is never returned. VehicleSeat.None means all three are taken.
		/// </summary>
		private VehicleSeat ChooseSuitableSeat(Vehicle vehicle)
		{
			if (vehicle.IsSeatFree(VehicleSeat.RightRear))
				return VehicleSeat.RightRear;
			if (vehicle.IsSeatFree(VehicleSeat.RightFront))
				return VehicleSeat.RightFront;
			if (vehicle.IsSeatFree(VehicleSeat.LeftRear))
				return VehicleSeat.LeftRear;

			return VehicleSeat.None;
		}

		/// <summary>
		/// Prefers the owner's last vehicle. When there is none and the owner's config flag 136 is
		/// off, it uses the vehicle being entered and skips the validity rules. A vehicle already
		/// being approached is kept regardless of distance; otherwise it must lie within
		/// Dog.SeeingRange.
		/// </summary>
		private Vehicle ChooseSuitableVehicle()
		{
			if (!Owner.IsHealthy())
				return null;

			Vehicle pOwnerVehicle = Owner.LastVehicle;
			bool bIgnoreVehicleCheck = false;

			// Player may be trying to enter a vehicle
			if (pOwnerVehicle == null && !Owner.GetConfigFlag((PedConfigFlagToggles)136))
			{
				pOwnerVehicle = Owner.VehicleTryingToEnter;
				bIgnoreVehicleCheck = true;
			}

			if (!IsVehicleUsable(pOwnerVehicle, false, bIgnoreVehicleCheck))
				return null;

			// We're already en route to the vehicle
			if (State == Task.GoToVehicleEntryPoint && Vehicle == pOwnerVehicle)
				return pOwnerVehicle;

			// Find a suitable vehicle within seeing range
			if (Dog.Position.DistanceTo(pOwnerVehicle.Position) < Dog.SeeingRange)
				return pOwnerVehicle;

			return null;
		}

		/// <summary>
		/// The out vehicle may be non-null even when false is returned because no seat was free.
		/// Callers only use the outputs on true.
		/// </summary>
		private bool FindSuitableVehicleAndSeat(out Vehicle vehicle, out VehicleSeat seat)
		{
			seat = VehicleSeat.None;
			vehicle = ChooseSuitableVehicle();

			if (vehicle != null)
			{
				seat = ChooseSuitableSeat(vehicle);

				if (seat != VehicleSeat.None)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Uses the dog's own last sighting of Me.Ped when the targetting still tracks it.
		/// Otherwise it picks a random point within 7 of the wanted search area's centre.
		/// </summary>
		private Vector3 GetLastSeenPositionForSearch()
		{
			PedTargetting pDogTargetting = Dog.GetTargetting();
			var pTargetInfo = pDogTargetting?.FindTarget(Me.Ped);
			if (pTargetInfo != null)
				return pTargetInfo.LastPositionSeen;

			return Me.Wanted.GetCurrentSearchAreaCenter().RandomPointInsideCircle(7f);
		}

		/// <summary>
		/// The in-vehicle and entry states clear the flag at once without throttling. Otherwise it
		/// is re-evaluated at most every 2000 ms. Native wanted level 0 clears it, and level 1 with
		/// a healthy owner sets it. In other cases it is false while Me.Ped is in a vehicle, and
		/// true only if a healthy law enforcement ped within SeeingRange is running CTaskArrestPed.
		/// </summary>
		private void UpdateArrestState()
		{
			switch (State)
			{
				case Task.IdleInVehicle:
				case Task.TauntInVehicle:
				case Task.EnterVehicle:
					ArrestTaskInProgress = false;
					return;
			}

			int iCurrentTime = Time.Current;
			if (iCurrentTime < TimeLastArrestStateUpdate + 2000)
				return;

			TimeLastArrestStateUpdate = iCurrentTime;

			if (!Me.IsPlaying)
			{
				ArrestTaskInProgress = true;
				return;
			}

			switch (Me.NativeWantedLevel)
			{
				case 0:
					ArrestTaskInProgress = false;
					return;
				case 1:
					if (Owner.IsHealthy())
					{
						ArrestTaskInProgress = true;
						return;
					}
					break;
			}

			if (Me.Ped.IsInVehicle())
			{
				ArrestTaskInProgress = false;
			}
			else
			{
				ArrestTaskInProgress = World.GetNearbyPeds(Dog, Dog.SeeingRange).Any(p => p.IsHealthy() && p.IsLawEnforcement() && p.IsTaskActive(TaskType.CTaskArrestPed));
			}
		}

		/// <summary>
		/// Writes the state and target details once per second, and only when debug is on at
		/// VERBOSE level.
		/// </summary>
		private void ProcessDebugLogging()
		{
			if (!MySettings.Debug)
				return;

			if (MySettings.LogPrintLevel != Log.Level.VERBOSE)
				return;

			int iCurrentTime = Environment.TickCount;
			if (iCurrentTime < TimeLastTargetDebugNotification + 1000)
				return;

			Log.Write(Log.Level.VERBOSE, $"K-9 AI [{Dog.Handle}]", $"Task: {State}");
			if (Target != null)
			{
				PedTargetting pDogTargetting = Dog.GetTargetting();
				if (pDogTargetting != null)
				{
					SingleTargetInfo pTargetInfo = pDogTargetting.FindTarget(Target);
					if (pTargetInfo != null)
					{
						Log.Write(Log.Level.VERBOSE, $"K-9 AI [{Dog.Handle}]", $"Target: {Target.Handle}");
						Log.Write(Log.Level.VERBOSE, $"K-9 AI [{Dog.Handle}]", $"Target Score: {pTargetInfo.TotalScore}");
						Log.Write(Log.Level.VERBOSE, $"K-9 AI [{Dog.Handle}]", $"Target LOS Status: {pTargetInfo.LosStatus}");
						Log.Write(Log.Level.VERBOSE, $"K-9 AI [{Dog.Handle}]", $"Knows Target Whereabouts: {pTargetInfo.AreWhereaboutsKnown()}");
					}
					Log.Write(Log.Level.VERBOSE, $"K-9 AI [{Dog.Handle}]", $"Total Target Count: {pDogTargetting.TargetCount}");
				}
			}

			TimeLastTargetDebugNotification = iCurrentTime;
		}

		/// <summary>
		/// Target is cleared first and stays null if anything below returns early. If reset flag
		/// 205 is set and the combat target is healthy, the combat target wins, except Me.Ped while
		/// not wanted. Otherwise the best target is used, falling back to the second best. Me.Ped
		/// is dropped from the targetting list entirely while not wanted.
		/// </summary>
		private void PreUpdateTargetting()
		{
			Ped oldTarget = Target;
			Target = null;

			PedTargetting targetting = Dog.GetTargetting();
			if (targetting == null)
				return;

			targetting.ResetScoringFunction();

			if (Dog.GetResetFlag((PedResetFlagToggles)205))
			{
				Ped combatTarget = Dog.CombatTarget;
				if (combatTarget.IsHealthy())
				{
					if (combatTarget != Me.Ped || Me.IsWanted)
						Target = combatTarget;
					// Returning here without assigning leaves Target null for this frame; the
					// best-target lists are not consulted.
					return;
				}
			}

			SingleTargetInfo bestTarget = targetting.BestTarget;
			if (bestTarget == null)
				return;

			Ped newTarget = bestTarget.Entity as Ped;

			// Discount the current player when they're not wanted
			if (newTarget == Me.Ped && !Me.IsWanted)
			{
				Log.Write(Log.Level.VERBOSE, $"K-9 AI [{Dog.Handle}]", $"Removing target: {newTarget.Handle}");

				targetting.RemoveTarget(newTarget);
				newTarget = null;
			}

			if (!newTarget.IsHealthy())
			{
				SingleTargetInfo secondBestTarget = targetting.SecondBestTarget;
				if (secondBestTarget == null)
					return;

				Ped newSecondTarget = secondBestTarget.Entity as Ped;

				// Discount the current player when they're not wanted
				if (newSecondTarget == Me.Ped && !Me.IsWanted)
				{
					Log.Write(Log.Level.VERBOSE, $"K-9 AI [{Dog.Handle}]", $"Removing target: {newSecondTarget.Handle}");

					targetting.RemoveTarget(newSecondTarget);
					newSecondTarget = null;
				}

				if (!newSecondTarget.IsHealthy())
					return;

				newTarget = newSecondTarget;
			}

			// A healthy previous target on foot is kept over a closer new one while the targetting
			// still tracks it. For example, with the old target at 12 and the new one at 5, the
			// old one stays; a farther new target replaces it at once.
			if (newTarget != oldTarget && oldTarget.IsHealthy() && !oldTarget.IsInVehicle())
			{
				Vector3 vDogPosition = Dog.Position;
				float fDistOldTarget = vDogPosition.DistanceTo(oldTarget.Position);
				float fDistNewTarget = vDogPosition.DistanceTo(newTarget.Position);

				// Prevent target from rapidly switching targets that are 'closer', a target may only replace another if it's actively being detected
				if (fDistNewTarget < fDistOldTarget)
				{
					if (targetting.FindTarget(oldTarget) != null)
						newTarget = oldTarget;
				}
			}

			if (newTarget != oldTarget && ShouldRestartStateOnTargetSwitch())
				Flags |= FSM_Flags.RestartCurrentState;

			Target = newTarget;
		}

		/// <summary>
		/// Search and wander states leave the targetting untouched. Vehicle states refresh only
		/// whereabouts already known, and the chase states always refresh. Outside combat, a clear
		/// or friendly-blocked line of sight broadcasts the target's location, subject to the shout
		/// throttle.
		/// </summary>
		private void PostUpdateTargetting()
		{
			PedTargetting targetting = Dog.GetTargetting();
			if (targetting == null)
				return;

			SingleTargetInfo targetInfo = targetting.FindTarget(Target);
			if (targetInfo == null)
				return;

			bool bAwareOfWhereabouts = targetInfo.AreWhereaboutsKnown();

			switch (State)
			{
				case Task.SearchArea:
				case Task.SearchLastSeenPosition:
				case Task.SearchAnimation:
				case Task.WanderOnFoot:
					break;
				case Task.IdleInVehicle:
				case Task.TauntInVehicle:
				case Task.GoToVehicleEntryPoint:
				case Task.WaitToExitVehicle:
				case Task.ExitVehicle:
				case Task.EnterVehicle:
					if (bAwareOfWhereabouts)
						targetting.Refresh();
					targetting.IsActive = true;
					targetInfo.IsBeingTargeted = true;
					break;
				default:
					targetting.Refresh();
					targetting.IsActive = true;
					targetInfo.IsBeingTargeted = true;
					break;
			}

			if (State != Task.CombatTarget)
			{
				switch (targetInfo.LosStatus)
				{
					case LosStatus.Clear:
					case LosStatus.BlockedByFriendly:
						ShoutTargetLocation(Target);
						break;
				}
			}
		}

		/// <summary>
		/// A dog that is no longer healthy releases everything and quits before any state runs.
		/// Targetting is updated before the arrest flag because ChooseNextState reads both in this
		/// frame.
		/// </summary>
		protected override FSM_Return ProcessPreFSM()
		{
			if (!Dog.IsHealthy())
			{
				ProcessRemoval();
				return FSM_Return.Quit;
			}

			PreUpdateTargetting();
			UpdateArrestState();
			return FSM_Return.Continue;
		}

		/// <summary>
		/// Runs after the state handlers, so ProcessPoptype and the targetting refresh see any
		/// state set this frame.
		/// </summary>
		protected override FSM_Return ProcessPostFSM()
		{
			ProcessPoptype();
			PostUpdateTargetting();
			ProcessDebugLogging();
			return FSM_Return.Continue;
		}

		protected override FSM_Return ProcessFSM(int iCurrentState, FSM_Event eStateEvent)
		{
			// Each Task maps to its handlers. None only has an update, and CombatTarget and
			// WanderOnFoot have no exit handler.
			switch ((Task)iCurrentState)
			{
				case Task.None:
					{
						switch (eStateEvent)
						{
							case FSM_Event.OnUpdate: Start_OnUpdate(); break;
						}
					}
					break;
				case Task.IdleInVehicle:
					{
						switch (eStateEvent)
						{
							case FSM_Event.OnEnter: IdleInVehicle_OnEnter(); break;
							case FSM_Event.OnUpdate: IdleInVehicle_OnUpdate(); break;
							case FSM_Event.OnExit: IdleInVehicle_OnExit(); break;
						}
					}
					break;
				case Task.TauntInVehicle:
					{
						switch (eStateEvent)
						{
							case FSM_Event.OnEnter: TauntInVehicle_OnEnter(); break;
							case FSM_Event.OnUpdate: TauntInVehicle_OnUpdate(); break;
							case FSM_Event.OnExit: TauntInVehicle_OnExit(); break;
						}
					}
					break;
				case Task.GoToVehicleEntryPoint:
					{
						switch (eStateEvent)
						{
							case FSM_Event.OnEnter: GoToVehicleEntryPoint_OnEnter(); break;
							case FSM_Event.OnUpdate: GoToVehicleEntryPoint_OnUpdate(); break;
							case FSM_Event.OnExit: GoToVehicleEntryPoint_OnExit(); break;
						}
					}
					break;
				case Task.WaitToExitVehicle:
					{
						switch (eStateEvent)
						{
							case FSM_Event.OnEnter: WaitToExitVehicle_OnEnter(); break;
							case FSM_Event.OnUpdate: WaitToExitVehicle_OnUpdate(); break;
							case FSM_Event.OnExit: WaitToExitVehicle_OnExit(); break;
						}
					}
					break;
				case Task.ExitVehicle:
					{
						switch (eStateEvent)
						{
							case FSM_Event.OnEnter: ExitVehicle_OnEnter(); break;
							case FSM_Event.OnUpdate: ExitVehicle_OnUpdate(); break;
							case FSM_Event.OnExit: ExitVehicle_OnExit(); break;
						}
					}
					break;
				case Task.EnterVehicle:
					{
						switch (eStateEvent)
						{
							case FSM_Event.OnEnter: EnterVehicle_OnEnter(); break;
							case FSM_Event.OnUpdate: EnterVehicle_OnUpdate(); break;
							case FSM_Event.OnExit: EnterVehicle_OnExit(); break;
						}
					}
					break;
				case Task.FollowTarget:
					{
						switch (eStateEvent)
						{
							case FSM_Event.OnEnter: FollowTarget_OnEnter(); break;
							case FSM_Event.OnUpdate: FollowTarget_OnUpdate(); break;
							case FSM_Event.OnExit: FollowTarget_OnExit(); break;
						}
					}
					break;
				case Task.TurnToTarget:
					{
						switch (eStateEvent)
						{
							case FSM_Event.OnEnter: TurnToTarget_OnEnter(); break;
							case FSM_Event.OnUpdate: TurnToTarget_OnUpdate(); break;
							case FSM_Event.OnExit: TurnToTarget_OnExit(); break;
						}
					}
					break;
				case Task.TauntOnFoot:
					{
						switch (eStateEvent)
						{
							case FSM_Event.OnEnter: TauntOnFoot_OnEnter(); break;
							case FSM_Event.OnUpdate: TauntOnFoot_OnUpdate(); break;
							case FSM_Event.OnExit: TauntOnFoot_OnExit(); break;
						}
					}
					break;
				case Task.CombatTarget:
					{
						switch (eStateEvent)
						{
							case FSM_Event.OnEnter: CombatTarget_OnEnter(); break;
							case FSM_Event.OnUpdate: CombatTarget_OnUpdate(); break;
						}
					}
					break;
				case Task.SearchLastSeenPosition:
					{
						switch (eStateEvent)
						{
							case FSM_Event.OnEnter: SearchLastSeenPosition_OnEnter(); break;
							case FSM_Event.OnUpdate: SearchLastSeenPosition_OnUpdate(); break;
							case FSM_Event.OnExit: SearchLastSeenPosition_OnExit(); break;
						}
					}
					break;
				case Task.SearchArea:
					{
						switch (eStateEvent)
						{
							case FSM_Event.OnEnter: SearchArea_OnEnter(); break;
							case FSM_Event.OnUpdate: SearchArea_OnUpdate(); break;
							case FSM_Event.OnExit: SearchArea_OnExit(); break;
						}
					}
					break;
				case Task.SearchAnimation:
					{
						switch (eStateEvent)
						{
							case FSM_Event.OnEnter: SearchAnimation_OnEnter(); break;
							case FSM_Event.OnUpdate: SearchAnimation_OnUpdate(); break;
							case FSM_Event.OnExit: SearchAnimation_OnExit(); break;
						}
					}
					break;
				case Task.WanderOnFoot:
					{
						switch (eStateEvent)
						{
							case FSM_Event.OnEnter: WanderOnFoot_OnEnter(); break;
							case FSM_Event.OnUpdate: WanderOnFoot_OnUpdate(); break;
						}
					}
					break;
			}

			return FSM_Return.Continue;
		}

		private void Start_OnUpdate()
		{
			State = ChooseNextState();
		}

		/// <summary>
		/// VehicleDictionary is recorded before loading so OnExit releases it even if streaming is
		/// unfinished. Without a loaded dictionary no clip starts and the timer is not set;
		/// OnUpdate restarts the state once loading succeeds.
		/// </summary>
		private void IdleInVehicle_OnEnter()
		{
			Vehicle pVehicle = Dog.CurrentVehicle;
			if (pVehicle == null)
				return;

			CrClipDictionary crVehicleDict = GetVehicleDictionary(pVehicle);
			CrClipAsset crIdle = new CrClipAsset(crVehicleDict, "sit");
			VehicleDictionary = crVehicleDict;

			if (!StreamingController.Load(crVehicleDict))
				return;

			Dog.BlockPermanentEvents = true;

			Dog.Task.PlayAnimation(crIdle, AnimationBlendDelta.InstantBlendIn, AnimationBlendDelta.NormalBlendOut, -1, (AnimationFlags)9);
			Dog.ForceAIAndAnimationUpdate(false);

			// Re-rolled on every entry, so a new idle period waits another 8000 to 16000 ms before
			// ShouldTauntInVehicle allows a bark.
			TimeCanTauntInVehicle = Time.Current + RandomNumber.Get(MinTimeBetweenTauntsInVehicle * 1000, MaxTimeBetweenTauntsInVehicle * 1000);
			Log.Write(true, Log.Level.DEBUG, $"K-9 AI [{Dog.Handle}]", $"Idle in vehicle");
		}

		private void IdleInVehicle_OnUpdate()
		{
			Task nextState = ChooseNextState();
			if (State != nextState)
			{
				State = nextState;
				return;
			}

			ScriptTaskStatus pTaskStatus = Dog.GetScriptTaskStatus(NativePedTask_PlayAnimation);

			// If vehicle dictionary has been removed, reload it and restart
			if (pTaskStatus == ScriptTaskStatus.Finished)
			{
				// When the sit clip is no longer running, the state restarts, but only once the
				// dictionary loads, so OnEnter can start the clip again.
				VehicleDictionary = VehicleDictionary ?? GetVehicleDictionary(Dog.CurrentVehicle);
				if (StreamingController.Load(VehicleDictionary))
					Flags |= FSM_Flags.RestartCurrentState;
			}
		}

		private void IdleInVehicle_OnExit()
		{
			ClearDictionary();
			Dog.BlockPermanentEvents = false;
		}

		private void TauntInVehicle_OnEnter()
		{
			Vehicle pVehicle = Dog.CurrentVehicle;
			if (pVehicle == null)
				return;

			CrClipDictionary crVehicleDict = GetVehicleDictionary(pVehicle);
			CrClipAsset crTaunt = new CrClipAsset(crVehicleDict, "bark");
			VehicleDictionary = crVehicleDict;

			if (!StreamingController.Load(crVehicleDict))
				return;

			Dog.BlockPermanentEvents = true;

			Dog.Task.PlayAnimation(crTaunt, AnimationBlendDelta.InstantBlendIn, AnimationBlendDelta.NormalBlendOut, -1, (AnimationFlags)8);
			Dog.ForceAIAndAnimationUpdate(false);

			TimeCanTauntInVehicle = Time.Current + RandomNumber.Get(MinTimeBetweenTauntsInVehicle * 1000, MaxTimeBetweenTauntsInVehicle * 1000);
			Log.Write(true, Log.Level.DEBUG, $"K-9 AI [{Dog.Handle}]", $"Playing taunt in vehicle");
		}

		/// <summary>
		/// The Idle answer from ChooseNextState is ignored so the bark clip plays out. Any other
		/// answer, such as leaving the vehicle, interrupts it. Idle resumes once the clip reports
		/// Finished.
		/// </summary>
		private void TauntInVehicle_OnUpdate()
		{
			Task nextState = ChooseNextState();
			if (State != nextState && nextState != Task.IdleInVehicle)
			{
				State = nextState;
				return;
			}

			ScriptTaskStatus pTaskStatus = Dog.GetScriptTaskStatus(NativePedTask_PlayAnimation);
			if (pTaskStatus == ScriptTaskStatus.Finished)
			{
				State = Task.IdleInVehicle;
				return;
			}
		}

		private void TauntInVehicle_OnExit()
		{
			ClearDictionary();
			Dog.BlockPermanentEvents = false;
		}

		/// <summary>
		/// Any missing piece makes the dog warp straight in: no entry point, a banned layout, a
		/// seat without a clip pairing, or an invalid seat bone. Otherwise a native enter-vehicle
		/// task runs the dog to the car at sprint, and the dictionary is preloaded for the get_in
		/// scene.
		/// </summary>
		private void GoToVehicleEntryPoint_OnEnter()
		{
			// A seat outside the RightFront to RightRear enum range leaves the state idle with no
			// task issued.
			if (Seat < VehicleSeat.RightFront || Seat > VehicleSeat.RightRear)
				return;

			if (!Vehicle.IsAlive())
				return;

			if (Vehicle.GetEntryPointPosition(Seat) == Vector3.Zero)
			{
				ForceDogInsideVehicle(Vehicle, Seat);
				return;
			}

			if (!IsVehicleLayoutAllowed(Vehicle) || !IsSeatValidForAnimation(Seat))
			{
				ForceDogInsideVehicle(Vehicle, Seat);
				return;
			}

			EntityBone pSeatBone = GetBoneFromSeat(Vehicle, Seat);
			if (pSeatBone?.IsValid != true)
			{
				ForceDogInsideVehicle(Vehicle, Seat);
				return;
			}

			Dog.BlockPermanentEvents = true;
			Dog.SetConfigFlag((PedConfigFlagToggles)136, true);

			Dog.Task.EnterVehicle(Vehicle, Seat, -1, PedMoveBlendRatio.Sprint, (EnterVehicleFlags)0x900001);
			Log.Write(true, Log.Level.DEBUG, $"K-9 AI [{Dog.Handle}]", $"Trying to enter Vehicle from {Seat} seat");

			VehicleDictionary = GetVehicleDictionary(Vehicle);
			StreamingController.Load(VehicleDictionary);

			// This starts the 8 s window in which ChooseSearchState keeps the dog heading to this
			// vehicle.
			TimeCanLeaveVehicleForSearch = Time.Current;
		}

		/// <summary>
		/// Once the dog is within 5 of the entry point it pulls the door open. It warps in if 2000
		/// ms pass first, for example when the door opened at t and t+2000 arrives with the dog
		/// still short. Within 1.5, with the dictionary loaded and the entry clear, it hands over
		/// to EnterVehicle.
		/// </summary>
		private void GoToVehicleEntryPoint_OnUpdate()
		{
			Task nextState = ChooseNextState();
			if (State != nextState)
			{
				State = nextState;
				return;
			}

			ScriptTaskStatus pTaskStatus = Dog.GetScriptTaskStatus(NativePedTask_EnterVehicle);
			// A restart already requested this frame wins; the checks below would act on the stale
			// task.
			if (Flags.HasFlag(FSM_Flags.RestartCurrentState))
				return;

			switch (pTaskStatus)
			{
				// While the enter task reports status 0 or 2, nothing else is checked this frame.
				case (ScriptTaskStatus)0:
				case (ScriptTaskStatus)2:
					return;
				case ScriptTaskStatus.Finished:
					Flags |= FSM_Flags.RestartCurrentState;
					break;
			}

			Vector3 vDogPosition = Dog.Position;

			// warp if the the owner is not looking, and dog is not being alerted of hostiles
			if (ShouldWarpIntoVehicleIfPossibile(Dog, Vehicle))
			{
				ForceDogInsideVehicle(Vehicle, Seat);
				Log.Write(true, Log.Level.DEBUG, $"K-9 AI [{Dog.Handle}]", $"Player is not looking, warping into {Seat} seat");
				return;
			}

			Vector3 vEntryPoint = Vehicle.GetEntryPointPosition(Seat);
			if (vEntryPoint == Vector3.Zero)
			{
				ForceDogInsideVehicle(Vehicle, Seat);
				return;
			}

			float fDistToVehicle = vEntryPoint.DistanceTo(vDogPosition);

			// open door near entry point
			if (fDistToVehicle < 5f)
			{
				if (Door == null)
				{
					Door = GetDoorFromSeat(Vehicle, Seat);
					Door?.Open(loose: false);

					OpenDoorAttemptTime = Time.Current;
				}

				if (Time.Current >= OpenDoorAttemptTime + 2000)
				{
					ForceDogInsideVehicle(Vehicle, Seat);
					return;
				}
				else if (Door?.IsBroken == false && Door.AngleRatio < 0.75f)
				{
					Door.Open(loose: false);
					return;
				}
			}

			if (fDistToVehicle < 1.5f) // Let me know when I'm close to the entry point
			{
				// still playing rush into vehicle animation
				if (VehicleDictionary?.IsLoaded != true)
					return;

				// entry point is not available
				if (!Vehicle.IsEntryPointForSeatClear(Dog, Seat, false, false))
				{
					ForceDogInsideVehicle(Vehicle, Seat);
					Log.Write(true, Log.Level.DEBUG, $"K-9 AI [{Dog.Handle}]", $"Entry point to seat is obstructed, warping to {Seat} seat");
					return;
				}

				State = Task.EnterVehicle;
			}
		}

		/// <summary>
		/// Flag 136 and BlockPermanentEvents were set on entry. The door and dictionary are
		/// released whichever state comes next.
		/// </summary>
		private void GoToVehicleEntryPoint_OnExit()
		{
			ClearDoor();
			ClearDictionary();
			Dog.BlockPermanentEvents = false;
			Dog.SetConfigFlag((PedConfigFlagToggles)136, false);
		}

		/// <summary>
		/// Keeps the dog in its sit clip while the seat's door opens. A banned layout, unsupported
		/// seat, invalid bone or missing dictionary warps it out instead.
		/// </summary>
		private void WaitToExitVehicle_OnEnter()
		{
			Vehicle pVehicle = Dog.CurrentVehicle;
			if (pVehicle == null)
				return;

			VehicleSeat iSeat = Dog.SeatIndex;
			if (iSeat == VehicleSeat.None)
				return;

			if (!IsVehicleLayoutAllowed(pVehicle) || !IsSeatValidForAnimation(iSeat))
			{
				ForceDogOutsideVehicle();
				return;
			}

			EntityBone pSeatBone = GetBoneFromSeat(pVehicle, iSeat);
			if (pSeatBone?.IsValid != true)
			{
				ForceDogOutsideVehicle();
				return;
			}

			CrClipDictionary pVehicleDict = GetVehicleDictionary(pVehicle);
			if (!pVehicleDict.Exists)
			{
				ForceDogOutsideVehicle();
				return;
			}

			Dog.BlockPermanentEvents = true;
			if (StreamingController.Load(pVehicleDict))
			{
				CrClipAsset crIdle = new CrClipAsset(pVehicleDict, "sit");
				Dog.Task.PlayAnimation(crIdle, AnimationBlendDelta.InstantBlendIn, AnimationBlendDelta.NormalBlendOut, -1, (AnimationFlags)9);
				Dog.ForceAIAndAnimationUpdate(false);
			}

			// Recorded even if loading is still pending, so OnUpdate can wait for IsLoaded and
			// OnExit can release it.
			VehicleDictionary = pVehicleDict;

			Door = GetDoorFromSeat(pVehicle, Dog.SeatIndex);
			Door?.Open(loose: false);
		}

		/// <summary>
		/// The dog waits at most 2000 ms in this state. Until then it holds the door to a 0.75
		/// angle ratio and waits for the dictionary. A vehicle that is upside down, or a blocked
		/// exit point, warps the dog out; otherwise ExitVehicle plays the animated exit.
		/// </summary>
		private void WaitToExitVehicle_OnUpdate()
		{
			Task nextState = ChooseNextState();
			if (State != nextState)
			{
				State = nextState;
				return;
			}

			// Forcefully leave the vehicle after 2 seconds
			if (TimeInState >= 2000)
			{
				ForceDogOutsideVehicle();
				return;
			}

			if (Door?.IsBroken == false && Door.AngleRatio < 0.75f)
			{
				Door.Open(loose: false);
				return;
			}

			if (VehicleDictionary?.IsLoaded != true)
				return;

			Vehicle pVehicle = Dog.CurrentVehicle;

			if (pVehicle.IsUpsideDown || !pVehicle.IsEntryPointForSeatClear(Dog, Dog.SeatIndex, false, false))
			{
				ForceDogOutsideVehicle();
				return;
			}

			State = Task.ExitVehicle;
		}

		private void WaitToExitVehicle_OnExit()
		{
			ClearDoor();
			ClearDictionary();
			Dog.BlockPermanentEvents = false;
		}

		/// <summary>
		/// Plays get_out as a synced scene anchored to the seat bone. Seat and Vehicle are recorded
		/// here because the dog is still inside and they are read later. Any failed step returns
		/// without a scene, and OnUpdate then moves straight on.
		/// </summary>
		private void ExitVehicle_OnEnter()
		{
			VehicleSeat iSeat = Dog.SeatIndex;
			Vehicle pVehicle = Dog.CurrentVehicle;
			Log.Write(true, Log.Level.DEBUG, $"K-9 AI [{Dog.Handle}]", $"Exiting from {iSeat} seat");

			if (!pVehicle.IsUsable())
				return;

			CrClipDictionary pVehicleDict = GetVehicleDictionary(pVehicle);
			CrClipAsset crExit = new CrClipAsset(pVehicleDict, "get_out");
			VehicleDictionary = pVehicleDict;

			if (!StreamingController.Load(pVehicleDict))
				return;

			EntityBone pSeatBone = GetBoneFromSeat(pVehicle, iSeat);
			if (pSeatBone?.IsValid != true)
				return;

			Vector3 vRotation = Vector3.Zero;
			switch (iSeat)
			{
				// Misalignment fix for open-rear doors vehicles
				case VehicleSeat.Driver:
				case VehicleSeat.LeftRear:
					vRotation.Z = 180f;
					// These two seats are the ones that get the rotated scene; collision with the
					// vehicle is switched off so the dog can pass through the body.
					Dog.SetNoCollision(pVehicle, true);
					break;
			}

			FwSyncedScene syncScene = FwSyncedScene.Create(Vector3.Zero, vRotation, EulerRotationOrder.YXZ);
			if (syncScene?.Exists() != true)
				return;

			// Anchor the scene to a bone in the vehicle
			syncScene.AttachTo(pSeatBone);

			syncScene.HoldsLastFrame = true;
			syncScene.IsLooped = false;

			// Setup the ped animation
			Dog.BlockPermanentEvents = true;
			Dog.Task.PlaySynchronizedScene(syncScene, crExit, AnimationBlendDelta.VerySlowBlendIn, AnimationBlendDelta.VerySlowBlendOut, (SyncedSceneFlags)65547, (RagdollBlockingFlags)69505, AnimationBlendDelta.InstantBlendIn, AnimationIKControlFlags.LookAt);
			Dog.ForceAIAndAnimationUpdate(false);

			Scene = syncScene;
			Seat = iSeat;
			Vehicle = pVehicle;

			Door = GetDoorFromSeat(pVehicle, iSeat);
			Door?.Open(loose: false);

			// The vehicle is kept in the world while the scene is attached to it. ClearAssets in
			// OnExit lifts this again.
			Vehicle.SetConfigFlag(VehicleConfigFlags.CannotRemoveFromWorld, true);
		}

		/// <summary>
		/// The state is left once the scene task reports status 2 or Finished, once the scene phase
		/// reaches 0.75, or once the scene is gone. Each exit asks ChooseNextState, which now sees
		/// the dog on foot.
		/// </summary>
		private void ExitVehicle_OnUpdate()
		{
			if (!Vehicle.IsUsable())
			{
				State = ChooseNextState();
				return;
			}

			if (!Me.IsPlaying)
				Vehicle.SetConfigFlag(VehicleConfigFlags.CannotRemoveFromWorld, false);

			ScriptTaskStatus pTaskStatus = Dog.GetScriptTaskStatus(NativePedTask_SynchronizedScene);
			if (pTaskStatus == (ScriptTaskStatus)2 || pTaskStatus == ScriptTaskStatus.Finished)
			{
				State = ChooseNextState();
				return;
			}

			if ((Scene?.Exists() ?? false) && Scene.Phase < 0.75f)
				return;

			State = ChooseNextState();
		}

		/// <summary>
		/// Besides releasing the door, dictionary and removal block, this revokes the vehicle
		/// permissions granted for riding.
		/// </summary>
		private void ExitVehicle_OnExit()
		{
			ClearAssets();
			Dog.BlockPermanentEvents = false;

			Dog.SetAllowVehiclesOverride(false);
			Dog.SetCombatAttribute(CombatAttributes.CanUseVehicles, false);
			Dog.SetConfigFlag((PedConfigFlagToggles)136, false);
		}

		/// <summary>
		/// Plays get_in as a synced scene on the seat bone while the vehicle is brought to a halt.
		/// The door is opened and LongAnimationFlag is set from the chosen dictionary. A bad seat,
		/// dead vehicle, unloaded dictionary, bad bone or failed scene returns early, leaving
		/// OnUpdate to warp the dog in.
		/// </summary>
		private void EnterVehicle_OnEnter()
		{
			if (Seat < VehicleSeat.RightFront || Seat > VehicleSeat.RightRear)
				return;

			if (!Vehicle.IsAlive())
				return;

			Log.Write(true, Log.Level.DEBUG, $"K-9 AI [{Dog.Handle}]", $"Entering from {Seat} seat");
			CrClipDictionary pVehicleDict = GetVehicleDictionary(Vehicle);
			CrClipAsset crEntry = new CrClipAsset(pVehicleDict, "get_in");
			VehicleDictionary = pVehicleDict;

			if (!StreamingController.Load(pVehicleDict))
				return;

			EntityBone pSeatBone = GetBoneFromSeat(Vehicle, Seat);
			if (pSeatBone?.IsValid != true)
				return;

			Vector3 vRotation = Vector3.Zero;
			switch (Seat)
			{
				// Misalignment fix for open-rear doors vehicles
				case VehicleSeat.Driver:
				case VehicleSeat.LeftRear:
					vRotation.Z = 180f;
					break;
			}

			FwSyncedScene syncScene = FwSyncedScene.Create(Vector3.Zero, vRotation, EulerRotationOrder.YXZ);
			if (syncScene?.Exists() != true)
				return;

			syncScene.AttachTo(pSeatBone);
			syncScene.HoldsLastFrame = true;
			syncScene.IsLooped = false;

			Vehicle.BringToHalt(0.125f, 2, false);

			Dog.BlockPermanentEvents = true;
			Dog.Task.PlaySynchronizedScene(syncScene, crEntry, AnimationBlendDelta.SlowBlendIn, AnimationBlendDelta.VerySlowBlendOut, (SyncedSceneFlags)8201, (RagdollBlockingFlags)69505, AnimationBlendDelta.SlowBlendIn, AnimationIKControlFlags.LookAt);
			Dog.ForceAIAndAnimationUpdate(false);

			Scene = syncScene;
			LongAnimationFlag = DoesUseLongerEntryAnimation(pVehicleDict);

			Door = GetDoorFromSeat(Vehicle, Seat);
			Door?.Open(loose: false);

			// The vehicle is kept in the world while the scene is attached to it.
			// EnterVehicle_OnUpdate releases it if the player stops playing, and ClearVehicle
			// releases it once the dog is warped in or on exit.
			Vehicle.SetConfigFlag(VehicleConfigFlags.CannotRemoveFromWorld, true);
		}

		/// <summary>
		/// The dog is warped in at the end rather than the scene seating it. For a standard car,
		/// the door starts closing at phase 0.3 and the warp comes at 0.8; for example, phase 0.5
		/// means the door is closing and the dog still waits. Long clips use 0.4 and 1.0. Without a
		/// scene the warp happens at once.
		/// </summary>
		private void EnterVehicle_OnUpdate()
		{
			// Check if the ped is already in the vehicle, if so redo the logic
			if (Dog.IsInVehicle())
			{
				State = ChooseNextState();
				return;
			}

			// Check if the current seat is free, if not redo the logic
			if (!Vehicle.IsAlive() || !Vehicle.IsSeatFree(Seat))
			{
				State = ChooseNextState();
				return;
			}

			if (!Me.IsPlaying)
				Vehicle.SetConfigFlag(VehicleConfigFlags.CannotRemoveFromWorld, false);

			ScriptTaskStatus pTaskStatus = Dog.GetScriptTaskStatus(NativePedTask_SynchronizedScene);
			if (pTaskStatus == (ScriptTaskStatus)2)
			{
				State = ChooseNextState();
				return;
			}

			if (Scene?.Exists() ?? false)
			{
				float fPhase = Scene.Phase;

				// bTimeOut is true while the phase is still below the warp threshold, so the
				// method returns and waits.
				bool bTimeOut = LongAnimationFlag ? fPhase < 1.0f : fPhase < 0.8f;
				if (LongAnimationFlag ? fPhase >= 0.4f : fPhase >= 0.3f)
				{
					Door?.Close(instantly: false);
					Door = null;
				}

				if (bTimeOut)
					return;
			}

			ForceDogInsideVehicle(Vehicle, Seat);
		}

		/// <summary>
		/// ClearAssets releases the dictionary, the door and the vehicle's removal block, whether
		/// the entry finished or was aborted.
		/// </summary>
		private void EnterVehicle_OnExit()
		{
			ClearAssets();
			Vehicle?.StopBringingToHalt();
			Dog.BlockPermanentEvents = false;
			Dog.SetConfigFlag((PedConfigFlagToggles)136, false);
		}

		/// <summary>
		/// The destination is a navigable safe position near the last sighting, then a
		/// spawn-candidate position, then the raw point. The route timer and the bad-route count
		/// are reset, and a 2000 to 6000 ms sniff time is rolled for SearchAnimation.
		/// </summary>
		private void SearchLastSeenPosition_OnEnter()
		{
			Vector3 vSearchPos = GetLastSeenPositionForSearch();
			if (!World.GetSafePositionForPed(vSearchPos, out Vector3 vSafePosition, GetSafePositionFlags.Navigatable | GetSafePositionFlags.AllowVehicleNetworkNode | GetSafePositionFlags.PreferPavement))
			{
				if (World.GetSafePositionForPed(vSearchPos, out vSafePosition, GetSafePositionFlags.Navigatable | GetSafePositionFlags.AllowVehicleNetworkNode | GetSafePositionFlags.PreferPavement | GetSafePositionFlags.SpawnCandidate))
				{
					Log.Write(true, Log.Level.DEBUG, $"K-9 AI [{Dog.Handle}]", $"Using Network Spawn as search location");
				}
				else
				{
					vSafePosition = vSearchPos;
					Log.Write(true, Log.Level.DEBUG, $"K-9 AI [{Dog.Handle}]", $"Using Raw Position as search location");
				}
			}

			if (MySettings.Debug)
				World.DrawMarker(MarkerType.ChevronUpx1, vSafePosition, Vector3.Zero, Vector3.Zero, new Vector3(1f), Color.Red);

			Dog.BlockPermanentEvents = false;
			Dog.Task.FollowNavMeshTo(vSafePosition, PedMoveBlendRatio.Sprint, -1, 2.5f, FollowNavMeshFlags.Unk1, 40000f);
			StreamingController.Load(SearchDictionary);

			TicksSearchRestartForBadRoute = 0;
			TimeSinceLastGoodRouteWasFound = Environment.TickCount;
			TimeCanPerformNextSearch = RandomNumber.Get(MinSniffingTime * 1000, MaxSniffingTime * 1000);

			Log.Write(true, Log.Level.DEBUG, $"K-9 AI [{Dog.Handle}]", $"Searching last player's location");
		}

		private void SearchLastSeenPosition_OnUpdate()
		{
			Task nextState = ChooseNextState();
			if (State != nextState)
			{
				State = nextState;
				return;
			}

			// Environment.TickCount is used for the route timer here, while most other timers use
			// Time.Current; both are in ms.
			NavMeshRouteResult eRouteResult = Dog.GetNavMeshRouteResult();
			int iCurrentTime = Environment.TickCount;
			if (eRouteResult == NavMeshRouteResult.RouteFound)
				TimeSinceLastGoodRouteWasFound = iCurrentTime;

			// The navmesh task is gone once the dog has reached the spot, so it sniffs around. The
			// task needs a moment to start, so the first second in the state is not judged.
			if (eRouteResult == NavMeshRouteResult.TaskNotFound && GameTimeInState > 1000)
			{
				State = Task.SearchAnimation;
				return;
			}

			// With no route to the last seen position for 3 s the dog searches the area instead;
			// the failure is counted, which widens the area search.
			if (iCurrentTime - TimeSinceLastGoodRouteWasFound > 3000)
			{
				TicksSearchRestartForBadRoute++;
				State = Task.SearchArea;
			}
		}

		/// <summary>
		/// Removes the debug blip and the sniff dictionary loaded on entry.
		/// </summary>
		private void SearchLastSeenPosition_OnExit()
		{
			DeleteSearchBlip();
			StreamingController.Remove(SearchDictionary);
		}

		/// <summary>
		/// Picks a point between Me.Position and the dog, then sends the dog there. For example, at
		/// 60 from Me with cops looking and no failures, the blend is 0.4 + 0.4 * 60 / 200 = 0.52
		/// and the radius is 60 * min(0.5 + 0.4 * 60 / 50, 1) = 58.8. At 8, the dog is close: the
		/// point is Me.Position, the radius is 1 and the stop distance is 0.25.
		/// </summary>
		private void SearchArea_OnEnter()
		{
			Vector3 vDogPos = Dog.Position;
			Vector3 vPlayerPos = Me.Position;

			bool bCopsLookingForMe = !Me.Wanted.EverybodyBackOff;
			float fDistToTarget = vDogPos.DistanceTo(vPlayerPos);
			// Bad-route failures widen the close threshold: 3 failures add 10 and 4 add 20, so at
			// 4 anything under 30 counts as close.
			float fSearchGroundOffset = (TicksSearchRestartForBadRoute >= 3 ? (10f * (TicksSearchRestartForBadRoute - 2)) : 0f);
			bool bIsClose = bCopsLookingForMe && fDistToTarget < (MinSearchDistance + fSearchGroundOffset);

			float fMiddleGroundInterpolation = 0.4f + 0.4f * Math.Min(fDistToTarget / MaxSearchRadius, 1.0f);
			Vector3 vMiddleGround = bIsClose ? vPlayerPos : Vector3.Lerp(vPlayerPos, vDogPos, fMiddleGroundInterpolation);

			float fSearchRadius = fDistToTarget * Math.Min(0.5f + 0.4f * fDistToTarget / MaxSearchDistance, 1.0f);
			// The radius is capped at 100, and set to 100 outright when Me.Wanted.EverybodyBackOff
			// is true, in which case the dog is never treated as close.
			if (fSearchRadius > 100f || !bCopsLookingForMe)
				fSearchRadius = 100f;
			else if (bIsClose)
				fSearchRadius = 1f;

			if (MySettings.Debug)
				World.DrawMarker(MarkerType.VerticalCylinder, vMiddleGround, Vector3.Zero, Vector3.Zero, new Vector3(fSearchRadius, fSearchRadius, 2f), Color.Yellow);

			// Attemp to find and travel to search area manually
			bool bUseSpawnAreaCandidate = TicksSearchRestartForBadRoute >= 2;
			Vector3 vSafeCoord = Vector3.Zero;

			// If it passed iteration x without finding a viable search area, skip and use probable-in-car spawn area
			if (!bUseSpawnAreaCandidate)
			{
				vSafeCoord = RandomSafeCoordForPed(vMiddleGround, fSearchRadius, GetSafePositionFlags.Navigatable | GetSafePositionFlags.AllowVehicleNetworkNode | GetSafePositionFlags.PreferPavement);
			}

			// Allow raw spawn for clients that can't handle network offsets, if that fails too and fallback to a random coordinate deep into the search area
			if (vSafeCoord == Vector3.Zero)
			{
				if (bIsClose)
				{
					vSafeCoord = vMiddleGround;
					Log.Write(true, Log.Level.DEBUG, $"K-9 AI [{Dog.Handle}]", $"Using Raw Position as search location");
				}
				else
				{
					vSafeCoord = RandomSafeCoordForPed(vMiddleGround, fSearchRadius, GetSafePositionFlags.Navigatable | GetSafePositionFlags.AllowVehicleNetworkNode | GetSafePositionFlags.PreferPavement | GetSafePositionFlags.SpawnCandidate);
					Log.Write(true, Log.Level.DEBUG, $"K-9 AI [{Dog.Handle}]", $"Using Spawn Candidate as search location");
				}
			}

			// If every lookup failed, a random point around the dog itself stands in for the
			// search position.
			Vector3 vSearchPos = vSafeCoord == Vector3.Zero ? vDogPos.RandomPointInsideCircle(fSearchRadius) : vSafeCoord;
			fDistToTarget = vSearchPos.DistanceTo(vPlayerPos);

			// Don't let the search position be too far
			if (fDistToTarget > MaxSearchRadius)
			{
				fMiddleGroundInterpolation = MaxSearchRadius / fDistToTarget;
				vSearchPos = Vector3.Lerp(vPlayerPos, vSearchPos, fMiddleGroundInterpolation);

				// Don't ignore safe checks if we're too far away
				if (!bUseSpawnAreaCandidate && World.GetSafePositionForPed(vSearchPos, out Vector3 vBetterSafePos, GetSafePositionFlags.Navigatable | GetSafePositionFlags.AllowVehicleNetworkNode))
					vSafeCoord = vBetterSafePos;
				else if (World.GetSafePositionForPed(vSearchPos, out vBetterSafePos, GetSafePositionFlags.Navigatable | GetSafePositionFlags.AllowVehicleNetworkNode | GetSafePositionFlags.PreferPavement | GetSafePositionFlags.SpawnCandidate))
					vSafeCoord = vBetterSafePos;
			}

			if (MySettings.Debug)
				World.DrawMarker(MarkerType.ChevronUpx1, vSafeCoord, Vector3.Zero, Vector3.Zero, new Vector3(1f), Color.Red);

			Dog.BlockPermanentEvents = false;
			// A close search stops within 0.25 so the dog ends right beside the target; otherwise
			// it stops within 2.5.
			Dog.Task.FollowNavMeshTo(vSafeCoord, PedMoveBlendRatio.Sprint, -1, bIsClose ? 0.25f : 2.5f, FollowNavMeshFlags.Unk1, 40000f);
			StreamingController.Load(SearchDictionary);
			StreamingController.Load(TauntDictionary);

			TimeSinceLastGoodRouteWasFound = Environment.TickCount;
			TimeCanPerformNextSearch = RandomNumber.Get(MinSniffingTime * 1000, MaxSniffingTime * 1000);

			Log.Write(true, Log.Level.DEBUG, $"K-9 AI [{Dog.Handle}]", $"Searching for player in nearby area");
		}

		private void SearchArea_OnUpdate()
		{
			Task nextState = ChooseNextState();
			if (State != nextState)
			{
				State = nextState;
				return;
			}

			// A RouteFound result keeps pushing the 3-second failure deadline forward.
			NavMeshRouteResult eRouteResult = Dog.GetNavMeshRouteResult();
			int iCurrentTime = Environment.TickCount;
			if (eRouteResult == NavMeshRouteResult.RouteFound)
				TimeSinceLastGoodRouteWasFound = iCurrentTime;

			// Arrived: earlier bad routes no longer count. Right by the hidden player the dog turns
			// to them and taunts, anywhere else it sniffs around.
			if (eRouteResult == NavMeshRouteResult.TaskNotFound && GameTimeInState > 1000)
			{
				TicksSearchRestartForBadRoute = 0;
				if (Me.IsPlaying && Dog.Position.DistanceTo(Me.Position) < MinSearchDistance)
					State = Task.TurnToTarget;
				else
					State = Task.SearchAnimation;
				return;
			}

			// With no route for 3 s the area search starts over, counting the failure; each count
			// makes the next search less demanding (see SearchArea_OnEnter).
			if (iCurrentTime - TimeSinceLastGoodRouteWasFound > 3000)
			{
				TicksSearchRestartForBadRoute++;
				Flags |= FSM_Flags.RestartCurrentState;
			}
		}

		/// <summary>
		/// Releases both dictionaries, since this state loads the taunt one for a possible turn and
		/// taunt on arrival.
		/// </summary>
		private void SearchArea_OnExit()
		{
			DeleteDebugBlips();
			StreamingController.Remove(SearchDictionary);
			StreamingController.Remove(TauntDictionary);
		}

		/// <summary>
		/// If the sniff dictionary is not loaded yet no clip starts, but OnUpdate still returns to
		/// SearchArea after the sniff time.
		/// </summary>
		private void SearchAnimation_OnEnter()
		{
			if (!StreamingController.Load(SearchDictionary))
				return;

			Dog.BlockPermanentEvents = false;

			Dog.Task.PlayAnimation(SearchAnimation, AnimationBlendDelta.VerySlowBlendIn, AnimationBlendDelta.VerySlowBlendOut, -1, AnimationFlags.Loop);
		}

		/// <summary>
		/// The clip loops, so the state normally ends when GameTimeInState passes the rolled sniff
		/// time, which sends the dog to pick a new search point.
		/// </summary>
		private void SearchAnimation_OnUpdate()
		{
			Task nextState = ChooseNextState();
			if (State != nextState)
			{
				State = nextState;
				return;
			}

			ScriptTaskStatus pTaskStatus = Dog.GetScriptTaskStatus(NativePedTask_PlayAnimation);
			if (pTaskStatus == ScriptTaskStatus.Finished)
			{
				State = Task.SearchArea;
				return;
			}

			if (GameTimeInState > TimeCanPerformNextSearch)
			{
				State = Task.SearchArea;
				return;
			}
		}

		private void SearchAnimation_OnExit()
		{
			StreamingController.Remove(SearchDictionary);
			// Cleared so a later comparison does not reuse this sniff time by accident.
			TimeCanPerformNextSearch = 0;
		}

		/// <summary>
		/// Sprints to the target's own position with no offset. The taunt dictionary is preloaded
		/// so TauntOnFoot can start its clip at once.
		/// </summary>
		private void FollowTarget_OnEnter()
		{
			Dog.BlockPermanentEvents = true;

			Dog.Task.FollowToOffsetFromEntity(Target, Vector3.Zero, PedMoveBlendRatio.Sprint.Value, -1, 10f, true);
			StreamingController.Load(TauntDictionary);

			Log.Write(true, Log.Level.DEBUG, $"K-9 AI [{Dog.Handle}]", $"Follow {(Target == Me.Ped ? "player" : "target")}: {Target.Handle}");
		}

		private void FollowTarget_OnUpdate()
		{
			Task nextState = ChooseNextState();
			if (State != nextState)
			{
				State = nextState;
				return;
			}

			// A follow task that ends while the target is still out of taunt range is simply
			// reissued.
			ScriptTaskStatus pTaskStatus = Dog.GetScriptTaskStatus(NativePedTask_FollowToOffsetOfEntity);
			if (pTaskStatus == ScriptTaskStatus.Finished)
				Flags |= FSM_Flags.RestartCurrentState;
		}

		private void FollowTarget_OnExit()
		{
			Dog.BlockPermanentEvents = false;
			StreamingController.Remove(TauntDictionary);
		}

		private void TurnToTarget_OnEnter()
		{
			// Target may be null when ChooseSearchState enters this state after an area search
			// near Me.Ped, so Me.Ped is used instead.
			Ped targetPed = Target ?? Me.Ped;

			Dog.BlockPermanentEvents = true;

			Dog.Task.TurnTo(targetPed);
			Dog.Task.LookAt(targetPed);

			StreamingController.Load(TauntDictionary);
		}

		private void TurnToTarget_OnUpdate()
		{
			Task nextState = ChooseNextState();
			if (State != nextState)
			{
				State = nextState;
				return;
			}

			// Restart the task if it's done turning
			ScriptTaskStatus pTaskStatus = Dog.GetScriptTaskStatus(NativePedTask_TurnToFaceEntity);
			// The turn is reissued until ShouldTurnToTarget sees the dog facing within 2, at which
			// point ChooseNextState moves on to taunting.
			if (pTaskStatus == ScriptTaskStatus.Finished)
				Flags |= FSM_Flags.RestartCurrentState;
		}

		private void TurnToTarget_OnExit()
		{
			Dog.BlockPermanentEvents = false;
			Dog.Task.ClearLookAt();
			StreamingController.Remove(TauntDictionary);
		}

		private void TauntOnFoot_OnEnter()
		{
			Ped targetPed = Target ?? Me.Ped;

			Dog.BlockPermanentEvents = true;
			Dog.Task.LookAt(targetPed);

			// The taunt loops until the state changes. Following and turning load the dictionary
			// beforehand; if it is still streaming the dog only looks at the target.
			if (StreamingController.Load(TauntDictionary))
			{
				Dog.Task.PlayAnimation(TauntAnimation, AnimationBlendDelta.InstantBlendIn, AnimationBlendDelta.NormalBlendOut, -1, AnimationFlags.Loop);
				Dog.ForceAIAndAnimationUpdate(false);
			}

			Log.Write(true, Log.Level.DEBUG, $"K-9 AI [{Dog.Handle}]", $"Taunt {(targetPed == Me.Ped ? "player" : "target")}: {targetPed.Handle}");
		}

		/// <summary>
		/// No task polling is needed because the looped clip runs until ChooseNextState picks
		/// another state.
		/// </summary>
		private void TauntOnFoot_OnUpdate()
		{
			Task nextState = ChooseNextState();
			if (State != nextState)
			{
				State = nextState;
				return;
			}
		}

		private void TauntOnFoot_OnExit()
		{
			Dog.BlockPermanentEvents = false;
			Dog.Task.ClearLookAt();
			StreamingController.Remove(TauntDictionary);
		}

		/// <summary>
		/// Hands the fight to the native combat task. Flag 136 is cleared since this state can
		/// follow the vehicle states directly.
		/// </summary>
		private void CombatTarget_OnEnter()
		{
			Dog.BlockPermanentEvents = false;
			Dog.SetConfigFlag((PedConfigFlagToggles)136, false);

			Dog.Task.Combat(Target, TaskCombatFlags.None, (TaskThreatResponseFlags)16);
			Log.Write(true, Log.Level.DEBUG, $"K-9 AI [{Dog.Handle}]", $"Attack {(Target == Me.Ped ? "player" : "target")}: {Target.Handle}");
		}

		/// <summary>
		/// Combat continues until the chooser's answer changes, for example when the target enters
		/// a vehicle.
		/// </summary>
		private void CombatTarget_OnUpdate()
		{
			Task nextState = ChooseNextState();
			if (State != nextState)
				State = nextState;
		}

		/// <summary>
		/// Forgets the dog's last vehicle and, unless the current script task status is 3, clears
		/// its tasks and default task so it is left to the game's own behaviour.
		/// </summary>
		private void WanderOnFoot_OnEnter()
		{
			Dog.BlockPermanentEvents = false;
			Dog.ResetLastVehicle();

			if (Dog.CurrentScriptTaskStatus != (ScriptTaskStatus)3)
			{
				Dog.Task.ClearAll();
				Dog.ResetDefaultTask();
			}

			Log.Write(true, Log.Level.DEBUG, $"K-9 AI [{Dog.Handle}]", $"Wander around");
		}

		/// <summary>
		/// Wandering ends as soon as a target or a vehicle makes ChooseNextState answer
		/// differently.
		/// </summary>
		private void WanderOnFoot_OnUpdate()
		{
			Task nextState = ChooseNextState();
			if (State != nextState)
				State = nextState;
		}
	}
}
