// Stand-in for the script host program: loads a game folder's script assemblies, creates their Script
// classes, runs them on the plain world's clock and takes plain commands in place of playing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using GTA;
using GTA.Math;

namespace ScriptHost;

public sealed class Host : MarshalByRefObject
{
	const string Help = @"commands:
  tick [N]                      run N frames (one frame is 100 ms of game time)
  wait MS                       run frames until MS of game time have passed
  player X Y Z [HEADING]        move the player (on foot)
  enter #VEHICLE [SEAT]         put the player in a vehicle (seat -1 is the driver)
  speed #ENTITY SPEED           set an entity's speed along its heading, in m/s
  move #ENTITY X Y Z            put an entity somewhere, a vehicle with its occupants (e.g. fly the player's helicopter)
  vehicle MODEL X Y Z [HEADING] [persistent] [livery=N] [lock=N] [pop=TYPE]
  ped MODEL X Y Z [HEADING] [persistent] [in=#VEHICLE[:SEAT]] [cN=DRAWABLE/TEXTURE] [pN=DRAWABLE/TEXTURE] [pop=TYPE]
      pop=TYPE: the population the entity belongs to (EntityPopulationType, e.g. RandomAmbient for the world's own)
  fight #PED #TARGET            the ped attacks the target, and the target fights back (combat tasks both ways)
  kill #ENTITY [by #KILLER]     set an entity's health to 0; the player is the killer unless another is named
  delete #ENTITY                remove an entity from the world
  model NAME KIND [CLASS] [seats=N] [liveries=N]   teach the world a model
  zone NAME AREA [X1 Y1 X2 Y2]  zone code and map area (City/Countryside/None); without a box, the default
  wanted N                      set the player's wanted level
  key KEY [MODIFIER...]         press a key (names of System.Windows.Forms.Keys)
  world                         print the world
  show #ENTITY                  print one entity
  hooks                         list the hooks the scripts installed (number, target address, handler)
  call N [ARG...]               the game calls the function hook N sits on, so the hook's handler runs with the
                                arguments (numbers, or names for their hash); prints what it returns. A handler
                                that passes the call on to the game's own function cannot run here (no game code)
  abort                         abort all scripts (raises Aborted), as the host does when it reloads or ends
  quit";

	readonly StringBuilder output = new StringBuilder();
	bool echo;

	public override object InitializeLifetimeService() => null;

	/// <summary>Loads every script assembly in the game folder's scripts/ and creates its scripts.</summary>
	public string Load(string gameDir, bool echoToConsole)
	{
		output.Clear();
		echo = echoToConsole;
		gameDir = Path.GetFullPath(gameDir);
		Environment.CurrentDirectory = gameDir;
		Sim.Printed += Print;
		var scripts = Path.Combine(gameDir, "scripts");
		AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
		{
			var file = Path.Combine(scripts, new AssemblyName(e.Name).Name + ".dll");
			return File.Exists(file) ? Assembly.LoadFrom(file) : null;
		};
		// Only .dll files in scripts/ are loaded here, in ordinal name order; ScriptHookVDotNet
		// also compiles .cs and .vb script sources found in that folder.
		foreach (var file in Directory.GetFiles(scripts, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
		{
			var assembly = Assembly.LoadFrom(file);
			// Only assemblies that reference ScriptHookVDotNet3 are loaded here, whereas
			// ScriptHookVDotNet also runs scripts built against its ScriptHookVDotNet2 API.
			if (assembly.GetReferencedAssemblies().Any(a => a.Name == "ScriptHookVDotNet3"))
			{
				Print($"loading {Path.GetFileName(file)}");
				ScriptDomain.Load(assembly);
			}
		}
		return output.ToString();
	}

	void Print(string line)
	{
		output.AppendLine(line);
		if (echo) Console.WriteLine(line);
	}

	/// <summary>Runs the commands, one a line, and returns what was printed meanwhile.</summary>
	public string Run(string commands)
	{
		output.Clear();
		foreach (var line in commands.Split('\n'))
		{
			var text = line.Trim();
			if (text.Length == 0 || text.StartsWith("#", StringComparison.Ordinal)) continue;
			try { Execute(text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)); }
			catch (Exception ex) { Print($"error: {ex.Message}"); }
		}
		return output.ToString();
	}

	public void Stop() => ScriptDomain.AbortAll();

	static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
	static int Handle(string s) => int.Parse(s.TrimStart('#'), CultureInfo.InvariantCulture);

	void Execute(string[] a)
	{
		switch (a[0].ToLowerInvariant())
		{
			case "tick":
				for (var i = a.Length > 1 ? int.Parse(a[1]) : 1; i > 0; i--) ScriptDomain.RunFrame();
				break;
			case "wait":
				for (var end = Sim.GameTime + int.Parse(a[1]); Sim.GameTime < end;) ScriptDomain.RunFrame();
				break;
			case "player":
				var player = new Ped(Sim.PlayerPed);
				player.Position = new Vector3(F(a[1]), F(a[2]), F(a[3]));
				if (a.Length > 4) player.Heading = F(a[4]);
				break;
			case "enter":
				Sim.PutInVehicle(Sim.PlayerPed, Handle(a[1]), a.Length > 2 ? int.Parse(a[2]) : -1);
				break;
			case "move":
				var carried = Sim.Get(Handle(a[1]));
				carried.Position = new Vector3(F(a[2]), F(a[3]), F(a[4]));
				foreach (var occupant in carried.Seats.Values) Sim.Get(occupant).Position = carried.Position;
				break;
			case "speed":
				var moving = Entity.FromHandle(Handle(a[1]));
				moving.Velocity = moving.ForwardVector * F(a[2]);
				break;
			case "vehicle":
			case "ped":
				Spawn(a);
				break;
			case "fight":
				var attacker = new Ped(Handle(a[1]));
				var target = new Ped(Handle(a[2]));
				attacker.Task.Combat(target);
				target.Task.Combat(attacker);
				break;
			case "kill":
				var victim = Sim.Get(Handle(a[1]));
				victim.Health = 0;
				victim.Killer = a.Length > 3 && a[2] == "by" ? Handle(a[3]) : Sim.PlayerPed;
				break;
			case "delete":
				Sim.Delete(Handle(a[1]));
				break;
			case "model":
				Sim.DefineModel(a[1], a[2], a.Skip(3).ToArray());
				break;
			case "zone":
				if (a.Length >= 7) Sim.Zones.Add(new Zone { Name = a[1], Area = a[2], MinX = F(a[3]), MinY = F(a[4]), MaxX = F(a[5]), MaxY = F(a[6]) });
				else { Sim.DefaultZone = a[1]; Sim.DefaultArea = a.Length > 2 ? a[2] : "None"; }
				break;
			case "wanted":
				Sim.SetWanted(int.Parse(a[1]));
				break;
			case "key":
				var key = a.Skip(1).Select(k => (Keys)Enum.Parse(typeof(Keys), k, true)).Aggregate(Keys.None, (x, y) => x | y);
				ScriptDomain.KeyDown(key);
				break;
			case "world":
				foreach (var line in Sim.DescribeWorld()) Print(line);
				break;
			case "show":
				Print(Sim.Describe(Sim.Get(Handle(a[1]))));
				break;
			case "abort":
				ScriptDomain.AbortAll();
				break;
			case "hooks":
				var hooks = InstalledHooks();
				for (var i = 0; i < hooks.Length; i++)
				{
					var handler = (Delegate)Property(hooks[i], "HookProc");
					Print($"hook {i + 1} at 0x{(long)(IntPtr)Property(hooks[i], "TargetProc"):X} -> {handler.Method.DeclaringType.FullName}.{handler.Method.Name}({string.Join(", ", handler.Method.GetParameters().Select(p => p.ParameterType.Name))})");
				}
				break;
			case "call":
				CallHook(InstalledHooks()[int.Parse(a[1]) - 1], a.Skip(2).ToArray());
				break;
			case "help":
				Print(Help);
				break;
			default:
				Print($"unknown command '{a[0]}'; try help");
				break;
		}
	}

	/// <summary>The hooks the scripts installed through the hooking library, as it lists them.</summary>
	static object[] InstalledHooks()
	{
		var type = AppDomain.CurrentDomain.GetAssemblies().Select(x => x.GetType("EasyHook.LocalHook")).FirstOrDefault(t => t != null);
		return ((Array)type?.GetProperty("Installed").GetValue(null))?.Cast<object>().ToArray() ?? new object[0];
	}

	static object Property(object o, string name) => o.GetType().GetProperty(name).GetValue(o);

	/// <summary>Runs a hook's handler as the game's call to the hooked function would, and prints its result.</summary>
	void CallHook(object hook, string[] args)
	{
		var handler = (Delegate)Property(hook, "HookProc");
		var parameters = handler.Method.GetParameters();
		var values = parameters.Select((p, i) => Argument(p.ParameterType, args[i])).ToArray();
		object result;
		try { result = handler.DynamicInvoke(values); }
		catch (TargetInvocationException ex) { throw ex.InnerException; }
		Print(handler.Method.ReturnType == typeof(void) ? "call returned" : $"call returned {(result is IntPtr p ? $"0x{(long)p:X}" : result)}");
	}

	/// <summary>A number (decimal or 0x hex) of the parameter's type; a name stands for its hash.</summary>
	static object Argument(Type type, string text)
	{
		if (type == typeof(float)) return F(text);
		if (type == typeof(bool)) return bool.Parse(text);
		var value = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? long.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
			: long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : Sim.Joaat(text);
		if (type == typeof(IntPtr)) return new IntPtr(value);
		if (type == typeof(int)) return unchecked((int)value);
		if (type == typeof(uint)) return unchecked((uint)value);
		if (type == typeof(ulong)) return unchecked((ulong)value);
		return value;
	}

	void Spawn(string[] a)
	{
		var model = new Model(a[1]);
		var position = new Vector3(F(a[2]), F(a[3]), F(a[4]));
		var options = a.Skip(5).ToList();
		var heading = options.Count > 0 && float.TryParse(options[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var h) ? h : 0f;
		Entity entity = a[0] == "vehicle" ? (Entity)World.CreateVehicle(model, position, heading) : World.CreatePed(model, position, heading);
		if (entity == null) throw new ArgumentException($"the world knows no {a[0]} model '{a[1]}'");
		var t = Sim.Get(entity.Handle);
		foreach (var option in options)
		{
			var kv = option.Split('=');
			if (option == "persistent") t.IsPersistent = true;
			else if (kv[0] == "livery") t.Livery = int.Parse(kv[1]);
			else if (kv[0] == "lock") t.LockStatus = int.Parse(kv[1]);
			else if (kv[0] == "pop") t.PopulationType = (int)Enum.Parse(typeof(EntityPopulationType), kv[1], true);
			else if (kv[0] == "in")
			{
				var seat = kv[1].Split(':');
				Sim.PutInVehicle(t.Handle, Handle(seat[0]), seat.Length > 1 ? int.Parse(seat[1]) : -2);
			}
			else if (kv.Length == 2 && (kv[0][0] == 'c' || kv[0][0] == 'p'))
			{
				var slot = int.Parse(kv[0].Substring(1));
				var dt = kv[1].Split('/').Select(int.Parse).ToArray();
				var table = kv[0][0] == 'c' ? t.Components : t.Props;
				table[slot, 0] = dt[0];
				table[slot, 1] = dt.Length > 1 ? dt[1] : 0;
			}
		}
		Print($"placed {Sim.Describe(t)}");
	}
}

/// <summary>A host in an application domain of its own, based in the game folder, so that each run starts from a fresh world and fresh scripts.</summary>
public sealed class GameSession : IDisposable
{
	readonly AppDomain domain;
	public Host Host { get; }
	public string Startup { get; }

	public GameSession(string gameDir)
	{
		domain = AppDomain.CreateDomain("game " + Guid.NewGuid(), null, new AppDomainSetup { ApplicationBase = Path.GetFullPath(gameDir) });
		Host = (Host)domain.CreateInstanceAndUnwrap(typeof(Host).Assembly.FullName, typeof(Host).FullName);
		Startup = Host.Load(gameDir, false);
	}

	public string Run(string commands) => Host.Run(commands);

	public void Dispose()
	{
		Host.Stop();
		AppDomain.Unload(domain);
	}
}

public static class Program
{
	public static int Main(string[] args)
	{
		if (args.Length < 1)
		{
			Console.Error.WriteLine("usage: ScriptHost.exe GAME_FOLDER  (then commands on standard input; 'help' lists them)");
			return 2;
		}
		var host = new Host();
		host.Load(args[0], true);
		string line;
		while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
			host.Run(line);
		host.Stop();
		return 0;
	}
}
