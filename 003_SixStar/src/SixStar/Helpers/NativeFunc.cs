using GTA;
using GTA.Math;
using GTA.Native;

using SixStar.Helpers;

namespace SixStar.Helpers
{
    public static class NativeFunc
    {
        /// <summary>
        /// Pointer to NATIVE_GET_NUMBER_OF_RESOURCES_ASSIGNED_TO_WANTED_LVL
        /// </summary>
        /// <param name="dispatchType"></param>
        /// <returns></returns>
        public static int GetNumberOfResourcesAssignedToWantedLvl(DispatchType dispatchType)
        {
            // The enum is passed as its underlying int.
            return Native.Call<int>((Hash)0xEB4A0C2D56441717, (int)dispatchType);
        }

        /// <summary>
        /// Returns true if there is a scenario inside the search area.
        /// </summary>
        public static bool DoesScenarioExistInArea(Vector3 vSearchArea, float fRadius, bool bUnoccupied)
        {
            return Native.Call<bool>((Hash)0x5A59271FFADD33C1, vSearchArea.X, vSearchArea.Y, vSearchArea.Z, fRadius, bUnoccupied);
        }
        /// <summary>
        /// Returns true if a sphere with the given parameters is visible to the player, not obstructed by
        /// objects.
        /// </summary>
        public static bool IsSphereVisibleToPlayer(Vector3 vCenter, float fRadius)
        {
            return Native.Call<bool>((Hash)0xE33D59DA70B58FDF, vCenter.X, vCenter.Y, vCenter.Z, fRadius);
        }

        /// <summary>
        /// Returns true if the area occupied by the box given is intersecting entities of type 2, 3 or 4
        /// Marked as a mission entity.
        ///
        /// This function is useful when checking that there's enough space to put a vehicle if you're going to
        /// delete any existing ones.
        /// </summary>
        public static bool IsAreaOccupiedByMissionEntity(Vector3 vOrigin, float fDim)
        {
            // fDim is passed for all three box sizes, so the tested area is a cube around vOrigin.
            return Native.Call<bool>((Hash)0xE54E209C35FFA18D, vOrigin.X, vOrigin.Y, vOrigin.Z, fDim, fDim, fDim, 0);
        }

        /// <summary>
        /// Pointer to NATIVE_ALERT_GROUP_PEDS_IN_AREA_OF_TARGET
        /// </summary>
        public static void AlertGroupPedsInAreaOfTarget(RelationshipGroup group, Ped target, Vector3 center, float radius)
        {
            // The native takes the target first and the relationship group last, unlike the order
            // of this method's parameters.
            Native.Call((Hash)0xAD27D957598E49E9, target, center.X, center.Y, center.Z, radius, group);
        }

        public static int AddSpeedZone(Vector3 position, float radius, float speed, bool affectsMissionVehs = false)
        {
            // The returned id is the only handle for RemoveSpeedZone. Mission vehicles are not
            // slowed unless affectsMissionVehs is true.
            return Native.Call<int>((Hash)0x2CE544C68FB812A0, position.X, position.Y, position.Z, radius, speed, affectsMissionVehs);
        }

        public static void RemoveSpeedZone(int id)
        {
            // id must be a value returned by AddSpeedZone.
            Native.Call((Hash)0x1033371FC8E842A7, id);
        }

    }


}
