/*
 * Reads and writes game memory directly through unsafe pointers, using base addresses from
 * MemoryAddress and offsets held by the Memory class. Each pointer-based method first checks its
 * base address for zero and then returns a neutral value (null, zero or false) or does nothing.
 * The targetting lookup is chained through the intelligence lookup. The vehicle flag getter and
 * setter share one way of turning a flag number into a word address and a bit.
 */
using System;
using GTA;
using GTA.Math;
using SixStar;

public static class MemoryExtensions
{
    /// <summary>
    /// Example: b = 0b0000_0100 with pos = 2 shifts the set bit down to position 0, giving true.
    /// </summary>
    public static bool GetBit(this byte b, int pos)
        => ((b >> pos) & 1) == 1;

    /// <summary>
    /// ref writes the result back to the caller's byte. A pos from 8 to 31 lies outside the byte
    /// after the cast, so the byte is left unchanged.
    /// </summary>
    public static void SetBit(this ref byte b, int pos, bool toggle)
    {
        if (toggle) b = (byte)(b | (1 << pos));
        else b = (byte)(b & ~(1 << pos));
    }

    /// <summary>
    /// Gets an entity based on the given address.
    /// </summary>
    /// <param name="address"></param>
    /// <returns>An entity if address is valid and handle &lt;&gt; 0, otherwise null</returns>
    public static Entity ToEntity(this IntPtr address)
    {
        if (address == IntPtr.Zero)
            return null;

        // A non-zero address is converted to a handle first, since Entity.FromHandle works from
        // handles, not addresses.
        var handle = Memory.GetHandleFromAddress.Invoke(address);

        return Entity.FromHandle(handle);
    }

    public static unsafe Vector3 GetCurrentSearchAreaCenter(this Wanted wanted)
    {
        var ptr = Me.Player.MemoryAddress;
        if (ptr == IntPtr.Zero)
            return Vector3.Zero;

        // The offset is read as an int stored two bytes past Memory.CWanted_2. It is then added to
        // the player's wanted block address along with a fixed adjustment.
        var ptrVec_4 = *(int*)(Memory.CWanted_2 + 2);
        var ptrVec = new IntPtr((long)ptr + Memory.CPlayerInfo_Wanted) + ptrVec_4 - 0x33;
        return *(Vector3*)(ptrVec);
    }

    public static unsafe float GetTimeUntilHiddenEvasionStarts(this Wanted wanted)
    {
        var ptr = Me.Player.MemoryAddress;
        if (ptr == IntPtr.Zero)
            return 0;

        var ptrTimeUntilEvasionStart = new IntPtr((long)ptr + Memory.CPlayerInfo_Wanted) + 0x4C4;
        float result = *(float*)(ptrTimeUntilEvasionStart);
        return result;
    }

    public static unsafe bool HasAnyBlipAttached(this Entity entity)
    {
        var address = entity.MemoryAddress;
        if (address == IntPtr.Zero)
            return false;

        // Same bit test as GetBit with pos 1.
        byte b = *(byte*)(address + 0x18C);
        return ((b >> 1) & 1) == 1;
    }

    public static unsafe IntPtr GetIntelligenceAddr(this Ped ped)
    {
        var address = ped.MemoryAddress;
        if (address == IntPtr.Zero)
            return IntPtr.Zero;

        // The intelligence object is reached by dereferencing a pointer stored in the ped, not by
        // offsetting within the ped.
        return *((IntPtr*)(address + Memory.CPed_PedIntelligence));
    }

    public static unsafe IntPtr GetTargettingAddr(this Ped ped)
    {
        // A zero at either hop, ped or intelligence, yields IntPtr.Zero.
        var address = ped.GetIntelligenceAddr();
        if (address == IntPtr.Zero)
            return IntPtr.Zero;

        return *((IntPtr*)(address + 0xB20));
    }

    internal static PedIntelligence GetIntelligence(this Ped ped)
    {
        var address = ped.GetIntelligenceAddr();
        if (address == IntPtr.Zero)
            return null;

        return new PedIntelligence(address);
    }

    internal static PedTargetting GetTargetting(this Ped ped)
    {
        var address = ped.GetTargettingAddr();
        if (address == IntPtr.Zero)
            return null;

        return new PedTargetting(address);
    }

    public static bool IsTargettingActive(this Ped ped)
        => ped.GetTargettingAddr() != IntPtr.Zero;

    /// <summary>
    /// Gets whether the vehicle has the given config flag set or not.
    /// </summary>
    /// <param name="vehicle"></param>
    /// <param name="flag">The flag to check</param>
    /// <returns>True if the flag is set, otherwise false.</returns>
    public static unsafe bool GetConfigFlag(this Vehicle vehicle, VehicleConfigFlags flag)
    {
        IntPtr address = vehicle.MemoryAddress;
        if (address == IntPtr.Zero)
            return false;

        IntPtr flagsAddress = address + Memory.CVehicle_VehicleFlags;
        int bit = (int)flag;
        // Flags are laid out as consecutive 64-bit words, and each 64 subtracted moves the address
        // 8 bytes on. Example: flag 70 reads the second word at bit 6. A negative flag skips the
        // loop and is clamped to bit 0.
        for (; bit >= 64; bit -= 64)
            flagsAddress += 8;
        bit = Math.Max(Math.Min(bit, 63), 0);

        // Casting to ulong makes the shift logical, so bit 63 reads as 0 or 1.
        return (((ulong)*(long*)flagsAddress >> bit) & 1UL) == 1UL;
    }

    /// <summary>
    /// Sets or clears the vehicle config flag.
    /// </summary>
    /// <param name="vehicle"></param>
    /// <param name="flag">The flag to set or clear.</param>
    /// <param name="toggle">True to set the flag, false to clear it.</param>
    public static unsafe void SetConfigFlag(this Vehicle vehicle, VehicleConfigFlags flag, bool toggle)
    {
        IntPtr address = vehicle.MemoryAddress;
        if (address == IntPtr.Zero)
            return;

        IntPtr flagsAddress = address + Memory.CVehicle_VehicleFlags;
        int bit = (int)flag;
        for (; bit >= 64; bit -= 64)
            flagsAddress += 8;
        bit = Math.Max(Math.Min(bit, 63), 0);

        // 1L keeps the shift 64-bit; an int 1 would wrap for bits 32 and above.
        if (toggle) *(long*)flagsAddress |= 1L << bit;
        else *(long*)flagsAddress &= ~(1L << bit);
    }
}
