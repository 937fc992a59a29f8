/*
 * Chooses where police vehicles spawn and where they search, for cars, aircraft, boats and
 * submarines, given a target ped and a start position. Car spawns begin at the nearest on-road
 * path node, which a table of areas can redirect to a fixed query position. Candidate points are
 * then generated by PathFinder, by random angles around the start, or by the target's move
 * direction. Most candidates must pass CanSpawnVehicleAtPosition, which rejects points close to
 * the camera that the player can see and points near mission entities. The spawn finders return
 * false and leave their out values at zero when no candidate passes.
 */
using GTA;
using GTA.Math;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SixStar.Helpers
{
    public static class Dispatch
    {
        /// <summary>
        /// Pairs an area with a replacement position, so that node lookups made from inside the
        /// area start from Override instead.
        /// </summary>
        public struct AreaOverride
        {
            public Geometry.IArea Area;
            public Vector3 Override;
        }

        /// <summary>
        /// FindDispatchNodeFromPosition scans these entries and uses the first one containing the
        /// query position. Angled areas take start, end and a width, while box areas take only two
        /// corners. Several box entries share one Override, so different areas can lead to the same
        /// node. The set is public and mutable, so any change to it affects every later lookup.
        /// </summary>
        public static HashSet<AreaOverride> LocationForNearestCarNodeOverrides = new()
        {
            new AreaOverride
            {
                Area = new Geometry.AngledArea()
                {
                    Start = new Vector3(-400.4f, -1904.8f, 47.4f),
                    End = new Vector3(-248.2f, -2032.5f, 90.0f),
                    Width = 150f
                },
                Override = new Vector3(-252f, -1824f, 28f)
            },
            new AreaOverride
            {
                Area = new Geometry.AngledArea()
                {
                    Start = new Vector3(-3432.5f, 967.6f, 1.2f),
                    End = new Vector3(-3238f, 967.6f, 14.6f),
                    Width = 75f
                },
                Override = new Vector3(-3229.3f, 967.6f, 12.2f)
            },
            new AreaOverride
            {
                Area = new Geometry.AngledArea()
                {
                    Start = new Vector3(529.2f, -3397f, 0.0f),
                    End = new Vector3(526.7f, -3021.1f, 56.0f),
                    Width = 185f
                },
                Override = new Vector3(556.7f, -3014.3f, 5.2f)
            },
            new AreaOverride
            {
                Area = new Geometry.AngledArea()
                {
                    Start = new Vector3(-110f, -615.5f, 35.4f),
                    End = new Vector3(-135.7f, -606.5999f, 61.6f),
                    Width = 150f
                },
                Override = new Vector3(-85.3f, -613.8f, 35.4f)
            },
            new AreaOverride
            {
                Area = new Geometry.AngledArea()
                {
                    Start = new Vector3(-204.4f, -571.7f, 33.7f),
                    End = new Vector3(-133f, -598.2f, 61.8f),
                    Width = 95f
                },
                Override = new Vector3(-229.8f, -580.5f, 33.6f)
            },
            new AreaOverride
            {
                Area = new Geometry.AngledArea()
                {
                    Start = new Vector3(-191.4f, -664.5f, 33.2f),
                    End = new Vector3(-179.6f, -632f, 62f),
                    Width = 85f
                },
                Override = new Vector3(-200f, -671.3f, 33f)
            },
            new AreaOverride
            {
                Area = new Geometry.AngledArea()
                {
                    Start = new Vector3(-163.7f, -93.7f, 116f),
                    End = new Vector3(-256.9f, -380f, 65.1f),
                    Width = 160f
                },
                Override = new Vector3(-221.5f, -212.2f, 48.3f)
            },
            new AreaOverride
            {
                Area = new Geometry.AngledArea()
                {
                    Start = new Vector3(-807f, 138f, 58.3f),
                    End = new Vector3(-805f, 196f, 87.2f),
                    Width = 87f
                },
                Override = new Vector3(-862.8f, 160.1f, 64.7f)
            },
            new AreaOverride
            {
                Area = new Geometry.AngledArea()
                {
                    Start = new Vector3(-1588.3f, -967f, 12.3f),
                    End = new Vector3(-1730.3f, -1142.9f, 55.0f),
                    Width = 135f
                },
                Override = new Vector3(-1634.2f, -995.7f, 12.2f)
            },
            new AreaOverride
            {
                Area = new Geometry.AngledArea()
                {
                    Start = new Vector3(-1730.3f, -1142.9f, 12.3f),
                    End = new Vector3(-1835f, -1267f, 55.0f),
                    Width = 135f
                },
                Override = new Vector3(-1738.3f, -1117.8f, 12.5f)
            },
            new AreaOverride
            {
                Area = new Geometry.AngledArea()
                {
                    Start = new Vector3(488.4f, -2120.3f, 5.9f),
                    End = new Vector3(481.1f, -2128.8f, 54.4f),
                    Width = 10f
                },
                Override = new Vector3(472f, -2116.3f, 16.7f)
            },
            new AreaOverride
            {
                Area = new Geometry.BoxArea()
                {
                    Start = new Vector3(-970.681f, -2689.634f, 26f),
                    End = new Vector3(-880.188f, -2621.037f, 120f)
                },
                Override = new Vector3(-913.58f, -2658.72f, 14.12f)
            },
            new AreaOverride
            {
                Area = new Geometry.BoxArea()
                {
                    Start = new Vector3(-957.107f, -2695.732f, 10f),
                    End = new Vector3(-892.254f, -2642.378f, 120f)
                },
                Override = new Vector3(-913.58f, -2658.72f, 14.12f)
            },
            new AreaOverride
            {
                Area = new Geometry.BoxArea()
                {
                    Start = new Vector3(-993.304f, -2654.573f, 26f),
                    End = new Vector3(-942.025f, -2627.134f, 120f)
                },
                Override = new Vector3(-945.07f, -2571.38f, 13.83f)
            },
            new AreaOverride
            {
                Area = new Geometry.BoxArea()
                {
                    Start = new Vector3(-1050.615f, -2643.902f, 26f),
                    End = new Vector3(-961.631f, -2579.878f, 120f)
                },
                Override = new Vector3(-1036.36f, -2587.29f, 14.12f)
            },
            new AreaOverride
            {
                Area = new Geometry.BoxArea()
                {
                    Start = new Vector3(3369.932f, 3633.537f, 10f),
                    End = new Vector3(3644.426f, 3828.659f, 120f)
                },
                Override = new Vector3(3419.52f, 3757.74f, 30.57f)
            },
            new AreaOverride
            {
                Area = new Geometry.BoxArea()
                {
                    Start = new Vector3(3486.320f, -4839.750f, 100f),
                    End = new Vector3(3569.470f, -4544.640f, 220f)
                },
                Override = new Vector3(3517.730f, -4872.210f, 111.76f)
            },
            new AreaOverride
            {
                Area = new Geometry.BoxArea()
                {
                    Start = new Vector3(3197.170f, -4702.090f, 100f),
                    End = new Vector3(3270.660f, -4498.200f, 220f)
                },
                Override = new Vector3(3223.3f, -4704.420f, 112.86f)
            },
            new AreaOverride
            {
                Area = new Geometry.BoxArea()
                {
                    Start = new Vector3(3270.660f, -4702.090f, 100f),
                    End = new Vector3(3486.320f, -4544.640f, 220f)
                },
                Override = new Vector3(3408.070f, -4852.820f, 111.81f)
            },
            new AreaOverride
            {
                Area = new Geometry.BoxArea()
                {
                    Start = new Vector3(3228.06f, -5232.61f, 100f),
                    End = new Vector3(3354.92f, -4834.54f, 220f)
                },
                Override = new Vector3(3408.070f, -4852.820f, 111.81f)
            },
            new AreaOverride
            {
                Area = new Geometry.BoxArea()
                {
                    Start = new Vector3(3196.28f, -5227.06f, 100f),
                    End = new Vector3(3228.06f, -4834.54f, 220f)
                },
                Override = new Vector3(3200.54f, -4833.9f, 111.82f)
            },
        };

        /// <summary>
        /// Tests only the X and Y of the position against the 2D boxes in WaterZoneOverrides and
        /// returns true on the first hit. FindSpawnPointForBoat uses the result to drop its turn
        /// offset and cap its minimum distance.
        /// </summary>
        public static bool IsInsideWaterZoneOverride(Vector2 vPosition)
        {
            foreach (var area in WaterZoneOverrides)
            {
                if (area.IsPointInArea(vPosition))
                {
                    Log.Write(Log.Level.VERBOSE, nameof(IsInsideWaterZoneOverride), $"Inside water override!");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The break means at most one override applies, taken from whichever matching entry the
        /// set yields first. The node search then runs from the replaced or the original position.
        /// </summary>
        public static PathNode FindDispatchNodeFromPosition(Vector3 vPosition, float fMaxRange = 10000)
        {
            foreach (var entry in LocationForNearestCarNodeOverrides)
            {
                if (entry.Area.IsPointInArea(vPosition))
                {
                    vPosition = entry.Override;
                    Log.Write(Log.Level.VERBOSE, "GetNearestVehicleNode", $"Inside location override!");
                    break;
                }
            }
            // The filter discards nodes flagged OffRoad, so dispatch always starts on a road node
            // within fMaxRange. Callers treat null as no node found.
            return PathFind.GetClosestVehicleNode(vPosition, fMaxRange,
                x => !x.HasFlag(VehiclePathNodePropertyFlags.OffRoad)
            );
        }

        /// <summary>
        /// For a ped in a vehicle, the vehicle's vectors are used instead of the ped's, since the
        /// vehicle is what moves.
        /// </summary>
        public static Vector3 GetMoveDirectionForPed(Ped pTarget)
        {
            Entity p = (Entity)pTarget;
            if (pTarget.IsInVehicle())
            {
                p = pTarget.CurrentVehicle;
            }
            Vector3 vDirection = p.ForwardVector;
            Vector3 vTarget = p.Velocity.Normalized;
            // Averages the facing with the direction of travel. For example, facing (0,1,0) while
            // sliding along (1,0,0) gives (1,1,0), normalized to about (0.707,0.707,0).
            return (vDirection + vTarget).Normalized;
        }

        /// <summary>
        /// Returns false if either check fails. bIgnoreViewportCheck skips only the camera test;
        /// the mission-entity test always runs.
        /// </summary>
        public static bool CanSpawnVehicleAtPosition(Vector3 vPosition, bool bIgnoreViewportCheck = false)
        {
            if (!bIgnoreViewportCheck)
            {
                // A point is rejected only when it is both within 125 units of the gameplay camera
                // and has a visible 5-unit sphere. A visible point 200 units away still passes.
                if (GameplayCamera.Position.DistanceTo(vPosition) < 125f && NativeFunc.IsSphereVisibleToPlayer(vPosition, 5f))
                {
                    return false;
                }
            }

            // Prevents vehicle spawns near areas occupied by mission entities
            if (NativeFunc.IsAreaOccupiedByMissionEntity(vPosition, 5f))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Decides whether a car may be placed ahead of a moving target, and whether it should be
        /// set on the roadside. Every false return leaves bPulledOver false, so the flag only
        /// matters when the method returns true.
        /// </summary>
        public static bool CanSpawnVehicleInFront(Ped pTarget, out bool bPulledOver)
        {
            bPulledOver = false;

            if (!pTarget.IsInVehicle()) return false;
            // A target that is on foot or moving slower than 10 never gets a spawn in front.
            if (pTarget.Speed < 10) return false;

            // Requires a vehicle node within 20 units of the target, i.e. the target must be on or
            // near a road.
            PathNode node = PathFind.GetClosestVehicleNode(pTarget.Position, 20f);
            if (node == null) return false;

            bPulledOver = true;
            // A node flagged RestrictedArea is treated as a dead end here, and it can never
            // produce a pulled-over spawn.
            bool bDeadEnd = node.GetVehicleNodePropertyFlags().HasFlag(VehiclePathNodePropertyFlags.RestrictedArea);
            if (bDeadEnd)
            {
                bPulledOver = false;
            }

            // > 25% Chance to avoid pulled over vehicle
            if (bPulledOver && RandomNumber.GetFloat(0.0, 1.0) > 0.25f)
            {
                // When the draw exceeds 0.25, the roadside placement is dropped and the method
                // falls into the cancel checks below.
                bPulledOver = false;
            }

            // 50% Chance to cancel, if coming from a dead end straight on
            if (!bPulledOver)
            {
                // Without roadside placement, the draw must be at most 0.5 from a dead-end node or
                // at most 0.25 otherwise, or the spawn is cancelled.
                if (bDeadEnd)
                {
                    if (RandomNumber.GetFloat(0.0, 1.0) > 0.5f)
                    {
                        return false;
                    }
                }
                // 25% Chance to cancel, if coming from behind
                else if (RandomNumber.GetFloat(0.0, 1.0) > 0.25f)
                {
                    return false;
                }
            }

            // Reaching here with bPulledOver true means the node was not restricted and the first
            // draw was at most 0.25.
            return true;
        }

        /// <summary>
        /// Scores up to iMaxSpawnPointsToSearch candidate nodes reached from the dispatch node in
        /// evenly spaced directions, then returns the matrix of the best candidate that passes
        /// CanSpawnVehicleAtPosition. The same randomly chosen distance is used for every
        /// direction.
        /// </summary>
        public static bool FindSpawnPointForAutomobile(Ped pTarget, Vector3 vStartPosition, float fMinDistance, float fMaxDistance, out Matrix mSpawnMatrix, int iMaxSpawnPointsToSearch = 16)
        {
            // Callers get Matrix.Zero whenever the method returns false.
            mSpawnMatrix = Matrix.Zero;
            Vector3 vPedPosition = pTarget.Position;

            // Find a valid podispatchnode
            PathNode node = FindDispatchNodeFromPosition(new Vector3(vStartPosition.X, vStartPosition.Y, vPedPosition.Z), fMaxDistance);
            // The lookup used the start position's X and Y with the target's Z, so a start point
            // taken from a map or search area still snaps near the target's height.
            if (node == null)
            {
                Log.Write(Log.Level.VERBOSE, nameof(FindSpawnPointForAutomobile), $"No valid dispatch node was found...");
                return false;
            }
            Vector3 vNodePosition = node.Position;

            // Random distance from the podispatchnode
            float fSelectedDistance = RandomNumber.Get(fMinDistance, fMaxDistance);
            // Keyed by node because different directions can arrive at the same node; each node
            // keeps one entry.
            Dictionary<PathNode, PathFinder.SpawnPoint> possibleSpawnPoints = new(iMaxSpawnPointsToSearch);
            Log.Write(Log.Level.VERBOSE, nameof(FindSpawnPointForAutomobile), $"Nearest node position: {vNodePosition} - Range: {fSelectedDistance}");

            // Get the direction the ped is facing (if he's in a vehicle, medium+ speed)
            bool isInVehicle = pTarget.IsInVehicle() && pTarget.Speed > 10;
            // Facing only affects scoring when the target drives faster than 10. Otherwise
            // fPlayerScore stays 0 for every candidate.
            Vector3 vMoveDirection = isInVehicle ? GetMoveDirectionForPed(pTarget) : Vector3.Zero;
            // Positions of usable spawned vehicles and of roadblocks are gathered here. The query
            // is deferred, so each scoring pass below re-reads the current vehicle list.
            IEnumerable<Vector3> vehiclePositions = EntityMonitor.SpawnedVehicles.Select(s => s.Value.Vehicle).Where(v => v.IsUsable()).Select(v => v.Position).Union(Roadblocks.RoadblockLocations);
            
            for (int i = 0; i < iMaxSpawnPointsToSearch; i++)
            {
                // Determine a random direction
                float fPointDirection = (360.0f * i) * 0.0174533f / iMaxSpawnPointsToSearch;
                // The angle is i/iMaxSpawnPointsToSearch of a full turn, converted to radians.
                // With 16 points, i = 4 gives 90 degrees and a direction of (1,0,0), since X uses
                // sin and Y uses cos.
                Vector3 vDirection = new()
                {
                    X = Geometry.Sin(fPointDirection),
                    Y = Geometry.Cos(fPointDirection),
                    Z = 0
                };

                // Try and find a node within that position and away from the pds and player
                if (PathFinder.FindSpawnPointInDirection(node, vDirection, fSelectedDistance, out PathFinder.SpawnPoint pSpawnPoint))
                {
                    Vector3 vPoint = pSpawnPoint.Node.Position;
                    float fDistanceScore = 0.0f;
                    float fPlayerScore = 0.0f;
                    float fRandomScore = 0.0f;

                    // Closest distance from PDS
                    float fMaxPDSDistance = 2 * fSelectedDistance;
                    // Distance to the nearest vehicle or roadblock, clamped to
                    // 0..2·fSelectedDistance and scaled to 0..1. With a distance of 200 and the
                    // nearest vehicle 100 away, the score is 100/400 = 0.25. With nothing to
                    // measure against, the score is 1.
                    fDistanceScore = Math.Max(Math.Min(vehiclePositions.Any() ? vehiclePositions.Min(p => p.DistanceTo(vPoint)) : fMaxPDSDistance, fMaxPDSDistance), 0.0f) / fMaxPDSDistance;

                    // Best direction relative to player direction
                    if (isInVehicle)
                    {
                        vDirection = vPoint - vPedPosition;
                        // Maps the dot product from -1..1 to 0..1. A point straight ahead of the
                        // target's travel scores 1, one to the side 0.5, and one directly behind
                        // 0.
                        fPlayerScore = (Vector3.Dot(vDirection.Normalized, vMoveDirection) + 1.0f) / 2.0f;
                    }

                    // A random portion of the score
                    fRandomScore = RandomNumber.GetFloat(0.0, 1.0);

                    // The weights cap the total at 5.0, and spreading out from other units counts
                    // most. For example, 0.25·2.5 + 1·1.5 + 0.4·1 = 2.525.
                    float fFinalScore = (fDistanceScore * 2.5f) + (fPlayerScore * 1.5f) + (fRandomScore * 1.0f);
                    Log.Write(Log.Level.VERBOSE, nameof(FindSpawnPointForAutomobile), $"Position: {vPoint}; Distance score: {fDistanceScore}; Direction score: {fPlayerScore}; Random score: {fRandomScore}");

                    float fExistingScore = possibleSpawnPoints.ContainsKey(pSpawnPoint.Node) ? possibleSpawnPoints[pSpawnPoint.Node].Score : float.MinValue;
                    // When a node is reached again from another direction, it keeps the higher of
                    // its two scores.
                    pSpawnPoint.Score = Math.Max(fFinalScore, fExistingScore);
                    possibleSpawnPoints[pSpawnPoint.Node] = pSpawnPoint;
                }
            }

            if (possibleSpawnPoints.Count == 0)
            {
                Log.Write(Log.Level.VERBOSE, nameof(FindSpawnPointForAutomobile), $"No spawn points were found...");
                return false;
            }
            else
            {
                Log.Write(Log.Level.VERBOSE, nameof(FindSpawnPointForAutomobile), $"Found {possibleSpawnPoints.Count} distinct spawn points...");
            }

            PathFinder.SpawnPoint? pBestSpawnPoint = null;
            foreach (var point in possibleSpawnPoints.Values)
            {
                // Only a point scoring above the current best is tested for visibility. Each
                // spawnable point that beats the best replaces it, so the result is the
                // highest-scoring spawnable point whatever order the dictionary yields.
                if (pBestSpawnPoint == null || point.Score > pBestSpawnPoint?.Score)
                {
                    // Check if the player can still see the position
                    if (CanSpawnVehicleAtPosition(point.Matrix.GetPosition()))
                    {
                        pBestSpawnPoint = point;
                    }
                }
            }

            // Null here means every distinct candidate failed CanSpawnVehicleAtPosition.
            if (pBestSpawnPoint == null)
            {
                Log.Write(Log.Level.VERBOSE, nameof(FindSpawnPointForAutomobile), $"All positions are occupied or in view of player!");
                return false;
            }

            PathFinder.SpawnPoint pSelectedSpawnPoint = pBestSpawnPoint.Value;
            mSpawnMatrix = pSelectedSpawnPoint.Matrix;
            Log.Write(Log.Level.VERBOSE, nameof(FindSpawnPointForAutomobile), $"Best Position: {pSelectedSpawnPoint.Node.Position}");
            Log.Write(Log.Level.VERBOSE, nameof(FindSpawnPointForAutomobile), $"Final Position: {mSpawnMatrix.GetPosition()}");

            return true;
        }

        /// <summary>
        /// Makes one attempt at a car spawn ahead of the target along its blended move direction,
        /// usually after CanSpawnVehicleInFront has supplied bPulledOver. Any failed step returns
        /// false with Matrix.Zero.
        /// </summary>
        public static bool FindSpawnPointInFrontForAutomobile(Ped pTarget, Vector3 vStartPosition, float fMinDistance, float fMaxDistance, bool bPulledOver, out Matrix mSpawnMatrix)
        {
            mSpawnMatrix = Matrix.Zero;
            Log.Write(Log.Level.VERBOSE, nameof(FindSpawnPointInFrontForAutomobile), "Attempting to generate a spawn point in front...");

            // Store this for ground z
            Vector3 vPedPosition = pTarget.Position;

            // Find a valid podispatchnode
            PathNode node = FindDispatchNodeFromPosition(new Vector3(vStartPosition.X, vStartPosition.Y, vPedPosition.Z), fMaxDistance);
            if (node == null)
            {
                return false;
            }
            Vector3 vNodePosition = node.Position;

            // Random distance from the node position
            float fSelectedDistance = RandomNumber.Get(fMinDistance, fMaxDistance);
            Log.Write(Log.Level.VERBOSE, nameof(FindSpawnPointInFrontForAutomobile), $"Nearest node position: {vNodePosition} - Range: {fSelectedDistance}");

            // Facing direction of the target
            Vector3 vDirection = GetMoveDirectionForPed(pTarget);

            // The extra arguments change how PathFinder searches in this direction, and
            // bPulledOver is passed through unchanged. No scoring takes place, because there is
            // just one direction.
            if (!PathFinder.FindSpawnPointInDirection(node, vDirection, fSelectedDistance, out PathFinder.SpawnPoint spawnPoint, true, bPulledOver))
            {
                return false;
            }
            // ==== Direction Check is required ====
            Vector3 vSelectedNodePosition = spawnPoint.Node.Position;
            // Measured from the dispatch node to the chosen node, not from the target, so it
            // reflects which way the road path actually went.
            Vector3 vSpawnDirection = (vSelectedNodePosition - node.Position).Normalized;
            Log.Write(Log.Level.VERBOSE, nameof(FindSpawnPointInFrontForAutomobile), $"Node position: {vSelectedNodePosition}");
            float fDot = Vector3.Dot(vDirection, vSpawnDirection);
            Log.Write(Log.Level.VERBOSE, nameof(FindSpawnPointInFrontForAutomobile), $"Dot product: {fDot}");
            // Both vectors are unit length, so 0.707 is about cos 45°. A node more than roughly
            // 45° off the target's move direction is rejected.
            if (fDot < 0.707f)
            {
                return false;
            }
            mSpawnMatrix = spawnPoint.Matrix;

            // If pulled over, set the position to the best pulled over position possible
            if (bPulledOver)
            {
                // Moves the spawn to the roadside next to the chosen node, on a side picked at
                // random. The orientation from the path matrix is kept and only the position
                // changes.
                if (!World.GetPositionOnRoadside(vSelectedNodePosition, Direction.RandomLeftOrRight, out Vector3 vRoadPosition))
                {
                    return false;
                }
                mSpawnMatrix.SetPosition(vRoadPosition);
            }

            // Check if the target point is valid for creation
            if (!CanSpawnVehicleAtPosition(mSpawnMatrix.GetPosition()))
            {
                // Visibility is checked last, against the final position, since moving to the
                // roadside can shift the point.
                return false;
            }
            Log.Write(Log.Level.VERBOSE, nameof(FindSpawnPointInFrontForAutomobile), $"Final position: {mSpawnMatrix.GetPosition()}");
            return true;
        }

        /// <summary>
        /// Tries up to iMaxTries random points around vStartPosition and lifts each one clear of
        /// the terrain. It returns the first point that passes, along with a heading toward the
        /// target's reference position. A target flying fast gets an angle offset from its heading
        /// instead of a fully random angle.
        /// </summary>
        public static bool FindSpawnPointForAircraft(Ped pTarget, Vector3 vStartPosition, float fMinDistance, float fMaxDistance, float fHeight, out Vector3 vSpawnPoint, out float fSpawnHeading, bool bForPlanes = false, int iMaxTries = 5)
        {
            // pedHeading stays 0 unless the turn offset is enabled below.
            float pedHeading = 0f;
            bool bTurnOffset = false;

            //### Variables ###//
            var pedLastSpotted = pTarget != Me.Ped || !pTarget.GetConfigFlag(PedConfigFlagToggles.AllowedToControlHelicopterWithoutDriver) ? pTarget.Position : Me.LastPositionSpottedByPolice;
            // >25mps
            if (pTarget.Speed > 25f)
            {
                // In vehicle
                Vehicle pTargetVehicle = pTarget.CurrentVehicle;
                // The turn offset applies only when the target is faster than 25 and its current
                // vehicle is airborne. On foot, CurrentVehicle is null and the offset stays off.
                if (pTargetVehicle != null && pTargetVehicle.IsInAir) bTurnOffset = true;
            }
            // Converted to radians so it can be combined with the radian offsets below.
            if (bTurnOffset) pedHeading = pTarget.Heading.ToRad();
            vSpawnPoint = Vector3.Zero;

            for (int i = 0; i < iMaxTries; i++)
            {
                float fAngle = RandomNumber.GetFloat(0.0, 2.0 * Math.PI);
                // Sets a floor on the range: 400 for planes or turn-offset spawns, 250 otherwise.
                // For example, a range of 100..300 for a helicopter becomes 250..300, and 100..200
                // becomes exactly 250.
                float fDistance = bForPlanes || bTurnOffset ?
                    RandomNumber.GetFloat(Math.Max(fMinDistance, 400), Math.Max(fMaxDistance, 400)) :
                    RandomNumber.GetFloat(Math.Max(fMinDistance, 250), Math.Max(fMaxDistance, 250));

                if (bTurnOffset)
                {
                    // A player who is evading police gets the widest side offset, from π/8 to π/2.
                    bool isPlayer = pTarget == Me.Ped;
                    bool isPlayerAndFleeing = isPlayer && Me.IsEvadingPolice;
                    // For a plane chasing a target that is not a fleeing player, the offset range
                    // starts at 0, and π is added afterwards. The plane therefore appears behind
                    // the target, up to 3π/8 either side.
                    bool isPlane = bForPlanes && !isPlayerAndFleeing;
                    // In the remaining cases, the offset falls between π/8 and 3π/8 to a random
                    // side of the heading.
                    float fTurnOffset = RandomNumber.GetFloat(isPlane ? 0.0f : Math.PI / 8.0f, Math.PI / 8.0 * (isPlayerAndFleeing ? 4.0f : 3.0f));
                    fTurnOffset = RandomNumber.GetBool() ? fTurnOffset : -fTurnOffset;
                    fAngle = pedHeading + fTurnOffset;
                    fAngle = isPlane ? fAngle + Geometry.PI : fAngle;
                }
                // Angle 0 places the point at +Y from the start, and π/2 places it at -X. At 400
                // units with angle 0, the point is (X, Y+400).
                Vector3 vPoint = new()
                {
                    X = vStartPosition.X - fDistance * Geometry.Sin(fAngle),
                    Y = vStartPosition.Y + fDistance * Geometry.Cos(fAngle),
                    Z = vStartPosition.Z
                };
                // The minimum altitude relative to the start height, used if the terrain allows a
                // lower spawn.
                var playerPointZ = vPoint.Z + fHeight;

                // Get Best ground height
                float fTopZ = World.GetApproxHeightForPoint(vPoint);
                // For planes, the ground is also sampled at 1/8 and 2/8 of the way toward the
                // reference position, so a ridge just past the spawn raises the floor.
                if (bForPlanes)
                {
                    for (int j = 1; j <= 2; j++)
                    {
                        var playerCenter = Vector2.Lerp(vPoint, pedLastSpotted, 1f * j / (2f * 4f));
                        fTopZ = Math.Max(fTopZ, World.GetApproxHeightForPoint(playerCenter));
                    }
                }

                // Planes fly 150 above the highest ground sample. Other aircraft fly at least
                // max(fHeight/2, 20) above ground. Either way, the point is never below start Z +
                // fHeight. Example with fHeight 60, ground 10 and start Z 30: the non-plane height
                // is max(10+30, 90) = 90.
                vPoint.Z = bForPlanes ?
                    Math.Max(fTopZ + 150.0f, playerPointZ) :
                    Math.Max(fTopZ + Math.Max(fHeight / 2f, 20f), playerPointZ);

                if (CanSpawnVehicleAtPosition(vPoint))
                {
                    vSpawnPoint = vPoint;
                    // A turn-offset spawn is accepted right away. Otherwise, one alternative point
                    // is tried before the loop ends.
                    if (bTurnOffset) break;

                    //### Check Opposite Direction of Turn###//
                    vPoint = new()
                    {
                        X = vPoint.X - 75f * Geometry.Cos(fAngle),
                        Y = vPoint.Y - 75f * Geometry.Sin(fAngle),
                        Z = vStartPosition.Z
                    };

                    // The alternative point lies 75 units to the side of the first one, at right
                    // angles to the spawn direction. Its height is recomputed the same way.
                    playerPointZ = vPoint.Z + fHeight;

                    // Get Best ground height
                    fTopZ = World.GetApproxHeightForPoint(vPoint);
                    if (bForPlanes)
                    {
                        for (int j = 1; j <= 2; j++)
                        {
                            var playerCenter = Vector2.Lerp(vSpawnPoint, pedLastSpotted, 1f * j / (2f * 4f));
                            fTopZ = Math.Max(fTopZ, World.GetApproxHeightForPoint(playerCenter));
                        }
                    }

                    vPoint.Z = bForPlanes ?
                        Math.Max(fTopZ + 150.0f, playerPointZ) :
                        Math.Max(fTopZ + Math.Max(fHeight / 2f, 20f), playerPointZ);

                    // The alternative replaces the first point only if it is free of mission
                    // entities and not visible at any distance. The loop then ends whichever point
                    // is kept.
                    if (CanSpawnVehicleAtPosition(vPoint, true) && !NativeFunc.IsSphereVisibleToPlayer(vPoint, 5f))
                    {
                        vSpawnPoint = vPoint;
                    }
                    break;
                }
            }
            // The heading is computed even on failure, when it is measured from Vector3.Zero.
            fSpawnHeading = Geometry.GetAngleBetweenTwoPoints(vSpawnPoint, pedLastSpotted);
            return vSpawnPoint != Vector3.Zero;
        }

        // Boats
        private static readonly HashSet<Geometry.BoxArea> WaterZoneOverrides = new(2)
        {
            new Geometry.BoxArea
            {
                // Only X and Y are given, and IsInsideWaterZoneOverride tests these boxes in 2D.
                Start = new Vector2(-346.284f, -2669.817f), // Santa Maria |
                End = new Vector2(508.868f, -2221.646f),
            },
            new Geometry.BoxArea
            {
                Start = new Vector2(508.868f, -2669.817f), // | Santa Maria
                End = new Vector2(845.198f, -2428.963f), // Kortz Center
            }
        };
        /// <summary>
        /// Tries up to iMaxTries random water points around vStartPosition where the footprint of
        /// the Predator model sits at water level. The first point that also passes
        /// CanSpawnVehicleAtPosition is returned, set to the water surface height.
        /// </summary>
        public static bool FindSpawnPointForBoat(Ped pTarget, Vector3 vStartPosition, float fMinDistance, float fMaxDistance, out Vector3 vSpawnPoint, out float fSpawnHeading, int iMaxTries = 5)
        {
            vSpawnPoint = Vector3.Zero;
            float pedHeading = 0f;
            bool bTurnOffset = false;

            // Inside an override zone there is no heading offset, and the minimum distance is
            // capped at 150. For example, a range of 300..500 becomes 150..500.
            if (!IsInsideWaterZoneOverride(vStartPosition))
            {
                // Outside the zones, the offset is used only for a target in a vehicle moving
                // faster than 10.
                bTurnOffset = pTarget.IsInVehicle() && pTarget.Speed > 10f;
            }
            else
            {
                fMinDistance = Math.Min(fMinDistance, 150.0f);
            }

            // If the vehicle is moving faster than 10 ms, try and spawn with an offset to the angle the vehicle is facing (when the helicopter should also be broadly facing that direction)
            if (bTurnOffset)
            {
                pedHeading = ((Entity)pTarget).Heading.ToRad();
            }
            // The model's bounds are used below to sample the ground over the boat's footprint
            // around each candidate.
            var (minimum, maximum) = ((Model)VehicleHash.Predator).Dimensions;
            //### Shape Test ###//
            for (int i = 0; i < iMaxTries; i++)
            {
                // Distance from the object
                float fAngle = RandomNumber.GetFloat(0.0, 2.0 * Math.PI);
                float fDistance = RandomNumber.GetFloat(fMinDistance, fMaxDistance);

                // With the default of 5 tries, i runs from 0 to 2 inside this block (5/2 = 2 in
                // integer division). That makes three offset attempts followed by two fully random
                // ones.
                if (bTurnOffset && i <= iMaxTries / 2)
                {
                    // The offset falls between π/8 and π/2, to a random side of the target's
                    // heading.
                    float fTurnOffset = RandomNumber.GetFloat(Math.PI / 8.0f, Math.PI / 2.0f);
                    fTurnOffset = RandomNumber.GetBool() ? fTurnOffset : -fTurnOffset;
                    fAngle = pedHeading + fTurnOffset;
                }

                // Uses the same angle convention as the aircraft finder, with angle 0 toward +Y.
                Vector3 vPoint = new()
                {
                    X = vStartPosition.X - fDistance * Geometry.Sin(fAngle),
                    Y = vStartPosition.Y + fDistance * Geometry.Cos(fAngle),
                    Z = vStartPosition.Z
                };

                // Neptune Test
                if (Water.GetWaterLevelNoWaves(new Vector3(vPoint.X, vPoint.Y, vPoint.ApproxBottomZ()), out float fWaterZ))
                {
                    Vector2 max = new Vector2(vPoint.X + minimum.X, vPoint.Y + minimum.Y);
                    Vector2 min = new Vector2(vPoint.X + maximum.X, vPoint.Y + maximum.Y);
                    // If the highest ground over the footprint lies within tolerance of the water
                    // surface, the footprint is open water and not a shore or a bridge.
                    float topZ = World.GetApproxHeightForArea(max, min);

                    if (Math.Abs(fWaterZ - topZ) <= SixStarResponse.WaterZTolerance)
                    {
                        // The spawn height is set to the water surface before the visibility
                        // check, so the check tests the real spawn position.
                        vPoint.Z = fWaterZ;
                        if (CanSpawnVehicleAtPosition(vPoint))
                        {
                            vSpawnPoint = vPoint;
                            break;
                        }
                    }
                }
            }
            // On failure the heading is still computed, from Vector3.Zero toward the target.
            fSpawnHeading = Geometry.GetAngleBetweenTwoPoints(vSpawnPoint, pTarget.Position);
            return vSpawnPoint != Vector3.Zero;
        }

        // Submarines
        public static bool FindSpawnPointForSubmarine(Ped pTarget, Vector3 vStartPosition, float fMinDistance, float fMaxDistance, out Vector3 vSpawnPoint, out float fSpawnHeading, int iMaxTries = 5)
        {
            // Works like FindSpawnPointForBoat without the override zones. Each candidate must
            // have at least 10 units of depth, and the sub is placed between the seabed and the
            // surface.
            vSpawnPoint = Vector3.Zero;

            // The heading offset applies to a target in a vehicle moving faster than 10.
            bool bTurnOffset = pTarget.IsInVehicle() && pTarget.Speed > 10f;

            // If the vehicle is moving faster than 10 ms, try and spawn with an offset to the angle the vehicle is facing (when the helicopter should also be broadly facing that direction)
            float pedHeading = bTurnOffset ? ((Entity)pTarget).Heading.ToRad() : 0.0f;

            //### Shape Test ###//
            for (int i = 0; i < iMaxTries; i++)
            {
                // Distance from the object
                float fAngle = RandomNumber.GetFloat(0.0, 2.0 * Math.PI);
                float fDistance = RandomNumber.GetFloat(fMinDistance, fMaxDistance);

                // As in the boat finder, the first iMaxTries/2 + 1 tries use the heading offset,
                // here between π/8 and 3π/8.
                if (bTurnOffset && i <= iMaxTries / 2)
                {
                    float fTurnOffset = RandomNumber.GetFloat(Math.PI / 8.0f, 3.0 * Math.PI / 8.0);
                    fTurnOffset = RandomNumber.GetBool() ? fTurnOffset : -fTurnOffset;
                    fAngle = pedHeading + fTurnOffset;
                }

                Vector3 vPoint = new()
                {
                    X = vStartPosition.X - fDistance * Geometry.Sin(fAngle),
                    Y = vStartPosition.Y + fDistance * Geometry.Cos(fAngle),
                    Z = vStartPosition.Z
                };

                // Check the z height at that location
                // Neptune Test
                if (Water.GetWaterLevelNoWaves(new Vector3(vPoint.X, vPoint.Y, vPoint.ApproxBottomZ()), out float fWaterZ))
                {
                    // Requires the approximate top height at the point to be within tolerance of
                    // the water surface, so the point is not under land.
                    if (Math.Abs(fWaterZ - vPoint.ApproxTopZ()) <= SixStarResponse.WaterZTolerance)
                    {
                        if (!World.GetGroundHeight(new(vPoint.X, vPoint.Y, fWaterZ), out float fGroundZ))
                        {
                            // When no ground is found, the seabed is taken as 250 below zero,
                            // which passes the depth test.
                            fGroundZ = -250f;
                        }
                        Log.Write(Log.Level.VERBOSE, nameof(FindSpawnPointForSubmarine), $"Start Z: {vPoint.Z} - Water Z: {fWaterZ} - Depth: {fGroundZ}");

                        // Points with less than 10 units between the water surface and the ground
                        // are skipped.
                        if (fWaterZ - fGroundZ >= 10f)
                        {
                            fGroundZ = Math.Max(fGroundZ, -150f);
                            // The seabed is clamped to -150, the sub is kept at least 6 above it
                            // and at most 4 below the surface, and otherwise the start Z is used.
                            // Example: water 0, ground -40, start Z 5 gives max(-34, 5) = 5, then
                            // min(5, -4) = -4.
                            vPoint.Z = Math.Min(Math.Max(fGroundZ + 6f, vPoint.Z), fWaterZ - 4f);
                            Log.Write(Log.Level.VERBOSE, nameof(FindSpawnPointForSubmarine), $"Final Z: {vPoint.Z}");
                            if (CanSpawnVehicleAtPosition(vPoint))
                            {
                                vSpawnPoint = vPoint;
                                break;
                            }
                        }
                    }
                }
            }
            // A failed search yields Vector3.Zero, and the heading is measured from there.
            fSpawnHeading = Geometry.GetAngleBetweenTwoPoints(vSpawnPoint, pTarget.Position);
            return vSpawnPoint != Vector3.Zero;
        }

        // Coord
        public static Vector3 FindSearchPointForAutomobile(Vector3 vStartPosition, float fMaxRadius, out bool bAllowedToDriveAgainstTraffic, bool bUseLastSeenPosition = false)
        {
            // Set to true only when the path search below ends at a dead-end node.
            bAllowedToDriveAgainstTraffic = false;
            Vector3 vDirectionTarget;
            // This point is the fallback when bUseLastSeenPosition is false. It is replaced in the
            // other branch.
            Vector3 vSearchPoint = Geometry.RandomPointInsideCircle(vStartPosition, fMaxRadius);

            if (bUseLastSeenPosition)
            {
                float fDistance = fMaxRadius;
                // Search areas begin within 30 units of the current wanted search-area centre.
                // fMaxRadius then bounds both the node lookup and the travel distance.
                Vector3 vSearchZone = Geometry.RandomPointInsideCircle(Me.Wanted.GetCurrentSearchAreaCenter(), 30.0f);
                // Find a valid search node
                PathNode node = PathFind.GetClosestVehicleNode(vSearchZone, fMaxRadius, x => !x.HasFlag(VehiclePathNodePropertyFlags.OffRoad));
                if (node != null)
                {
                    // Generate a random direction and distance
                    float fDistanceToNavigate = RandomNumber.GetFloat(0.0, fDistance);
                    // Unlike the spawn finders, this direction uses (cos, sin), so angle 0 points
                    // along +X.
                    float fAngle = (float)RandomNumber.GetFloat(-Math.PI, Math.PI);
                    // The search may follow links in both directions and may use switched-off and
                    // dead-end nodes, which lets it reach side roads as well as main roads.
                    vDirectionTarget = new Vector2(Geometry.Cos(fAngle), Geometry.Sin(fAngle));

                    // Path Find
                    if (PathFinder.FindNodeInDirection(new PathFinder.FindNodeInDirectionInput(node, vDirectionTarget, fDistanceToNavigate)
                    {
                        IncludeSwitchedOffNodes = true,
                        IncludeDeadEndNodes = true,
                        CanFollowIncomingLinks = true,
                        CanFollowOutgoingLinks = true,
                    },
                        out var answer))
                    {
                        // Use actual paths to determine if the target is near

                        PathNode node2 = answer.Node;
                        // The point is only built when both the final node and the node before it
                        // exist.
                        PathNode lastNode = answer.PreviousNode;

                        // If the node x and y are valid, then 
                        if (node2 != null && lastNode != null)
                        {
                            // If the selected node is a dead end, allow driving against traffic to traverse
                            if (PathFinder.IsDeadEnd(node2)) bAllowedToDriveAgainstTraffic = true;

                            // Pick a random point between the final and last node
                            float fLerp = RandomNumber.GetFloat(0.0, 1.0);
                            // A random point on the segment between the two nodes is returned,
                            // without snapping to a street.
                            return Vector3.Lerp(node2.Position, lastNode.Position, fLerp);
                        }
                    }
                }
                // If no node or path was found, a random point within fMaxRadius of the search
                // zone is used before street snapping.
                vSearchPoint = Geometry.RandomPointInsideCircle(vSearchZone, fDistance);
            }
            // Every path other than the node-segment return ends by snapping to the next street
            // position.
            return World.GetNextPositionOnStreet(vSearchPoint);
        }
        /// <summary>
        /// Returns the first random point that lies over water, with Z set to the water surface, or
        /// Vector3.Zero after iMaxTries misses.
        /// </summary>
        public static Vector3 FindSearchPointForBoat(Vector3 vStartPosition, float fMaxRadius, bool bUseLastSeenPosition = false, int iMaxTries = 5)
        {
            Vector3 vSearchPoint;
            // The wanted search centre is read once, before the loop, and every try samples near
            // it.
            Vector3 vSearchZone = bUseLastSeenPosition ? Me.Wanted.GetCurrentSearchAreaCenter() : Vector3.Zero;
            for (int i = 0; i < iMaxTries; i++)
            {
                vSearchPoint = Geometry.RandomPointInsideCircle(vStartPosition, fMaxRadius);
                if (bUseLastSeenPosition)
                {
                    // When searching by last seen position, the circle point around the start is
                    // discarded, and each try samples within 30 units of the search centre.
                    vSearchPoint = Geometry.RandomPointInsideCircle(vSearchZone, 30.0f);
                }
                if (Water.GetWaterLevelNoWaves(new Vector3(vSearchPoint.X, vSearchPoint.Y, vSearchPoint.ApproxBottomZ()), out float fSearchPointZ))
                {
                    vSearchPoint.Z = fSearchPointZ;
                    return vSearchPoint;
                }
            }
            // FindSearchPointForSubmarine treats this zero vector as failure.
            return Vector3.Zero;
        }
        /// <summary>
        /// No ground or water test is made. The point keeps the Z of the start position or the
        /// search centre.
        /// </summary>
        public static Vector3 FindSearchPointForHelicopter(Vector3 vStartPosition, float fMaxRadius, bool bUseLastSeenPosition = false)
        {
            Vector3 vSearchPoint = Geometry.RandomPointInsideCircle(vStartPosition, fMaxRadius);
            if (bUseLastSeenPosition)
            {
                vSearchPoint = Geometry.RandomPointInsideCircle(Me.Wanted.GetCurrentSearchAreaCenter(), 30.0f);
            }
            return vSearchPoint;
        }
        public static Vector3 FindSearchPointForPlane(Vector3 vStartPosition, float fMaxRadius, float fHeight, bool bUseLastSeenPosition = false)
        {
            // With bUseLastSeenPosition true, the start position is used unchanged. Otherwise a
            // helicopter point near the wanted search centre is used.
            Vector3 vSearchPoint = bUseLastSeenPosition ? vStartPosition : FindSearchPointForHelicopter(vStartPosition, fMaxRadius, true);
            // Z is raised to at least fHeight above the approximate top height at the point, and
            // is never lowered.
            vSearchPoint.Z = Math.Max(vSearchPoint.ApproxTopZ() + fHeight, vSearchPoint.Z);
            return vSearchPoint;
        }

        // Submarine
        public static Vector3 FindSearchPointForSubmarine(Vector3 vStartPosition, float fMaxRadius, bool bUseLastSeenPosition = false)
        {
            // Finds the water point first. A zero result means no water was found, and it is
            // returned as is.
            Vector3 vSearchPoint = FindSearchPointForBoat(vStartPosition, fMaxRadius, bUseLastSeenPosition);
            if (vSearchPoint == Vector3.Zero)
            {
                return vSearchPoint;
            }
            // float.MinValue here is clamped to -150 on the next line, so a missing ground reading
            // acts as a seabed at -150.
            if (!World.GetGroundHeight(vSearchPoint, out float fGroundZ)) fGroundZ = float.MinValue;
            fGroundZ = Math.Max(fGroundZ, -150f);
            // Keeps the start Z where possible, bounded to at least 4 above the seabed and at most
            // 4 below the surface. Example: surface 0, ground -50, start Z -100 gives max(-100,
            // -46) = -46, then min(-46, -4) = -46.
            vSearchPoint.Z = Math.Min(Math.Max(vStartPosition.Z, fGroundZ + 4f), vSearchPoint.Z - 4f);
            return vSearchPoint;
        }
    }
}
