/*
 * Scales spawn and despawn distances by speed and turns time offsets into absolute game times.
 * Each table maps ascending integer speed thresholds to a multiplier. AdjustedDistance picks the
 * first threshold the speed does not exceed and multiplies the base distance by its value. Time
 * reads the game clock in milliseconds and adds offsets, producing the CreateAt and DeleteTime
 * values the spawn queue compares against.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;

#pragma warning disable 1591
public class Table
{

    /// <summary>
    /// The highway tables have their own multipliers. The ahead tables rise with speed, while the
    /// behind and despawn tables fall.
    /// </summary>
    public static readonly IReadOnlyList<KeyValuePair<int, float>> SpawnAheadDistanceHwy =
        new List<KeyValuePair<int, float>>
        {
            new KeyValuePair<int, float>(5, 1),
            new KeyValuePair<int, float>(10, 1.3f),
            new KeyValuePair<int, float>(15, 1.5f),
            new KeyValuePair<int, float>(20, 1.7f),
            new KeyValuePair<int, float>(25, 2),
            new KeyValuePair<int, float>(30, 2.2f),
            new KeyValuePair<int, float>(35, 2.5f)
        };

    public static readonly IReadOnlyList<KeyValuePair<int, float>> SpawnBehindDistanceHwy =
        new List<KeyValuePair<int, float>>
        {
            new KeyValuePair<int, float>(5, 1),
            new KeyValuePair<int, float>(10, 0.9f),
            new KeyValuePair<int, float>(15, 0.8f),
            new KeyValuePair<int, float>(20, 0.7f),
            new KeyValuePair<int, float>(25, 0.6f),
            new KeyValuePair<int, float>(30, 0.5f)
        };

    public static readonly IReadOnlyList<KeyValuePair<int, float>> SpawnBehindDistance = new List<KeyValuePair<int, float>>
        {
            new KeyValuePair<int, float>(10, 1),
            new KeyValuePair<int, float>(15, 0.9f),
            new KeyValuePair<int, float>(20, 0.85f),
            new KeyValuePair<int, float>(25, 0.8f),
            new KeyValuePair<int, float>(30, 0.7f)
        };


    public static readonly IReadOnlyList<KeyValuePair<int, float>> SpawnAheadDistance = new List<KeyValuePair<int, float>>
    {
        new KeyValuePair<int, float>(5, 1),
        new KeyValuePair<int, float>(10, 1.05f),
        new KeyValuePair<int, float>(15, 1.1f),
        new KeyValuePair<int, float>(20, 1.15f),
        new KeyValuePair<int, float>(25, 1.2f),
        new KeyValuePair<int, float>(30, 1.25f),
        new KeyValuePair<int, float>(35, 1.3f)
    };

    public static readonly IReadOnlyList<KeyValuePair<int, float>> SpawnAroundDistance = new List<KeyValuePair<int, float>>
        {
            new KeyValuePair<int, float>(15, 1),
            new KeyValuePair<int, float>(20, 1.1f),
            new KeyValuePair<int, float>(25, 1.15f),
            new KeyValuePair<int, float>(30, 1.2f),
            new KeyValuePair<int, float>(35, 1.25f)
        };

    public static readonly IReadOnlyList<KeyValuePair<int, float>> DespawnDistanceHwy = new List<KeyValuePair<int, float>>
        {
            new KeyValuePair<int, float>(10,1),
            new KeyValuePair<int, float>(20,0.9f),
            new KeyValuePair<int, float>(30,0.8f),
            new KeyValuePair<int, float>(40,0.7f),
            new KeyValuePair<int, float>(50,0.6f)
        };


    public static readonly IReadOnlyList<KeyValuePair<int, float>> DespawnDistance = new List<KeyValuePair<int, float>>
        {
            new KeyValuePair<int, float>(10,1f),
            new KeyValuePair<int, float>(20,0.8f),
            new KeyValuePair<int, float>(30,0.7f),
            new KeyValuePair<int, float>(40,0.5f),
            new KeyValuePair<int, float>(50,0.4f),
            new KeyValuePair<int, float>(60,0.3f)
        };

    /// <summary>
    /// Scans the pairs in order, so keys must be ascending. With SpawnAheadDistanceHwy and distance
    /// 100, speed 12 passes 5 and 10 and stops at 15, giving 150. Speed 40 is above every key and
    /// uses the last pair, giving 250. An empty table throws on the final index.
    /// </summary>
    public static float AdjustedDistance(float speed, float distance, IReadOnlyList<KeyValuePair<int, float>> table)
    {
        foreach (var pair in table)
            if (speed <= pair.Key)
                return pair.Value * distance;

        return table[table.Count - 1].Value * distance;

    }
}
#pragma warning restore 1591

/// <summary>
/// Times are int milliseconds on the game clock; every Future method returns an absolute time
/// comparable with Current.
/// </summary>
public static class Time
{
    /// <summary>Returns the amount of milliseconds since game launch.</summary>
    public static int Current => Game.GameTime;

    public static int FutureTimespan(TimeSpan length)
    {
        return Current + (int)length.TotalMilliseconds;
    }

    /// <summary>
    /// Future(1, 30, 500) adds 1000 * (60 + 30) + 500 = 90500 ms to the current time.
    /// </summary>
    public static int Future(int minutes, int seconds, int milliseconds)
    {
        return FutureFromMilliseconds(1000 * ((minutes * 60) + seconds) + milliseconds);
    }

    public static int FutureFromSeconds(int seconds)
    {
        return FutureFromMilliseconds(1000 * seconds);
    }

    public static int FutureFromMinutes(int minutes)
    {
        // FutureFromMinutes(2) adds 120000 ms to the current time.
        return FutureFromMilliseconds(minutes * 60000);
    }

    public static int FutureFromMilliseconds(int milliseconds)
    {
        return Current + milliseconds;
    }
}
