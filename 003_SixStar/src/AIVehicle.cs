/*
 * Holds the state of one AI-controlled vehicle: the vehicle with its pilot and gunner, timers,
 * spawn data and a phase counter that wraps past MaxPhase.
 */
using GTA;

/// <summary>
///     Contains variables pertaining to Vehicles spawned by SixStarResponse
/// </summary>
public class AIVehicle
{
    public int DiveChase;
    public int ExitSubLand;
    public int ExitSubLowWater;
    public int KillTime;
    public int MaxPhase;
    public bool MiscBool;
    public int MiscTimer;
    private int phase;
    public bool SecondaryGunner;
    public string SpawnData;
    public Spawned Spawned;
    public AiData ThisAiData;
    public int TimeRef;
    public int VehicleHash;

    public Vehicle Vehicle { get; set; }
    public Ped Pilot { get; set; }
    public Ped Gunner { get; set; }

    public int Phase
    {
        get { return phase; }
        // Any value above MaxPhase resets the phase to 0. With MaxPhase 3, setting 4 stores 0.
        // Values below zero are stored as given.
        set { phase = value > MaxPhase ? 0 : value; }
    }
}
