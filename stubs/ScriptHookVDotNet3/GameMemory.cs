// Stand-in for the game's memory as the host API hands it out. The plain world has no engine structures
// and no machine code:
// - Entity.MemoryAddress, Player.MemoryAddress, PathNode.MemoryAddress and PathNodeLink.MemoryAddress
//   point into a block of unmanaged memory per object, zeroed, allocated on first use and kept for the
//   life of the process: the address has 0x4000 bytes after it (the parts read fixed offsets up to about
//   0x1640 from an entity) and 0x4000 before it (they read a little below the player's address).
//   The blocks of path nodes and links carry the node and link fields of the plain road grid in the
//   layout the parts read (PathFind.cs); every other block stays blank unless a part writes to it.
// - Game.FindPattern answers every pattern with the address in the middle of one zeroed block of 1 MB,
//   so that the parts' reads at small negative or positive offsets from a found address stay inside.
//   Calls the parts make into game functions through such addresses cannot run here.
using System;
using System.Runtime.InteropServices;

namespace GTA;

static class GameMemory
{
	/// <summary>The room on each side of an object's address.</summary>
	public const int BlockSize = 0x4000;
	const int PatternBlockSize = 1 << 20;

	static IntPtr patternBlock;

	/// <summary>The address in the middle of a fresh zeroed block; the block is never freed, so addresses the
	/// parts keep stay valid.</summary>
	public static IntPtr NewBlock()
	{
		var block = Marshal.AllocHGlobal(2 * BlockSize);
		Zero(block, 2 * BlockSize);
		return block + BlockSize;
	}

	/// <summary>The one block every pattern search answers with: its middle.</summary>
	public static IntPtr PatternAddress
	{
		get
		{
			if (patternBlock == IntPtr.Zero)
			{
				patternBlock = Marshal.AllocHGlobal(PatternBlockSize);
				Zero(patternBlock, PatternBlockSize);
			}
			return patternBlock + PatternBlockSize / 2;
		}
	}

	static void Zero(IntPtr block, int size)
	{
		var zeros = new byte[4096];
		for (var offset = 0; offset < size; offset += zeros.Length)
			Marshal.Copy(zeros, 0, block + offset, System.Math.Min(zeros.Length, size - offset));
	}
}
