/*
 * Keeps police-response vehicles and peds in check on a timer, while the player is wanted and
 * after. Each tick flips between a vehicle pass and a ped pass. The vehicle pass handles every
 * tracked spawned vehicle first, then any other world vehicle whose model has ambient-monitor
 * info. It steers driving cops, hands ambient ones to the AI, and sends far or empty spawned ones
 * to the delete queue or back to the spawn queue. The ped pass deletes or un-blips dead, distant
 * or idle peds, fixes ambient weapon loadouts and sets on-foot blips. Each blip created is
 * recorded so that all can be removed once the player is no longer wanted.
 */
using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using GTA;
using System.Linq;

using GTA.Math;
using GTA.Native;

// Monitors entities for despawn.
public class SixStar_EntityMonitor : Script
{
	/// <summary>
	/// Static and shared with the spawn and delete queues; MonitorVehicles only reads its values,
	/// and enumerating a ConcurrentDictionary while other code adds or removes entries does not
	/// throw.
	/// </summary>
	public static ConcurrentDictionary<string, Spawned> SpawnedVehicles = new ConcurrentDictionary<string, Spawned>();
	/// <summary>
	/// A ped found here uses its own spawn info's blip instead of the per-model one, and
	/// CheckWeapons never touches its weapons.
	/// </summary>
	public static ConcurrentDictionary<Ped, PedSpawnInfo> SpawnedPassengers = new ConcurrentDictionary<Ped, PedSpawnInfo>();
	/// <summary>
	/// The only use in this class is CleanupPed dropping a ped from it when that ped is deleted.
	/// </summary>
	public static ConcurrentDictionary<Ped, bool> SpawnedJuggernauts = new ConcurrentDictionary<Ped, bool>();
	/// <summary>
	/// Cleared at the start of each vehicle pass and filled with the tracked vehicles, so the
	/// world-vehicle loop does not handle them a second time.
	/// </summary>
	private readonly HashSet<Vehicle> _alreadyChecked = new HashSet<Vehicle>();
	/// <summary>
	/// Stops CheckPopcycle running twice on one vehicle; unusable vehicles are pruned at the end of
	/// every vehicle pass so the set does not grow forever.
	/// </summary>
	private readonly HashSet<Vehicle> _alreadyCheckedPopCycle = new HashSet<Vehicle>();
	public static int JuggernautsInSpawnQueue;
	static string _scriptName = string.Empty;
	private readonly Stopwatch _sw = new Stopwatch();
	/// <summary>
	/// Peds already counted toward SixStarPedsKilled; because HashSet.Add returns false for a
	/// repeat, a corpse seen on several ticks is counted once.
	/// </summary>
	public static HashSet<Ped> SixStarKilledPeds = SharedMethods.GetHashSetWithCapacity<Ped>(SixStarResponse.SixStarPedsKilledThreshold + 1);
	/// <summary>
	/// The 1000 ms interval set here lasts only until the first tick, which replaces it based on
	/// wanted status.
	/// </summary>
	public SixStar_EntityMonitor()
	{
		_scriptName = Name;
		Tick += EntityMonitor_Tick;
		Interval = 1000;
		Log.Write(false, $"EntityMonitor", $"EntityMonitor Thread: Initialized. Interval: {Interval}ms", false);
	}
	/// <summary>
	/// Ambient peds whose loadout CheckWeapons has settled; pruned of unusable peds after every ped
	/// pass.
	/// </summary>
	private readonly HashSet<Ped> _alreadyWeaponChecked = new HashSet<Ped>();
	/// <summary>
	/// Entities whose blips RotateBlips turns on each tick.
	/// </summary>
	private readonly List<Entity> BlipRotateList = new List<Entity>();
	/// <summary>
	/// Every blip made by SetEntityBlip, kept so that Monitor can remove them all once the player
	/// is no longer wanted.
	/// </summary>
	private readonly List<Blip> Blips = new List<Blip>();
	private bool FirstTick = true;
	/// <summary>
	/// Flipped on each tick to pick the vehicle pass or the ped pass.
	/// </summary>
	private bool _alternate;
	/// <summary>
	/// Adds the entity only if it has a blip, is not listed yet and its blip uses one of the four
	/// sprites below; any other sprite is ignored.
	/// </summary>
	private void AddToBlipRotateList(Entity e)
	{
		Log.Write("test", "adding entity to blip rotate list");
		if (!e.HasBlip())
		{
			return;
		}

		if (BlipRotateList.Contains(e))
		{
			return;
		}

		var s = e.CurrentBlip.Sprite;
		switch (s)
		{
			case BlipSprite.Jet:
			case (BlipSprite)421:
			case (BlipSprite)423:
			case (BlipSprite)426:
				BlipRotateList.Add(e);
				break;
			default:
				break;
		}
	}
	/// <summary>
	/// Pruning comes first so that RotateBlip is never called on an entity that is gone, dead,
	/// blipless or a helicopter.
	/// </summary>
	private void RotateBlips()
	{
		BlipRotateList.RemoveAll(x => !x.IsUsable() || x.Model.IsHelicopter || !x.IsAlive || !x.HasBlip());

		foreach (var i in BlipRotateList)
		{
			i.RotateBlip();
		}
	}
	/// <summary>
	/// Scratch state for CheckWeapons, reset before each use, so its values only hold during one
	/// call.
	/// </summary>
	bool changed;
	GTA.Weapon newLongArm;
	private void EntityMonitor_Tick(object sender, EventArgs e)
	{
		if (SixStarResponse.Disabled)
			return;

		if (FirstTick) // skip first tick. fix for sessions.
		{
			FirstTick = false;
			// Only the first tick waits 100 ms before doing any work.
			Wait(100);
		}

		if (MySettings.DebugStopwatch)
		{
			_sw.Start();
		}
		// While wanted the tick runs every 500 ms, otherwise every 1500 ms.
		Interval = !Me.IsWanted ? 1500 : 500;

		RotateBlips();

		// For performance (alternate updating ped and veh monitors)
		_alternate = !_alternate;
		// The flag flips before the call, so the first tick runs the vehicle pass, then peds, then
		// vehicles; while wanted each pass therefore runs once per second.
		Monitor(_alternate);

		if (MySettings.DebugStopwatch)
		{
			_sw.Stop();
			// The label reads the flag after Monitor ran, so "Vehicle" matches the vehicle pass.
			Log.Write(false, $"SW-EntityMonitor", "{0}; ms to run this thread; {1} tasks", _sw.ElapsedMilliseconds, _alternate ? "Vehicle" : "Ped");
			_sw.Reset();
		}
	}

	/// <summary>
	/// Fills a lone-occupant ambient vehicle with extra peds from its vehicle info. It skips
	/// vehicles that are gone, persistent, damaged, not holding exactly one occupant, or holding
	/// the player.
	/// </summary>
	private void CheckPopcycle(Vehicle vehicle, VehicleInfo vinfo)
	{
		Log.Write(false, Name, "PopCycle Monitor found {0} from vinfo {1}", vehicle.FriendlyName, vinfo.Tag);

		if (!vehicle.IsUsable() || vehicle.IsPersistent || vehicle.Health != vehicle.MaxHealth || vehicle.Occupants.Length != 1 || Me.Ped.IsInVehicle(vehicle))
			return;

		var z = SixStarResponse.CreatePedsInVehicle(vehicle, vinfo, false);

		foreach (var p in z)
		{
			p.IsVisible = true;
		}
	}

	/// <summary>
	/// Blip list capacities only grow, to three times the vehicle cap for the current wanted level;
	/// TrimExcess below shrinks them after the cleanup.
	/// </summary>
	private void Monitor(bool vehicles)
	{
		if (Blips.Capacity < Storage.GlobalMaxVehicles[Me.WantedLevel] * 3) // Update blip list capacities if player wanted level has changed.
		{
			Blips.Capacity = Storage.GlobalMaxVehicles[Me.WantedLevel] * 3;
		}

		if (BlipRotateList.Capacity < Storage.GlobalMaxVehicles[Me.WantedLevel] * 3)
		{
			BlipRotateList.Capacity = Storage.GlobalMaxVehicles[Me.WantedLevel] * 3;
		}

		if (vehicles)
		{
			MonitorVehicles();
		}
		else
		{
			MonitorPeds();
		}

		// Cleanup
		if (!Me.IsWanted)
		{
			// Iterates a copy so removing each blip cannot disturb the list being walked; both
			// lists are then emptied.
			foreach (var b in Blips.ToList())
			{
				b.Remove();
			}

			Blips.Clear();
			BlipRotateList.Clear();
			Blips.TrimExcess();
			BlipRotateList.TrimExcess();
		}
	}

	/// <summary>
	/// Decides whether a ped should be deleted and, through removeBlip, whether its blip should go.
	/// A dead ped loses its blip. It is deleted only when out of view and over 75 m away, unless
	/// PreventNearbyDeletion keeps it while wanted. A living ped over 700 m away is deleted only if
	/// on foot and out of view. A ped in a vehicle whose blip uses the Jet sprite is kept.
	/// </summary>
	private bool ShouldIDeletePed(Ped passenger, out bool removeBlip)
	{
		if (!passenger.IsUsable())
		{
			removeBlip = true;
			return true;
		}
		// With no wanted level and no incidents, a ped still fighting the player is released to
		// the game, but it is not deleted here.
		if (!Me.IsWanted && IncidentManager.Incidents.Count < 1 && passenger.IsAlive && passenger.IsInCombatAgainst(Me.Ped))
		{
			passenger.Task.ClearSecondary();
			passenger.SetPersistence(false);
			passenger.MarkAsNoLongerNeeded();
			Log.Write(false, $"ShouldIDeletePed", "Less than 1 star.. Removing all ped tasks", false);
		}
		if (!passenger.IsAlive)
		{
			removeBlip = true;
			// Kills count only at wanted level 5, only when the player did the killing, and only
			// once per ped.
			if (Me.WantedLevel == 5 && passenger.WasKilledByPlayer() && SixStarKilledPeds.Add(passenger))
			{
				Log.Write("ShouldIDeletePed", "Six Star Peds Killed: " + SixStarResponse.SixStarPedsKilled + " Threshold: " + SixStarResponse.SixStarPedsKilledThreshold);
				SixStarResponse.SixStarPedsKilled++;
			}
			passenger.SetPersistence(false);
			if (SixStarResponse.PreventNearbyDeletion && Me.IsWanted)
				return false;

			passenger.MarkAsNoLongerNeeded();

			return !passenger.IsInViewOfPlayer() && passenger.Position.DistanceTo2D(Me.Player.Character.Position) > 75f;
		}
		if (passenger.Position.DistanceTo2D(Me.Player.Character.Position) > 700f)
		{
			if (passenger.IsInVehicle() && passenger.CurrentVehicle.CurrentBlip.Sprite == BlipSprite.Jet)
			{
				removeBlip = false;
				return false;
			}

			if (!passenger.IsInVehicle() && !passenger.IsInViewOfPlayer())
			{
				removeBlip = true;
				return true;
			}
		}

		removeBlip = false;
		return false;
	}
	/// <summary>
	/// A null list counts as alive, so callers keep the vehicle; an empty list gives false.
	/// </summary>
	public static bool CheckIfAnyPedIsAlive(IEnumerable<Ped> list = null)
	{
		if (list == null)
		{
			return true; // lets just assume they are.
		}

		return list.Any(p => p.IsUsable() && p.IsAlive);
	}
	private void MonitorPeds()
	{
		int pedscount = 0;
		foreach (var p in EntityGetter.WorldPeds)
		{
			pedscount++;
			// A true result means the ped was deleted or its blip removed, so weapon and blip
			// handling are skipped for it.
			if (!CleanupPed(p))
			{
				if (SixStarResponse.AmbientWeaponLoadoutsFix)
				{
					CheckWeapons(p);
				}
				BlipInfo b;
				if (SpawnedPassengers.TryGetValue(p, out PedSpawnInfo s))
				{
					b = s.BlipInf;
				}
				else
				{
					// Peds not spawned by this mod fall back to the blip info stored for their
					// model.
					b = Storage.PedSpawnInfoModelDictionary[p.Model]?.BlipInf;
				}

				if (b != null)
				{
					SetPedBlip(p, b);

					if (!SixStar_SpawnQueue.CurrentlySpawning && !p.IsUsable())
						if (SpawnedPassengers.ContainsKey(p))
							try
							{
								SpawnedPassengers.TryRemove(p, out _);
							}
							catch (Exception)
							{
							}
				}
			}
		}

		_alreadyWeaponChecked.RemoveWhere(x => !x.IsUsable());
		Log.Write(false, $"Entitymonitor", "{0} peds were found and processed", pedscount);
	}

	/// <summary>
	/// Returns true when the ped was deleted or lost its blip. For example, a dead ped still in
	/// view gives cleaned false and removeBlip true, so this returns true and the ped is skipped
	/// for the rest of the pass.
	/// </summary>
	private bool CleanupPed(Ped passenger)
	{
		var cleaned = ShouldIDeletePed(passenger, out var removeBlip);
		if (removeBlip)
		{
			passenger.RemoveBlip();

			if (passenger.IsInCombatAgainst(Me.Ped))
				passenger.Task.ClearAll();
		}

		if (!cleaned)
		{
			return removeBlip;
		}

		{
			SpawnedJuggernauts.TryRemove(passenger, out _);
			passenger.RemoveEntity();
			return true;
		}
	}

	/// <summary>
	/// Applies the model's ambient loadout to peds this mod did not spawn; persistent peds are
	/// skipped except for one model. Each ped is handled at most once, unless its held weapon and
	/// weapon object disagree, which defers it.
	/// </summary>
	private void CheckWeapons(Ped ped)
	{
		var pedsi = Storage.PedSpawnInfoModelDictionary[ped.Model];
		if (pedsi == null || !ped.IsUsable())
			return;

		if (_alreadyWeaponChecked.Contains(ped))
			return;

		if (SpawnedPassengers.ContainsKey(ped) || ped.IsPersistent && ped.Model != (Model)"s_m_y_marine_01")
			return;

		// Each entry is read as component, drawable and armor; every entry overwrites Armor, so
		// the final value comes from the last entry.
		if (!ped.HasBeenDamaged() && pedsi.ArmorIfComponent != null)
		{
			foreach (var componentArmorArray in pedsi.ArmorIfComponent)
			{
				ped.Armor = ped.GetPedDrawableVariation(componentArmorArray[0]) == componentArmorArray[1] ? componentArmorArray[2] : pedsi.Armor;
			}
		}

		var currentWeapon = ped.Weapons.Current;
		var weaponObjectMismatch = ped.Weapons.CurrentWeaponObject != null && currentWeapon.Model != ped.Weapons.CurrentWeaponObject.Model;
		var currentWeaponWasLongarm = currentWeapon.IsLongArm();

		if (weaponObjectMismatch)
		{
			// Returns before the ped is marked as checked, so the ped is tried again on a later
			// pass.
			return;
		}

		// Marked before any change so that the loadout is applied once, even if giving a weapon
		// throws.
		_alreadyWeaponChecked.Add(ped);

		if (pedsi.RemoveAllWeapons)
		{
			ped.Weapons.RemoveAll();
			return;
		}

		if (pedsi.WeaponSets.Count(ws => !ws.DoNotSpawnAmbiently && ws.Weapons.Count() > 0) > 0)
		{
			// If the held weapon already belongs to an ambient set, it is removed and given back
			// with that set's attachments instead of replacing the loadout.
			if (pedsi.WeaponSets.Exists(a => !a.DoNotSpawnAmbiently && a.Weapons.GetList().Exists(b => b.WeaponHash == (int)ped.Weapons.Current.Hash)))
			{
				if (currentWeapon.Hash == WeaponHash.Unarmed)
				{
					return;
				}

				try
				{
					var sswep = pedsi.WeaponSets.Find(a => !a.DoNotSpawnAmbiently && a.Weapons.GetList().Exists(b => b.WeaponHash == (int)currentWeapon.Hash)).Weapons
						.GetRandomElementMatchingPredicate(x => x.WeaponHash == (int)currentWeapon.Hash);
					ped.Weapons.Remove(currentWeapon.Hash);
					ped.GiveWeaponWithAttachments((int)currentWeapon.Hash, 5000, true, sswep.Components);
				}
				catch (Exception ex)
				{
					Log.Write(false, $"CheckWeapons", ex.ToString());
				}

				return;
			}

			// Otherwise the ped is stripped and given one weapon per eligible set. A driver skips
			// passenger-only sets, and a ped in a helicopter takes each set's first weapon rather
			// than a random one.
			ped.Weapons.RemoveAll();
			changed = false;
			newLongArm = null;

			foreach (var ws in pedsi.WeaponSets.Where(ws => !ws.DoNotSpawnAmbiently && ws.Weapons.Count() > 0))
			{
				if (!ped.IsDriving() || !ws.PassengerOnly)
				{
					var w = ped.IsInHeli ?
								ws.Weapons.GetList()[0] :
								ws.Weapons.GetRandomElement();

					ped.GiveWeaponWithAttachments(w, false);

					if (ped.Weapons.Current.IsLongArm())
						newLongArm = ped.Weapons.Current;
				}

				// Set for every eligible set, including passenger-only sets skipped for a driver.
				changed = true;
			}

			if (!changed)
				return;

			if (BetterChases.BetterChasesEnabled && BetterChases.RequireLethalForceAuthorization &&
				BetterChases.PedStungunSet.ContainsKey(ped))
			{
				// Give Stungun in case we could steal their pistol
				ped.Weapons.Give(WeaponHash.StunGun, 9000, false, true);
			}

			// The new long arm is selected only if the ped held a long arm before and received one
			// now; otherwise the best weapon is selected.
			if (!currentWeaponWasLongarm || newLongArm == null)
				ped.Weapons.Select(ped.Weapons.BestWeapon);
			else
				ped.Weapons.Select(newLongArm);
		}
	}
	private void MonitorVehicles()
	{
		// Highway status and player speed are read once and shared by every vehicle in the pass.
		var onHwy = Me.Ped.IsOnHwy(false);
		var speed = Me.Ped.GetSpeed();

		_alreadyChecked.Clear();

		foreach (var e in SpawnedVehicles)
		{
			var s = e.Value;

			HandleCopDriving(s.Vehicle);

			UniversalVehicleMonitor(s.Vehicle, onHwy, speed, s);

			_alreadyChecked.Add(s.Vehicle);
		}
		// Remaining Ambient Vehicles
		var count = 0;
		foreach (var v in EntityGetter.WorldVehicles)
		{
			if (!_alreadyChecked.Contains(v))
			{
				count++;
				HandleCopDriving(v);

				VehicleInfo ambientMonitoredvinfo = null;
				// Vehicles whose model has no ambient-monitor info get only the cop-driving
				// adjustment.
				Storage.VehicleAmbientMonitor.TryGetValue(v.Model, out ambientMonitoredvinfo);

				if (ambientMonitoredvinfo != null)
				{
					UniversalVehicleMonitor(v, onHwy, speed, null, ambientMonitoredvinfo);
				}
			}
		}

		Log.Write(false, $"Entitymonitor", "{0} Ambient vehicles were found and monitored", count);

		_alreadyCheckedPopCycle.RemoveWhere(x => !x.IsUsable());
	}

	/// <summary>
	/// Acts only while the player is wanted and seated in a vehicle, and only on grounded vehicles
	/// other than the player's last one. When the vehicle is within 15 m and reported in front, and
	/// its forward speed exceeds the player's vehicle speed minus 2, a backward force slows it.
	/// Example: with the player at 20 m/s, a cop at 19 m/s (above 18) is pushed back.
	/// </summary>
	private void HandleCopDriving(Vehicle veh)
	{

		if (!Me.IsWanted || !veh.IsUsable())
		{
			return;
		}

		if (!Me.Ped.IsSittingInVehicle())
		{
			return;
		}

		if (veh.IsOnAllWheels && veh != Me.Player.LastVehicle)
		{
			if (BetterChases.CopsManageTraffic)
			{
				ManageTraffic(veh, true, true, 30);
			}

			if (Me.Ped.IsThisEntityInFront(veh) && veh.IsInRangeOf(Me.Ped.Position, 15f))
			{
				// Passing true asks for the velocity relative to the vehicle, so Y is its forward
				// speed.
				Vector3 localVelocity = Native.Call<Vector3>(Hash.GET_ENTITY_SPEED_VECTOR, veh, true);

				if (localVelocity.Y > 0)
				{
					Vehicle playerVehicle = Me.Ped.GetLastOrCurrentVehicle();
					if (playerVehicle.IsUsable() && (localVelocity.Y > (playerVehicle.Speed - 2)))
					{
						Native.Call(Hash.APPLY_FORCE_TO_ENTITY, veh, 3, 0.0f, -0.6f, 0.0f, 0.0f, 0.0f, -0.3f, 0, true, true, true, true, true);
					}
				}
			}
		}
	}

	/// <summary>
	/// Above 10 m/s forward, it checks entities within 20 m that are near the ground, moving and in
	/// front, and brakes with a lighter force than HandleCopDriving. A slow ped on foot within 10 m
	/// always causes braking.
	/// </summary>
	private void ManageTraffic(Vehicle veh, bool MindPedestrians, bool PrioritizeEmergencyVehs, float SpeedtoPassBy)
	{
		if (veh.IsOnAllWheels && Native.Call<Vector3>(Hash.GET_ENTITY_SPEED_VECTOR, veh, true).Y > 10)
		{
			foreach (Entity e in World.GetNearbyEntities(veh.Position, 20))
			{
				if (e.HeightAboveGround < 3)
				{
					if (e.Velocity.Length() > 0.5 && e.IsThisEntityInFront(veh))
					{
						if (MindPedestrians && Native.Call<bool>(Hash.IS_ENTITY_A_PED, e) && !(e as Ped).IsSittingInVehicle() && e.IsInRangeOf(veh.Position, 10))
						{
							if (e.Velocity.Length() < 5)
							{
								Native.Call(Hash.APPLY_FORCE_TO_ENTITY, veh, 3, 0.0f, -0.4f, 0.0f, 0.0f, 0.0f, -0.3f, 0, true, true, true, true, true);
								continue;
							}
						}
						if ((Native.Call<Vector3>(Hash.GET_ENTITY_SPEED_VECTOR, veh, true).Y > 20) && Native.Call<bool>(Hash.IS_ENTITY_A_VEHICLE, e))
						{
							// SpeedtoPassBy is divided by 3.6 to turn km/h into m/s. With 30 and
							// traffic at 15 m/s, a cop at 22 m/s (under 23.33) brakes only when
							// prioritizing emergency vehicles, since 22 is above 15 minus 5; at 25
							// m/s it brakes either way.
							if (Native.Call<Vector3>(Hash.GET_ENTITY_SPEED_VECTOR, veh, true).Y <= (e.Velocity.Length() + SpeedtoPassBy / 3.6f))
								if (!PrioritizeEmergencyVehs || Native.Call<Vector3>(Hash.GET_ENTITY_SPEED_VECTOR, veh, true).Y <= (e.Velocity.Length() - 5))
									continue;

							Native.Call(Hash.APPLY_FORCE_TO_ENTITY, veh, 3, 0.0f, -0.4f, 0.0f, 0.0f, 0.0f, -0.3f, 0, true, true, true, true, true);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Handles both kinds of vehicle: with a Spawned record it decides cleanup, and without one (an
	/// ambient vehicle) it runs the pop-cycle check and, while wanted, AI handoff and blips.
	/// </summary>
	private void UniversalVehicleMonitor(Vehicle veh, bool onHwy, float speed, Spawned s = null, VehicleInfo v = null)
	{
		var managed = s != null;
		if (!veh.IsUsable() && !managed) return;

		var removeBlip = false;
		var cleaned = false;
		// The player's own vehicle only loses its blip and is never cleaned up.
		if (veh.IsUsable() && Me.Ped.IsInVehicle(veh)) // don't remove player's car.
		{
			veh.RemoveBlip();
			return;
		}

		if (!managed) // and is and Ambient Monitored Vehicle
		{
			if ((!veh.IsUsable() || !veh.IsAlive || veh.IsPersistent || !veh.Driver.IsUsable() || !veh.Driver.IsAlive))
			{
				if (!veh.IsPersistent)
					veh.RemoveBlip(); // if someone deletes a vehicle, it doesn't remove it from ambient queue.

				return;
			}

			if (veh.IsUsable())
			{
				if (v != null && v.ModifyPopCycle)
				{
					if (_alreadyCheckedPopCycle.Add(veh))
						CheckPopcycle(veh, v);
				}

				if (!Me.IsWanted) return;

				// Ambient vehicles reach the AI only while the player is wanted and the vehicle
				// has a living driver.
				SixStar_AI_Main.Add(veh, veh.Driver);
				if (v != null && !veh.HasBlip())
				{
					SetVehBlip(veh, v.BlipInf, v.HideIfEmpty);
				}
			}

			return;
		}

		// else Cleanup Vehicle.

		if (SixStar_DeleteQueue.AlreadyInQueue(s)) // already in queue
			return;

		Log.Write(false, "VehicleMonitor", s.Guid + " {0} found in spawn queue", veh.FriendlyName);

		if (veh.IsUsable()) // check if vehicle available to cleanup
		{
			// With no wanted level and no incidents, every tracked vehicle is sent for deletion,
			// whatever its distance.
			if (!Me.IsWanted && IncidentManager.Incidents.Count < 1)
			{
				cleaned = true;
				removeBlip = true;
			}
			else if (veh.IsVisible)
			{
				var initialDistance = s.Vinfo.DespawnDistance;
				// When the player moves faster than 25, the vehicle's despawn distance is adjusted
				// by speed using the highway or normal table.
				var adjusteddespawnDistance = Table.AdjustedDistance(speed, initialDistance, onHwy ? Table.DespawnDistanceHwy : Table.DespawnDistance);
				if (!veh.Model.IsAirVehicle() || !veh.Model.IsWaterCraft())
				{
					if (speed > 25f)
					{
						cleaned = ShouldIDelete(s.Guid, veh, s.Vinfo, s.CreateAt, s.Spawning, adjusteddespawnDistance, out removeBlip, s);

						if (MySettings.Debug)
							Log.Write(true, "AdjustDistance", "Despawn Distance was adjusted from {0} to {1} because the player is going {2}mps", initialDistance, adjusteddespawnDistance, speed);
					}
					else
					{
						cleaned = ShouldIDelete(s.Guid, veh, s.Vinfo, s.CreateAt, s.Spawning, s.Vinfo.DespawnDistance, out removeBlip, s);
					}
				}
			}
		}
		if (removeBlip)
		{
			veh.RemoveBlip();
		}
		if (cleaned)
		{
			Log.Write(true, veh.FriendlyName, "Moving Vehicle {0} to Delete Queue.", veh.FriendlyName);
			// Handing over to the delete queue is what takes it out of play; this method never
			// deletes the vehicle itself.
			SixStar_SpawnQueue.MoveToDeleteQueue(s, 20);
		}
		else if (Me.IsWanted && !veh.HasBlip())
		{
			// While wanted, a vehicle that is kept but has no blip gets one from its vehicle info.
			SetVehBlip(veh, s.Vinfo.BlipInf, s.Vinfo.HideIfEmpty);
		}
	}

	/// <summary>
	/// Returns whether the vehicle should go to the delete queue and sets removeBlip on the way. A
	/// tracked vehicle far from the player but still alive is respawned through the spawn queue
	/// before true is returned.
	/// </summary>
	private bool ShouldIDelete(string guid, Vehicle v, VehicleInfo vinfo, int createAt, bool spawning,
		float adjusted, out bool removeBlip, Spawned spawnedVehicle = null)
	{
		removeBlip = false;
		var managed = spawnedVehicle != null;
		var whodat = guid;
		if (!v.IsUsable())
		{
			removeBlip = true;
			return true;
		}

		if (Me.Ped.IsInVehicle(v))
		{
			removeBlip = true;
			return false;
		}

		if (!Me.IsWanted && IncidentManager.Incidents.Count < 1)
		{
			removeBlip = true;
			return true;
		}

		if (managed)
		{
			// Tracked vehicles get a grace period: invisible, still spawning, or created less than
			// 10000 before Time.Current keeps them.
			if (!v.IsVisible || spawning || Time.Current - createAt < 10000)
				return false;

			if (SixStar_DeleteQueue.AlreadyInQueue(spawnedVehicle))
				return true;

			whodat = vinfo.VehicleString;
		}

		// If the vehicle is currently deemed as "dead"
		// Lets double check that we really want to get rid of it

		var isDead = !v.IsUsable() || !v.IsAlive || (!v.Driver.IsUsable() && !v.HasPassengersInside());
		if (isDead)
		{
			Log.Write(false, "ShouldIDelete", "{0} is considered dead", managed ? spawnedVehicle.Guid + v.FriendlyName : v.FriendlyName);
		}

		if (managed)
		{
			// A tracked vehicle with no living passenger is dropped at once, whatever its
			// distance; a null Passengers list counts as alive.
			if (!CheckIfAnyPedIsAlive(spawnedVehicle.Passengers))
			{
				Log.Write(false, "ShouldIDelete", "{0} has no alive or existing peds", v.FriendlyName);
				removeBlip = true;
				return true;
			}
		}
		else
		{
			isDead = isDead || !v.Driver.IsAlive;
		}

		if (isDead)
		{
			removeBlip = true;
		}

		var distanceToE = v.Position.DistanceTo2D(Me.Player.Character.Position);

		// Anything closer than the despawn distance is kept, even if dead, though a dead one still
		// loses its blip.
		if (!(distanceToE >= adjusted))
			return false;

		Log.Write(false, "ShouldIDelete", "Is too far away", v.FriendlyName);

		if (isDead)
		{
			removeBlip = true;
			return true;
		}

		if (!managed)
		{
			Log.Write(false, whodat, "The {0} is far away", whodat);
			removeBlip = true;
			return true;
		}

		// try Respawn.
		removeBlip = true;
		Log.Write(false, guid, "The {0} has been respawned {1} times already.", whodat, spawnedVehicle.Respawns);

		// After more than four respawns the vehicle is deleted without being queued again.
		if (spawnedVehicle.Respawns > 4)
		{
			return true;
		}

		// If the player is still in the vehicle's spawn area it is queued to respawn as itself;
		// otherwise a fresh item comes from the latest queue. Either way true is returned, so this
		// copy is deleted.
		if (Storage.CurrentLocationVGroupList.Any(lvg => spawnedVehicle.VSpawn.Tag == lvg.Tag))
		{
			Log.Write(false, guid, "The {0} is too far Distance: {1} but alive and you're still in its vspawn area, putting back into the queue to respawn.", whodat, distanceToE);
			SixStar_SpawnQueue.CreateSpawnQueueItem(spawnedVehicle, 1, true);
		}
		else
		{
			Log.Write(false, guid, "The {0} is too far but alive and you're not in its vspawn area, spawning from latest queue instead.", whodat);
			SixStar_SpawnQueue.CreateSpawnQueueItem(null, 1, false);
		}


		Log.Write(false, guid, "The {0} is going to be deleted (or respawned)", whodat);
		isDead = true;

		return isDead;
	}

	/// <summary>
	/// Sets or removes the blip of a ped on foot.
	/// </summary>
	/// <param name="p"></param>
	/// <param name="binfo"></param>
	private void SetPedBlip(Ped p, BlipInfo binfo)
	{
		// A blip sprite of 84 forces an on-foot style blip even when IsOnFoot is false.
		var pedBlipOnFootOverride = binfo.Sprite == (BlipSprite)84;
		var shouldBlip = false;
		if (!Me.IsWanted)
		{
			if (p.IsInCombatAgainst(Me.Ped))
			{
				p.Task.ClearAll();
				p.SetPersistence(false);
				p.MarkAsNoLongerNeeded();
			}

			p.RemoveBlip();
			return;
		}
		if (p.IsAlive)
		{
			if (p.IsInVehicle())
			{
				return;
			}

			shouldBlip = pedBlipOnFootOverride || p.IsOnFoot;
			if (p.HasBlip() && !shouldBlip)
			{
				p.RemoveBlip();
			}
		}
		else
		{
			p.RemoveBlip();
		}

		// Peds in vehicles, and dead peds, end up without a blip here; vehicle blips cover
		// occupants.
		if (!shouldBlip)
			return;

		SetEntityBlip(p, binfo);
	}

	public void SetVehBlip(Vehicle v, BlipInfo binfo, bool hideIfEmpty)
	{
		if (!v.IsUsable() || !v.IsAlive)
			return;

		var hasPassengers = v.HasDriver() || v.HasPassengersInside();

		v.RemoveBlip();

		if (!Me.IsWanted)
			return;

		var shouldBlip = false;

		if (v.IsAlive)
		{
			if (Me.Ped.IsInVehicle(v))
				return;

			if (hideIfEmpty)
			{
				if (!hasPassengers)
				{
					if (!v.HasBlip() || v.CurrentBlip.Alpha <= 0)
						return;

					Log.Write(true, "Convert2Red", "{0} is empty, setting blip alpha to 0", v.FriendlyName);
					v.SetBlipAlpha(0);
					return;
				}

				if (MySettings.ShowBlips && v.HasBlip() && v.CurrentBlip.Alpha == 0)
				{
					v.SetBlipAlpha(255);
				}
			}
			// With a blip present, a different sprite, or one of the first three sprites listed,
			// forces a new blip; PoliceOfficer2 and PoliceCarDot never do, and other sprites
			// refresh only on a color change. Without a blip, only persistent vehicles are
			// blipped, and never with PoliceCarDot.
			if (binfo != null)
			{
				if (v.HasBlip())
				{
					var currBlipColor = v.CurrentBlip.Color != binfo.Color;
					if (v.CurrentBlip.Sprite != binfo.Sprite)
					{
						shouldBlip = true;
					}
					else
					{
						switch (v.CurrentBlip.Sprite)
						{
							case (BlipSprite)(-1):
							case BlipSprite.PoliceHelicopterAnimated:
							case BlipSprite.PoliceCar:
								shouldBlip = true;
								break;
							case BlipSprite.PoliceOfficer2:
							case BlipSprite.PoliceCarDot:
								break;
							default:
								shouldBlip = currBlipColor;
								break;
						}
					}
				}
				else
				{
					shouldBlip = v.IsPersistent && binfo.Sprite != BlipSprite.PoliceCarDot;
				}
			}
		}

		if (!shouldBlip)
			return;

		SetEntityBlip(v, binfo);

		if (!hasPassengers)
		{
			return;
		}

		// Seats run from -1 (the driver) up to PassengerSeats minus 3. Occupant blips are removed
		// so the vehicle blip stands for them, except blips using sprite 84.
		for (var i = -1; i < v.PassengerSeats - 2; i++)
		{
			if (!v.IsSeatFree((VehicleSeat)i))
			{
				var ped = v.GetPedOnSeat((VehicleSeat)i);

				if (!ped.IsUsable() || !ped.HasBlip() || ped.CurrentBlip.Sprite == (BlipSprite)84)
					continue;

				ped.RemoveBlip();
			}
		}
	}

	/// <summary>
	/// Sets an entity's blip
	/// </summary>
	/// <param name="e">The entity to modify the blip of</param>
	/// <param name="binfo">The info used to create the blip</param>
	private void SetEntityBlip(Entity e, BlipInfo binfo)
	{
		// The PoliceOfficer sprite is never given a blip by this method.
		if (binfo.Sprite == BlipSprite.PoliceOfficer) return;

		if (e.HasBlip())
		{
			if (e.CurrentBlip.Sprite != binfo.Sprite)
			{
				Log.Write(true, $"Blip isn't the right one for this ped: has{e.CurrentBlip.Sprite} expected{binfo.Sprite}");
				e.RemoveBlip("Convert2RedReplaceBlip");
			}
			else
				return;
		}

		e.AddBlip().SetBlip(binfo.Sprite, binfo.Color, binfo.Text, BlipDisplay.Both, binfo.Size);
		// Recorded so that Monitor can remove it once the player is no longer wanted.
		Blips.Add(e.CurrentBlip);

		if (!e.HasBlip())
		{
			Log.Write(true, $"Blip is null");
			return;
		}

		if (!binfo.ShowOnLegend)
		{
			e.HideBlipOnLegend();
		}
		if (MySettings.ShowBlips)
		{
			if (binfo.RotateBlip)
			{
				AddToBlipRotateList(e);
			}
			else
			{
				Log.Write(true, "Not Set to rotate blip");
			}
		}
		else
		{
			Log.Write(true, "Not Set to show blips, no rotating!");
			// With blips turned off, the blip exists but is invisible and never rotated.
			e.CurrentBlip.Alpha = 0;
		}
	}
}
