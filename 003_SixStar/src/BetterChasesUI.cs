/*
 * Each game tick, unless the mod is disabled, this processes the shared menus, draws an
 * arrest-warrant strip and PIT or deadly-force icons, and raises the police response when the
 * wanted player fires a weapon. All chase state lives in static members of BetterChases, which
 * this code both reads and writes. While the player is wanted, the tick checks in turn for a
 * cancelled bust opportunity, deadly-force escalation and heavy-weapon escalation, then runs the
 * timed wanted-level rise. When the player is not wanted, it resets those chase flags.
 * HandleArrestWarrant is called from the warrant HUD path and draws the witness recognition meter
 * and a colored marker.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;
using System.Linq;
using NativeUI;
using System.Windows.Forms;
using Control = GTA.Control;
using System.Xml.Linq;
using System.Drawing;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Button = GTA.Control;

public class BetterChasesUI : Script
{
	/// <summary>
	/// The script host raises Tick every frame, so the handler below runs once per frame for the
	/// life of the script.
	/// </summary>
	public BetterChasesUI()
	{
		Tick += BetterChasesUI_Tick;
	}

	/// <summary>
	/// Order matters: menus first, then HUD drawing, then chase logic that changes the flags the
	/// HUD reads. Flags changed late in a tick show up on the next tick.
	/// </summary>
	void BetterChasesUI_Tick(object sender, EventArgs e)
	{
		// The early return also skips menu processing, so menus stop responding while the mod is
		// disabled.
		if (SixStarResponse.Disabled)
		{
			return;
		}
		BetterChases.MenuPool.ProcessMenus();
		// The sprites are rebuilt every tick, so they follow the current resolution and safezone.
		Point GenericSafezone = UIMenu.GetSafezoneBounds();
		SizeF screenResolutionMantainRatio = UIMenu.GetScreenResolutionMantainRatio();
		// PIT and HARD icons are anchored from the right edge, 30 px apart. With width 1920 and
		// safezone X 50, PIT sits at x=1642 and HARD at x=1672. Y is height-(1080-safezoneY), so
		// at height 1080 it equals the safezone Y.
		Sprite PITSprite = new Sprite("mpinventory", "vehicle_deathmatch", new Point((int)screenResolutionMantainRatio.Width - (228 + GenericSafezone.X), (int)screenResolutionMantainRatio.Height - (1080 - GenericSafezone.Y)), new Size(30, 30));
		Sprite HARDSprite = new Sprite("mpinventory", "survival", new Point((int)screenResolutionMantainRatio.Width - (198 + GenericSafezone.X), (int)screenResolutionMantainRatio.Height - (1080 - GenericSafezone.Y)), new Size(30, 30));
		// The proof icons sit on the bottom-right strip and default to car and ped. The car icon
		// may be replaced below to match the warranted vehicle's class.
		Sprite AddProofVEH = new Sprite("mpinventory", "mp_specitem_car", new Point((int)screenResolutionMantainRatio.Width - 280, (int)screenResolutionMantainRatio.Height - 25), new Size(20, 20));
		Sprite AddProofPED = new Sprite("mpinventory", "mp_specitem_ped", new Point((int)screenResolutionMantainRatio.Width - 260, (int)screenResolutionMantainRatio.Height - 25), new Size(20, 20));

		if (BetterChases.ArrestWarrantsEnabled)
		{
			// The first matching class wins. Any model that is not a plane, helicopter, boat, bike
			// or bicycle keeps the car icon.
			if (BetterChases.VehicleWarrant.IsValid)
			{
				if (BetterChases.VehicleWarrant.IsPlane)
				{
					AddProofVEH = new Sprite("mpinventory", "mp_specitem_plane", new Point((int)screenResolutionMantainRatio.Width - 280, (int)screenResolutionMantainRatio.Height - 25), new Size(20, 20));
				}
				else
				if (BetterChases.VehicleWarrant.IsHelicopter)
				{
					AddProofVEH = new Sprite("mpinventory", "mp_specitem_heli", new Point((int)screenResolutionMantainRatio.Width - 280, (int)screenResolutionMantainRatio.Height - 25), new Size(20, 20));
				}
				else
				if (BetterChases.VehicleWarrant.IsBoat)
				{
					AddProofVEH = new Sprite("mpinventory", "mp_specitem_boat", new Point((int)screenResolutionMantainRatio.Width - 280, (int)screenResolutionMantainRatio.Height - 25), new Size(20, 20));
				}
				else
				if (BetterChases.VehicleWarrant.IsHelicopter)
				{
					AddProofVEH = new Sprite("mpinventory", "mp_specitem_heli", new Point((int)screenResolutionMantainRatio.Width - 280, (int)screenResolutionMantainRatio.Height - 25), new Size(20, 20));
				}
				else
				if (BetterChases.VehicleWarrant.IsBike || BetterChases.VehicleWarrant.IsBicycle)
				{
					AddProofVEH = new Sprite("mpinventory", "mp_specitem_bike", new Point((int)screenResolutionMantainRatio.Width - 280, (int)screenResolutionMantainRatio.Height - 25), new Size(20, 20));
				}
			}


			Sprite bg;

			// The strip turns red while a witness has a positive spotted score or the player is
			// wanted. Otherwise its color follows the protagonist model, and any other model gets
			// gray.
			if ((BetterChases.Witness.IsUsable() && BetterChases.SpottedScore > 0) || Me.IsWanted)
			{
				bg = new Sprite("timerbars", "all_white_bg", new Point((int)screenResolutionMantainRatio.Width - 900, (int)screenResolutionMantainRatio.Height - 30), new Size(910, 30), 0, Color.DarkRed);
			}
			else
			{
				switch (Me.Ped.Model.Hash)
				{
					case (int)PedHash.Michael:
						bg = new Sprite("timerbars", "all_white_bg", new Point((int)screenResolutionMantainRatio.Width - 900, (int)screenResolutionMantainRatio.Height - 30), new Size(910, 30), 0, Color.CornflowerBlue);
						break;
					case (int)PedHash.Franklin:
						bg = new Sprite("timerbars", "all_white_bg", new Point((int)screenResolutionMantainRatio.Width - 900, (int)screenResolutionMantainRatio.Height - 30), new Size(910, 30), 0, Color.ForestGreen);
						break;
					case (int)PedHash.Trevor:
						bg = new Sprite("timerbars", "all_white_bg", new Point((int)screenResolutionMantainRatio.Width - 900, (int)screenResolutionMantainRatio.Height - 30), new Size(910, 30), 0, Color.DarkOrange);
						break;
					default:
						bg = new Sprite("timerbars", "all_white_bg", new Point((int)screenResolutionMantainRatio.Width - 900, (int)screenResolutionMantainRatio.Height - 30), new Size(910, 30), 0, Color.DimGray);
						break;
				}

			}


			UIText warrantText;

			// The label depends only on wanted state, so a wanted player with a warrant sees
			// SUSPECT WANTED.
			if (Me.IsWanted)
			{
				warrantText = new UIText("~w~SUSPECT WANTED", new Point(UI.WIDTH - 155, UI.HEIGHT - 20), 0.4f);
			}
			else
			{
				warrantText = new UIText("~w~WARRANT ACTIVE", new Point(UI.WIDTH - 155, UI.HEIGHT - 20), 0.4f);
			}

			// Nothing is drawn while the game hides the HUD, and this includes the PIT and force
			// icons nested below.
			if (!Function.Call<bool>(Hash.IS_HUD_HIDDEN))
			{
				if (BetterChases.ShowWarrantHUD)
				{
					if (BetterChases.HasArrestWarrant)
					{
						// The warrant HUD appears only while the current ped model equals the
						// warranted model. Switching to another model hides it.
						if (BetterChases.ModelWarrant.IsValid && Me.Ped.Model == BetterChases.ModelWarrant)
						{
							warrantText.Draw();
							bg.Draw();
							// This is the only call to HandleArrestWarrant here, so the witness
							// meter and marker appear only under the same conditions as the
							// warrant strip.
							HandleArrestWarrant();
							// Uses the last or current vehicle, so the icon stays after the player
							// gets out of the warranted vehicle.
							if (BetterChases.VehicleWarrant.IsValid && Me.Ped.GetLastOrCurrentVehicle().Model == BetterChases.VehicleWarrant)
							{
								AddProofVEH.Draw();
							}
							if (BetterChases.ModelWarrant.IsValid && Me.Ped.Model == BetterChases.ModelWarrant)
							{
								AddProofPED.Draw();
							}
						}
					}
				}
				// These icons reflect flags set by the escalation logic below, either in an
				// earlier tick or earlier in this same tick.
				if (BetterChases.BetterChasesEnabled)
				{
					if (Me.IsWanted)
					{
						if (BetterChases.ShowPIT_ForceHUD)
						{
							if (BetterChases.PIT_Authorized)
							{
								PITSprite.Draw();
							}
							if (BetterChases.DeadlyForceAuthorized)
							{
								HARDSprite.Draw();
							}
						}
					}
				}
			}
		}

		// Chase logic runs whether or not arrest warrants are enabled.
		if (BetterChases.BetterChasesEnabled)
		{
			if (Me.IsWanted)
			{

				// The agency is resolved once per tick and supplies the icon and name for every
				// notification below.
				var agency = BetterChases.GetCorrectAgencyFromPlayerLocation();

				// Shooting or aiming ends a bust opportunity. Stun-gun cops on foot drop their
				// tasks, helicopter pilots are released, and the stored bust stars are restored.
				if (BetterChases.BustOpportunity)
				{
					if (Me.Ped.IsShooting || Me.Player.IsAiming)
					{
						if (BetterChases.Debug)
						{
							SharedMethods.ShowHelpText("Bust opportunity FALSE");
						}

						BetterChases.BustOpportunity = false;
						// Lifting the cap to 5 lets the wanted level be raised again afterwards.
						Function.Call(Hash.SET_MAX_WANTED_LEVEL, 5);
						foreach (var pedstungun in BetterChases.PedStungunSet)
						{
							var ped = pedstungun.Key;
							if (ped.IsOnFoot)
							{
								ped.Task.ClearAll();
							}
						}
						Function.Call(Hash.SET_MAX_WANTED_LEVEL, 5);
						// Pauses this script for 200 ms in the middle of the tick before the
						// helicopter crew is released.
						Wait(200);
						foreach (var cop in BetterChases.HeliPedList)
						{
							// Only crew members who are driving have their tasks cleared and
							// persistence removed. The list is emptied afterwards either way, so
							// other crew are no longer tracked.
							if (cop.IsDriving())
							{
								cop.Task.ClearAll();
								cop.SetPersistence(false);
							}
						}
						BetterChases.HeliPedList.Clear();

						// Restores the stars saved with the bust opportunity but never lowers the
						// current level.
						if (Me.WantedLevel < BetterChases.BustStars)
						{
							Me.WantedLevel = BetterChases.BustStars;
						}
					}
				}

				// Escalation runs only while deadly force is not yet authorized. The shards and
				// messages therefore fire once per chase, until the reset branch clears the flag.
				if (!BetterChases.DeadlyForceAuthorized)
				{
					// Example: with MaxNoWeaponWantedLevel 2, reaching 3 stars authorizes deadly
					// force and PIT.
					if (Me.WantedLevel > BetterChases.MaxNoWeaponWantedLevel)
					{
						BetterChases.DeadlyForceAuthorized = true;
						BetterChases.PIT_Authorized = true;
						BetterChases.GiveCopsTheirWeaponsBack();
						if (BetterChases.ShowBTShards)
						{
							BigMessageThread.MessageInstance.ShowColoredShard("DEADLY FORCE AUTHORIZED", "", HudColor.HUD_COLOUR_BLACK, HudColor.HUD_COLOUR_RED, 3000);
							Function.Call(Hash.PLAY_SOUND_FRONTEND, 0, "CHECKPOINT_NORMAL", "HUD_MINI_GAME_SOUNDSET");
						}

						if (BetterChases.DisplayNotifications)
						{
							SharedMethods.ShowMessage("Suspect is considered ~y~dangerous~w~, use of deadly force is now authorized.", agency.Icon, "DEADLY FORCE AUTHORIZED", $"~c~{agency.Name}");
						}
						if (BetterChases.DisplayHints)
						{
							// Replacing the queue discards any pending hints, so these two are
							// shown next.
							BetterChasesMessageQueue.MessageQueue = new ConcurrentQueue<string>();
							BetterChasesMessageQueue.MessageQueue.Enqueue($"You have passed the {BetterChases.MaxNoWeaponWantedLevel} Stars limit, and ~y~deadly force~w~ has been authorized.");
							BetterChasesMessageQueue.MessageQueue.Enqueue("~y~Cops will now use firearms.");
						}
					}

					// Counts as armed fire only when the player shoots a weapon not listed in
					// NotConsideredArmed, is not being stunned, and the raw-hash native returns
					// false. A cop must also be within 70 units.
					if (!Function.Call<bool>((Hash)0x0A6EB355EE14A2DB, Me.Player) && Me.Ped.IsShooting
						&& !BetterChases.NotConsideredArmed.Contains((WeaponHash)Me.Ped.Weapons.Current.Hash)
						&& !Me.Ped.IsBeingStunned)
					{
						if (BetterChases.IsCopNearby(Me.Ped.Position, 70))
						{
							// The heavy-weapon flag chooses the TAC ALERT wording and raises the
							// minimum wanted level from 3 to 4.
							var usingHeavyWeapon = BetterChases.HeavyWeapons.Contains((WeaponHash)Me.Ped.Weapons.Current.Hash);
							BetterChases.DeadlyForceAuthorized = true;
							BetterChases.PIT_Authorized = true;
							BetterChases.GiveCopsTheirWeaponsBack();
							Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, "Suspect is ~y~heavily armed~w~ and extremely dangerous, we are now on ~r~tac alert~w~.");
							if (BetterChases.ShowBTShards)
							{
								Function.Call(Hash.PLAY_SOUND_FRONTEND, 0, "CHECKPOINT_NORMAL", "HUD_MINI_GAME_SOUNDSET");
								BigMessageThread.MessageInstance.ShowColoredShard(usingHeavyWeapon ? "TAC ALERT" : "DEADLY FORCE AUTHORIZED", "", HudColor.HUD_COLOUR_BLACK, HudColor.HUD_COLOUR_RED, 3000);
							}

							if (BetterChases.DisplayNotifications)
							{
								Function.Call(Hash._SET_NOTIFICATION_TEXT_ENTRY, "STRING");
								if (usingHeavyWeapon)
								{
									SharedMethods.ShowMessage("~y~Suspect is using high caliber/explosive weapons~w~, dispatching ~r~tactical units~w~.", agency.Icon, "HEAVY WEAPONRY", $"~c~{agency.Name}");
								}
								else
								{
									SharedMethods.ShowMessage("~y~Shots fired~w~, use of deadly force is now authorized.", agency.Icon, "SHOTS FIRED", $"~c~{agency.Name}");
								}
							}
							if (BetterChases.DisplayHints)
							{
								BetterChasesMessageQueue.MessageQueue = new ConcurrentQueue<string>();
								if (usingHeavyWeapon)
								{
									BetterChasesMessageQueue.MessageQueue.Enqueue($"You have used a heavy weapon, and ~y~deadly force~w~ has been authorized.");
									BetterChasesMessageQueue.MessageQueue.Enqueue("~y~Cops will now use firearms.");
								}
								else
								{
									BetterChasesMessageQueue.MessageQueue.Enqueue($"You have fired your weapon near a cop, and ~y~deadly force~w~ has been authorized.");
									BetterChasesMessageQueue.MessageQueue.Enqueue("~y~Cops will now use firearms.");
								}
							}

							// Example: heavy fire at 2 stars sets 4, and the next check is then
							// skipped. Ordinary fire at 1 star sets 3.
							if (usingHeavyWeapon && Me.WantedLevel < 4)
							{
								Function.Call(Hash.SET_MAX_WANTED_LEVEL, 5);
								Me.WantedLevel = 4;
							}
							if (Me.WantedLevel < 3)
							{
								Function.Call(Hash.SET_MAX_WANTED_LEVEL, 5);
								Me.WantedLevel = 3;
							}
						}
					}
				}

				// This check runs even after deadly force is authorized. Heavy-weapon fire below 4
				// stars with a cop within 50 units always forces 4 stars and repeats the TAC ALERT
				// messages.
				if (Me.WantedLevel < 4 && !Function.Call<bool>((Hash)0x0A6EB355EE14A2DB, Me.Player) && Me.Ped.IsShooting
					&& !BetterChases.NotConsideredArmed.Contains((WeaponHash)Me.Ped.Weapons.Current.Hash) && BetterChases.HeavyWeapons.Contains((WeaponHash)Me.Ped.Weapons.Current.Hash)
				)
				{
					if (BetterChases.IsCopNearby(Me.Ped.Position, 50))
					{
						BetterChases.DeadlyForceAuthorized = true;
						BetterChases.PIT_Authorized = true;
						BetterChases.GiveCopsTheirWeaponsBack();
						Function.Call(Hash.SET_MAX_WANTED_LEVEL, 5);
						Me.WantedLevel = 4;
						if (BetterChases.ShowBTShards)
						{
							Function.Call(Hash.PLAY_SOUND_FRONTEND, 0, "CHECKPOINT_NORMAL", "HUD_MINI_GAME_SOUNDSET");
							BigMessageThread.MessageInstance.ShowColoredShard("TAC ALERT", "", HudColor.HUD_COLOUR_BLACK, HudColor.HUD_COLOUR_RED, 3000);
						}

						if (BetterChases.DisplayNotifications)
						{
							SharedMethods.ShowMessage("~y~Suspect is using high caliber/explosive weapons~w~, dispatching ~r~tactical units~w~.", agency.Icon, "HEAVY WEAPONRY", $"~c~{agency.Name}");
						}
						if (BetterChases.DisplayHints)
						{
							BetterChasesMessageQueue.MessageQueue = new ConcurrentQueue<string>();
							BetterChasesMessageQueue.MessageQueue.Enqueue($"You have used a heavy weapon, and ~y~deadly force~w~ has been authorized.");
							BetterChasesMessageQueue.MessageQueue.Enqueue("~y~Cops will now use firearms.");
						}
					}
				}

				// A value of 0 marks the start of a wanted spell. It is stamped once here and
				// cleared in the reset branch.
				if (BetterChases.WantedLevelReferenceTime == 0)
				{
					BetterChases.WantedLevelReferenceTime = Game.GameTime;
				}

				// The rise is attempted at most once per 1000 ms of game time. The stamp advances
				// even when LevelRisesOverTime is off.
				if (Game.GameTime > BetterChases.StarsReferenceTime + 1000)
				{
					BetterChases.StarsReferenceTime = Game.GameTime;
					if (BetterChases.LevelRisesOverTime)
					{
						BetterChases.HandleIncrementalWantedLevel();
					}
				}

			}
			else
			{
				// Clearing these flags when the player loses the wanted level lets the escalation
				// above trigger again in the next chase.
				BetterChases.DeadlyForceAuthorized = false;
				BetterChases.PIT_Authorized = false;
				BetterChases.VehicleCrashes = 0;
				BetterChases.WantedLevelReferenceTime = 0;
				BetterChases.BustOpportunity = false;
				BetterChases.BustStars = 0;
			}
		}
	}

	/// <summary>
	/// Shows recognition progress for a warranted player. It returns unless the witness is usable
	/// and the spotted score is positive, then optionally prints the meter percentage and draws a
	/// chevron over the witness.
	/// </summary>
	public static void HandleArrestWarrant()
	{
		if (!BetterChases.Witness.IsUsable() || BetterChases.SpottedScore <= 0)
		{
			return;
		}

		if (BetterChases.DisplayRecognitionMeter && BetterChases.SpottedMeter > 0)
		{
			SharedMethods.ShowHelpText("A cop is watching you.~n~~y~Recognition process: ~r~" + BetterChases.SpottedMeter.ToString() + "%");
		}

		if (BetterChases.SpottedScore <= 0)
		{
			// The marker sits 1.5 units above the witness at half size. Only its color differs
			// between the score bands.
			World.DrawMarker(MarkerType.ChevronUpx1, BetterChases.Witness.Position + new Vector3(0, 0, 1.5f), new Vector3(), new Vector3(0, 180f, 0), new Vector3(0.5f, 0.5f, 0.5f), Color.Green, true, false, 0, true, "", "", false);
			return;
		}
		// Score bands: 1–9 cyan, 10–19 yellow, 20–49 orange and 50 or more red. For example, a
		// score of 15 fails this test, passes the next one and draws yellow.
		if (BetterChases.SpottedScore < 10)
		{
			World.DrawMarker(MarkerType.ChevronUpx1, BetterChases.Witness.Position + new Vector3(0, 0, 1.5f), new Vector3(), new Vector3(0, 180f, 0), new Vector3(0.5f, 0.5f, 0.5f), Color.Cyan, true, false, 0, true, "", "", false);
			return;
		}
		if (BetterChases.SpottedScore < 20)
		{
			World.DrawMarker(MarkerType.ChevronUpx1, BetterChases.Witness.Position + new Vector3(0, 0, 1.5f), new Vector3(), new Vector3(0, 180f, 0), new Vector3(0.5f, 0.5f, 0.5f), Color.Yellow, true, false, 0, true, "", "", false);
			return;
		}
		if (BetterChases.SpottedScore < 50)
		{
			World.DrawMarker(MarkerType.ChevronUpx1, BetterChases.Witness.Position + new Vector3(0, 0, 1.5f), new Vector3(), new Vector3(0, 180f, 0), new Vector3(0.5f, 0.5f, 0.5f), Color.Orange, true, false, 0, true, "", "", false);
			return;
		}
		if (BetterChases.SpottedScore >= 50)
		{
			World.DrawMarker(MarkerType.ChevronUpx1, BetterChases.Witness.Position + new Vector3(0, 0, 1.5f), new Vector3(), new Vector3(0, 180f, 0), new Vector3(0.5f, 0.5f, 0.5f), Color.Red, true, false, 0, true, "", "", false);
		}
	}
}
