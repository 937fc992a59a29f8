using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ScriptHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A copy of the built game folder in a temporary directory, with the host running on it in a domain of its own.</summary>
public sealed class TestGame : IDisposable
{
	public readonly string Dir = Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid().ToString("N"));
	GameSession session;

	public TestGame()
	{
		// build.sh names the built game folder; without it, the game/ folder above the tests.
		var built = Environment.GetEnvironmentVariable("GAME_DIR");
		for (var dir = AppDomain.CurrentDomain.BaseDirectory; built == null; dir = Path.GetDirectoryName(dir.TrimEnd('/')))
			if (File.Exists(Path.Combine(dir, "game", "ScriptHost.exe"))) built = Path.Combine(dir, "game");
		Process.Start("cp", $"-a \"{built}\" \"{Dir}\"").WaitForExit();
	}

	public string Path_(string relative) => Path.Combine(Dir, relative);
	public string Read(string relative) => File.ReadAllText(Path_(relative));
	public void Write(string relative, string text) => File.WriteAllText(Path_(relative), text);

	/// <summary>What SixStarResponse wrote to its log in this game folder.</summary>
	public string ModLog => File.Exists(Path_("SixStarResponse.log")) ? Read("SixStarResponse.log") : "";

	[DllImport("libdl.so.2")] static extern IntPtr dlopen(string file, int mode);
	[DllImport("libdl.so.2")] static extern IntPtr dlsym(IntPtr handle, string name);

	/// <summary>An export of the plugin stand-in as the mod loaded it from this game folder (same file, so the same state).</summary>
	public T Plugin<T>(string export) where T : Delegate =>
		Marshal.GetDelegateForFunctionPointer<T>(dlsym(dlopen(Path_("scripts/libRDE_Auxiliary.asi.so"), 2), export));

	/// <summary>Starts the host on the folder: loads the parts and creates their scripts. Returns what it printed.</summary>
	public string Start()
	{
		session = new GameSession(Dir);
		return session.Startup;
	}

	public string Run(params string[] commands) => session.Run(string.Join("\n", commands));

	/// <summary>The world's one-line description of an entity.</summary>
	public string Show(int handle) => Run($"show #{handle}").Trim();

	/// <summary>The handle of the entity that a 'vehicle' or 'ped' command placed.</summary>
	public static int Placed(string output) => int.Parse(Regex.Match(output, @"placed \w+ #(\d+)").Groups[1].Value);

	/// <summary>The handles of the entities of that model that the output tells were created.</summary>
	public static int[] Created(string output, string model) =>
		Regex.Matches(output, $@"created \w+ #(\d+) {model} ").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToArray();

	public void Dispose()
	{
		session?.Dispose();
		Process.Start("rm", $"-rf \"{Dir}\"").WaitForExit();
	}
}
