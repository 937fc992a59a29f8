// Stand-in for the script host's ped tasks (TaskInvoker, TaskSequence). The plain world has no AI: a task
// given to a ped is recorded on it (its name, target entity or position, and for vehicle tasks the
// mission) and printed. Tasks that only move a ped in or out of a seat are done at once: the ped takes or
// leaves the seat and the task is over. A sequence runs its steps in order up to the first one that does
// not end at once, which stays the ped's task.
using System;
using System.Collections.Generic;
using GTA.Math;

namespace GTA;

public struct AnimationBlendDelta : IEquatable<AnimationBlendDelta>
{
	public AnimationBlendDelta(float value) { Value = value; }

	public float Value { get; }

	public static AnimationBlendDelta InstantBlendIn => new AnimationBlendDelta(1000f);
	public static AnimationBlendDelta InstantBlendOut => new AnimationBlendDelta(-1000f);
	public static AnimationBlendDelta NormalBlendIn => new AnimationBlendDelta(8f);
	public static AnimationBlendDelta NormalBlendOut => new AnimationBlendDelta(-8f);
	public static AnimationBlendDelta SlowBlendIn => new AnimationBlendDelta(4f);
	public static AnimationBlendDelta SlowBlendOut => new AnimationBlendDelta(-4f);
	public static AnimationBlendDelta VerySlowBlendIn => new AnimationBlendDelta(1.5f);
	public static AnimationBlendDelta VerySlowBlendOut => new AnimationBlendDelta(-1.5f);

	public static explicit operator float(AnimationBlendDelta value) => value.Value;
	public static explicit operator AnimationBlendDelta(float value) => new AnimationBlendDelta(value);

	public bool Equals(AnimationBlendDelta other) => Value == other.Value;
	public override bool Equals(object obj) => obj is AnimationBlendDelta d && Equals(d);
	public override int GetHashCode() => Value.GetHashCode();
}

public struct PedMoveBlendRatio : IEquatable<PedMoveBlendRatio>
{
	public PedMoveBlendRatio(float value) { Value = value; }

	public float Value { get; }

	public static PedMoveBlendRatio Still => new PedMoveBlendRatio(0f);
	public static PedMoveBlendRatio Walk => new PedMoveBlendRatio(1f);
	public static PedMoveBlendRatio Run => new PedMoveBlendRatio(2f);
	public static PedMoveBlendRatio Sprint => new PedMoveBlendRatio(3f);

	public static explicit operator float(PedMoveBlendRatio value) => value.Value;
	public static explicit operator PedMoveBlendRatio(float value) => new PedMoveBlendRatio(value);

	public bool Equals(PedMoveBlendRatio other) => Value == other.Value;
	public override bool Equals(object obj) => obj is PedMoveBlendRatio r && Equals(r);
	public override int GetHashCode() => Value.GetHashCode();
}

public sealed class TaskInvoker
{
	readonly Ped ped;
	readonly TaskSequence sequence;

	internal TaskInvoker(Ped ped) { this.ped = ped; }
	internal TaskInvoker(TaskSequence sequence) { this.sequence = sequence; }

	/// <summary>Gives the task to the ped at once, or adds it to the sequence being built.</summary>
	void Give(Func<Ped, bool> step)
	{
		if (sequence != null)
		{
			if (!sequence.IsClosed) sequence.Steps.Add(step);
			return;
		}
		if (ped == null || !ped.Exists()) return;
		ped.Data.SequenceProgress = -1;
		step(ped);
	}

	/// <summary>
	/// Timing, speed, flag, offset and heading arguments of the task methods never reach the world:
	/// only the name, target, position, hash and mission are kept. Returning false marks the task
	/// as still running, so PerformSequence stops on it.
	/// </summary>
	static bool Record(Ped p, string task, Entity target = null, Vector3 position = default, ScriptTaskNameHash hash = ScriptTaskNameHash.Any, VehicleMissionType mission = VehicleMissionType.None)
	{
		Sim.SetTask(p.Handle, task, target?.Handle ?? 0, position, hash, mission);
		return false;
	}

	static bool Done(Ped p)
	{
		Sim.SetTask(p.Handle, "", 0, Vector3.Zero, 0);
		return true;
	}

	public void ClearAll() => Give(Done);
	/// <summary>
	/// Behaves exactly as ClearAll here: only the ped's recorded task is emptied, and nothing else
	/// about the ped changes.
	/// </summary>
	public void ClearAllImmediately() => Give(Done);
	/// <summary>
	/// ClearSecondary and ClearLookAt do nothing in this stub, while the script host clears the
	/// ped's secondary task and its look-at task.
	/// </summary>
	public void ClearSecondary() { }
	public void ClearLookAt() { }

	public void Combat(Ped target, TaskCombatFlags combatFlags = TaskCombatFlags.None, TaskThreatResponseFlags taskThreatResponseFlags = TaskThreatResponseFlags.CanFightArmedPedsWhenNotArmed) =>
		Give(p => Record(p, "Combat", target, target?.Position ?? default, ScriptTaskNameHash.Combat));
	public void CombatHatedTargetsAroundPed(float radius, TaskCombatFlags combatFlags = TaskCombatFlags.None) =>
		Give(p => Record(p, "CombatHatedTargetsAroundPed", null, p.Position, (ScriptTaskNameHash)2852500626));
	public void CombatHatedTargetsInArea(Vector3 position, float radius, TaskCombatFlags combatFlags = TaskCombatFlags.None) =>
		Give(p => Record(p, "CombatHatedTargetsInArea", null, position, (ScriptTaskNameHash)1120685857));
	public void FleeFrom(Ped ped, int duration = -1) => Give(p => Record(p, "FleeFrom", ped, ped?.Position ?? default, (ScriptTaskNameHash)1805844857));
	public void FleeFrom(Vector3 position, int duration = -1) => Give(p => Record(p, "FleeFrom", null, position, (ScriptTaskNameHash)4043842218));
	public void ReactAndFlee(Ped ped) => Give(p => Record(p, "ReactAndFlee", ped, ped?.Position ?? default, (ScriptTaskNameHash)2112745624));
	public void Arrest(Ped ped) => Give(p => Record(p, "Arrest", ped, ped?.Position ?? default, (ScriptTaskNameHash)1392476864));
	public void HandsUp(int duration) => Give(p => Record(p, "HandsUp", null, p.Position, (ScriptTaskNameHash)2775823996));
	public void ShootAt(Ped target, int duration = -1, FiringPattern pattern = FiringPattern.Default) => Give(p => Record(p, "ShootAt", target, target?.Position ?? default, (ScriptTaskNameHash)167901368));
	public void ShootAt(Vector3 position, int duration = -1, FiringPattern pattern = FiringPattern.Default) => Give(p => Record(p, "ShootAt", null, position, (ScriptTaskNameHash)3641635208));
	public void AimGunAtEntity(Entity target, int duration, bool instantBlendToAim = false) => Give(p => Record(p, "AimGunAtEntity", target, target?.Position ?? default, (ScriptTaskNameHash)1630799643));
	public void GuardCurrentPosition() => Give(p => Record(p, "GuardCurrentPosition", null, p.Position, (ScriptTaskNameHash)2363792692));
	public void StandStill(int duration) => Give(p => Record(p, "StandStill", null, p.Position, (ScriptTaskNameHash)3312640106));
	public void Pause(int duration) => Give(p => Record(p, "Pause", null, p.Position, (ScriptTaskNameHash)63541484));
	public void Wander() => Give(p => Record(p, "Wander", null, p.Position, (ScriptTaskNameHash)3148068810));
	public void WanderAround(Vector3 position, float radius) => Give(p => Record(p, "WanderAround", null, position, (ScriptTaskNameHash)923520851));

	public void GoTo(Entity target, Vector3 offset = default, int timeout = -1) => Give(p => Record(p, "GoTo", target, target?.Position ?? default, (ScriptTaskNameHash)1227113341));
	public void GoStraightTo(Vector3 position, int timeout = -1, float targetHeading = 0f, float distanceToSlide = 0f) => Give(p => Record(p, "GoStraightTo", null, position, (ScriptTaskNameHash)2106541073));
	public void RunTo(Vector3 position, bool ignorePaths = false, int timeout = -1) => Give(p => Record(p, "RunTo", null, position, (ScriptTaskNameHash)2106541073));
	public void FollowNavMeshTo(Vector3 position, PedMoveBlendRatio? moveBlendRatio = null, int timeBeforeWarp = -1, float radius = 0.25f, FollowNavMeshFlags navigationFlags = FollowNavMeshFlags.Default, float finalHeading = 40000f) =>
		Give(p => Record(p, "FollowNavMeshTo", null, position, (ScriptTaskNameHash)713668775));
	public void FollowToOffsetFromEntity(Entity target, Vector3 offset, float movementSpeed, int timeout = -1, float distanceToFollow = 10f, bool persistFollowing = true) =>
		Give(p => Record(p, "FollowToOffsetFromEntity", target, target?.Position ?? default, ScriptTaskNameHash.FollowToOffsetOfEntity));
	public void TurnTo(Entity target, int duration = -1) => Give(p => Record(p, "TurnTo", target, target?.Position ?? default, ScriptTaskNameHash.TurnPedToFaceEntity));
	public void TurnTo(Vector3 position, int duration = -1) => Give(p => Record(p, "TurnTo", null, position, (ScriptTaskNameHash)1464580341));
	/// <summary>
	/// Both LookAt overloads do nothing here, unlike the script host, which has the ped look at the
	/// target for the given duration.
	/// </summary>
	public void LookAt(Entity target, int duration = -1) { }
	public void LookAt(Vector3 position, int duration = -1) { }
	/// <summary>
	/// The heading is set at once and the step counts as done, where the script host has the ped
	/// turn towards it over time.
	/// </summary>
	public void AchieveHeading(float heading, int timeout = 0) => Give(p => { p.Heading = heading; return true; });

	/// <summary>
	/// Both EnterVehicle overloads put the ped straight into the seat and ignore timeout, speed,
	/// move blend ratio, flags and clip set, while the script host has the ped go to the vehicle
	/// and get in.
	/// </summary>
	public void EnterVehicle(Vehicle vehicle, VehicleSeat seat = VehicleSeat.Any, int timeout = -1, float speed = 1f, EnterVehicleFlags flag = EnterVehicleFlags.None) =>
		Give(p => Seat(p, vehicle, seat));
	public void EnterVehicle(Vehicle vehicle, VehicleSeat seat, int timeout, PedMoveBlendRatio? moveBlendRatio = null, EnterVehicleFlags flag = EnterVehicleFlags.None, string overriddenClipSet = null) =>
		Give(p => Seat(p, vehicle, seat));
	public void WarpIntoVehicle(Vehicle vehicle, VehicleSeat seat) => Give(p => Seat(p, vehicle, seat));
	public void LeaveVehicle(LeaveVehicleFlags flags = LeaveVehicleFlags.None) => Give(Unseat);
	public void LeaveVehicle(Vehicle vehicle, LeaveVehicleFlags flags) => Give(Unseat);
	public void LeaveVehicle(Vehicle vehicle, bool closeDoor) => Give(Unseat);
	public void WarpOutOfVehicle(Vehicle vehicle) => Give(Unseat);
	/// <summary>
	/// Does nothing in this stub, while the script host has the ped move to the next seat of the
	/// vehicle.
	/// </summary>
	public void ShuffleToNextVehicleSeat(Vehicle vehicle = null) { }
	public static void EveryoneLeaveVehicle(Vehicle vehicle)
	{
		if (vehicle == null || !vehicle.Exists()) return;
		// Calls Unseat directly rather than through Give. It therefore leaves each occupant's
		// SequenceProgress as it was and is never added to a sequence being built.
		foreach (var p in vehicle.Occupants) Unseat(p);
	}

	static bool Seat(Ped p, Vehicle vehicle, VehicleSeat seat)
	{
		if (vehicle == null || !vehicle.Exists()) return Done(p);
		p.SetIntoVehicle(vehicle, seat);
		return Done(p);
	}

	static bool Unseat(Ped p)
	{
		var vehicle = p.CurrentVehicle;
		if (vehicle != null)
		{
			// There is no exit animation: the ped is placed two units along the vehicle's negative
			// X axis, at ground height there. A ped that is not in a vehicle only has its task
			// cleared.
			var at = vehicle.GetOffsetPosition(new Vector3(-2f, 0f, 0f));
			Sim.LeaveVehicle(p.Handle);
			p.Data.Position = new Vector3(at.X, at.Y, Sim.GroundZ(at));
		}
		return Done(p);
	}

	public void CruiseWithVehicle(Vehicle vehicle, float speed, VehicleDrivingFlags drivingFlags) =>
		Give(p => Record(p, "CruiseWithVehicle", vehicle, p.Position, (ScriptTaskNameHash)4036695475, VehicleMissionType.Cruise));
	public void DriveTo(Vehicle vehicle, Vector3 target, float speed, VehicleDrivingFlags drivingFlags, float radius) =>
		Give(p => Record(p, "DriveTo", null, target, (ScriptTaskNameHash)2477085294, VehicleMissionType.GoTo));
	public void VehicleChase(Ped target) => Give(p => Record(p, "VehicleChase", target, target?.Position ?? default, (ScriptTaskNameHash)579380604, VehicleMissionType.PoliceBehaviour));
	public void VehicleShootAtPed(Ped target) => Give(p => Record(p, "VehicleShootAtPed", target, target?.Position ?? default, (ScriptTaskNameHash)538064912));
	public void ChaseWithGroundVehicle(Ped target) => Give(p => Record(p, "ChaseWithGroundVehicle", target, target?.Position ?? default, ScriptTaskNameHash.VehicleMission, VehicleMissionType.Attack));
	public void ChaseWithHelicopter(Ped target, Vector3 offset) => Give(p => Record(p, "ChaseWithHelicopter", target, target?.Position ?? default, (ScriptTaskNameHash)657887634));
	public void HeliChase(Entity target, Vector3 targetOffset) => Give(p => Record(p, "HeliChase", target, target?.Position ?? default, (ScriptTaskNameHash)657887634));
	public void PlaneChase(Entity target, Vector3 targetOffset) => Give(p => Record(p, "PlaneChase", target, target?.Position ?? default, (ScriptTaskNameHash)47950271));
	public void LandPlane(Vector3 startPosition, Vector3 touchdownPosition, Vehicle plane = null) => Give(p => Record(p, "LandPlane", null, touchdownPosition, (ScriptTaskNameHash)71191126, VehicleMissionType.Land));

	public void StartVehicleMission(Vehicle vehicle, Vector3 target, VehicleMissionType missionType, float cruiseSpeed, VehicleDrivingFlags drivingFlags, float targetReachedDist, float straightLineDist, bool driveAgainstTraffic = true) =>
		Give(p => Record(p, "VehicleMission " + missionType, null, target, ScriptTaskNameHash.VehicleMission, missionType));
	public void StartVehicleMission(Vehicle vehicle, Ped target, VehicleMissionType missionType, float cruiseSpeed, VehicleDrivingFlags drivingFlags, float targetReachedDist, float straightLineDist, bool driveAgainstTraffic = true) =>
		Give(p => Record(p, "VehicleMission " + missionType, target, target?.Position ?? default, ScriptTaskNameHash.VehicleMission, missionType));
	public void StartVehicleMission(Vehicle vehicle, Vehicle target, VehicleMissionType missionType, float cruiseSpeed, VehicleDrivingFlags drivingFlags, float targetReachedDist, float straightLineDist, bool driveAgainstTraffic = true) =>
		Give(p => Record(p, "VehicleMission " + missionType, target, target?.Position ?? default, ScriptTaskNameHash.VehicleMission, missionType));
	public void StartHeliMission(Vehicle heli, Vector3 target, VehicleMissionType missionType, float cruiseSpeed, float targetReachedDist, int flightHeight, int minHeightAboveTerrain, float heliOrientation = -1f, float slowDownDistance = -1f, HeliMissionFlags missionFlags = HeliMissionFlags.None) =>
		Give(p => Record(p, "HeliMission " + missionType, null, target, ScriptTaskNameHash.VehicleMission, missionType));
	public void StartHeliMission(Vehicle heli, Ped target, VehicleMissionType missionType, float cruiseSpeed, float targetReachedDist, int flightHeight, int minHeightAboveTerrain, float heliOrientation = -1f, float slowDownDistance = -1f, HeliMissionFlags missionFlags = HeliMissionFlags.None) =>
		Give(p => Record(p, "HeliMission " + missionType, target, target?.Position ?? default, ScriptTaskNameHash.VehicleMission, missionType));
	public void StartHeliMission(Vehicle heli, Vehicle target, VehicleMissionType missionType, float cruiseSpeed, float targetReachedDist, int flightHeight, int minHeightAboveTerrain, float heliOrientation = -1f, float slowDownDistance = -1f, HeliMissionFlags missionFlags = HeliMissionFlags.None) =>
		Give(p => Record(p, "HeliMission " + missionType, target, target?.Position ?? default, ScriptTaskNameHash.VehicleMission, missionType));
	public void StartPlaneMission(Vehicle plane, Vector3 target, VehicleMissionType missionType, float cruiseSpeed, float targetReachedDist, int flightHeight, int minHeightAboveTerrain, float planeOrientation = -1f, bool precise = true) =>
		Give(p => Record(p, "PlaneMission " + missionType, null, target, ScriptTaskNameHash.VehicleMission, missionType));
	public void StartPlaneMission(Vehicle plane, Ped target, VehicleMissionType missionType, float cruiseSpeed, float targetReachedDist, int flightHeight, int minHeightAboveTerrain, float planeOrientation = -1f, bool precise = true) =>
		Give(p => Record(p, "PlaneMission " + missionType, target, target?.Position ?? default, ScriptTaskNameHash.VehicleMission, missionType));
	public void StartPlaneMission(Vehicle plane, Vehicle target, VehicleMissionType missionType, float cruiseSpeed, float targetReachedDist, int flightHeight, int minHeightAboveTerrain, float planeOrientation = -1f, bool precise = true) =>
		Give(p => Record(p, "PlaneMission " + missionType, target, target?.Position ?? default, ScriptTaskNameHash.VehicleMission, missionType));
	public void StartBoatMission(Vehicle boat, Vector3 target, VehicleMissionType missionType, float cruiseSpeed, VehicleDrivingFlags drivingFlags, float targetReachedDist, BoatMissionFlags missionFlags) =>
		Give(p => Record(p, "BoatMission " + missionType, null, target, ScriptTaskNameHash.VehicleMission, missionType));
	public void StartBoatMission(Vehicle boat, Ped target, VehicleMissionType missionType, float cruiseSpeed, VehicleDrivingFlags drivingFlags, float targetReachedDist, BoatMissionFlags missionFlags) =>
		Give(p => Record(p, "BoatMission " + missionType, target, target?.Position ?? default, ScriptTaskNameHash.VehicleMission, missionType));
	public void StartBoatMission(Vehicle boat, Vehicle target, VehicleMissionType missionType, float cruiseSpeed, VehicleDrivingFlags drivingFlags, float targetReachedDist, BoatMissionFlags missionFlags) =>
		Give(p => Record(p, "BoatMission " + missionType, target, target?.Position ?? default, ScriptTaskNameHash.VehicleMission, missionType));

	public void PlayAnimation(CrClipAsset crClipAsset) => Give(p => Record(p, "PlayAnim " + crClipAsset, null, p.Position, ScriptTaskNameHash.PlayAnim));
	public void PlayAnimation(CrClipAsset crClipAsset, AnimationBlendDelta blendSpeed, int duration, float startPhase) => PlayAnimation(crClipAsset);
	public void PlayAnimation(CrClipAsset crClipAsset, AnimationBlendDelta blendInSpeed, AnimationBlendDelta blendOutSpeed, int duration, AnimationFlags flags, float startPhase = 0f) => PlayAnimation(crClipAsset);
	public void PlayAnimation(CrClipAsset crClipAsset, AnimationBlendDelta blendInSpeed, AnimationBlendDelta blendOutSpeed, int duration, AnimationFlags flags, float startPhase, bool phaseControlled, AnimationIKControlFlags ikFlags) => PlayAnimation(crClipAsset);
	public void PlayAnimation(string animDict, string animName) => PlayAnimation(new CrClipAsset(animDict, animName));
	public void PlaySynchronizedScene(FwSyncedScene scene, CrClipAsset anim, AnimationBlendDelta blendIn, AnimationBlendDelta blendOut, SyncedSceneFlags flags = SyncedSceneFlags.None, RagdollBlockingFlags ragdollFlags = RagdollBlockingFlags.None, AnimationBlendDelta? moverBlendIn = null, AnimationIKControlFlags ikFlags = AnimationIKControlFlags.None) =>
		Give(p => Record(p, "SynchronizedScene " + anim, null, p.Position, ScriptTaskNameHash.SynchronizedScene));

	public void RappelFromHelicopter() => Give(p => Record(p, "RappelFromHeli", null, p.Position, ScriptTaskNameHash.RappelFromHeli));
	public void Skydive() => Give(p => Record(p, "Skydive", null, p.Position, (ScriptTaskNameHash)1264972124));
	public void UseParachute() => Give(p => Record(p, "Parachute", null, p.Position, ScriptTaskNameHash.Parachute));
	public void ParachuteTo(Vector3 position) => Give(p => Record(p, "ParachuteTo", null, position, (ScriptTaskNameHash)1226945658));
	public static void UpdateParachuteTarget(Ped ped, Vector3 position) { if (ped != null && ped.Exists()) ped.Data.TaskPosition = position; }

	public void PerformSequence(TaskSequence sequence)
	{
		if (ped == null || !ped.Exists() || sequence == null) return;
		var steps = sequence.Steps;
		for (var i = 0; i < steps.Count; i++)
		{
			ped.Data.SequenceProgress = i;
			// Example: steps EnterVehicle, DriveTo, Pause. The seat step returns true and the loop
			// goes on, DriveTo records its task and returns false, and the method returns with
			// SequenceProgress left at 1. Pause is never run by this call.
			if (!steps[i](ped)) return;
		}
		ped.Data.SequenceProgress = -1;
	}
}

public sealed class TaskSequence : IDisposable
{
	internal readonly List<Func<Ped, bool>> Steps = new List<Func<Ped, bool>>();
	static int nextHandle = 1;
	/// <summary>The sequence being built: task natives given ped 0 add to it.</summary>
	internal static TaskSequence Open;

	public TaskSequence()
	{
		Handle = nextHandle++;
		Open = this;
	}

	public int Handle { get; }
	public TaskInvoker AddTask => new TaskInvoker(this);
	public int Count => Steps.Count;
	public bool IsClosed { get; private set; }

	public void Close() => Close(false);
	/// <summary>
	/// The repeat argument is ignored here, while the script host sets the sequence to repeat when
	/// it is true.
	/// </summary>
	public void Close(bool repeat)
	{
		IsClosed = true;
		if (Open == this) Open = null;
	}
	/// <summary>
	/// Does nothing in this stub, unlike the script host, which clears the sequence task it opened.
	/// </summary>
	public void Dispose() { }
}
