// Stand-in for the script host's script API: Script subclasses with Tick, KeyDown, KeyUp and Aborted,
// and the domain that creates them and runs them frame by frame on the plain world's clock.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace GTA;

[AttributeUsage(AttributeTargets.Class)]
public sealed class ScriptAttributes : Attribute
{
	public bool NoDefaultInstance { get; set; }
	public string Author { get; set; }
	public string SupportURL { get; set; }
}

public abstract class Script
{
	internal long LastTick = long.MinValue / 2;
	internal bool Running = true;

	protected Script()
	{
		ScriptDomain.Scripts.Add(this);
	}

	public event EventHandler Tick;
	public event KeyEventHandler KeyDown;
	public event KeyEventHandler KeyUp;
	public event EventHandler Aborted;

	public int Interval { get; set; }
	public string Name => GetType().FullName;
	public string Filename => GetType().Assembly.Location;
	public string BaseDirectory => System.IO.Path.GetDirectoryName(Filename);
	public bool IsRunning => Running;
	public bool IsPaused => Paused;
	internal bool Paused;

	/// <summary>A paused script gets no Tick until it is resumed.</summary>
	public void Pause() => Paused = true;
	public void Resume() => Paused = false;

	public void Abort()
	{
		if (!Running) return;
		Running = false;
		Sim.Print($"script {Name} aborted");
		try { Aborted?.Invoke(this, EventArgs.Empty); }
		catch (Exception ex) { Sim.Print($"script {Name} Aborted handler threw: {ex}"); }
	}

	/// <summary>The plain world runs one script at a time: a wait lets the game's clock move on.</summary>
	public static void Wait(int ms) => Sim.GameTime += System.Math.Max(ms, 0);
	public static void Yield() => Wait(0);

	public static T InstantiateScript<T>() where T : Script => (T)ScriptDomain.Instantiate(typeof(T));

	internal void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);
	internal void RaiseKeyDown(KeyEventArgs e) => KeyDown?.Invoke(this, e);
	internal void RaiseKeyUp(KeyEventArgs e) => KeyUp?.Invoke(this, e);
}

/// <summary>Holds the running scripts: creates them as the host does and runs their ticks by Interval.</summary>
public static class ScriptDomain
{
	public static readonly List<Script> Scripts = new List<Script>();

	public static IEnumerable<Script> Running => Scripts.Where(s => s.Running);

	/// <summary>Creates each non-abstract Script class of the assembly that is not marked NoDefaultInstance.</summary>
	public static void Load(Assembly assembly)
	{
		Type[] types;
		try { types = assembly.GetTypes(); }
		catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
		foreach (var type in types.Where(t => t.IsSubclassOf(typeof(Script)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
		{
			if (type.GetCustomAttribute<ScriptAttributes>()?.NoDefaultInstance == true) continue;
			Instantiate(type);
		}
	}

	public static Script Instantiate(Type type)
	{
		var before = Scripts.Count;
		try
		{
			var script = (Script)Activator.CreateInstance(type, true);
			Sim.Print($"script {type.FullName} started");
			return script;
		}
		catch (TargetInvocationException ex)
		{
			if (Scripts.Count > before) Scripts.RemoveAt(before);
			Sim.Print($"script {type.FullName} failed to start: {ex.InnerException}");
			return null;
		}
	}

	/// <summary>Moves the clock and the world on by one frame and ticks each running, unpaused script whose
	/// Interval has passed.</summary>
	public static void RunFrame()
	{
		Sim.GameTime += Sim.FrameTime;
		Sim.Step(Sim.FrameTime);
		foreach (var script in Running.ToList())
		{
			if (script.Paused || (long)Sim.GameTime - script.LastTick < script.Interval) continue;
			script.LastTick = Sim.GameTime;
			try { script.RaiseTick(); }
			catch (Exception ex)
			{
				Sim.Print($"script {script.Name} threw in Tick: {ex}");
				script.Abort();
			}
		}
	}

	public static void KeyDown(Keys key)
	{
		var e = new KeyEventArgs(key);
		foreach (var script in Running.ToList())
		{
			try { script.RaiseKeyDown(e); script.RaiseKeyUp(e); }
			catch (Exception ex)
			{
				Sim.Print($"script {script.Name} threw in KeyDown: {ex}");
				script.Abort();
			}
		}
	}

	public static void AbortAll()
	{
		foreach (var script in Running.ToList()) script.Abort();
	}
}
