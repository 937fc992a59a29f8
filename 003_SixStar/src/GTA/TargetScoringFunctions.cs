/*
 * Gives typed views over native ped-intelligence and targeting records held by address; each
 * property reads or writes a fixed offset on every access, with nothing cached.
 * PedIntelligence.GetTargetting follows a pointer in its record to build a PedTargetting, or
 * returns null when that pointer is zero. PedTargetting holds a count and an array of 80-byte
 * target entries starting at offset 176, each wrapped in a SingleTargetInfo. Scoring functions
 * cross the boundary as native function pointers converted to and from TargetScoringFunc
 * delegates.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GTA.Math;
using static SixStar.Memory;

namespace GTA;

/// <summary>
/// The game's target scoring function: the targetting ped and the target entity, both by address,
/// give the target's score.
/// </summary>
public delegate float TargetScoringFunc(IntPtr targettingPed, IntPtr targetEntity);

public class PedIntelligence
{
	/// <summary>
	/// Every member dereferences this address, so the native record must outlive the object.
	/// </summary>
	private readonly IntPtr Address;

	public unsafe uint LastTimeOurPositionWasShouted
	{
		get
		{
			return *(uint*)(void*)(Address + 1316);
		}
		set
		{
			*(uint*)(void*)(Address + 1316) = value;
		}
	}

	public unsafe float TimeUntilNextCopVariableUpdate
	{
		get
		{
			return *(float*)(void*)(Address + 1372);
		}
		set
		{
			*(float*)(void*)(Address + 1372) = value;
		}
	}

	public unsafe IntPtr OrderAddress
	{
		get
		{
			return *(IntPtr*)(void*)(Address + 2856);
		}
		set
		{
			*(IntPtr*)(void*)(Address + 2856) = value;
		}
	}

	public unsafe TargetScoringFunc DefaultTargettingScoringFn
	{
		get
		{
			return (TargetScoringFunc)Marshal.GetDelegateForFunctionPointer(*(IntPtr*)(void*)(Address + 2856), typeof(TargetScoringFunc));
		}
		// The native side keeps only a function pointer, so the caller must keep the delegate
		// alive while native code can still call it.
		set
		{
			*(IntPtr*)(void*)(Address + 2856) = Marshal.GetFunctionPointerForDelegate(value);
		}
	}

	public PedIntelligence(IntPtr address)
	{
		Address = address;
	}

	public bool HasOrder()
	{
		return OrderAddress != IntPtr.Zero;
	}

	/// <summary>
	/// Blocking sets the timer to float.MaxValue, well over 0.35. Unblocking zeroes it only when it
	/// is above 0.35, so a timer at 0.2 keeps running.
	/// </summary>
	public bool IsBlockingCopVariablesUpdate()
	{
		return TimeUntilNextCopVariableUpdate > 0.35f;
	}

	public void BlockCopVariablesUpdate()
	{
		TimeUntilNextCopVariableUpdate = float.MaxValue;
	}

	public void UnblockCopVariablesUpdate()
	{
		if (!(TimeUntilNextCopVariableUpdate <= 0.35f))
		{
			TimeUntilNextCopVariableUpdate = 0f;
		}
	}

	public void ResetRelationshipGroup()
	{
		SixStar.Memory.ResetRelationshipGroup.Invoke(Address);
	}

	public unsafe PedTargetting GetTargetting()
	{
		IntPtr intPtr = *(IntPtr*)(void*)(Address + 2848);
		if (intPtr == IntPtr.Zero)
		{
			return null;
		}
		return new PedTargetting(intPtr);
	}
}
public class PedTargetting
{
	private readonly IntPtr Address;

	/// <summary>
	/// Same value Refresh writes into ActivityTimer.
	/// </summary>
	private const float TargetingInactiveDisableTime = 4f;

	public unsafe float ActivityTimer
	{
		get
		{
			return *(float*)(void*)(Address + 104);
		}
		set
		{
			*(float*)(void*)(Address + 104) = value;
		}
	}

	public unsafe short TargetCount => *(short*)(void*)(Address + 114);

	public unsafe short BestTargetIndex => *(short*)(void*)(Address + 108);

	public unsafe short SecondBestTargetIndex => *(short*)(void*)(Address + 110);

	public unsafe bool IsActive
	{
		get => (*(byte*)(void*)(Address + 162)).GetBit(0);
		set => (*(byte*)(void*)(Address + 162)).SetBit(0, value);
	}

	public SingleTargetInfo BestTarget => GetTargetAtIndex(BestTargetIndex);

	public SingleTargetInfo SecondBestTarget => GetTargetAtIndex(SecondBestTargetIndex);

	public unsafe TargetScoringFunc ScoringFn
	{
		get
		{
			return (TargetScoringFunc)Marshal.GetDelegateForFunctionPointer(*(IntPtr*)(void*)(Address + 8), typeof(TargetScoringFunc));
		}
		set
		{
			*(IntPtr*)(void*)(Address + 8) = Marshal.GetFunctionPointerForDelegate(value);
		}
	}

	public unsafe float ScoringOverrideTimer
	{
		get
		{
			return *(float*)(void*)(Address + 16);
		}
		set
		{
			*(float*)(void*)(Address + 16) = value;
		}
	}

	public PedTargetting(IntPtr address)
	{
		Address = address;
	}

	public void Refresh()
	{
		ActivityTimer = 4f;
	}

	public void Shutdown()
	{
		ActivityTimer = 0f;
	}

	/// <summary>
	/// Returns null outside 0..TargetCount−1, which covers a best index of −1. Entry address is
	/// base + 176 + index × 80, so index 2 is at +336.
	/// </summary>
	public SingleTargetInfo GetTargetAtIndex(int index)
	{
		if (index < 0 || index >= TargetCount)
		{
			return null;
		}
		return new SingleTargetInfo(Address + 176 + index * 80);
	}

	/// <summary>
	/// Linear scan matching the entity's memory address; returns null for a null entity or when no
	/// entry matches.
	/// </summary>
	public SingleTargetInfo FindTarget(Entity entity)
	{
		if (entity == null)
		{
			return null;
		}
		IntPtr memoryAddress = entity.MemoryAddress;
		IntPtr intPtr = Address + 176;
		for (short num = 0; num < TargetCount; num++)
		{
			SingleTargetInfo singleTargetInfo = new SingleTargetInfo(intPtr);
			if (singleTargetInfo.EntityAddress == memoryAddress)
			{
				return singleTargetInfo;
			}
			intPtr += 80;
		}
		return null;
	}

	public List<SingleTargetInfo> GetTargetList()
	{
		IntPtr intPtr = Address + 176;
		List<SingleTargetInfo> list = new List<SingleTargetInfo>(TargetCount);
		for (short num = 0; num < TargetCount; num++)
		{
			list.Add(new SingleTargetInfo(intPtr));
			intPtr += 80;
		}
		return list;
	}

	public void RemoveTarget(Entity entity)
	{
		// Does nothing when the entity is not in the list.
		FindTarget(entity)?.Reset();
	}

	public bool AreTargetWhereaboutsKnown(Entity entity)
	{
		SingleTargetInfo singleTargetInfo = FindTarget(entity);
		if (singleTargetInfo == null)
		{
			return false;
		}
		if (singleTargetInfo.AreWhereaboutsKnown())
		{
			return true;
		}
		return false;
	}

	public void ResetScoringFunction()
	{
		// Sets 0.1 only when the timer is zero, so an override already counting is neither
		// shortened nor extended.
		if (ScoringOverrideTimer == 0f)
		{
			ScoringOverrideTimer = 0.1f;
		}
	}
}
