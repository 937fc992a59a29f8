using System;
using System.Runtime.InteropServices;
using GTA.Math;

namespace GTA
{
	/// <summary>
	/// Typed view over one record at a fixed address. It holds no copy, so every read and write
	/// goes straight to that memory.
	/// </summary>
	public class SingleTargetInfo
	{
		private readonly IntPtr Address;

		/// <summary>
		/// The address is taken as given and must stay valid for as long as this object is used.
		/// </summary>
		public SingleTargetInfo(IntPtr address)
		{
			Address = address;
		}

		public Vector4 LastPositionSeenAndDistance
		{
			get
			{
				return Marshal.PtrToStructure<Vector4>(Address);					// This is used to determine player's last whereabouts, which 
			}																		//		is used to tell cops to search in an area when first lost
			set
			{
				Marshal.StructureToPtr(value, Address, true);
			}
		}

		public float LastDirectionSeenMovingIn
		{
			get
			{
				return Marshal.PtrToStructure<float>(Address + 0x14);			// This is used to determine player's last known speed/direction,
			}																	//		which is used to tell cops to search in an area when first lost
			set
			{
				Marshal.StructureToPtr(value, Address + 0x14, true);
			}
		}

		public IntPtr EntityAddress
		{
			get
			{
				return Marshal.PtrToStructure<IntPtr>(Address + 0x18);			// Captures address of the entity (player/player's vehicle)
			}
			set
			{
				Marshal.StructureToPtr(value, Address + 0x18, true);
			}
		}

		public IntPtr BlockedByFriendlyPedAddress
		{
			get
			{
				return Marshal.PtrToStructure<IntPtr>(Address + 0x20);			//	Captures the address of the ped blocking LOS
			}
			set
			{
				Marshal.StructureToPtr(value, Address + 0x20, true);
			}
		}

		public float TotalScore
		{
			get
			{
				return Marshal.PtrToStructure<float>(Address + 0x28);			// Total threat level (higher = more threatening)
			}
			set
			{
				Marshal.StructureToPtr(value, Address + 0x28, true);
			}
		}

		public uint TimeExpiringMs
		{
			get
			{
				// Stored as int and reinterpreted as uint, so a negative stored value reads back
				// as a large one.
				return (uint) Marshal.PtrToStructure<int>(Address + 0x2C);
			}
			set
			{
				Marshal.StructureToPtr((int) value, Address + 0x2C, true);
			}
		}

		public uint LastSeenExpirationTimeMs
		{
			get
			{
				return (uint) Marshal.PtrToStructure<int>(Address + 0x30);		// Time that last seen expires and we lose the player
			}
			set
			{
				Marshal.StructureToPtr((int) value, Address + 0x30, true);
			}
		}

		public LosStatus LosStatus
		{
			get
			{
				// Only the low three bits hold the status. For a byte of 0x2D this yields 5.
				return (LosStatus) (Marshal.ReadByte(Address + 0x34) & 0x07);	// 3 bits with line of sight status
			}
			set
			{
				SetLosStatus(Address + 0x34, value);
			}
		}

		public bool LosBlockedNear
		{
			get
			{
				return Marshal.ReadByte(Address + 0x38).GetBit(0);
			}
			set
			{
				// Read-modify-write keeps the other flag bits of this byte intact. Each flag below
				// owns one bit, from 0x01 up to 0x20.
				Marshal.WriteByte(Address + 0x38, (byte) (value ? Marshal.ReadByte(Address + 0x38) | 0x01 : Marshal.ReadByte(Address + 0x38) & ~0x01));
			}
		}

		public bool NeverScored
		{
			get
			{
				return Marshal.ReadByte(Address + 0x38).GetBit(1);
			}
			set
			{
				Marshal.WriteByte(Address + 0x38, (byte) (value ? Marshal.ReadByte(Address + 0x38) | 0x02 : Marshal.ReadByte(Address + 0x38) & ~0x02));
			}
		}

		public bool LastSeenInVehicle
		{
			get
			{
				return Marshal.ReadByte(Address + 0x38).GetBit(2);
			}
			set
			{
				Marshal.WriteByte(Address + 0x38, (byte) (value ? Marshal.ReadByte(Address + 0x38) | 0x04 : Marshal.ReadByte(Address + 0x38) & ~0x04));
			}
		}

		public bool LosWasDoneAsync
		{
			get
			{
				return Marshal.ReadByte(Address + 0x38).GetBit(3);
			}
			set
			{
				Marshal.WriteByte(Address + 0x38, (byte) (value ? Marshal.ReadByte(Address + 0x38) | 0x08 : Marshal.ReadByte(Address + 0x38) & ~0x08));
			}
		}

		public bool IsBeingTargeted
		{
			get
			{
				return Marshal.ReadByte(Address + 0x38).GetBit(4);
			}
			set
			{
				Marshal.WriteByte(Address + 0x38, (byte) (value ? Marshal.ReadByte(Address + 0x38) | 0x10 : Marshal.ReadByte(Address + 0x38) & ~0x10));
			}
		}

		public bool HasEverHadClearLos
		{
			get
			{
				return Marshal.ReadByte(Address + 0x38).GetBit(5);
			}
			set
			{
				Marshal.WriteByte(Address + 0x38, (byte) (value ? Marshal.ReadByte(Address + 0x38) | 0x20 : Marshal.ReadByte(Address + 0x38) & ~0x20));
			}
		}

		// upper 5 bits 0x1F = calc heading and velocity skip counter, lower 3 bits 0x7 = calc the same if equal to our counter
		public byte CalcHeadingAndVehicleCountdown
		{
			get
			{
				return Marshal.ReadByte(Address + 0x39);
			}
			// Writes the whole byte, so the skip counter and the compare value change together.
			set
			{
				Marshal.WriteByte(Address + 0x39, value);
			}
		}

		public float VisibleTimer
		{
			get
			{
				return Marshal.PtrToStructure<float>(Address + 0x3C);			// Threat score represented as time (threat/1000 = seconds visible/non-hidden)
			}
			set
			{
				Marshal.StructureToPtr(value, Address + 0x3C, true);
			}
		}

		public float BlockedTimer
		{
			get
			{
				return Marshal.PtrToStructure<float>(Address + 0x40);
			}
			set
			{
				Marshal.StructureToPtr(value, Address + 0x40, true);
			}
		}

		public float TimeLastHostileActionMs
		{
			get
			{
				return Marshal.PtrToStructure<float>(Address + 0x44);
			}
			set
			{
				Marshal.StructureToPtr(value, Address + 0x44, true);
			}
		}

		public Vector3 LastPositionSeen
		{
			get
			{
				// The W component is dropped.
				return (Vector3) LastPositionSeenAndDistance;
			}
		}

		public Entity Entity
		{
			get
			{
				return EntityAddress.ToEntity();					// Uses extension
			}
		}

		public Ped BlockedByFriendlyPed
		{
			get
			{
				return BlockedByFriendlyPedAddress.ToEntity() as Ped;
			}
		}

		private static void SetLosStatus(IntPtr address, LosStatus status)
		{
			// Clearing before the OR is needed, otherwise bits of the previous status would merge
			// with the new one.
			Marshal.WriteByte(address, (byte) (Marshal.ReadByte(address) & 0xF8));					// Reset first 3 bits
			Marshal.WriteByte(address, (byte) (Marshal.ReadByte(address) | (byte) status));
		}

		public bool AreWhereaboutsKnown()
		{
			// Comparing uint with int widens both to long, so the zero written by Reset never
			// counts as unexpired.
			if (LastSeenExpirationTimeMs > Time.Current) return true;				// Last seen from LOS check and haven't lost
			if (Entity.Position.DistanceTo(LastPositionSeen) < 10f) return true;	// Within 10 meters of where we last saw (low-level calc heading/velocity functions)
			return false;
		}

		public void Reset()
		{
			LastPositionSeenAndDistance = Vector4.Zero;
			LastDirectionSeenMovingIn = 0f;
			EntityAddress = IntPtr.Zero;
			BlockedByFriendlyPedAddress = IntPtr.Zero;
			TotalScore = 0;
			TimeExpiringMs = 0;
			LastSeenExpirationTimeMs = 0;
			LosStatus = LosStatus.Unchecked;
			LosBlockedNear = false;
			// Unlike the other flags, this one is set after a reset.
			NeverScored = true;
			LastSeenInVehicle = false;
			LosWasDoneAsync = false;
			IsBeingTargeted = false;
			HasEverHadClearLos = false;
			CalcHeadingAndVehicleCountdown = 0;
			VisibleTimer = 0;
			BlockedTimer = 0;
			TimeLastHostileActionMs = 0;
		}
	}
}
