/*
 * Runs the per-tick behaviour of armed vehicles that take part in a wanted chase. Add checks a
 * vehicle, looks up its AiData by model hash, files it under a new id in one type-specific
 * Vehicles dictionary, and runs a one-time Initial setup for choppers, jets, subs or ground
 * vehicles. StartTick is handed such a dictionary and calls OnTick for each entry whose cooldown
 * has passed. OnTick releases expired, hijacked or dead entries, applies the flee and drive-by
 * rules, then hands off to a Constant routine chosen by AIType. Phase grows on every kept tick,
 * and the routines choose weapons by phase through Shoot and SetWeapon. The shared AIVehicles set
 * stops the same vehicle from being registered twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using Enums;
using static Log;
using static Time;
using static Storage;
using static Storage.SpawnData;
using static ExtensionMethods;
using static BetterChases;

public class SixStar_AI_Main {

	// varaibles.
	private static void write(bool show, object message) {
		// Every message from this class is logged under the fixed "AIScript-Main" tag.
		Write(show, "AIScript-Main", "{0}", message);
	}

	/// <summary>
	/// This is the near corner of the box that PlaneAI tests on the player's ped when both are
	/// airborne. It is public and static, so it can be changed at run time.
	/// </summary>
	public static Vector3 PlayerInFrontMin = new Vector3(-10f, -10f, -10f);

	public static Vector3 PlayerInFrontMax = new Vector3(10f, 2000f, 10f);

	/// <summary>
	/// This is the force vector handed to ApplyManualForce when a dodging jet is at least 100 above
	/// the ground and dives rather than pulls up.
	/// </summary>
	public static Vector3 JetDiveDirection = new Vector3(0, 0, -5);

	public static Vector3 JetDiveRotation = new Vector3(-10, 0, 0);

	/// <summary>
	/// PlaneAI compares EngineHealth to this value with &lt;=, so a jet at exactly 201 already
	/// stops flying and starts the bail-out steps.
	/// </summary>
	public static int JetEjectHealth = 201;

	//storage
	public static HashSet<Vehicle> AIVehicles = new HashSet<Vehicle>();

	//endstorage
	public static void StartTick(ref Dictionary<string, AIVehicle> vList, bool dispose = false) {
		// Entries are ticked only while the player is wanted and no dispose was asked for. In
		// every other case the else branch releases every entry.
		if (Me.IsWanted && !dispose) {
			// The keys that are due are copied into a list first, because the loop body removes
			// entries from vList. Example: TimeRef 10000 with CooldownRate 500 makes the entry due
			// once GameTime reaches 10500.
			foreach (var f in vList.Where(v => v.Value.TimeRef + v.Value.ThisAiData.CooldownRate <= Game.GameTime).Select(item => item.Key).ToList()) {
				var thisAiData = vList[f];
				// TimeRef is reset before OnTick runs, so the next tick waits a full cooldown
				// whatever OnTick returns.
				vList[f].TimeRef = Game.GameTime;
				// An entry is dropped only when OnTick returns false and KillTime has already
				// passed. A false result with KillTime still ahead, such as the five-second grace
				// set inside OnTick, keeps the entry and still raises its Phase.
				if (!OnTick(f, thisAiData, thisAiData.ThisAiData) && thisAiData.KillTime <= Current) {
					vList.Remove(f);
					AIVehicles.Remove(thisAiData.Vehicle);
					if (thisAiData.Spawned != null) {
						// Entries that came from the spawn queue are handed back to its delete
						// queue, together with the value 20.
						SixStar_SpawnQueue.MoveToDeleteQueue(thisAiData.Spawned, 20);
					}
				}
				else {
					// The Constant routines read Phase and act only on certain values, so growth
					// here moves each vehicle through its firing pattern.
					vList[f].Phase++;
				}
			}
		}
		else {
			// Every entry loses its blips and tasks, and its pilot flees the player. Persistence
			// is turned off so the game may despawn them later.
			foreach (var v in vList) {
				v.Value.Vehicle.RemoveBlip();
				v.Value.Pilot.RemoveBlip();
				v.Value.Gunner.RemoveBlip();
				v.Value.Pilot.Task.ClearAll();
				v.Value.Gunner.Task.ClearAll();
				v.Value.Pilot.Task.FleeFrom(Me.Ped);
				// With AlwaysKeepTask set, the flee task is not replaced by the ped's default
				// reactions.
				v.Value.Pilot.AlwaysKeepTask = true;
				AIVehicles.Remove(v.Value.Vehicle);
				v.Value.Vehicle.SetPersistence(false);
				v.Value.Pilot.SetPersistence(false);
				v.Value.Gunner.SetPersistence(false);
				// Planes and helicopters also get a plane or heli mission, with its numeric
				// arguments passed as given.
				if (v.Value.Vehicle.Model.IsPlane) {
					Native.Call(GTA.Native.Hash.TASK_PLANE_MISSION, v.Value.Pilot, v.Value.Vehicle, 0, 0, 0, 0, 0, 8, 60f, 0f, 90f, 0, 200f);
				}
				else if (v.Value.Vehicle.Model.IsHelicopter) {
					v.Value.Vehicle.HeliMission(Me.Ped, 8, 30f, -1f, 30f, 30);
				}
			}
			// Each Vehicle entry was already removed from AIVehicles above, so Add accepts those
			// vehicles again.
			vList.Clear();
		}
	}

	/// <summary>
	/// Returns true when a routine handled the vehicle this tick. It returns false for an expired
	/// entry, missing AiData, a vehicle the player drives, a dead vehicle or pilot, or an AIType
	/// with no case. The checks run in this order, so an entry whose KillTime has passed is
	/// released before anything else is checked.
	/// </summary>
	public static bool OnTick(string guid, AIVehicle aiV, AiData ai) {
		// A KillTime of 0 means no release is scheduled, so entries that were never scheduled skip
		// this block.
		if (aiV.KillTime > 0 && aiV.KillTime <= Current) {
			aiV.Vehicle.SetPersistence(false);
			// Only entries without a Spawned record are marked as no longer needed here. Those
			// with one are handed to the delete queue when StartTick removes them.
			if (aiV.Spawned == null) {
				aiV.Vehicle.MarkAsNoLongerNeeded();
				aiV.Pilot.SetPersistence(false);
				aiV.Pilot.MarkAsNoLongerNeeded();
				aiV.Gunner.SetPersistence(false);
				aiV.Gunner.MarkAsNoLongerNeeded();
				foreach (var p in aiV.Vehicle.Passengers) {
					p.SetPersistence(false);
					p.MarkAsNoLongerNeeded();
				}
			}

			aiV.Vehicle.RemoveBlip();
			aiV.Pilot.RemoveBlip();
			aiV.Gunner.RemoveBlip();
			return false;
		}

		if (ai == null) {
			// The entry's guid is used as the log tag, so the message names the dictionary key.
			Write(false, guid, "Could not find aidata for this vehicle: {0}. Make sure it's set up in ResponseAI.xml", aiV.Vehicle);
			return false;
		}
		// If the player has taken the driver's seat, the AI gives up after a five-second grace. On
		// a later tick after that time, the first block releases the entry and StartTick removes
		// it.
		if (aiV.Vehicle.HasDriver() && aiV.Vehicle.Driver == Me.Ped) {
			Write(false, guid, "This player is driving this vehicle, aborting AI");
			aiV.KillTime = FutureFromSeconds(5);
			aiV.Vehicle.SetPersistence(false);
			aiV.Pilot.SetPersistence(false);
			aiV.Gunner.SetPersistence(false);
			aiV.Vehicle.RemoveBlip();
			aiV.Pilot.RemoveBlip();
			aiV.Gunner.RemoveBlip();
			return false;
		}
		// A vehicle or pilot that is missing or dead gets the same five-second release that a
		// hijacked vehicle gets.
		if (!aiV.Vehicle.IsUsable() || !aiV.Vehicle.IsAlive || !aiV.Pilot.IsUsable() || !aiV.Pilot.IsAlive) {
			Write(false, guid, "Vehicle or driver no longer exists or is dead. stopping AI in 5 seconds.");
			aiV.KillTime = FutureFromSeconds(5);
			// just in case they dont die ever.
			aiV.Vehicle.SetPersistence(false);
			aiV.Pilot.SetPersistence(false);
			aiV.Gunner.SetPersistence(false);
			aiV.Vehicle.RemoveBlip();
			aiV.Pilot.RemoveBlip();
			aiV.Gunner.RemoveBlip();
			return false;
		}

		// Drive-by firing is switched off while the player is not wanted, or while BetterChases
		// requires lethal force authorisation that has not been given. It is switched back on
		// further below only when neither condition holds.
		if (!Me.IsWanted || BetterChasesEnabled && RequireLethalForceAuthorization && !DeadlyForceAuthorized) {
			aiV.Pilot.SetCombatAbility(CombatAttributes.BF_CanDoDrivebys, false);
			aiV.Gunner.SetCombatAbility(CombatAttributes.BF_CanDoDrivebys, false);
		}

		// A fleeing vehicle returns true, so StartTick keeps the entry and raises its Phase, while
		// its Spawned record is already queued for deletion.
		if (FleeIfPlayerNotInCorrectVGgroup(aiV.ThisAiData, aiV.SpawnData)) {
			aiV.Pilot.SetCombatAbility(CombatAttributes.BF_CanDoDrivebys, false);
			aiV.Gunner.SetCombatAbility(CombatAttributes.BF_CanDoDrivebys, false);
			if (aiV.Spawned != null) {
				SixStar_SpawnQueue.MoveToDeleteQueue(aiV.Spawned, 20);
			}
			aiV.Pilot.Task.FleeFrom(Me.Ped);
			aiV.Pilot.AlwaysKeepTask = true;
			return true;
		}

		// This turns drive-bys back on only when the restriction above does not apply.
		if (Me.IsWanted && !(BetterChasesEnabled && RequireLethalForceAuthorization && !DeadlyForceAuthorized)) {
			aiV.Pilot.SetCombatAbility(CombatAttributes.BF_CanDoDrivebys, true);
			aiV.Gunner.SetCombatAbility(CombatAttributes.BF_CanDoDrivebys, true);
		}
		// Buzzard and Valkyrie end up in ChopperAI, and Hydra and Lazer in PlaneAI. Ground and
		// Guncar share GroundAI.
		switch (ai.Type) {
		case AIType.Buzzard:
			Constant.BuzzardAI(aiV);
			break;
		case AIType.Valkyrie:
			Constant.ValkyrieAI(aiV);
			break;
		case AIType.Chopper:
			Constant.ChopperAI(aiV);
			break;
		case AIType.Lazer:
			Constant.LazerAI(aiV);
			break;
		case AIType.Hydra:
			Constant.HydraAI(aiV);
			break;
		case AIType.Jet:
			Constant.PlaneAI(aiV);
			break;
		case AIType.Tank:
			Constant.TankAI(aiV);
			break;
		case AIType.Lewd:
			Constant.LewdAI(aiV);
			break;
		case AIType.Lewdad:
			Constant.LewdadAI(aiV);
			break;
		case AIType.Ground:
		case AIType.Guncar:
			Constant.GroundAI(aiV);
			break;
		case AIType.Sub:
			Constant.SubAI(aiV);
			break;
		default:
			return false;
		}
		return true;
	}

	/// <summary>
	/// This overload links the vehicle to a spawn-queue record. It rejects a vehicle the player
	/// drives, an unusable or dead vehicle or driver, and any vehicle already in AIVehicles.
	/// </summary>
	public static void Add(Vehicle v, Ped gunner, Spawned s) {
		if (v.Driver == Me.Ped || !v.IsUsable() || !v.IsAlive || !v.Driver.IsUsable() || !v.Driver.IsAlive ||
			AIVehicles.Contains(v))
			return;
		int vehHash = v.Model.Hash;
		// Only models that have an AiData entry keyed by their model hash are taken over.
		if (!AIDictionary.TryGetValue(vehHash, out AiData dat))
			return;
		write(true, "adding " + v.FriendlyName + " to AI queue.");
		gunner.SetCombatAbility(CombatAttributes.BF_CanLeaveVehicle, false);
		v.Driver.SetCombatAbility(CombatAttributes.BF_CanLeaveVehicle, false);

		// Persistence keeps the vehicle and crew from being despawned while under AI control.
		// OnTick and StartTick turn it off again when they release the entry.
		v.SetPersistence(true);
		v.Driver.SetPersistence(true);
		gunner.SetPersistence(true);

		// SpawnData stores the response location string at the moment of registration, and
		// FleeIfPlayerNotInCorrectVGgroup switches on it later. Pilot is whoever drives at this
		// point.
		var ai = new AIVehicle() {
			Vehicle = v,
			SpawnData = SixStarResponse.CurrentLocation,
			Gunner = gunner,
			Pilot = v.Driver,
			VehicleHash = vehHash,
			ThisAiData = dat,
			Spawned = s,
		};

		// s is dereferenced here, so this overload needs a non-null Spawned.
		s.AIVehicle = true;

		ai.Gunner.SetCombatRange(CombatRange.Far);
		ai.Pilot.SetCombatRange(CombatRange.Far);

		// AIPhases is looked up by the type's name. A missing entry leaves MaxPhase at 5.
		if (!AIPhases.TryGetValue(ai.ThisAiData.Type.ToString(), out ai.MaxPhase)) {
			ai.MaxPhase = 5;
		}

		// The new id, as a string, becomes the dictionary key that StartTick later passes to
		// OnTick as guid.
		var id = ID.Create();

		// The vehicle is marked before the switch runs. A type that reaches the default case
		// therefore stays in AIVehicles without being filed in any dictionary.
		AIVehicles.Add(v);

		// An exception from adding to a dictionary or from the Initial setup is caught and
		// ignored, and the success line below is still logged.
		try {
			switch (ai.ThisAiData.Type) {
			case AIType.Buzzard:
				SixStar_AI_Buzzard.Vehicles.Add(id.ToString(), ai);
				Initial.Chopper(ai);
				break;
			case AIType.Valkyrie:
				SixStar_AI_Valkyrie.Vehicles.Add(id.ToString(), ai);
				Initial.Chopper(ai);
				break;
			case AIType.Lewd:
				SixStar_AI_Lewd.Vehicles.Add(id.ToString(), ai);
				Initial.Ground(ai);
				break;
			case AIType.Lewdad:
				SixStar_AI_Lewdad.Vehicles.Add(id.ToString(), ai);
				Initial.Ground(ai);
				break;
			case AIType.Hydra:
				SixStar_AI_Hydra.Vehicles.Add(id.ToString(), ai);
				Initial.Jet(ai);
				break;
			case AIType.Lazer:
				SixStar_AI_Lazer.Vehicles.Add(id.ToString(), ai);
				Initial.Jet(ai);
				break;
			case AIType.Tank:
				SixStar_AI_Rhino.Vehicles.Add(id.ToString(), ai);
				Initial.Ground(ai);
				break;
			case AIType.Ground:
			case AIType.Guncar:
				SixStar_AI_Generic_Ground.Vehicles.Add(id.ToString(), ai);
				Initial.Ground(ai);
				break;
			case AIType.Jet:
				SixStar_AI_Generic_Jet.Vehicles.Add(id.ToString(), ai);
				Initial.Jet(ai);
				break;
			case AIType.Chopper:
				SixStar_AI_Generic_Chopper.Vehicles.Add(id.ToString(), ai);
				Initial.Chopper(ai);
				break;
			case AIType.Sub:
				SixStar_AI_Submarine.Vehicles.Add(id.ToString(), ai);
				Initial.Sub(ai);
				break;
			default:
				return;
			}
		}
		catch (Exception) { }

		Write(true, "AIScript", "New {0} added to the AI Queue sucessfully", ai.Vehicle.FriendlyName);
	}

	/// <summary>
	/// Works like the overload above, but leaves Spawned null. A release of this entry then goes
	/// through OnTick's MarkAsNoLongerNeeded path instead of the delete queue.
	/// </summary>
	public static void Add(Vehicle v, Ped gunner) {
		if (v.Driver == Me.Ped || !v.IsUsable() || !v.IsAlive || !v.Driver.IsUsable() || !v.Driver.IsAlive ||
			AIVehicles.Contains(v))
			return;
		int vehHash = v.Model.Hash;
		if (!AIDictionary.TryGetValue(vehHash, out AiData dat))
			return;
		write(true, "adding " + v.FriendlyName + " to AI queue.");
		gunner.SetCombatAbility(CombatAttributes.BF_CanLeaveVehicle, false);
		v.Driver.SetCombatAbility(CombatAttributes.BF_CanLeaveVehicle, false);

		v.SetPersistence(true);
		v.Driver.SetPersistence(true);
		gunner.SetPersistence(true);

		var ai = new AIVehicle() {
			Vehicle = v,
			SpawnData = SixStarResponse.CurrentLocation,
			Gunner = gunner,
			Pilot = v.Driver,
			VehicleHash = vehHash,
			ThisAiData = dat,
		};

		ai.Gunner.SetCombatRange(CombatRange.Far);
		ai.Pilot.SetCombatRange(CombatRange.Far);

		if (!AIPhases.TryGetValue(ai.ThisAiData.Type.ToString(), out ai.MaxPhase)) {
			ai.MaxPhase = 5;
		}

		var id = ID.Create();

		AIVehicles.Add(v);

		try {
			switch (ai.ThisAiData.Type) {
			case AIType.Buzzard:
				SixStar_AI_Buzzard.Vehicles.Add(id.ToString(), ai);
				Initial.Chopper(ai);
				break;
			case AIType.Valkyrie:
				SixStar_AI_Valkyrie.Vehicles.Add(id.ToString(), ai);
				Initial.Chopper(ai);
				break;
			case AIType.Lewd:
				SixStar_AI_Lewd.Vehicles.Add(id.ToString(), ai);
				Initial.Ground(ai);
				break;
			case AIType.Lewdad:
				SixStar_AI_Lewdad.Vehicles.Add(id.ToString(), ai);
				Initial.Ground(ai);
				break;
			case AIType.Hydra:
				SixStar_AI_Hydra.Vehicles.Add(id.ToString(), ai);
				Initial.Jet(ai);
				break;
			case AIType.Lazer:
				SixStar_AI_Lazer.Vehicles.Add(id.ToString(), ai);
				Initial.Jet(ai);
				break;
			case AIType.Tank:
				SixStar_AI_Rhino.Vehicles.Add(id.ToString(), ai);
				Initial.Ground(ai);
				break;
			case AIType.Ground:
			case AIType.Guncar:
				SixStar_AI_Generic_Ground.Vehicles.Add(id.ToString(), ai);
				Initial.Ground(ai);
				break;
			case AIType.Jet:
				SixStar_AI_Generic_Jet.Vehicles.Add(id.ToString(), ai);
				Initial.Jet(ai);
				break;
			case AIType.Chopper:
				SixStar_AI_Generic_Chopper.Vehicles.Add(id.ToString(), ai);
				Initial.Chopper(ai);
				break;
			case AIType.Sub:
				SixStar_AI_Submarine.Vehicles.Add(id.ToString(), ai);
				Initial.Sub(ai);
				break;
			default:
				return;
			}
		}
		catch (Exception) { }

		Write(true, "AIScript", "New {0} added to the AI Queue sucessfully", ai.Vehicle.FriendlyName);
	}

	private static class Initial {
		/// <summary>
		/// Retracts the gear and turns the searchlight on. The pilot gets the primary setup and the
		/// gunner the secondary setup, and both fire once. The helicopter is then given a heli
		/// mission aimed at the player.
		/// </summary>
		public static void Chopper(AIVehicle newVehicle) {
			Write(true, "ChopperAI", "Setting initial Chopper AI");
			newVehicle.Vehicle.LandingGear = VehicleLandingGear.Retracted;
			newVehicle.Vehicle.SearchLightOn = true;
			// The gunner can be the same ped as the pilot, in which case this step is skipped.
			if (newVehicle.Gunner != newVehicle.Pilot) {
				newVehicle.Gunner.SetCombatRange(CombatRange.Far);
			}
			// Passing true both configures the weapon and tries one vehicle shot at the player.
			Shoot(newVehicle.ThisAiData.PrimaryWeaponSetup, newVehicle.Pilot, true);
			Shoot(newVehicle.ThisAiData.SecondaryWeaponSetup, newVehicle.Gunner, true);

			newVehicle.Pilot.Accuracy = 80;
			newVehicle.Pilot.SetDriverAbility(1);
			newVehicle.Pilot.SetSeeingRange(100);
			newVehicle.Vehicle.HeliMission(Me.Ped, 9, 30f, -1f, 30f, 45);

			newVehicle.Pilot.AlwaysKeepTask = true;
		}

		/// <summary>
		/// Starts the jet with its gear up, its engine on and a speed of 60. It sets up the pilot's
		/// primary weapon, issues a plane mission, and then issues a plane chase on the player
		/// last.
		/// </summary>
		public static void Jet(AIVehicle newVehicle) {
			Write(true, "JETAI", "Setting initial Jet AI Test");

			newVehicle.Vehicle.LandingGear = VehicleLandingGear.Retracted;
			newVehicle.Vehicle.EngineRunning = true;
			newVehicle.Vehicle.Speed = 60;

			Native.Call(unchecked((Hash)0xB8FBC8B1330CA9B4), newVehicle.Vehicle, true);
			newVehicle.Pilot.SetDriverAbility(1);
			newVehicle.Pilot.SetCombatRange(CombatRange.Far);
			newVehicle.Pilot.SetSeeingRange(120);

			Shoot(newVehicle.ThisAiData.PrimaryWeaponSetup, newVehicle.Pilot, true);

			newVehicle.Vehicle.PlaneMission(0, Me.Ped, 300, 100, -200);
			newVehicle.Pilot.AlwaysKeepTask = true;
			Native.Call(Hash.TASK_PLANE_CHASE, newVehicle.Pilot, Me.Ped, 0f, -50f, 0);
			newVehicle.Pilot.AlwaysKeepTask = true;
		}

		/// <summary>
		/// The sub chases the player, with its driving style set to a fixed numeric flag value.
		/// </summary>
		public static void Sub(AIVehicle newVehicle) {
			Write(true, "SUBAI", "Setting initial Sub AI");
			Native.Call(GTA.Native.Hash.TASK_VEHICLE_CHASE, newVehicle.Pilot, Me.Ped);
			newVehicle.Pilot.AlwaysKeepTask = true;
			newVehicle.Pilot.SetDriverAbility(1);
			newVehicle.Pilot.DrivingStyle = (DrivingStyle)786469;
		}

		/// <summary>
		/// The crew are kept inside, and the driver's primary weapon is configured and fired once.
		/// </summary>
		public static void Ground(AIVehicle newVehicle) {
			Write(true, "GroundAI", "Setting initial Ground AI. CurrentWeapon: ", getVehWeapon(newVehicle.Pilot));
			newVehicle.Pilot.SetCombatAbility(CombatAttributes.BF_CanLeaveVehicle, false);
			newVehicle.Gunner.SetCombatAbility(CombatAttributes.BF_CanLeaveVehicle, false);

			Shoot(newVehicle.ThisAiData.PrimaryWeaponSetup, newVehicle.Pilot, true);
			newVehicle.Pilot.SetDriverAbility(1);
		}
	}

	private static class Constant {
		/// <summary>
		/// Runs every tick. It re-tasks the chase when needed, fires the pilot's primary weapon
		/// when the player is in range and in a heavy or air vehicle, and lets the gunner fire its
		/// secondary weapon when it has line of sight.
		/// </summary>
		public static void ChopperAI(AIVehicle aiV) {
			var gunner = aiV.Gunner;
			var pilot = aiV.Pilot;


			if (!aiV.Vehicle.IsAlive || !aiV.Pilot.IsAlive)
				return;

			// The heli chase is issued again when the pilot is not fighting the player or is more
			// than 100 away. The last argument is 5 when the player is at least 30 above the
			// ground, and 35 otherwise. Example: Z 80 over ground at 40 gives 40, which picks 5.
			if (!aiV.Pilot.IsInCombatAgainst(Me.Ped) || aiV.Pilot.Position.DistanceTo(Me.Position) > 100f)
				Native.Call(GTA.Native.Hash.TASK_HELI_CHASE, aiV.Vehicle.Driver, Me.Ped, 25f, 25f,
					Me.Position.Z - World.GetGroundHeight(Me.Position) >= 30f ? 5f : 35f);

			var inFront = aiV.Vehicle.IsThisEntityInFront(Me.Ped, aiV.ThisAiData.MinTargetRange,
																						aiV.ThisAiData.MaxTargetRange);
			// Primary fire needs the player to be in a vehicle that is heavy or an air vehicle.
			var shootPrimary = Me.Ped.IsInVehicle() && (Me.CurrentVehicle.IsVehicleType(HeavyType.Any) ||
														Me.CurrentVehicle.Model.IsAirVehicle());

			if (inFront && shootPrimary) {
				Shoot(aiV.ThisAiData.PrimaryWeaponSetup, pilot, true);
			}
			else {
				// This turns off drive-bys for the pilot for this tick, after OnTick may have
				// turned them on.
				pilot.SetCombatAbility(CombatAttributes.BF_CanDoDrivebys, false);
			}

			float distance;
			// Phases 0 to 5 all act the same. From phase 6 on, the gunner does nothing here.
			switch (aiV.Phase) {
			case 0:
			case 1:
			case 2:
			case 3:
			case 4:
			case 5:
				gunner.Task.ClearAll();
				// The gunner's reach is SeeingRange, multiplied by AirMultiplier when the player
				// is in an air vehicle. Example: 150 × 2 = 300, and 150 otherwise.
				distance = (float)(aiV.ThisAiData.SecondaryWeaponSetup.SeeingRange *
								   (Me.Ped.IsInVehicle() && Me.CurrentVehicle.Model.IsAirVehicle()
									   ? aiV.ThisAiData.SecondaryWeaponSetup.AirMultiplier
									   : 1.0));

				if ((!Me.Ped.IsInVehicle() &&
						Native.Call<bool>(GTA.Native.Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, gunner,
							Me.Ped, 17))
					|| Native.Call<bool>(GTA.Native.Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, gunner,
						Me.Ped.CurrentVehicle, 17)) {
					if (gunner.Position.DistanceTo(Me.Position) < distance) {
						// The friendly-fire check is on, so the shot is skipped when other peds
						// are near the aim point.
						Shoot(aiV.ThisAiData.SecondaryWeaponSetup, gunner, true, true);
					}
				}
				break;
			}
		}

		public static void BuzzardAI(AIVehicle aiV) {
			ChopperAI(aiV);
		}

		public static void ValkyrieAI(AIVehicle aiV) {
			ChopperAI(aiV);
		}

		public static void HydraAI(AIVehicle aiV) {
			PlaneAI(aiV);
		}

		public static void LazerAI(AIVehicle aiV) {
			PlaneAI(aiV);
		}

		public static void PlaneAI(AIVehicle aiV) {
			int health;
			// This branch always returns, so a jet at or below the eject threshold neither dodges
			// nor fires.
			if (aiV.Vehicle.EngineHealth <= JetEjectHealth) {
				Write(false, "PlaneAI", "Current Plane health: {0}", aiV.Vehicle.EngineHealth);
				// A parachute state above 0 ends the tick at once.
				health = Native.Call<int>(Hash.GET_PED_PARACHUTE_STATE, aiV.Pilot);
				if (health > 0)
					return;
				if (!aiV.Pilot.IsAlive)
					return;
				// While the pilot is still seated, the door opens and a leave-vehicle task runs
				// with flag 4160. Later ticks find the pilot outside and wait for free fall before
				// forcing the parachute open.
				if (aiV.Pilot.IsInVehicle(aiV.Vehicle)) {
					write(true, "Peds in Vehicle and there is an Engine failure, ejecting and parachuting out!");
					aiV.Vehicle.OpenDoor(VehicleDoor.FrontLeftDoor, true, true);
					Native.Call(GTA.Native.Hash.TASK_LEAVE_VEHICLE, aiV.Pilot, aiV.Vehicle, 4160);
					aiV.Pilot.AlwaysKeepTask = true;
				}
				else if (health > 0) {
					write(true, "Chute state: " + Native.Call<int>(Hash.GET_PED_PARACHUTE_STATE, aiV.Pilot));
					write(true, "chute deployed");
				}
				else {
					if (!Native.Call<bool>(GTA.Native.Hash.IS_PED_IN_PARACHUTE_FREE_FALL, aiV.Pilot)) {
						write(true, "Not in freefall yet or correct chute state");
						return;
					}
					Native.Call(GTA.Native.Hash.FORCE_PED_TO_OPEN_PARACHUTE, aiV.Pilot);
					if (Native.Call<int>(Hash.GET_PED_PARACHUTE_STATE, aiV.Pilot) < 1) {
						write(true, "Free Falling..." +
									"Chute state: " +
									Native.Call<int>(Hash.GET_PED_PARACHUTE_STATE, aiV.Pilot));
					}
				}
				return;
			}
			// Dodging only happens when the player is also in an air vehicle.
			if (Me.Ped.IsInVehicle() && Me.CurrentVehicle.Model.IsAirVehicle()) {
				// One dodge step is applied per tick while the jet sits in the player's forward
				// box, which runs 2000 ahead and 10 to each side.
				if (Me.Ped.IsThisEntityInFront(aiV.Vehicle, PlayerInFrontMin, PlayerInFrontMax)) {
					write(true, "Dodging target!!! " + World.GetGroundHeight(aiV.Vehicle.Position));
					// A jet less than 100 above the ground is pushed straight up. A higher jet
					// dives, using the JetDive vectors.
					if (aiV.Vehicle.Position.Z - World.GetGroundHeight(aiV.Vehicle.Position) < 100) {
						aiV.Vehicle.ApplyManualForce(ForceType.MaxForceRot2, new Vector3(0, 0, 100), new Vector3(0, 0, 0), true);
						write(true, "pull up!");
					}
					else {
						aiV.Vehicle.ApplyManualForce(ForceType.MaxForceRot2, JetDiveDirection, JetDiveRotation, true);
					}

					Native.Call((Hash)0x42A8EC77D5150CBE, aiV.Vehicle, 1f);
					// This pauses the whole script for 100 ms in the middle of the tick. Later
					// entries in StartTick's loop are delayed by the same amount.
					Script.Wait(100);
				}
			}

			// Phases 0 and 1 fire the primary weapon, 2 and 3 hold fire, and 4 and 5 fire the
			// secondary weapon. Past phase 5, nothing fires.
			if (aiV.Vehicle.IsThisEntityInFront(Me.Ped, aiV.ThisAiData.MinTargetRange, aiV.ThisAiData.MaxTargetRange)) {
				switch (aiV.Phase) {
				case 0:
				case 1:
					Shoot(aiV.ThisAiData.PrimaryWeaponSetup, aiV.Pilot, true);
					break;
				case 2:
				case 3: break;
				case 4:
				case 5:
					Shoot(aiV.ThisAiData.SecondaryWeaponSetup, aiV.Pilot, true);
					break;
				}
			}
		}

		public static void SubAI(AIVehicle aiV) {
			aiV.Vehicle.SearchLightOn = true;
			aiV.Vehicle.HasGravity = true;
			if (!aiV.Vehicle.IsAlive || !aiV.Pilot.IsAlive) {
				aiV.Vehicle.SirenActive = false;
				return;
			}
			// The low-water condition is a position under water with a submerged level below 0.46
			// and speed above 1. The first time it is seen, it only sets a deadline five seconds
			// ahead. The driver leaves the sub once a later tick finds that deadline has passed.
			if (aiV.Vehicle.Position.IsUnderWater() && aiV.Vehicle.GetSubmergedLevel() < 0.46 &&
				!aiV.Vehicle.IsInAir && aiV.Vehicle.Speed > 1) {
				if (aiV.ExitSubLowWater == 0) {
					aiV.ExitSubLowWater = FutureFromSeconds(5);
					write(true, "Sub submerged level is low, will exit in 5 seconds if still low");
				}
				else if (aiV.ExitSubLowWater != 0 && aiV.ExitSubLowWater <= Current && aiV.Vehicle.Speed > 1) {
					write(true, "Sub submerged level has been low for 5 seconds, driver is exiting sub!");
					aiV.Vehicle.OpenDoor(VehicleDoor.FrontLeftDoor, true, true);
					aiV.Vehicle.SearchLightOn = false;
					aiV.Vehicle.Driver.Task.ClearAll();
					aiV.Vehicle.Driver.Task.LeaveVehicle();
				}
			}
			// A sub that is not under water, not in the air and still moving starts the same
			// five-second timer, held in its own field.
			if (!aiV.Vehicle.Position.IsUnderWater() && !aiV.Vehicle.IsInAir && aiV.Vehicle.Speed > 1) {
				if (aiV.ExitSubLand == 0) {
					aiV.ExitSubLand = FutureFromSeconds(5);
					write(true, "Sub is on dry land, will exit in 5 seconds");
					return;
				}
				if (aiV.ExitSubLand != 0 && aiV.ExitSubLand <= Current && aiV.Vehicle.Speed > 1) {
					write(true, "Sub has been on dry land for 5 seconds, driver is exiting sub!");
					aiV.Vehicle.OpenDoor(VehicleDoor.FrontLeftDoor, true, true);
					aiV.Vehicle.SearchLightOn = false;
					aiV.Vehicle.Driver.Task.ClearAll();
					aiV.Vehicle.Driver.Task.LeaveVehicle();
				}
			}
		}

		/// <summary>
		/// Shoot is called here without its shoot flag, so each case only sets up the driver's
		/// weapon and fires nothing directly.
		/// </summary>
		public static void TankAI(AIVehicle aiV) {
			if (!aiV.Vehicle.IsAlive || !aiV.Pilot.IsAlive)
				return;
			// A driver fighting someone other than the player has its tasks cleared. A zero-damage
			// stun-gun bullet credited to the player is then fired at the vehicle's own position,
			// and a native is called with the driver and the player.
			if (aiV.Vehicle.Driver.IsInCombat && !aiV.Vehicle.Driver.IsInCombatAgainst(Me.Ped)) {
				aiV.Vehicle.Driver.Task.ClearAll();
				World.ShootBullet(aiV.Vehicle.Position, aiV.Vehicle.Position, Me.Ped, (Model)WeaponHash.StunGun, 0);
				Native.Call(unchecked((Hash)0x85F462BADC7DA47F), aiV.Vehicle.Driver, Me.Ped);
			}
			// If the player is in a tank or ground vehicle, only phase 0 sets up the primary
			// weapon. In any other vehicle, phase 0 sets the primary and phase 6 the secondary. On
			// foot, phase 0 sets the secondary.
			if (Me.Ped.IsInVehicle()) {
				if (Me.CurrentVehicle.IsVehicleType(HeavyType.Tank) ||
					Me.CurrentVehicle.IsVehicleType(HeavyType.Ground)) {
					switch (aiV.Phase) {
					case 0:
						Shoot(aiV.ThisAiData.PrimaryWeaponSetup, aiV.Vehicle.Driver);
						break;
					case 1:
					case 2:
					case 3:
					case 4:
					case 5:
					case 6:
					case 7:
					default:
						break;
					}
				}
				else {
					switch (aiV.Phase) {
					case 0:
						Shoot(aiV.ThisAiData.PrimaryWeaponSetup, aiV.Vehicle.Driver);
						break;
					case 6:
						Shoot(aiV.ThisAiData.SecondaryWeaponSetup, aiV.Vehicle.Driver);
						break;
					case 1:
					case 2:
					case 3:
					case 4:
					case 5:
					case 7:
						break;
					}
				}
			}
			else {
				switch (aiV.Phase) {
				case 0:
					Shoot(aiV.ThisAiData.SecondaryWeaponSetup, aiV.Vehicle.Driver);
					break;
				}
			}
		}

		/// <summary>
		/// Matches TankAI while the player is in a vehicle. On foot, phase 0 sets up the primary
		/// weapon and phase 3 the secondary.
		/// </summary>
		public static void LewdAI(AIVehicle aiV) {
			if (!aiV.Vehicle.IsAlive || !aiV.Pilot.IsAlive)
				return;
			if (aiV.Vehicle.Driver.IsInCombat && !aiV.Vehicle.Driver.IsInCombatAgainst(Me.Ped)) {
				aiV.Vehicle.Driver.Task.ClearAll();
				World.ShootBullet(aiV.Vehicle.Position, aiV.Vehicle.Position, Me.Ped, (Model)WeaponHash.StunGun, 0);
				Native.Call(unchecked((Hash)0x85F462BADC7DA47F), aiV.Vehicle.Driver, Me.Ped);
			}

			if (Me.Ped.IsInVehicle()) {
				if (Me.CurrentVehicle.IsVehicleType(HeavyType.Tank) ||
					Me.CurrentVehicle.IsVehicleType(HeavyType.Ground)) {
					switch (aiV.Phase) {
					case 0:
						Shoot(aiV.ThisAiData.PrimaryWeaponSetup, aiV.Vehicle.Driver);
						break;
					case 1:
					case 2:
					case 3:
					case 4:
					case 5:
					case 7:
					default:
						break;
					}
				}
				else {
					switch (aiV.Phase) {
					case 0:
						Shoot(aiV.ThisAiData.PrimaryWeaponSetup, aiV.Vehicle.Driver);
						break;
					case 6:
						Shoot(aiV.ThisAiData.SecondaryWeaponSetup, aiV.Vehicle.Driver);
						break;
					case 1:
					case 2:
					case 3:
					case 4:
					case 5:
					case 7:
						break;
					}
				}
			}
			else {
				switch (aiV.Phase) {
				case 0:
					Shoot(aiV.ThisAiData.PrimaryWeaponSetup, aiV.Vehicle.Driver);
					break;
				case 3:
					Shoot(aiV.ThisAiData.SecondaryWeaponSetup, aiV.Vehicle.Driver);
					break;
				case 1:
				case 2:
				case 4:
				case 5:
				case 6:
				case 7:
					break;
				}
			}
		}

		public static void LewdadAI(AIVehicle aiV) {
			// When the player's vehicle is airborne, phase 0 gives the driver the primary setup
			// and phase 7 gives the gunner the secondary. Otherwise, phase 0 gives the driver the
			// secondary.
			var inAir = Me.Ped.IsInVehicle() && Me.CurrentVehicle.IsInAir;
			if (!aiV.Vehicle.IsAlive || !aiV.Pilot.IsAlive)
				return;
			if (aiV.Vehicle.Driver.IsInCombat && !aiV.Vehicle.Driver.IsInCombatAgainst(Me.Ped)) {
				aiV.Vehicle.Driver.Task.ClearAll();
				World.ShootBullet(aiV.Vehicle.Position, aiV.Vehicle.Position, Me.Ped, (Model)WeaponHash.StunGun, 0);
				Native.Call(unchecked((Hash)0x85F462BADC7DA47F), aiV.Vehicle.Driver, Me.Ped);
			}

			aiV.Vehicle.Driver.SetCombatRange(CombatRange.Far);
			if (inAir)
				switch (aiV.Phase) {
				case 0:
					Shoot(aiV.ThisAiData.PrimaryWeaponSetup, aiV.Vehicle.Driver);
					break;
				case 7:
					Shoot(aiV.ThisAiData.SecondaryWeaponSetup, aiV.Gunner);
					break;
				case 1:
				case 2:
				case 3:
				case 4:
				case 5:
				case 6:
				default:
					break;
				}
			else
				switch (aiV.Phase) {
				case 0:
					Shoot(aiV.ThisAiData.SecondaryWeaponSetup, aiV.Vehicle.Driver);
					break;
				}
		}

		/// <summary>
		/// Phases 0 to 2 set up the driver's primary weapon, and phase 3 the gunner's secondary.
		/// Higher phases do nothing.
		/// </summary>
		public static void GroundAI(AIVehicle aiV) {
			if (!aiV.Vehicle.IsAlive || !aiV.Pilot.IsAlive)
				return;
			if (aiV.Vehicle.Driver.IsInCombat && !aiV.Vehicle.Driver.IsInCombatAgainst(Me.Ped)) {
				aiV.Vehicle.Driver.Task.ClearAll();
				World.ShootBullet(aiV.Vehicle.Position, aiV.Vehicle.Position, Me.Ped, (Model)WeaponHash.StunGun, 0);
				Native.Call(unchecked((Hash)0x85F462BADC7DA47F), aiV.Vehicle.Driver, Me.Ped);
			}
			switch (aiV.Phase) {
			case 0:
			case 1:
				Shoot(aiV.ThisAiData.PrimaryWeaponSetup, aiV.Vehicle.Driver);
				break;
			case 2:
				Shoot(aiV.ThisAiData.PrimaryWeaponSetup, aiV.Vehicle.Driver);
				break;
			case 3:
				Shoot(aiV.ThisAiData.SecondaryWeaponSetup, aiV.Gunner);
				break;
			}
		}
	}

	/// <summary>
	/// Returns without doing anything for a null setup, an unusable or dead shooter, or a shooter
	/// sitting in a dead vehicle. SetWeapon may also skip its work when the weapon is already
	/// selected.
	/// </summary>
	private static void Shoot(AiData.WeaponSetup w, Ped shooter, bool shoot = false, bool AviodFriendlyFire = false,
		bool force = false) {
		if (w == null || !shooter.IsUsable() || !shooter.IsAlive || shooter.IsInVehicle() && !shooter.CurrentVehicle.IsAlive)
			return;
		SetWeapon(shooter, w.Weapon, w.Rate, w.CombatAttributes, w.Accuracy, w.FiringPattern, w.SeeingRange,
			w.AirMultiplier, force);
		Native.Call(unchecked((Hash)0x85F462BADC7DA47F), shooter, Me.Ped);

		// Only calls that pass shoot as true go on to try an actual vehicle shot.
		if (shoot)
			Shoot(shooter, AviodFriendlyFire);
	}

	private static void Shoot(Ped shooter, bool AviodFriendlyFire = false) {
		if (!shooter.CurrentVehicle.IsUsable())
			return;
		// The aim point comes from RandomXY, applied to the shooter's velocity together with its
		// vehicle's name.
		var ppos = shooter.Velocity.RandomXY(shooter.CurrentVehicle.FriendlyName);
		// With AviodFriendlyFire set, the shot is dropped when any live ped other than the player
		// within 10 of the aim point is not fighting this shooter.
		if (AviodFriendlyFire && World.GetNearbyPeds(ppos, 10f)
			.Any(p => p != Me.Ped && p.IsAlive && !p.IsInCombatAgainst(shooter)))
			return;
		// The vehicle fires only when it has line of sight to the player, checked with flag 17.
		// The aim coordinates are passed along with the target.
		if (Native.Call<bool>(GTA.Native.Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, shooter.CurrentVehicle, Me.Ped,
			17)) {
			Native.Call(GTA.Native.Hash.SET_VEHICLE_SHOOT_AT_TARGET, shooter, Me.Ped, ppos.X,
				ppos.Y, ppos.Z);
		}
	}

	/// <summary>
	/// Returns true when the vehicle should flee. It can only return true when the AiData flag is
	/// set. A player on foot, or lethal force that is required but not yet authorised, always gives
	/// true.
	/// </summary>
	private static bool FleeIfPlayerNotInCorrectVGgroup(AiData aidata, string spawnData) {
		if (!aidata.FleesWhenPlayerNotInCorrectVehicle)
			return false;

		if (!Me.Ped.IsInVehicle() || BetterChasesEnabled && RequireLethalForceAuthorization &&
			!DeadlyForceAuthorized)
			return true;
		// The match ignores case. An unknown category returns false, so the vehicle keeps chasing.
		switch (spawnData.ToUpperInvariant()) {
		case "GROUND_HEAVY":
		case "TANK":
			// The vehicle stays when the player is in a ground or tank vehicle, or in an
			// amphibious one submerged below 0.3. Example: an amphibious car at 0.2 keeps the
			// chase going, while at 0.5 the vehicle flees.
			return !Me.CurrentVehicle.IsVehicleType(HeavyType.Ground) &&
				   !Me.CurrentVehicle.IsVehicleType(HeavyType.Tank) &&
				   (Me.CurrentVehicle.GetSubmergedLevel() >= 0.3 || (!Me.CurrentVehicle.IsVehicleType(HeavyType.Amphibious) && !Me.CurrentVehicle.IsVehicleType(HeavyType.TankAmphibious)));
		case "PLANE":
		case "PLANE_HEAVY":
			// On top of the ground rule, an air vehicle or a flying automobile that is airborne
			// also keeps the plane from fleeing.
			return !Me.CurrentVehicle.Model.IsAirVehicle() && !(Me.CurrentVehicle.IsVehicleType(HeavyType.FlyingAutomobile) && Me.CurrentVehicle.IsInAir) &&
				   !Me.CurrentVehicle.IsVehicleType(HeavyType.Ground) &&
				   !Me.CurrentVehicle.IsVehicleType(HeavyType.Tank) &&
				   (Me.CurrentVehicle.GetSubmergedLevel() >= 0.3 || (!Me.CurrentVehicle.IsVehicleType(HeavyType.Amphibious) && !Me.CurrentVehicle.IsVehicleType(HeavyType.TankAmphibious)));
		case "CHOPPER":
		case "CHOPPER_HEAVY":
			// Choppers never flee at wanted level 6. Otherwise they follow the same rule as
			// planes.
			return Me.WantedLevel != 6 && !Me.CurrentVehicle.Model.IsAirVehicle() &&
				   !(Me.CurrentVehicle.IsVehicleType(HeavyType.FlyingAutomobile) && Me.CurrentVehicle.IsInAir) &&
				   !Me.CurrentVehicle.IsVehicleType(HeavyType.Ground) &&
				   !Me.CurrentVehicle.IsVehicleType(HeavyType.Tank) &&
				   (Me.CurrentVehicle.GetSubmergedLevel() >= 0.3 || (!Me.CurrentVehicle.IsVehicleType(HeavyType.Amphibious) && !Me.CurrentVehicle.IsVehicleType(HeavyType.TankAmphibious)));
		case "WATER_SUBMERSIBLE":
			// The sub stays only for a submarine, a boat, or an amphibious model submerged more
			// than 0.3.
			return !(Me.CurrentVehicle.IsVehicleType(HeavyType.Submarine) ||
					 Me.CurrentVehicle.IsVehicleType(HeavyType.Boat) ||
					 Me.CurrentVehicle.Model.IsAmphibious() && Me.CurrentVehicle.GetSubmergedLevel() > 0.3);
		default:
			return false;
		}
	}

	/// <summary>
	/// Leaves the player alone. It returns early when the current vehicle weapon already matches,
	/// unless force is set, so a new setup that uses the same weapon does not apply its other
	/// settings.
	/// </summary>
	private static void SetWeapon(Ped shooter, int weapon, int shootRate,
		IEnumerable<AiData.WeaponSetup.CombatAttribute> combatAttributes, int pedAccuracy, int firepattern,
		float seeingRange, float airMulti, bool force = false) {
		if (shooter == Me.Ped)
			return;

		if (getVehWeapon(shooter) == weapon && !force)
			return;

		// The air multiplier applies only when the player's own ped is airborne in a plane or
		// helicopter. Example: a range of 100 × 1.5 gives 150.
		if (Me.Ped.IsInAir) {
			if (Me.Ped.IsInPlane || Me.Ped.IsInHeli) {
				seeingRange *= airMulti;
			}
		}

		shooter.SetShootRate(shootRate);
		foreach (var e in combatAttributes)
			shooter.SetCombatAbility(e.Attribute, e.Enable);
		// A negative seeing range leaves the ped's current range unchanged.
		if (seeingRange >= 0)
			shooter.SetSeeingRange(seeingRange);

		shooter.Accuracy = pedAccuracy;
		Native.Call(Hash.SET_PED_FIRING_PATTERN, shooter, firepattern);
		// Weapon switching is allowed only long enough to select the weapon, then locked, so the
		// ped keeps that weapon.
		shooter.CanSwitchWeapons = true;
		shooter.Weapons.Select((WeaponHash)weapon, true);
		Native.Call(Hash.SET_CURRENT_PED_VEHICLE_WEAPON, shooter, weapon);
		shooter.CanSwitchWeapons = false;
	}

	/// <summary>
	/// Returns the ped's current vehicle weapon when the native reports success. Otherwise it
	/// returns the fixed 111, which SetWeapon compares against the requested weapon like any other
	/// value.
	/// </summary>
	private static int getVehWeapon(Ped p) {
		OutputArgument output = new OutputArgument();
		if (Native.Call<bool>(GTA.Native.Hash.GET_CURRENT_PED_VEHICLE_WEAPON, p, output))
			return output.GetResult<int>();
		return 111;
	}

	public static void Message(string logName, int count) {
	}

}
