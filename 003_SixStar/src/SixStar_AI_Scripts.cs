/*
 * Runs one periodic SHVDN script per AI vehicle group, plus one for mounted gunners and one for
 * queued on-screen messages. Each vehicle script owns a static dictionary of AIVehicle entries
 * that other code fills, and on every tick it hands that dictionary by ref to
 * SixStar_AI_Main.StartTick with false. On Dispose it calls StartTick with true. Before any work,
 * each tick returns early while SixStarResponse.Disabled is set or ReadXML.AiDataLoading is true.
 * It then syncs its Interval with the per-model value in Storage.AIScriptIntervals.
 */
using GTA;
using GTA.Native;
using NativeUI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows.Forms;

public class SixStar_AI_Lewd : Script
{
    /// <summary>
    /// Key looked up in Storage.AIScriptIntervals to get this script's tick interval.
    /// </summary>
    private const string Model = "Lewd";
    /// <summary>
    /// Work queue for this group, filled from outside the class; passed by ref so StartTick can
    /// replace the dictionary instance.
    /// </summary>
    public static Dictionary<string, AIVehicle> Vehicles = new Dictionary<string, AIVehicle>();
    private static readonly string LogName = "Lewd AI Queue";
    /// <summary>
    /// Last interval applied or confirmed; when Interval differs from it, the next tick looks the
    /// model up again, and while they match the lookup is skipped.
    /// </summary>
    private static int _thisTick;
    /// <summary>
    /// Makes the first tick pause once before doing any work.
    /// </summary>
    private bool FirstTick = true;

    public SixStar_AI_Lewd()
    {
        Tick += On_Tick;
    }

    private void On_Tick(object sender, EventArgs e)
    {
        if (SixStarResponse.Disabled) return;

        if (FirstTick)
        {
            FirstTick = false;
            // Waits 150 ms once, only in this class, before the first pass.
            Wait(150);
        }


        // Skipping ticks while AI data loads stops StartTick and the interval lookup from reading
        // half-loaded data.
        if (ReadXML.AiDataLoading)
        {
            return;
        }

        // On a miss, TryGetValue writes 0 into _thisTick, and the else branch then copies the
        // current Interval back, so the two match and the lookup stops. On a hit, for example 250,
        // both become 250.
        if (Interval != _thisTick)
        {
            if (Storage.AIScriptIntervals.TryGetValue(Model, out _thisTick))
                Interval = _thisTick;
            else
                _thisTick = Interval;
        }

        // With an empty queue, nothing is logged and StartTick is not called.
        if (Vehicles.Count > 0)
        {
            SixStar_AI_Main.Message(LogName, Vehicles.Count);
            // False asks StartTick for a normal processing pass; Dispose passes true instead.
            SixStar_AI_Main.StartTick(ref Vehicles, false);
        }
    }

    protected override void Dispose(bool dispose)
    {
        // Passes true on shutdown so the queued vehicles get the end-of-script handling rather
        // than a normal tick.
        SixStar_AI_Main.StartTick(ref Vehicles, true);
    }
}

public class SixStar_AI_Lewdad : Script
{
    private const string Model = "Lewdad";
    public static Dictionary<string, AIVehicle> Vehicles = new Dictionary<string, AIVehicle>();
    private static readonly string LogName = "Lewdad AI Queue";
    private static int _thisTick;

    public SixStar_AI_Lewdad()
    {
        Tick += On_Tick;
    }

    private void On_Tick(object sender, EventArgs e)
    {
        if (SixStarResponse.Disabled) return;

        if (ReadXML.AiDataLoading)
        {
            return;
        }

        if (Interval != _thisTick)
        {
            if (Storage.AIScriptIntervals.TryGetValue(Model, out _thisTick))
                Interval = _thisTick;
            else
                _thisTick = Interval;
        }

        if (Vehicles.Count > 0)
        {
            SixStar_AI_Main.Message(LogName, Vehicles.Count);
            SixStar_AI_Main.StartTick(ref Vehicles, false);
        }
    }

    protected override void Dispose(bool dispose)
    {
        SixStar_AI_Main.StartTick(ref Vehicles, true);
    }
}

public class SixStar_AI_Rhino : Script
{
    private const string Model = "Rhino";
    public static Dictionary<string, AIVehicle> Vehicles = new Dictionary<string, AIVehicle>();
    private static readonly string LogName = "Rhino AI Queue";
    private static int _thisTick;

    public SixStar_AI_Rhino()
    {
        Tick += On_Tick;
    }

    private void On_Tick(object sender, EventArgs e)
    {
        if (SixStarResponse.Disabled) return;


        if (ReadXML.AiDataLoading)
        {
            return;
        }

        if (Interval != _thisTick)
        {
            if (Storage.AIScriptIntervals.TryGetValue(Model, out _thisTick))
                Interval = _thisTick;
            else
                _thisTick = Interval;
        }

        if (Vehicles.Count > 0)
        {
            SixStar_AI_Main.Message(LogName, Vehicles.Count);
            SixStar_AI_Main.StartTick(ref Vehicles, false);
        }
    }

    protected override void Dispose(bool dispose)
    {
        SixStar_AI_Main.StartTick(ref Vehicles, true);
    }
}

public class SixStar_AI_Valkyrie : Script
{
    private const string Model = "Valkyrie";
    public static Dictionary<string, AIVehicle> Vehicles = new Dictionary<string, AIVehicle>();
    private static readonly string LogName = "Valkyrie AI Queue";
    private static int _thisTick;

    public SixStar_AI_Valkyrie()
    {
        Tick += On_Tick;
    }

    private void On_Tick(object sender, EventArgs e)
    {
        if (SixStarResponse.Disabled) return;


        if (ReadXML.AiDataLoading)
        {
            return;
        }

        if (Interval != _thisTick)
        {
            if (Storage.AIScriptIntervals.TryGetValue(Model, out _thisTick))
                Interval = _thisTick;
            else
                _thisTick = Interval;
        }

        if (Vehicles.Count > 0)
        {
            SixStar_AI_Main.Message(LogName, Vehicles.Count);
            SixStar_AI_Main.StartTick(ref Vehicles, false);
        }
    }

    protected override void Dispose(bool dispose)
    {
        SixStar_AI_Main.StartTick(ref Vehicles, true);
    }
}

public class SixStar_AI_Buzzard : Script
{
    private const string Model = "Buzzard";
    public static Dictionary<string, AIVehicle> Vehicles = new Dictionary<string, AIVehicle>();
    private static readonly string LogName = "Buzzard AI Queue";
    private static int _thisTick;

    public SixStar_AI_Buzzard()
    {
        Tick += On_Tick;
    }

    private void On_Tick(object sender, EventArgs e)
    {
        if (SixStarResponse.Disabled) return;


        if (ReadXML.AiDataLoading)
        {
            return;
        }

        if (Interval != _thisTick)
        {
            if (Storage.AIScriptIntervals.TryGetValue(Model, out _thisTick))
                Interval = _thisTick;
            else
                _thisTick = Interval;
        }

        if (Vehicles.Count > 0)
        {
            SixStar_AI_Main.Message(LogName, Vehicles.Count);
            SixStar_AI_Main.StartTick(ref Vehicles, false);
        }
    }

    protected override void Dispose(bool dispose)
    {
        SixStar_AI_Main.StartTick(ref Vehicles, true);
    }
}

public class SixStar_AI_Hydra : Script
{
    private const string Model = "Hydra";
    public static Dictionary<string, AIVehicle> Vehicles = new Dictionary<string, AIVehicle>();
    private static readonly string LogName = "Hydra AI Queue";
    private static int _thisTick;

    public SixStar_AI_Hydra()
    {
        Tick += On_Tick;
    }

    private void On_Tick(object sender, EventArgs e)
    {
        if (SixStarResponse.Disabled) return;


        if (ReadXML.AiDataLoading)
        {
            return;
        }

        if (Interval != _thisTick)
        {
            if (Storage.AIScriptIntervals.TryGetValue(Model, out _thisTick))
                Interval = _thisTick;
            else
                _thisTick = Interval;
        }

        if (Vehicles.Count > 0)
        {
            SixStar_AI_Main.Message(LogName, Vehicles.Count);
            SixStar_AI_Main.StartTick(ref Vehicles, false);
        }
    }

    protected override void Dispose(bool dispose)
    {
        SixStar_AI_Main.StartTick(ref Vehicles, true);
    }
}

public class SixStar_AI_Lazer : Script
{
    private const string Model = "Lazer";
    public static Dictionary<string, AIVehicle> Vehicles = new Dictionary<string, AIVehicle>();
    private static readonly string LogName = "Lazer AI Queue";
    private static int _thisTick;

    public SixStar_AI_Lazer()
    {
        Tick += On_Tick;
    }

    private void On_Tick(object sender, EventArgs e)
    {
        if (SixStarResponse.Disabled) return;


        if (ReadXML.AiDataLoading)
        {
            return;
        }

        if (Interval != _thisTick)
        {
            if (Storage.AIScriptIntervals.TryGetValue(Model, out _thisTick))
                Interval = _thisTick;
            else
                _thisTick = Interval;
        }

        if (Vehicles.Count > 0)
        {
            SixStar_AI_Main.Message(LogName, Vehicles.Count);
            SixStar_AI_Main.StartTick(ref Vehicles, false);
        }
    }

    protected override void Dispose(bool dispose)
    {
        SixStar_AI_Main.StartTick(ref Vehicles, true);
    }
}

public class SixStar_AI_Generic_Ground : Script
{
    private const string Model = "Ground";
    public static Dictionary<string, AIVehicle> Vehicles = new Dictionary<string, AIVehicle>();
    private static readonly string LogName = "Ground AI Queue";
    private static int _thisTick;

    public SixStar_AI_Generic_Ground()
    {
        Tick += On_Tick;
    }

    private void On_Tick(object sender, EventArgs e)
    {
        if (SixStarResponse.Disabled) return;


        if (ReadXML.AiDataLoading)
        {
            return;
        }

        if (Interval != _thisTick)
        {
            if (Storage.AIScriptIntervals.TryGetValue(Model, out _thisTick))
                Interval = _thisTick;
            else
                _thisTick = Interval;
        }

        if (Vehicles.Count > 0)
        {
            SixStar_AI_Main.Message(LogName, Vehicles.Count);
            SixStar_AI_Main.StartTick(ref Vehicles, false);
        }
    }

    protected override void Dispose(bool dispose)
    {
        SixStar_AI_Main.StartTick(ref Vehicles, true);
    }
}

public class SixStar_AI_Generic_Jet : Script
{
    private const string Model = "Jet";
    public static Dictionary<string, AIVehicle> Vehicles = new Dictionary<string, AIVehicle>();
    private static readonly string LogName = "Jet AI Queue";
    private static int _thisTick;

    public SixStar_AI_Generic_Jet()
    {
        Tick += On_Tick;
    }

    private void On_Tick(object sender, EventArgs e)
    {
        if (SixStarResponse.Disabled) return;


        if (ReadXML.AiDataLoading)
        {
            return;
        }

        if (Interval != _thisTick)
        {
            if (Storage.AIScriptIntervals.TryGetValue(Model, out _thisTick))
                Interval = _thisTick;
            else
                _thisTick = Interval;
        }

        if (Vehicles.Count > 0)
        {
            SixStar_AI_Main.Message(LogName, Vehicles.Count);
            SixStar_AI_Main.StartTick(ref Vehicles, false);
        }
    }

    protected override void Dispose(bool dispose)
    {
        SixStar_AI_Main.StartTick(ref Vehicles, true);
    }
}

public class SixStar_AI_Generic_Chopper : Script
{
    private const string Model = "Chopper";
    public static Dictionary<string, AIVehicle> Vehicles = new Dictionary<string, AIVehicle>();
    private static readonly string LogName = "Chopper AI Queue";
    /// <summary>
    /// Unlike the other vehicle scripts, this cache is an instance field, so each instance of this
    /// script tracks its own value.
    /// </summary>
    private int _thisTick;

    public SixStar_AI_Generic_Chopper()
    {
        Tick += On_Tick;
    }

    private void On_Tick(object sender, EventArgs e)
    {
        if (SixStarResponse.Disabled) return;


        if (ReadXML.AiDataLoading)
        {
            return;
        }

        if (Interval != _thisTick)
        {
            if (Storage.AIScriptIntervals.TryGetValue(Model, out _thisTick))
                Interval = _thisTick;
            else
                _thisTick = Interval;
        }

        if (Vehicles.Count > 0)
        {
            SixStar_AI_Main.Message(LogName, Vehicles.Count);
            SixStar_AI_Main.StartTick(ref Vehicles, false);
        }
    }

    protected override void Dispose(bool dispose)
    {
        SixStar_AI_Main.StartTick(ref Vehicles, true);
    }
}

/// <summary>
/// Every 5 seconds, checks the peds in Storage.MountedGunners and releases them when Me is no
/// longer wanted.
/// </summary>
public class SixStar_AI_MountedGunners : Script
{
    public SixStar_AI_MountedGunners()
    {
        // A fixed 5000 ms interval; this script does not read Storage.AIScriptIntervals.
        Interval = 5000;
        Tick += SixStar_AI_MountedGunners_Tick;
    }

    private void SixStar_AI_MountedGunners_Tick(object sender, EventArgs e)
    {
        if (SixStarResponse.Disabled) return;


        AI_PedGunners();
    }

    private void AI_PedGunners()
    {
        if (Storage.MountedGunners.Count <= 0)
        {
            return;
        }

        // Dropping unusable or dead peds before either loop means the later calls only touch live
        // peds. The list is pruned here rather than inside the foreach loops, because changing a
        // List while enumerating it throws.
        Storage.MountedGunners.RemoveAll(x => !x.IsUsable() || !x.IsAlive);

        // When Me is not wanted, every remaining gunner has its tasks cleared, loses persistence
        // and is marked no longer needed, and the list is emptied so later ticks return at the
        // count check.
        if (!Me.IsWanted)
        {
            foreach (Ped ped in Storage.MountedGunners)
            {
                ped.Task.ClearAll();
                ped.SetPersistence(false);
                ped.MarkAsNoLongerNeeded();
            }

            Storage.MountedGunners.Clear();
            return;
        }

        Log.Write(false, "PedGunners", "{0} Gunners being monitored...", Storage.MountedGunners.Count);

        // While still wanted, a gunner whose current vehicle is unusable has its tasks cleared and
        // persistence dropped but stays in the list until it dies or becomes unusable. A gunner
        // whose vehicle is usable has its blip removed.
        foreach (Ped ped in Storage.MountedGunners)
        {
            if (!ped.CurrentVehicle.IsUsable())
            {
                ped.Task.ClearAll();
                ped.SetPersistence(false);
            }
            else
                ped.RemoveBlip("");
        }
    }

    /// <summary>
    /// Applies the same release steps as the not-wanted case to every gunner, then clears the
    /// shared list.
    /// </summary>
    protected override void Dispose(bool dispose)
    {
        foreach (Ped ped in Storage.MountedGunners)
        {
            ped.Task.ClearAll();
            ped.SetPersistence(false);
            ped.MarkAsNoLongerNeeded();
        }

        Storage.MountedGunners.Clear();
    }
}

public class SixStar_AI_Submarine : Script
{
    private const string Model = "Sub";
    public static Dictionary<string, AIVehicle> Vehicles = new Dictionary<string, AIVehicle>();
    /// <summary>
    /// Instance cache starting at 0, while the constructor sets Interval to 1000. The first tick
    /// therefore always differs and looks up "Sub". For example, a stored value of 500 makes
    /// Interval and the cache both 500.
    /// </summary>
    private int _thisTick;

    public SixStar_AI_Submarine()
    {
        Tick += On_Tick;
        Interval = 1000;
    }

    private void On_Tick(object sender, EventArgs e)
    {
        if (SixStarResponse.Disabled) return;


        if (ReadXML.AiDataLoading)
        {
            return;
        }

        if (Interval != _thisTick)
        {
            if (Storage.AIScriptIntervals.TryGetValue(Model, out _thisTick))
                Interval = _thisTick;
            else
                _thisTick = Interval;

            // Logs only when a lookup ran, which is the first tick and any later change to
            // Interval.
            Log.Write(true, "AISUB:", "Tickrate changed to : {0}", Interval);
        }

        // Unlike the other vehicle scripts, no queue-size message is written before StartTick.
        if (Vehicles.Count > 0)
        {
            SixStar_AI_Main.StartTick(ref Vehicles, false);
        }
    }

    protected override void Dispose(bool dispose)
    {
        SixStar_AI_Main.StartTick(ref Vehicles, true);
    }
}

public class BetterChasesMessageQueue : Script
{
    /// <summary>
    /// A ConcurrentQueue lets producers enqueue help text without locking; this script shows at
    /// most one entry per tick.
    /// </summary>
    public static ConcurrentQueue<string> MessageQueue = new ConcurrentQueue<string>();
    private const int MessageQueueInterval = 8000;
    private bool MessageShown;

    public BetterChasesMessageQueue()
    {
        Tick += BetterChasesMessageQueue_Tick;

        // Adds 8000 ms to the current Interval instead of replacing it, which spaces consecutive
        // help messages at least that far apart.
        Interval += MessageQueueInterval;
    }

    private void HandleMessages()
    {
        string subtitle;
        // The Count check only skips the dequeue attempt. TryDequeue still guards against the
        // queue emptying in between, and shows nothing when it fails.
        if (MessageQueue.Count > 0)
            if (MessageQueue.TryDequeue(out subtitle))
                SharedMethods.ShowHelpText(subtitle);
    }

    private void BetterChasesMessageQueue_Tick(object sender, EventArgs e)
    {
        // The intro notification waits until no loading screen is active and the logo texture
        // dictionary has loaded, because the texture is used as the notification icon.
        // MessageShown makes it appear once per script instance.
        if (!MessageShown && !Native.Call<bool>(Hash.GET_IS_LOADING_SCREEN_ACTIVE)
            && Native.Call<bool>(Hash.HAS_STREAMED_TEXTURE_DICT_LOADED, "RDE_REALISMLOGO"))
        {
            SharedMethods.ShowMessage(
                $"Arrest Warrant: {(BetterChases.ArrestWarrantsEnabled ? "~g~Enabled~w~" : "~r~Not enabled~w~")}" +
                $"\nBetter Chases: {(BetterChases.BetterChasesEnabled ? "~g~Enabled~w~" : "~r~Not enabled~w~")}" +
                $"\nConfiguration menu key: [{BetterChases.MenuKey}]",
                "RDE_REALISMLOGO", "~r~Arrest Warrant & Better Chases", "by Northwind Modders");
            MessageShown = true;
            // Brief pause after the notification, so it is not followed on the same tick by a
            // queued help message.
            Wait(200);
        }

        // Because && binds tighter than ||, this returns when the response is disabled, or when
        // both arrest warrants and better chases are off. Either feature being on is enough to
        // continue. The intro above still shows even when this returns.
        if (SixStarResponse.Disabled || !BetterChases.ArrestWarrantsEnabled && !BetterChases.BetterChasesEnabled) return;

        HandleMessages();
    }
}
