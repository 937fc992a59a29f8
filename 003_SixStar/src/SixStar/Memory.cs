/*
 * Changes game memory for peds, vehicles, spike-strip props and road path nodes, and picks road
 * nodes near a moving ped. Initialize scans the game code with byte patterns and stores the
 * function pointers and field offsets it finds in static fields and delegates. The public helpers
 * then add those offsets to an entity's MemoryAddress, or call through those delegates. Initialize
 * must therefore run before SetPedAs, EnableSpikeStrip, SetPedSmokeProof, ApplySiren or the
 * spawn-helper code, because until then those fields still hold their starting values. Other
 * features go through P/Invoke exports of an auxiliary ASI module loaded into the same process.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using GTA;
using GTA.Math;
using GTA.Native;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace SixStar
{ 
    /// <summary>
    /// Various in-memory changes
    /// </summary>
    public static partial class Memory
    {
        #region Fields
        /// <summary>
        /// Delegate to the routine that GetSpawnpoints describes. Setup_Patterns resolves it from
        /// the call instruction it finds.
        /// </summary>
        static GetSpawnpoints getSpawnpoints;
        /// <summary>
        /// Offset of a 32-bit flag word inside a spike-strip prop, read by Setup_Patterns and used
        /// by EnableSpikeStrip.
        /// </summary>
        static int spikeFlagsOffset;
        #endregion

        #region Functions

        #region Aux lib functions

        /// <summary>
        /// Each import binds by export name on its first call, so a missing module or export only
        /// fails when that function is first used.
        /// </summary>
        [DllImport("RDE_Auxiliary.asi")]
        public static extern int GetPlayerWantedScore();

        [DllImport("RDE_Auxiliary.asi")]
        public static extern void SetPlayerWantedScore(int Score);

        [DllImport("RDE_Auxiliary.asi")]
        public static extern int AddSearchlightInfo(ref SearchLightInfo Parameters);

        [DllImport("RDE_Auxiliary.asi")]
        public static extern bool ApplySearchlightInfoToModel(int ModelHash, int SearchlightIndex);

        [DllImport("RDE_Auxiliary.asi")]
        public static extern bool ReplaceSearchlightInfo(int SearchlightIndex, ref SearchLightInfo NewParameters);

        [DllImport("RDE_Auxiliary.asi")]
        public static extern bool SetDispatchTypeSuppressed(DispatchType type, bool isEnabled);

        [DllImport("RDE_Auxiliary.asi")]
        public static extern bool IsDispatchTypeSuppressed(DispatchType type);

        [DllImport("RDE_Auxiliary.asi")]
        public static extern bool IsDispatchTypeEnabled(DispatchType type);

        [DllImport("RDE_Auxiliary.asi")]
        public static extern bool SetBlipControlEnabled(bool isEnabled);

        [DllImport("RDE_Auxiliary.asi")]
        public static extern bool IsBlipControlEnabled();

        [DllImport("RDE_Auxiliary.asi")]
        public static extern bool SuppressBlipsForHash(int hash);

        [DllImport("RDE_Auxiliary.asi")]
        public static extern bool UnsuppressBlipsForHash(int hash);

        [DllImport("RDE_Auxiliary.asi")]
        public static extern bool ClearBlipSuppressionList();

        /// <summary>
        /// DisconnectSSR takes a long token, the same type ConnectSSR returns, so callers keep that
        /// value to pair the two calls.
        /// </summary>
        [DllImport("RDE_Auxiliary.asi")]
        public static extern long ConnectSSR();

        [DllImport("RDE_Auxiliary.asi")]
        public static extern void DisconnectSSR(long token);

        /// <summary>
        /// Takes a caller-owned DispatchEntity buffer by pointer instead of returning a struct.
        /// </summary>
        [DllImport("RDE_Auxiliary.asi")]
        private static unsafe extern bool GetNextDispatchEntity(DispatchEntity* entity);

        /// <summary>
        /// Returns a pointer into native memory. ReleaseStructure accepts such a pointer together
        /// with an AuxStructureType.
        /// </summary>
        [DllImport("RDE_Auxiliary.asi")]
        private static unsafe extern AuxRoadblockData* GetNextRoadblock();

        [DllImport("RDE_Auxiliary.asi")]
        private static unsafe extern void ReleaseStructure(void* structure, AuxStructureType type);

        [DllImport("RDE_Auxiliary.asi")]
        public static extern int SpawnDispatchVehicleForPlayer(int hash);

        [DllImport("RDE_Auxiliary.asi")]
        public static extern int SpawnDispatchVehicleForPlayerEx(int hash, DispatchType dispatchType);

        /// <summary>
        /// The explicit EntryPoint lets these private IntPtr overloads share names with the public
        /// Ped wrappers below. Overload resolution picks one by parameter type.
        /// </summary>
        [DllImport("RDE_Auxiliary.asi", EntryPoint = "CreateOrderForPed")]
        private static extern void CreateOrderForPed(IntPtr pedAddr);

        [DllImport("RDE_Auxiliary.asi", EntryPoint = "CreateBasicManagerTaskForPed")]
        private static extern void CreateBasicManagerTaskForPed(IntPtr pedAddr);

        [DllImport("RDE_Auxiliary.asi", EntryPoint = "CreateMoreBasicManagerTaskForPed")]
        private static extern void CreateMoreBasicManagerTaskForPed(IntPtr pedAddr);

        [DllImport("RDE_Auxiliary.asi")]
        private static unsafe extern bool CreatePedGroup(IntPtr* peds, uint nPeds);

        #endregion

        /// <summary>
        /// Each of these three wrappers passes the ped's native address to the IntPtr import of the
        /// same name.
        /// </summary>
        public static unsafe void CreateMoreBasicManagerTaskForPed(GTA.Ped ped)
        {
            CreateMoreBasicManagerTaskForPed(ped.MemoryAddress);
        }

        public static unsafe void CreateBasicManagerTaskForPed(GTA.Ped ped)
        {
            CreateBasicManagerTaskForPed(ped.MemoryAddress);
        }

        public static unsafe void CreateOrderForPed(GTA.Ped ped)
        {
            CreateOrderForPed(ped.MemoryAddress);
        }

        /// <summary>
        /// Reads the 32-bit word at CPed_PedType and extracts bits 14 to 20. Shifting left by 11
        /// moves bit 20 to bit 31, and the unsigned shift right by 25 leaves the seven bits at 0 to
        /// 6, giving a value from 0 to 127.
        /// </summary>
        public static unsafe PedType GetPedType(GTA.Ped ped)
        {
            return (PedType)(int)((((*(uint*)(ped.MemoryAddress + CPed_PedType)) << 11) >> 25) & 0x7F);
        }

        private static unsafe void SetPedType(IntPtr cped, PedType pedTypeIndex)
        {
            // Writes the same seven-bit field that GetPedType reads, keeping every other bit of
            // the word.
            uint pedType = *(uint*)(cped + CPed_PedType);
            // The XOR/mask idiom copies only the bits under 0x1FC000 (0x7F shifted left by 14)
            // from the new value. For example, index 5 becomes 0x14000, and only bits 14 to 20 of
            // pedType change.
            pedType ^= (pedType ^ ((uint)pedTypeIndex << 14)) & 0x1FC000;
            *(int*)(cped + CPed_PedType) = (int)pedType;
        }

        /// <summary>
        /// Extension method that changes a live ped's type field and optionally its relationship
        /// data. It uses delegates and offsets filled by Setup_Patterns.
        /// </summary>
        public static void SetPedAs(this Ped ped, PedType pedType, bool resetRelationshipGroup = false, RelationshipGroup? defaultRelationshipGroup = null)
        {
            Log.Write(Log.Level.VERBOSE, "SetPedAs", "Memory Settings");
            #region internal

            var pedaddr = ped.MemoryAddress;

            // The type change sits between the remove and add calls. Whatever those routines
            // record for the ped is taken out under the old type and put back under the new one.
            // Changing this order would leave that bookkeeping under the wrong type.
            RemovePedFromPopulationCount(pedaddr);
            SetPedType(pedaddr, pedType);
            AddPedToPopulationCount(pedaddr);
            ResetDecisionMaker(pedaddr);

            // Runs before the optional reset, so a reset sees the new default group already in
            // place.
            if (defaultRelationshipGroup != null)
            {
                ped.SetDefaultRelationshipGroup(defaultRelationshipGroup.Value);
            }
            if (resetRelationshipGroup)
            {
                ResetRelationshipGroup(ped.GetIntelligenceAddr());
            }
            #endregion
        }

        /// <summary>
        /// Sets or clears bit 29 of the prop's flag word at spikeFlagsOffset. The else branch masks
        /// with the complement of that bit, so the other 31 bits are kept either way.
        /// </summary>
        public static unsafe void EnableSpikeStrip(Prop roadspike, bool enable)
        {
            var sp = roadspike.MemoryAddress;
            if (enable)
            {
                var addr = (uint*)(sp + spikeFlagsOffset);
                *addr |= 0x20000000;
            }
            else
            {
                var addr = (uint*)(sp + spikeFlagsOffset);
                *addr &= 0xdfffffff;
            }
        }

        /// <summary>
        /// Code locations found by Setup_Patterns. ApplySiren only turns them into a delegate and
        /// an offset on first use.
        /// </summary>
        private static IntPtr applySirenLoc = (IntPtr)0, audioEntityLoc = (IntPtr)0;

        private static ApplySirenDelegate ApplySirenFunc = null;

        /// <summary>
        /// Minus one marks the offset as not yet read. ApplySiren refuses to run while it stays at
        /// that value.
        /// </summary>
        private static int AudioEntityOffset = -1;

        private static bool ApplySirenSetupComplete = false;

        /// <summary>
        /// Lazily finishes setup on the first call. If either location was not found, it returns
        /// false and tries again on the next call. After success it reads the vehicle's audio
        /// entity pointer and calls the native routine on that pointer plus 0xB0.
        /// </summary>
        public static bool ApplySiren(Vehicle vehicle, uint sirenHash)
        {
            if (!ApplySirenSetupComplete)
            {
                if (applySirenLoc != (IntPtr)0)
                    ApplySirenFunc = Marshal.GetDelegateForFunctionPointer<ApplySirenDelegate>(applySirenLoc);

                // The offset is stored as a 32-bit value 8 bytes into the matched code at
                // audioEntityLoc.
                if (audioEntityLoc != (IntPtr)0)
                    AudioEntityOffset = Marshal.ReadInt32(audioEntityLoc, 8);

                if (ApplySirenFunc is null || AudioEntityOffset == -1)
                {
                    return false;
                }
                ApplySirenSetupComplete = true;
            }

            var AudioEntityPtr = IntPtr.Add(Marshal.ReadIntPtr(vehicle.MemoryAddress, AudioEntityOffset), 0xB0);

            return ApplySirenFunc(AudioEntityPtr, sirenHash);
        }

        /// <summary>
        /// Offsets and addresses filled by Setup_DispatchHelp. The minus-one values stay in place
        /// if a signature before them fails to match.
        /// </summary>
        private static int CPlayerInfo_WantedIncident_offset = -1;
        private static int CPed_PlayerInfo_offset = -1;
        private static int CSpawnHelper_NodeId_offset = -1;

        private static IntPtr PathFind;
        private static IntPtr SpawnHelpers;

        private static GetSpawnHelper_delegate getSpawnHelperNative = null;
        private static GetMinRadius_delegate getMinRadius = null;
        private static CPathFind_FindSpawnPointInDirection_Delegate findSpawnPoint = null;

        /// <summary>
        /// One shared generator, so calls made in quick succession do not repeat the same sequence.
        /// </summary>
        private static readonly Random random = new Random();

        /// <summary>
        /// Follows ped to player info to wanted data through two pointer reads, then asks the
        /// native routine for the matching spawn helper in the SpawnHelpers table. It requires
        /// Setup_DispatchHelp to have resolved the offsets and the delegate.
        /// </summary>
        private static IntPtr GetSpawnHelper(Ped wantedPed)
        {
            var playerInfo = Marshal.ReadIntPtr(wantedPed.MemoryAddress, CPed_PlayerInfo_offset);
            var wantedPtr = Marshal.ReadIntPtr(playerInfo, CPlayerInfo_WantedIncident_offset);
            var spawnHelper = getSpawnHelperNative(SpawnHelpers, wantedPtr);
            return spawnHelper;
        }

        /// <summary>
        /// Returns a unit vector in a random horizontal direction, pulled toward the ped's
        /// direction of travel more strongly as its speed grows relative to keySpeed.
        /// </summary>
        public static Vector3 GetShiftedDirection(Ped ped, double keySpeed)
        {
            Random r = random;

            keySpeed = keySpeed / 2.236936; //convert from mph to mps

            double theta = r.NextDouble() * 2 * Math.PI - Math.PI; //random in all two-dimensional directions
            double x = Math.Cos(theta); //random x direction
            double y = Math.Sin(theta); //random y direction
            double z = 0;

            Vector3 velo = ped.Velocity.Normalized;

            // Scale is 1 when the ped is still, so the result is just the random direction. When
            // ped.Speed equals keySpeed in m/s, scale is 2. Then x = 2cos(theta) + velo.X, so the
            // ped's heading is added to a doubled random direction before normalizing. At 30 mph,
            // keySpeed becomes about 13.41 m/s.
            double scale = 1.0 + (ped.Speed / keySpeed);
            x = (x + velo.X) * scale - velo.X;
            y = (y + velo.Y) * scale - velo.Y;
            // The random z is 0, so for a level-moving ped the result stays horizontal. Only the
            // ped's own vertical velocity tilts it.
            z = (z + velo.Z) * scale - velo.Z;

            var output = new Vector3((float)x, (float)y, (float)z);
            return output.Normalized;
        }

        /// <summary>
        /// Uses only the first two entries of nodes, which must hold at least two ids. It always
        /// returns a two-element array of node positions.
        /// </summary>
        public static void GetVector3FromNodes(uint[] nodes, out Vector3[] positions)
        {
            positions = new Vector3[2];
            var carSpot0pos = new OutputArgument();
            var carSpot1pos = new OutputArgument();
            Native.Call(Hash.GET_VEHICLE_NODE_POSITION, nodes[0], carSpot0pos);
            Native.Call(Hash.GET_VEHICLE_NODE_POSITION, nodes[1], carSpot1pos);
            positions[0] = carSpot0pos.GetResult<Vector3>();
            positions[1] = carSpot1pos.GetResult<Vector3>();
        }

        /// <summary>
        /// Resolves seven signatures in order and returns false at the first one not found. Fields
        /// from later signatures then keep their previous values, while delegates from earlier ones
        /// stay set.
        /// </summary>
        private static bool Setup_DispatchHelp()
        {

            #region Sig 1

            var SearchString = "40 53 48 83 ec 20 48 8b 41 ?? 48 8b d9 48 85 c0 74 ?? 83 78 ?? 04 75 ?? f3 0f 10 80";

            var PtrResult = FindPattern(SearchString);

            if (PtrResult == IntPtr.Zero)
            {
                return false;
            }

            getMinRadius = Marshal.GetDelegateForFunctionPointer<GetMinRadius_delegate>(PtrResult);

            #endregion Sig 1

            #region Sig 2

            SearchString = "45 33 c0 48 8b c1 45 8b c8 48 3b 50 ?? 74 ?? 49 ff c1";
            PtrResult = FindPattern(SearchString);

            if (PtrResult == IntPtr.Zero)
            {
                return false;
            }

            getSpawnHelperNative = Marshal.GetDelegateForFunctionPointer<GetSpawnHelper_delegate>(PtrResult);

            #endregion Sig 2

            #region Sig 3

            SearchString = "48 8B C4 48 89 58 08 48 89 70 18 55 57 41 55 41 56 41 57 48 8D 68 C8 48 81 EC";
            PtrResult = FindPattern(SearchString);

            if (PtrResult == IntPtr.Zero)
            {
                return false;
            }

            findSpawnPoint = Marshal.GetDelegateForFunctionPointer<CPathFind_FindSpawnPointInDirection_Delegate>(PtrResult);

            #endregion Sig 3

            #region Sig 4

            SearchString = "48 89 5c 24 08 57 48 83 ec 30 48 8b da 48 8d 0d ?? ?? ?? ?? 49 8b d0 49 8b f8";
            PtrResult = FindPattern(SearchString);
            if (PtrResult == IntPtr.Zero)
            {
                return false;
            }

            // The 32-bit displacement at byte 16 is relative to the end of the instruction at byte
            // 20. The absolute table address is therefore PtrResult + 20 + displacement.
            var spawnHelpersRVA = Marshal.ReadInt32(PtrResult, 16);
            SpawnHelpers = PtrResult + 20 + spawnHelpersRVA;

            Log.Write(false, Log.Level.DEBUG, "SpawnHelpers", SpawnHelpers.ToString("X"));

            #endregion Sig 4

            #region Sig 5

            SearchString = "48 83 ec 38 8b 41 ?? f3 0f 10 05";
            PtrResult = FindPattern(SearchString);
            if (PtrResult == IntPtr.Zero)
            {
                return false;
            }

            // Here the offset is a single byte embedded at position 6 of the match, so its value
            // is limited to 0 to 255.
            CSpawnHelper_NodeId_offset = Marshal.ReadByte(PtrResult, 6);

            #endregion Sig 5

            #region Sig 6

            SearchString = "48 8b 80 ?? ?? ?? ?? 4c 8d a8 ?? ?? ?? ?? 48 85 c0 75 ?? 44 8b eb";
            PtrResult = FindPattern(SearchString);
            if (PtrResult == IntPtr.Zero)
            {
                return false;
            }

            // Two offsets are read from the same match. The 0xA8 added to the second is part of
            // the value used by GetSpawnHelper.
            CPed_PlayerInfo_offset = Marshal.ReadInt32(PtrResult, 3);
            CPlayerInfo_WantedIncident_offset = Marshal.ReadInt32(PtrResult, 10);
            CPlayerInfo_WantedIncident_offset += 0xA8;

            #endregion Sig 6

            #region Sig 7

            SearchString = "4C 8D 1D ?? ?? ?? ?? 4B 8B 94 D3 ?? ?? ?? ?? 48 85 D2 74 36";
            PtrResult = FindPattern(SearchString);
            if (PtrResult == IntPtr.Zero)
            {
                return false;
            }

            // The same relative addressing as in Sig 4: the displacement at byte 3 is relative to
            // the instruction end at byte 7.
            var rva = Marshal.ReadInt32(PtrResult, 3);
            PathFind = IntPtr.Add((PtrResult + 7), rva);

            #endregion Sig 7

            return true;
        }

        /// <summary>
        /// Stores the 32-bit offset found at byte 9 of the match into Smokeproof_offset. It returns
        /// false and leaves the offset at -1 when the pattern is missing.
        /// </summary>
        private static bool Setup_SmokeProof()
        {
            var SearchString = "74 ?? 83 f9 07 75 ?? f6 87 ?? ?? ?? ?? 01";
            var PtrResult = FindPattern(SearchString);
            if (PtrResult == IntPtr.Zero)
            {
                return false;
            }

            Smokeproof_offset = Marshal.ReadInt32(PtrResult, 9);

            return true;
        }

        /// <summary>
        /// Makes up to ten attempts. Each one projects a point idealDistance metres from the ped
        /// along a fresh GetShiftedDirection vector, then snaps it to the closest vehicle node. The
        /// first node closer than maxDistance to the ped wins. After ten misses it outputs
        /// Vector3.Zero and returns false.
        /// </summary>
        public static bool GetRandomNode(Ped wantedPed, float idealDistance, float keySpeed, float maxDistance, out Vector3 node)
        {
            var ctr = 0;
            var wantedPos = wantedPed.Position;
            while (ctr < 10)//try10times max
            {
                var shiftedDirection = GetShiftedDirection(wantedPed, keySpeed);

                var randomStart = new Vector3(wantedPos.X + (idealDistance * shiftedDirection.X), wantedPos.Y + (idealDistance * shiftedDirection.Y), wantedPos.Z + (idealDistance * shiftedDirection.Z));

                var carNode = new OutputArgument();

                if (Native.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE, randomStart.X, randomStart.Y, randomStart.Z, carNode, 1,  3.0f, 0f))
                {

                    var nodePos = carNode.GetResult<Vector3>();

                    // Distance is measured from the ped, not from the projected point. A node
                    // found far from randomStart can still pass if it lies near the ped.
                    var Dist = Native.Call<float>(Hash.GET_DISTANCE_BETWEEN_COORDS, nodePos.X, nodePos.Y, nodePos.Z, wantedPos.X, wantedPos.Y, wantedPos.Z);


                    if (Dist < maxDistance)
                    {
                        node = nodePos;
                        return true;
                    }
                }

                ctr++;
            }

            node = Vector3.Zero;
            return false;
        }

        /// <summary>
        /// Set by Setup_SmokeProof. It is a byte offset into a CPed, and its bit 0 is the flag
        /// toggled below.
        /// </summary>
        public static int Smokeproof_offset = -1;

        public static unsafe void SetPedSmokeProof(GTA.Ped ped, bool set)
        {
            // Only bit 0 of the target byte changes. 0xFE clears it and leaves bits 1 to 7 as they
            // were.
            var a = (byte*)ped.MemoryAddress;

            a += Smokeproof_offset;
            if (set)
            {
                *a |= 1;
            }
            else
            {
                *a &= 0xFE;
            }
        }

        /// <summary>
        /// Fills the population, decision-maker and relationship delegates, the ped, vehicle and
        /// wanted offsets, the spike offset and the siren locations. It applies fixed adjustments
        /// to each match: some results are a delegate at the match, some an int read a few bytes
        /// in, and some an address computed from it.
        /// </summary>
        private static unsafe void Setup_Patterns()
        {
            RemovePedFromPopulationCount = Marshal.GetDelegateForFunctionPointer<PtrDelegate>(FindPattern("40 53 48 83 EC 20 48 8B 41 20 41 B0 01 BA"));
            AddPedToPopulationCount = Marshal.GetDelegateForFunctionPointer<PtrDelegate>(FindPattern("48 8B 41 20 44 8B 81 ?? ?? ?? ?? 33 D2 44 0F B7 48"));
            ResetDecisionMaker = Marshal.GetDelegateForFunctionPointer<PtrDelegate>(FindPattern("F6 81 ?? ?? ?? ?? ?? 74 07 BA ?? ?? ?? ??"));
            // The routine starts 13 bytes before the matched bytes, so the delegate is built from
            // the match minus 13.
            ResetRelationshipGroup = Marshal.GetDelegateForFunctionPointer<PtrDelegate>(FindPattern("48 8B 89 ?? ?? ?? ?? F6 81 ?? ?? ?? ?? ?? 0F 85 ?? ?? ?? ?? 8B 81 ?? ?? ?? ?? C1 E0 0B") - 13);
            GetHandleFromAddress = Marshal.GetDelegateForFunctionPointer<GetEntityHandle>(FindPattern("48 89 5C 24 08 48 89 74 24 10 57 48 83 EC 20 8B 15 ?? ?? ?? ?? 48 8B F9 48 83 C1 10 33 DB"));

            CPed_PedType = *(int*)(FindPattern("31 83 ?? ?? ?? ?? 8B 83 ?? ?? ?? ?? C1 E0 0B C1 F8 19 83 F8 1D 77 0A") + 8);
            CPed_PedIntelligence = *(int*)(FindPattern("48 8D 8B ?? ?? ?? ?? FF 50 38 48 8B 87 ?? ?? ?? ?? C7 80") + 13);

            var spawnpointsCall = FindPattern("48 8B F9 48 8D 54 24 ?? 48 8B CE E8");
            // The call instruction's opcode is at byte 11 and its relative target at byte 12. The
            // callee is match + 16 (the end of the call) + displacement.
            getSpawnpoints = Marshal.GetDelegateForFunctionPointer<GetSpawnpoints>(spawnpointsCall + *(int*)(spawnpointsCall + 12) + 16);

            spikeFlagsOffset = *(int*)(FindPattern("41 31 80 ?? ?? ?? ?? FF C2 48 83 C1 08") + 3);

            applySirenLoc = FindPattern("40 53 48 83 ec 20 48 8b d9 89 51 08");
            audioEntityLoc = FindPattern("e8 ?? ?? ?? ?? 48 8b ?? ?? ?? ?? ?? 48 85 ?? 74 0b 44 8a ?? 40 8a");

            CPlayerInfo_Wanted = *(int*)(FindPattern("48 85 FF 74 3F 48 8B CF E8") + 27);
            CWanted_1 = FindPattern("45 84 C9 74 32 8B 41 ?? 85 C0 74 2B");
            CWanted_2 = FindPattern("F6 87 ?? ?? 00 00 02 44 8B ?? ?? ?? ?? ?? 75 0E");

            // The offset stored at byte 22 of the match is moved 8 bytes further before it is
            // stored.
            CVehicle_VehicleFlags = *(int*)(FindPattern("3C 03 0F 85 ?? ?? ?? ?? 48 8B 41 20 48 8B 88") + 22) + 8;
            CVehicle_VehicleModelFlags = *(int*)(FindPattern("48 85 C0 74 3C 8B 80 ?? ?? ?? ?? C1 E8 0F") + 7);
        }

        internal static PtrDelegate RemovePedFromPopulationCount = null;
        internal static PtrDelegate AddPedToPopulationCount = null;
        internal static PtrDelegate ResetDecisionMaker = null;
        internal static PtrDelegate ResetRelationshipGroup = null;
        internal static GetEntityHandle GetHandleFromAddress = null;

        internal static int CPed_PedType = 0;
        internal static int CPed_PedIntelligence = 0;

        internal static int CPlayerInfo_Wanted = 0;
        internal static IntPtr CWanted_1;

        internal static IntPtr CWanted_2;

        internal static int CVehicle_VehicleFlags = 0, CVehicle_VehicleModelFlags = 0;

        /// <summary>
        /// Reads a single byte at a fixed offset from the ped's address, with no pattern lookup.
        /// </summary>
        public static unsafe byte GetPedGroup(GTA.Ped ped)
        {
            return (byte)(*(byte*)(ped.MemoryAddress + 0x1620));
        }

        /// <summary>
        /// Setup_Patterns must come first. It fills applySirenLoc and the population delegates,
        /// which are not touched by the two later setups. The booleans from Setup_DispatchHelp and
        /// Setup_SmokeProof are not kept.
        /// </summary>
        internal static void Initialize()
        {
            Setup_Patterns();
            Setup_DispatchHelp();
            Setup_SmokeProof();
        }

        /// <summary>
        /// Compares data against the pattern byte by byte, with zero pattern bytes acting as
        /// wildcards. A literal 00 byte in the pattern therefore matches anything. At least
        /// bytesPattern.Length bytes must be readable at data.
        /// </summary>
        unsafe internal static bool bv(byte* data, byte[] bytesPattern)
        {
            for (var i = 0; i < bytesPattern.Length; i++)
            {
                if (bytesPattern[i] != 0 && data[i] != bytesPattern[i]) //Assuming pattern will allocate slots for wildcards otherwise this will return incorrect location
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Four-byte path node id with the region in the low half and the node index in the high
        /// half.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 4)]
        unsafe struct CPathNodeId
        {
            [FieldOffset(0)] public ushort RegionIndex;
            [FieldOffset(2)] public ushort NodeIndex;

            public uint GetIdForNativeInterface()
            {
                // Packs node over region and adds one. Region 3 with node 5 gives 0x00050003 + 1 =
                // 0x00050004.
                return (((uint)NodeIndex << 16) | RegionIndex) + 1u;
            }

            public CPathNodeId(ushort r, ushort n)
            {
                RegionIndex = r; NodeIndex = n;
            }

            /// <summary>
            /// Splits a raw 32-bit value directly, low 16 bits as region and high 16 bits as node,
            /// with no offset applied.
            /// </summary>
            public static implicit operator CPathNodeId(uint i) => new CPathNodeId((ushort)(i & 0xFFFFu), (ushort)(i >> 16));

            /// <summary>
            /// Both halves at 0xFFFF, which GetNode rejects because 0xFFFF is not below 1024.
            /// </summary>
            public static CPathNodeId Invalid => new CPathNodeId { RegionIndex = 0xFFFF, NodeIndex = 0xFFFF, };
        }

        [StructLayout(LayoutKind.Explicit)]
        unsafe partial struct CPathFind
        {
            [FieldOffset(0x1640)] private readonly CPathRegion* regionsArrayStart;

            private static CPathFind* instance;

            /// <summary>
            /// Returns null unless the region index is under 1024 and the node index is below that
            /// region's NodesCount. Callers must check for null before dereferencing.
            /// </summary>
            public CPathNode* GetNode(CPathNodeId id)
            {
                if (id.RegionIndex < 1024)
                {
                    var region = GetRegion(id.RegionIndex);
                    if (id.NodeIndex < region->NodesCount)
                    {
                        return region->GetNode(id.NodeIndex);
                    }
                }

                return null;
            }
        }

        [StructLayout(LayoutKind.Explicit)]
        unsafe partial struct CPathRegion
        {
            /// <summary>
            /// Raw pointers into game memory. GetNodes and GetLinks hand them out as they are.
            /// </summary>
            [FieldOffset(16)] private readonly CPathNode* nodes;
            [FieldOffset(24)] public uint NodesCount;
            [FieldOffset(28)] public uint VehicleNodesCount;
            [FieldOffset(32)] public uint PedNodesCount;
            [FieldOffset(40)] private readonly CPathNodeLink* links;
            [FieldOffset(48)] public uint LinksCount;

            public CPathNode* GetNodes()
            {
                return nodes;
            }

            public CPathNodeLink* GetLinks()
            {
                return links;
            }

            /// <summary>
            /// A node's links are a contiguous run in the region's link array, starting at
            /// LinkIndex and spanning GetLinkCount entries. The result holds one pointer per link
            /// in that order, and an empty array when the count is 0.
            /// </summary>
            public CPathNodeLink*[] GetLinksForNode(CPathNode* node)
            {
                var count = node->GetLinkCount();
                var result = new CPathNodeLink*[count];
                var outIndex = 0;
                for (uint i = node->LinkIndex; i < node->LinkIndex + count; ++i)
                {
                    var l = GetLink(i);
                    result[outIndex] = l;
                    ++outIndex;
                }

                return result;
            }
        }

        /// <summary>
        /// Forty-byte node record read in place from game memory. Positions are fixed-point and
        /// counts are packed into bit fields.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        unsafe struct CPathNode
        {
            [FieldOffset(16)] public CPathNodeId Id;
            [FieldOffset(20)] public uint StreetNameHash;
            [FieldOffset(26)] public ushort LinkIndex;
            [FieldOffset(28)] internal short PosX;
            [FieldOffset(30)] internal short PosY;
            [FieldOffset(32)] internal byte Flags0;
            [FieldOffset(32)] internal byte Flags1;
            [FieldOffset(34)] internal short PosZ;
            [FieldOffset(36)] internal byte Flags2;
            [FieldOffset(37)] internal byte LinkCountFlags;
            [FieldOffset(38)] internal byte Flags3;
            [FieldOffset(39)] internal byte Density;

            public Vector3 GetPosition()
            {
                // X and Y are in quarter units and Z in 1/32 units. For example, PosX 400 gives
                // 100.0 and PosZ 3200 gives 100.0.
                return new Vector3(
                    PosX * 0.25f,
                    PosY * 0.25f,
                    PosZ * 0.03125f);
            }

            public uint GetDensity()
            {
                // Only the low four bits hold the density, giving 0 to 15.
                return (this.Density & 0x0Fu);
            }

            public uint GetLinkCount()
            {
                // The upper five bits of LinkCountFlags are the link count and the lower three the
                // type. For example, 0x1A gives a count of 3 and a type of 2.
                return (uint)(this.LinkCountFlags >> 3);
            }

            public uint GetLinkType()
            {
                return this.LinkCountFlags & 7u;
            }

            /// <summary>
            /// Bit 0 and bit 7 of Flags2 are independent flags. The setters below change only their
            /// own bit.
            /// </summary>
            public bool IsGpsDisabled()
            {
                return (Flags2 & 1) != 0;
            }

            public bool IsVehicleSpawnDisabled()
            {
                return (Flags2 & 128) != 0;
            }

            public void SetIsGpsDisabled(bool set)
            {
                if (set)
                {
                    this.Flags2 |= 1;
                }
                else
                {
                    this.Flags2 &= 0xFE;
                }
            }

            public void SetIsVehicleSpawnDisabled(bool set)
            {
                if (set)
                {
                    this.Flags2 |= 128;
                }
                else
                {
                    this.Flags2 &= 0x7F;
                }
            }
        }

        /// <summary>
        /// The Size of 104 reserves room past the 40 bytes declared here, which matches what the
        /// native routine works with.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 104)]
        unsafe struct CRoadBlockSpawnData
        {
            public uint firstNodeId;
            public uint secondNodeId;
            fixed byte padding_8[8];
            public Vec3 position;
            public Vec2 direction;
        }

        /// <summary>
        /// Layout passed by pointer to the FindSpawnPointInDirection delegate. Position and
        /// direction are four-float blocks at fixed offsets.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 76)]
        unsafe struct FindSpawnPointData
        {
            [FieldOffset(0)]
            public CPathNodeId unkNodeId1;
            [FieldOffset(4)]
            public CPathNodeId unkNodeId2;
            [FieldOffset(8)]
            public int field_8;
            [FieldOffset(12)]
            public int field_C;
            [FieldOffset(16)]
            public fixed float position[4];
            [FieldOffset(32)]
            public fixed float direction[4];
            [FieldOffset(48)]
            public float minRange;
            [FieldOffset(52)]
            public float maxRange;
            [FieldOffset(56)]
            public uint field_38;
            [FieldOffset(60)]
            public uint field_3C;
            [FieldOffset(64)]
            public uint field_40;
            [FieldOffset(68)]
            public uint field_44;
            [FieldOffset(72)]
            public uint field_48;
        }

        /// <summary>
        /// Passed by ref to the auxiliary module, so field order and the 88-byte size must stay
        /// exactly as declared. The colour bytes are in B, G, R, A order, and each bool is
        /// marshalled as one byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 88)]
        public struct SearchLightInfo
        {
            public float length;
            public float offset;

            public byte colorB;
            public byte colorG;
            public byte colorR;
            public byte colorA;

            public float falloffScale;
            public float falloffExp;
            public float innerAngle;
            public float outerAngle;

            public float globalIntensity;
            public float lightIntensityScale;
            public float volumeIntensityScale;
            public float volumeSizeScale;

            public byte outerVolumeColorB;
            public byte outerVolumeColorG;
            public byte outerVolumeColorR;
            public byte outerVolumeColorA;
            public float outerVolumeIntensity;
            public float outerVolumeFallOffExponent;

            [MarshalAs(UnmanagedType.U1)]
            public bool enable;
            [MarshalAs(UnmanagedType.U1)]
            public bool specular;
            [MarshalAs(UnmanagedType.U1)]
            public bool shadow;
            [MarshalAs(UnmanagedType.U1)]
            public bool volume;

            public float lightFadeDist;
            public float coronaIntensity;
            public float coronaIntensityFar;
            public float coronaOffset;
            public float coronaSize;
            public float coronaSizeFar;
            public float coronaZBias;
        }

        /// <summary>
        /// The kind passed to ReleaseStructure alongside a pointer to free.
        /// </summary>
        enum AuxStructureType
        {
            GENERIC,
            ROADBLOCK
        }

        /// <summary>
        /// Peds and Vehicles hold four ints each and Objects five. The num fields count how many of
        /// those slots are used.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 96)]
        private unsafe struct AuxRoadblockData
        {
            public byte isSpikeStrip;
            public byte numPeds, numVehs, numObjs;
            public fixed int Peds[16 / 4];
            public fixed int Vehicles[16 / 4];
            public fixed int Objects[20 / 4];
            public int Target;
            public float DistanceToTarget;
            public Vec3 CenterPosition;
            public fixed float SpawnPoints[24];
            public int VehicleSetHash;
        }

        /// <summary>
        /// Four 32-bit fields filled through the pointer given to GetNextDispatchEntity.
        /// </summary>
        private struct DispatchEntity
        {
            public int Handle;
            public int DispatchType;
            public int VehicleHandle;
            public int TagHash;
        }

        [StructLayout(LayoutKind.Sequential, Size = 8)]
        struct Vec2 { public float X, Y; }

        /// <summary>
        /// Padded to 16 bytes so each vector occupies the four-float slot the native structures
        /// expect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 16)]
        struct Vec3 { public float X, Y, Z, padding; }

        private delegate bool ApplySirenDelegate(IntPtr sirenAddr, uint sirenHash);

        private unsafe delegate bool GetSpawnpoints(CRoadBlockSpawnData* spawnData, Vec3* sixSpawnpoints);

        private delegate float GetMinRadius_delegate(IntPtr SpawnHelper);

        private delegate IntPtr GetSpawnHelper_delegate(IntPtr SpawnHelpers, IntPtr WantedIncident);

        /// <summary>
        /// The return is marshalled as a one-byte bool rather than the default four-byte Win32
        /// BOOL.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        private unsafe delegate bool CPathFind_FindSpawnPointInDirection_Delegate(
            IntPtr pathFind, FindSpawnPointData* data, CPathNodeId* outNodes);

        private unsafe delegate CPathNodeId* GetCarSpawnPoints_delegate(IntPtr SpawnHelper);

        /// <summary>
        /// Eight-byte link entry whose first four bytes are the target node id. GetLinksForNode
        /// returns pointers to these entries.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 8)]
        struct CPathNodeLink
        {
            [FieldOffset(0)] public CPathNodeId NodeId;
            [FieldOffset(4)] internal byte unk4;
            [FieldOffset(5)] internal byte unk5;
            [FieldOffset(6)] internal ushort unk6;
        }

        /// <summary>
        /// Signature shared by the population, decision-maker and relationship routines, each
        /// taking only a native address.
        /// </summary>
        internal delegate void PtrDelegate(IntPtr ptr);
        internal delegate int GetEntityHandle(IntPtr ptr);

        #endregion Functions
    }
}
