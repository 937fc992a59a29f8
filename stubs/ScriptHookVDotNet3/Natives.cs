// Stand-in for the game's natives: each handler acts on the plain world in Sim.cs. Natives with no handler
// here return their type's default. Task natives given ped 0 while a task sequence is open add their task to
// the sequence, as the game does. Text commands (feed posts, help text, scaleform strings) are assembled and
// shown through the world's lists; calls into the HUD's scaleform movies are printed when they change.
using System.Linq;
using System.Text;
using GTA.Math;

namespace GTA.Native;

static class Natives
{
	static void On(Hash hash, System.Func<InputArgument[], object> handler) => Function.Handlers[hash] = handler;

	static Thing Thing(InputArgument a) => Sim.Get(a.Int);
	static Vector3 At(InputArgument[] a, int i) => new Vector3(a[i].Float, a[i + 1].Float, a[i + 2].Float);
	static bool Arg(InputArgument[] a, int i, bool fallback = false) => a.Length > i ? a[i].Bool : fallback;

	/// <summary>Gives a task to the ped the native names, or to the open sequence when the ped is 0.</summary>
	static object Task(InputArgument ped, System.Func<Ped, bool> step)
	{
		if (ped.Int == 0 && TaskSequence.Open != null)
		{
			TaskSequence.Open.Steps.Add(step);
			return null;
		}
		if (Thing(ped)?.Kind == ThingKind.Ped) step(new Ped(ped.Int));
		return null;
	}

	// The text command being assembled, and the HUD scaleform method being called.
	static string textCommand;
	static readonly StringBuilder text = new StringBuilder();
	static string hudMethod;
	static readonly System.Collections.Generic.List<string> hudArguments = new System.Collections.Generic.List<string>();
	static readonly System.Collections.Generic.Dictionary<string, string> hudCalls = new System.Collections.Generic.Dictionary<string, string>();
	static readonly System.Collections.Generic.HashSet<int> hudMovies = new System.Collections.Generic.HashSet<int>();

	internal static void Register()
	{
		On(Hash.GET_ENTITY_HEADING, a => Thing(a[0])?.Heading ?? 0f);
		On(Hash.GET_NAME_OF_ZONE, a => Sim.ZoneName(At(a, 0)));
		On(Hash.GET_MAP_ZONE_AT_COORDS, a => Sim.MapArea(At(a, 0)) is var area && area != "None" ? (object)unchecked((uint)Sim.Joaat(area)) : 0u);

		On(Hash.GET_PED_DRAWABLE_VARIATION, a => Thing(a[0]) is var p && p != null && a[1].Int >= 0 && a[1].Int < 12 ? p.Components[a[1].Int, 0] : -1);
		On(Hash.GET_PED_TEXTURE_VARIATION, a => Thing(a[0]) is var p && p != null && a[1].Int >= 0 && a[1].Int < 12 ? p.Components[a[1].Int, 1] : -1);
		On(Hash.SET_PED_COMPONENT_VARIATION, a =>
		{
			var p = Thing(a[0]);
			int c = a[1].Int;
			if (p == null || c < 0 || c >= 12) return null;
			p.Components[c, 0] = a[2].Int;
			p.Components[c, 1] = a[3].Int;
			p.Components[c, 2] = a[4].Int;
			Sim.Print($"ped #{p.Handle} component {c} = {a[2].Int}/{a[3].Int}");
			return null;
		});
		On(Hash.GET_PED_PROP_INDEX, a => Thing(a[0]) is var p && p != null && a[1].Int >= 0 && a[1].Int < 14 ? p.Props[a[1].Int, 0] : -1);
		On(Hash.GET_PED_PROP_TEXTURE_INDEX, a => Thing(a[0]) is var p && p != null && a[1].Int >= 0 && a[1].Int < 14 ? p.Props[a[1].Int, 1] : -1);
		On(Hash.SET_PED_PROP_INDEX, a =>
		{
			var p = Thing(a[0]);
			int anchor = a[1].Int;
			if (p == null || anchor < 0 || anchor >= 14) return null;
			p.Props[anchor, 0] = a[2].Int;
			p.Props[anchor, 1] = a[3].Int;
			Sim.Print($"ped #{p.Handle} prop {anchor} = {a[2].Int}/{a[3].Int}");
			return null;
		});
		On(Hash.CLEAR_PED_PROP, a =>
		{
			var p = Thing(a[0]);
			if (p != null && a.Length > 1 && a[1].Int >= 0 && a[1].Int < 14) p.Props[a[1].Int, 0] = -1;
			return null;
		});
		On(Hash.CLEAR_ALL_PED_PROPS, a =>
		{
			var p = Thing(a[0]);
			if (p != null) for (var i = 0; i < 14; i++) p.Props[i, 0] = -1;
			return null;
		});
		On(Hash.DOES_ENTITY_EXIST, a => Thing(a[0]) != null);
		On(Hash.GET_ENTITY_MODEL, a => Thing(a[0])?.ModelHash ?? 0);
		On(Hash.GET_DISTANCE_BETWEEN_COORDS, a =>
		{
			var from = At(a, 0);
			var to = At(a, 3);
			return Arg(a, 6, true) ? from.DistanceTo(to) : from.DistanceTo2D(to);
		});

		// Spawning: the plain world creates the entity if it knows the model.
		On(Hash.CREATE_PED, a => World.CreatePed(new Model(a[1].Int), At(a, 2), a[5].Float)?.Handle ?? 0);
		On(Hash.CREATE_PED_INSIDE_VEHICLE, a =>
		{
			var vehicle = Thing(a[0]);
			if (vehicle?.Kind != ThingKind.Vehicle) return 0;
			var ped = World.CreatePed(new Model(a[2].Int), vehicle.Position, vehicle.Heading);
			if (ped == null) return 0;
			Sim.PutInVehicle(ped.Handle, vehicle.Handle, a[3].Int);
			return ped.Handle;
		});
		On(Hash.CREATE_VEHICLE, a => World.CreateVehicle(new Model(a[0].Int), At(a, 1), a[4].Float)?.Handle ?? 0);
		On(Hash.CREATE_OBJECT, a => World.CreateProp(new Model(a[0].Int), At(a, 1), Arg(a, 6), false)?.Handle ?? 0);

		// Weapons.
		On(Hash.GIVE_WEAPON_TO_PED, a =>
		{
			Sim.GiveWeapon(a[0].Int, a[1].UInt, a[2].Int, Arg(a, 4));
			return null;
		});
		On(Hash.SET_CURRENT_PED_WEAPON, a =>
		{
			var p = Thing(a[0]);
			if (p != null && (a[1].UInt == (uint)WeaponHash.Unarmed || p.Weapons.ContainsKey(a[1].UInt))) p.CurrentWeapon = a[1].UInt;
			return null;
		});

		// Ped variations: every drawable of the plain world has one texture.
		On(Hash.GET_NUMBER_OF_PED_TEXTURE_VARIATIONS, a => Thing(a[0]) != null && a[2].Int >= 0 ? 1 : 0);
		On(Hash.GET_NUMBER_OF_PED_PROP_TEXTURE_VARIATIONS, a => Thing(a[0]) != null && a[2].Int >= 0 ? 1 : 0);

		// Tasks and events.
		On(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, a =>
		{
			var block = a[1].Bool;
			return Task(a[0], p => { p.BlockPermanentEvents = block; return true; });
		});
		On(Hash.TASK_RAPPEL_FROM_HELI, a => Task(a[0], p =>
		{
			Sim.SetTask(p.Handle, "RappelFromHeli", 0, p.Position, ScriptTaskNameHash.RappelFromHeli);
			return false;
		}));

		// Road nodes of the plain road grid.
		On(Hash.GET_CLOSEST_VEHICLE_NODE, a =>
		{
			var node = PathFind.GetClosestVehicleNode(At(a, 0), RoadGrid.SearchLimit);
			if (a.Length > 3 && a[3] is OutputArgument output) output.Result = node?.Position ?? Vector3.Zero;
			return node != null;
		});
		On(Hash.GET_VEHICLE_NODE_POSITION, a =>
		{
			var node = RoadGrid.FromHandle(a[0].Int);
			if (a.Length > 1 && a[1] is OutputArgument output) output.Result = node?.Position ?? Vector3.Zero;
			return null;
		});

		// The wanted system: a fake level only shows stars; the police see a player they have not lost.
		On(Hash.SET_FAKE_WANTED_LEVEL, a =>
		{
			var level = System.Math.Max(0, System.Math.Min(6, a[0].Int));
			if (level != Sim.FakeWantedLevel) Sim.Print($"fake wanted level {level}");
			Sim.FakeWantedLevel = level;
			return null;
		});
		On(Hash._GET_FAKE_WANTED_LEVEL, a => Sim.FakeWantedLevel);
		// The police follow a tracked vehicle wherever it is (the air radar); the change is printed.
		On(Hash.SET_POLICE_FOCUS_WILL_TRACK_VEHICLE, a =>
		{
			var v = Thing(a[0]);
			if (v?.Kind != ThingKind.Vehicle) return null;
			var was = v.Settings.TryGetValue("PoliceFocusTrack", out var old) && (bool)old;
			v.Settings["PoliceFocusTrack"] = a[1].Bool;
			if (was != a[1].Bool) Sim.Print($"vehicle #{v.Handle} police focus {(a[1].Bool ? "on" : "off")}");
			return null;
		});
		On(Hash.IS_PLAYER_BEING_CHASED, a => Sim.WantedLevel > 0 && !Sim.WantedGrayedOut);
		On(Hash.GET_TIME_SINCE_LAST_ARREST, a => -1);
		On(Hash.GET_TIME_SINCE_LAST_DEATH, a => -1);

		// Text commands: feed posts become notifications, help text is printed.
		On(Hash.BEGIN_TEXT_COMMAND_THEFEED_POST, a => BeginText("feed"));
		On(Hash.BEGIN_TEXT_COMMAND_DISPLAY_HELP, a => BeginText("help"));
		On(Hash.BEGIN_TEXT_COMMAND_SCALEFORM_STRING, a => BeginText("scaleform"));
		On(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, a =>
		{
			text.Append(a[0].String);
			return null;
		});
		On(Hash.END_TEXT_COMMAND_THEFEED_POST_MESSAGETEXT, a =>
		{
			var title = a.Length > 4 ? a[4].String : null;
			var subtitle = a.Length > 5 ? a[5].String : null;
			var heading = string.Join(" - ", new[] { title, subtitle }.Where(t => !string.IsNullOrEmpty(t)));
			Sim.Notify(heading.Length > 0 ? heading + ": " + text : text.ToString());
			return EndText();
		});
		On(Hash.END_TEXT_COMMAND_DISPLAY_HELP, a =>
		{
			Sim.Print("help: " + text);
			return EndText();
		});
		On(Hash.END_TEXT_COMMAND_SCALEFORM_STRING, a =>
		{
			if (hudMethod != null) hudArguments.Add("\"" + text + "\"");
			return EndText();
		});
		On(Hash.REQUEST_STREAMED_TEXTURE_DICT, a =>
		{
			Streamed.Load("txd", a[0].String);
			return null;
		});
		On(Hash.HAS_STREAMED_TEXTURE_DICT_LOADED, a => Streamed.IsLoaded("txd", a[0].String));

		// The HUD's scaleform movies load at once; a method call is printed when it differs from the last.
		On(Hash.REQUEST_SCALEFORM_SCRIPT_HUD_MOVIE, a =>
		{
			hudMovies.Add(a[0].Int);
			return null;
		});
		On(Hash.HAS_SCALEFORM_SCRIPT_HUD_MOVIE_LOADED, a => hudMovies.Contains(a[0].Int));
		On(Hash.BEGIN_SCALEFORM_SCRIPT_HUD_MOVIE_METHOD, a =>
		{
			hudMethod = $"hud {a[0].Int} {a[1].String}";
			hudArguments.Clear();
			return hudMovies.Contains(a[0].Int);
		});
		On(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, a => HudArgument(a[0].Int.ToString()));
		On(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_FLOAT, a => HudArgument(a[0].Float.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)));
		On(Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_BOOL, a => HudArgument(a[0].Bool ? "true" : "false"));
		On(Hash.END_SCALEFORM_MOVIE_METHOD, a =>
		{
			if (hudMethod == null) return null;
			var call = string.Join(", ", hudArguments);
			if (!hudCalls.TryGetValue(hudMethod, out var last) || last != call)
			{
				hudCalls[hudMethod] = call;
				Sim.Print($"{hudMethod}({call})");
			}
			hudMethod = null;
			return null;
		});

		// Vehicles: liveries, colours and mods are the vehicle's; the plain world's vehicles have no extras.
		On(Hash.GET_VEHICLE_LIVERY_COUNT, a => Thing(a[0])?.Model is ModelInfo m && m.Liveries > 0 ? m.Liveries : -1);
		On(Hash.SET_VEHICLE_LIVERY, a =>
		{
			var v = Thing(a[0]);
			if (v?.Kind == ThingKind.Vehicle) new Vehicle(v.Handle).Livery = a[1].Int;
			return null;
		});
		On(Hash.SET_VEHICLE_COLOURS, a =>
		{
			var v = Thing(a[0]);
			if (v != null && (v.PrimaryColor != a[1].Int || v.SecondaryColor != a[2].Int))
			{
				v.PrimaryColor = a[1].Int;
				v.SecondaryColor = a[2].Int;
				Sim.Print($"vehicle #{v.Handle} colours {v.PrimaryColor}/{v.SecondaryColor}");
			}
			return null;
		});
		On(Hash.SET_VEHICLE_MOD, a =>
		{
			var v = Thing(a[0]);
			if (v?.Kind == ThingKind.Vehicle) new Vehicle(v.Handle).Mods[(VehicleModType)a[1].Int].Index = a[2].Int;
			return null;
		});
		On(Hash.DOES_EXTRA_EXIST, a => false);
		On(Hash.SET_VEHICLE_SEARCHLIGHT, a =>
		{
			var v = Thing(a[0]);
			if (v != null) v.SearchLightOn = a[1].Bool;
			return null;
		});
		On(Hash.DOES_VEHICLE_HAVE_SEARCHLIGHT, a => Thing(a[0])?.Model?.IsHelicopter ?? false);
		// The plain world has no fire and no engine damage: a vehicle can be driven until it is wrecked.
		On(Hash.IS_VEHICLE_DRIVEABLE, a => Thing(a[0]) is var v && v?.Kind == ThingKind.Vehicle && !v.IsDead);
		On(Hash.SET_VEHICLE_INTERIORLIGHT, a =>
		{
			var v = Thing(a[0]);
			if (v != null) v.InteriorLightOn = a[1].Bool;
			return null;
		});
		On(Hash.SET_VEHICLE_TYRES_CAN_BURST, a =>
		{
			var v = Thing(a[0]);
			if (v?.Kind == ThingKind.Vehicle) new Vehicle(v.Handle).CanTiresBurst = a[1].Bool;
			return null;
		});
		// The fastest a vehicle goes, by its kind, in metres per second.
		On(Hash.GET_VEHICLE_ESTIMATED_MAX_SPEED, a =>
		{
			switch (Thing(a[0])?.Model?.VehicleType)
			{
				case VehicleType.Plane: return 90f;
				case VehicleType.Helicopter: return 60f;
				case VehicleType.Boat: return 30f;
				case VehicleType.Submarine: return 15f;
				case VehicleType.Motorcycle: return 45f;
				case null: return 0f;
				default: return 40f;
			}
		});

		// Peds. A ped perceives a target within the range asked, or its own seeing range when none is asked (-1).
		On(Hash.IS_TARGET_PED_IN_PERCEPTION_AREA, a =>
		{
			var range = a.Length > 3 && a[3].Float > 0 ? a[3].Float : new Ped(a[0].Int).SeeingRange;
			return Thing(a[0])?.Kind == ThingKind.Ped && Thing(a[1])?.Kind == ThingKind.Ped && new Ped(a[0].Int).Position.DistanceTo(new Ped(a[1].Int).Position) <= range;
		});
		On(Hash.SET_PED_AS_COP, a =>
		{
			if (Thing(a[0])?.Kind == ThingKind.Ped) new Ped(a[0].Int).SetAsCop(true);
			return null;
		});

		// Spawn points: the plain world has no camera angle and no walls, so the player sees what is within 150 m
		// (as Entity.IsOnScreen); a point is taken when a mission entity stands inside the box around it.
		On(Hash.IS_SPHERE_VISIBLE, a => Sim.Get(Sim.PlayerPed).Position.DistanceTo(At(a, 0)) - a[3].Float < 150f);
		On(Hash.IS_POINT_OBSCURED_BY_A_MISSION_ENTITY, a =>
		{
			var p = At(a, 0);
			return Sim.Things.Values.Any(t => (t.IsMissionEntity || t.PopulationType == (int)EntityPopulationType.Mission) && System.Math.Abs(t.Position.X - p.X) <= a[3].Float
				&& System.Math.Abs(t.Position.Y - p.Y) <= a[4].Float && System.Math.Abs(t.Position.Z - p.Z) <= a[5].Float);
		});

		// Heights of the plain world: the ground, and the sea at 0.
		On(Hash.GET_APPROX_HEIGHT_FOR_POINT, a => World.GetApproxHeightForPoint(new Vector2(a[0].Float, a[1].Float)));
		On(Hash.GET_APPROX_FLOOR_FOR_POINT, a => World.GetApproxFloorForPoint(new Vector2(a[0].Float, a[1].Float)));

		On(Hash.SET_VEHICLE_NUMBER_PLATE_TEXT_INDEX, a =>
		{
			var v = Thing(a[0]);
			if (v != null) v.PlateIndex = a[1].Int;
			return null;
		});
	}

	static object BeginText(string kind)
	{
		textCommand = kind;
		text.Clear();
		return null;
	}

	static object EndText()
	{
		textCommand = null;
		text.Clear();
		return null;
	}

	static object HudArgument(string value)
	{
		if (hudMethod != null) hudArguments.Add(value);
		return null;
	}
}
