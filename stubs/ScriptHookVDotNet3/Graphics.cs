// Stand-in for the script host's texture assets (GTA.Graphics): texture dictionaries stream like the other
// resources (Streaming.cs); the plain world draws nothing.
using System;

namespace GTA.Graphics;

/// <summary>A texture dictionary: streamed like the others.</summary>
public struct Txd : IEquatable<Txd>, IScriptStreamingResource
{
	public Txd(string name) { Name = name; }

	public string Name { get; }
	public bool IsLoaded => Streamed.IsLoaded("txd", Name);

	public void Request() => Streamed.Load("txd", Name);
	public void MarkAsNoLongerNeeded() => Streamed.Release("txd", Name);

	public bool Equals(Txd other) => Name == other.Name;
	public override bool Equals(object obj) => obj is Txd t && Equals(t);
	public override int GetHashCode() => Name?.GetHashCode() ?? 0;
	public override string ToString() => Name;
}

public struct TextureAsset : IEquatable<TextureAsset>
{
	public TextureAsset(Txd txd, string textureName) { Txd = txd; TextureName = textureName; }
	public TextureAsset(string txdName, string textureName) : this(new Txd(txdName), textureName) { }

	public Txd Txd { get; }
	public string TextureName { get; }

	public bool Equals(TextureAsset other) => Txd.Equals(other.Txd) && TextureName == other.TextureName;
	public override bool Equals(object obj) => obj is TextureAsset t && Equals(t);
	public override int GetHashCode() => Txd.GetHashCode() ^ (TextureName?.GetHashCode() ?? 0);
	public override string ToString() => $"{Txd.Name}/{TextureName}";
}
