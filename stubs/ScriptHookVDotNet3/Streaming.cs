// Stand-in for the script host's streaming resources (clip dictionaries and clips, clip sets, weapon
// assets, texture dictionaries; models request and release through the same list). The plain world
// streams instantly: a resource is loaded once requested and stays loaded until it is marked as no longer
// needed; the world keeps the set of loaded names and prints each load and release.
using System;
using System.Collections.Generic;
using GTA.Native;

namespace GTA;

public interface IScriptStreamingResource
{
	bool IsLoaded { get; }
	void Request();
	void MarkAsNoLongerNeeded();
}

/// <summary>The names of the streamed resources the plain world holds, by kind.</summary>
static class Streamed
{
	static readonly HashSet<string> Loaded = new HashSet<string>();
	public static bool IsLoaded(string kind, string name) => Loaded.Contains(kind + ":" + name);
	public static void Load(string kind, string name)
	{
		if (!string.IsNullOrEmpty(name) && Loaded.Add(kind + ":" + name)) Sim.Print($"streaming: {kind} {name} loaded");
	}
	public static void Release(string kind, string name)
	{
		if (Loaded.Remove(kind + ":" + name)) Sim.Print($"streaming: {kind} {name} released");
	}
	public static void Reset() => Loaded.Clear();
}

public struct CrClipDictionary : IEquatable<CrClipDictionary>, IScriptStreamingResource, INativeValue
{
	public CrClipDictionary(string name) { Name = name; }

	public string Name { get; }
	/// <summary>Any named dictionary exists in the plain world.</summary>
	public bool Exists => !string.IsNullOrEmpty(Name);
	public bool IsLoaded => Streamed.IsLoaded("clipdict", Name);
	public ulong NativeValue { get => 0; set { } }

	public void Request() => Streamed.Load("clipdict", Name);
	public void MarkAsNoLongerNeeded() => Streamed.Release("clipdict", Name);

	public static explicit operator CrClipDictionary(string value) => new CrClipDictionary(value);
	public static explicit operator string(CrClipDictionary value) => value.Name;
	public static implicit operator InputArgument(CrClipDictionary value) => new InputArgument(value.Name);

	public bool Equals(CrClipDictionary other) => Name == other.Name;
	public override bool Equals(object obj) => obj is CrClipDictionary d && Equals(d);
	public override int GetHashCode() => Name?.GetHashCode() ?? 0;
	public static bool operator ==(CrClipDictionary a, CrClipDictionary b) => a.Equals(b);
	public static bool operator !=(CrClipDictionary a, CrClipDictionary b) => !a.Equals(b);
	public override string ToString() => Name;
}

public struct CrClipAsset : IEquatable<CrClipAsset>
{
	public CrClipAsset(CrClipDictionary clipDict, string animName) { ClipDictionary = clipDict; ClipName = animName; }
	public CrClipAsset(string clipDictName, string animName) : this(new CrClipDictionary(clipDictName), animName) { }

	public CrClipDictionary ClipDictionary { get; set; }
	public string ClipName { get; set; }

	public void Deconstruct(out CrClipDictionary clipDict, out string clipName) { clipDict = ClipDictionary; clipName = ClipName; }

	public bool Equals(CrClipAsset other) => ClipDictionary == other.ClipDictionary && ClipName == other.ClipName;
	public override bool Equals(object obj) => obj is CrClipAsset a && Equals(a);
	public override int GetHashCode() => ClipDictionary.GetHashCode() ^ (ClipName?.GetHashCode() ?? 0);
	public static bool operator ==(CrClipAsset a, CrClipAsset b) => a.Equals(b);
	public static bool operator !=(CrClipAsset a, CrClipAsset b) => !a.Equals(b);
	public override string ToString() => $"{ClipDictionary.Name}/{ClipName}";
}

public struct ClipSet : IEquatable<ClipSet>, IScriptStreamingResource
{
	public ClipSet(string name) { Name = name; }

	public string Name { get; }
	public bool IsLoaded => Streamed.IsLoaded("clipset", Name);

	public void Request() => Streamed.Load("clipset", Name);
	public void MarkAsNoLongerNeeded() => Streamed.Release("clipset", Name);

	public bool Equals(ClipSet other) => Name == other.Name;
	public override bool Equals(object obj) => obj is ClipSet c && Equals(c);
	public override int GetHashCode() => Name?.GetHashCode() ?? 0;
	public override string ToString() => Name;
}

public struct WeaponAsset : IEquatable<WeaponAsset>, INativeValue, IScriptStreamingResource
{
	public WeaponAsset(WeaponHash hash) : this((uint)hash) { }
	public WeaponAsset(int hash) { Hash = hash; }
	public WeaponAsset(uint hash) { Hash = unchecked((int)hash); }

	public int Hash { get; private set; }
	public ulong NativeValue { get => unchecked((uint)Hash); set => Hash = unchecked((int)value); }
	/// <summary>A hash is a weapon of the plain world when the weapon list names it.</summary>
	public bool IsValid => Enum.IsDefined(typeof(WeaponHash), unchecked((uint)Hash));
	public bool IsValidAsWeaponHash => IsValid;
	public bool IsLoaded => Streamed.IsLoaded("weapon", ToString());

	public void Request() => Streamed.Load("weapon", ToString());
	/// <summary>
	/// The timeout is ignored and the result comes back at once, since Request loads in the same
	/// call; the script host instead waits up to timeout milliseconds for the weapon asset to
	/// stream in.
	/// </summary>
	public bool Request(int timeout) { Request(); return IsLoaded; }
	public void MarkAsNoLongerNeeded() => Streamed.Release("weapon", ToString());

	public static implicit operator WeaponAsset(WeaponHash hash) => new WeaponAsset(hash);
	public static implicit operator WeaponAsset(int hash) => new WeaponAsset(hash);
	public static implicit operator WeaponAsset(uint hash) => new WeaponAsset(hash);
	public static implicit operator InputArgument(WeaponAsset value) => new InputArgument(unchecked((uint)value.Hash));

	public bool Equals(WeaponAsset other) => Hash == other.Hash;
	public override bool Equals(object obj) => obj is WeaponAsset w && Equals(w);
	public override int GetHashCode() => Hash;
	public static bool operator ==(WeaponAsset a, WeaponAsset b) => a.Hash == b.Hash;
	public static bool operator !=(WeaponAsset a, WeaponAsset b) => a.Hash != b.Hash;
	public override string ToString() => Enum.IsDefined(typeof(WeaponHash), unchecked((uint)Hash)) ? ((WeaponHash)unchecked((uint)Hash)).ToString() : $"0x{Hash:X8}";
}
