using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using SixStar.Objects;

namespace SixStar
{
    public static partial class Memory
    {
        /// <summary>
        /// Searches the game's code for an IDA-style pattern ("48 8B ?? ..."; ?? and ? are
        /// wildcards). IntPtr.Zero when it is not found.
        /// </summary>
        public static IntPtr FindPattern(string pattern)
        {
            IntPtr result = Game.FindPattern(pattern);
            if (result == IntPtr.Zero)
                Log.Write(Log.Level.WARN, nameof(FindPattern), $"Pattern not found: {pattern}");
            return result;
        }

        /// <summary>
        /// The entity's model hash read straight from its archetype, without calling a native, so
        /// it can be asked from inside a native hook. 0 for a missing entity.
        /// </summary>
        public static unsafe int DirectlyGetEntityModel(Entity entity)
        {
            if (entity == null)
                return 0;

            IntPtr address = entity.MemoryAddress;
            if (address == IntPtr.Zero)
                return 0;

            // The archetype (model info) pointer sits at 0x20 in the entity, its name hash at 0x18.
            IntPtr archetype = *(IntPtr*)(address + 0x20);
            if (archetype == IntPtr.Zero)
                return entity.Model.Hash;

            return *(int*)(archetype + 0x18);
        }

        /// <summary>
        /// Takes the next roadblock the game dispatched from the auxiliary plugin's queue and hands
        /// the plugin's structure back. False when the queue is empty. VehicleSetName is the
        /// registered vehicle set the roadblock was built from, or null when the set is not one of
        /// the mod's.
        /// </summary>
        public static unsafe bool GetNextRoadblock(out DispatchRoadblock roadblock)
        {
            roadblock = default;

            AuxRoadblockData* data = GetNextRoadblock();
            if (data == null)
                return false;

            try
            {
                var peds = new List<Ped>(data->numPeds);
                for (int i = 0; i < Math.Min((int)data->numPeds, 4); i++)
                {
                    if (Entity.FromHandle(data->Peds[i]) is Ped ped)
                        peds.Add(ped);
                }

                var vehicles = new List<Vehicle>(data->numVehs);
                for (int i = 0; i < Math.Min((int)data->numVehs, 4); i++)
                {
                    if (Entity.FromHandle(data->Vehicles[i]) is Vehicle vehicle)
                        vehicles.Add(vehicle);
                }

                var props = new List<Prop>(data->numObjs);
                for (int i = 0; i < Math.Min((int)data->numObjs, 5); i++)
                {
                    if (Entity.FromHandle(data->Objects[i]) is Prop prop)
                        props.Add(prop);
                }

                var spawnPoints = new Vector3[6];
                for (int i = 0; i < spawnPoints.Length; i++)
                {
                    spawnPoints[i] = new Vector3(data->SpawnPoints[i * 4], data->SpawnPoints[i * 4 + 1], data->SpawnPoints[i * 4 + 2]);
                }

                roadblock.IsSpikeStrip = data->isSpikeStrip != 0;
                roadblock.Peds = peds.ToArray();
                roadblock.Vehicles = vehicles.ToArray();
                roadblock.Props = props.ToArray();
                roadblock.Target = Entity.FromHandle(data->Target) as Ped;
                roadblock.DistanceToTarget = data->DistanceToTarget;
                roadblock.Position = new Vector3(data->CenterPosition.X, data->CenterPosition.Y, data->CenterPosition.Z);
                roadblock.SpawnPoints = spawnPoints;
                roadblock.VehicleSetName = VehicleSetController.CurrentController?.GetVehicleSetNameFromHash(data->VehicleSetHash);
            }
            finally
            {
                ReleaseStructure(data, AuxStructureType.ROADBLOCK);
            }

            return true;
        }

        /// <summary>
        /// Takes the next entity the game's dispatch spawned from the auxiliary plugin's queue,
        /// skipping those already gone. False when the queue is empty. The tag is the registered
        /// vehicle set (dispatch group) it came from, or null when the set is not one of the mod's.
        /// </summary>
        public static unsafe bool GetNextDispatchSpawnedEntity(out DispatchType type, out Entity entity, out string tag)
        {
            DispatchEntity next;
            do
            {
                if (!GetNextDispatchEntity(&next))
                {
                    type = DispatchType.DT_Invalid;
                    entity = null;
                    tag = null;
                    return false;
                }

                entity = Entity.FromHandle(next.Handle);
            }
            while (entity == null);

            type = (DispatchType)next.DispatchType;
            tag = VehicleSetController.CurrentController?.GetVehicleSetNameFromHash(next.TagHash);
            return true;
        }

        /// <summary>
        /// Puts the peds into one new ped group through the auxiliary plugin, the first ped
        /// leading. The game's groups hold at most 8 members.
        /// </summary>
        public static unsafe bool CreatePedGroup(this List<Ped> peds)
        {
            if (peds == null || peds.Count == 0)
                return false;

            IntPtr[] addresses = new IntPtr[peds.Count];
            for (int i = 0; i < peds.Count; i++)
            {
                addresses[i] = peds[i]?.MemoryAddress ?? IntPtr.Zero;
                if (addresses[i] == IntPtr.Zero)
                    return false;
            }

            fixed (IntPtr* pPeds = addresses)
            {
                return CreatePedGroup(pPeds, (uint)addresses.Length);
            }
        }

        unsafe partial struct CPathFind
        {
            /// <summary>
            /// The regions are an array of pointers that starts at regionsArrayStart; a region not
            /// loaded is null.
            /// </summary>
            public CPathRegion* GetRegion(ushort index)
            {
                fixed (CPathRegion** regions = &regionsArrayStart)
                {
                    return regions[index];
                }
            }
        }

        unsafe partial struct CPathRegion
        {
            public CPathNode* GetNode(ushort index)
            {
                return nodes + index;
            }

            public CPathNodeLink* GetLink(uint index)
            {
                return links + index;
            }
        }
    }
}
