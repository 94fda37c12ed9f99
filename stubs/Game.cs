// Stand-in for the racing game's own assemblies, which can't be had here: only the members that the
// plug-in calls. Each global is an object that the game's part sets, and every value it answers
// comes from what was set on it.
using System.Collections.Generic;
using UnityEngine;

namespace MGI
{
    /// <summary>The global instance, set by the game's part; null until then.</summary>
    public class GameGlobal<T> where T : class
    {
        public static T Instance;
        public static T GetGlobal() => Instance;
    }

    public class MGIGameMaster : GameGlobal<MGIGameMaster>
    {
        /// <summary>The car index each viewport follows; -1 is no focus car.</summary>
        public int[] FocusCars = { -1 };
        public bool PhysicsStarted;
        public MGICarStats FocusCarStats = new MGICarStats();

        public static MGIGameMaster TryGlobal() => Instance;
        public bool IsFocusCar(int viewport) => viewport < FocusCars.Length && FocusCars[viewport] >= 0;
        public int GetFocusCar(int viewport) => FocusCars[viewport];
        public bool HasPhysicsStarted() => PhysicsStarted;
        public MGICarStats GetFocusCarStats(int viewport) => FocusCarStats;
    }

    public class MGICarStats
    {
        public float elapsed_lap_time, fastest_lap, last_laptime, time_from_leader;
        public int cur_lap, place, driver_status;
        public bool is_pit_open, has_finished_stage;
    }

    public class MGIOptionsHub : GameGlobal<MGIOptionsHub>
    {
        public MGIEventInfo EventInfo = new MGIEventInfo();
        public MGIEventInfo GetEventInfo() => EventInfo;
    }

    public class MGIEventInfo
    {
        public MGITrackInfo track = new MGITrackInfo();
    }

    public class MGITrackInfo
    {
        public string fullName, trackName, location;
        public float trackLength;
    }

    public class CarList : GameGlobal<CarList>
    {
        /// <summary>Every car: the racing cars first, then any others (a pace car, say).</summary>
        public List<CarListEntry> Cars = new List<CarListEntry>();
        public int RacingCarCount;
        public int GetRacingCarCount() => RacingCarCount;
        public CarListEntry this[int carIdx] => Cars[carIdx];
    }

    public class CarListEntry
    {
        public string driver_name;
    }

    public class MGIProviderManager : GameGlobal<MGIProviderManager>
    {
        public MGIEngine ExampleEngine = new MGIEngine();
        public MGIChassis DefaultChassis = new MGIChassis();
        public MGIEngine GetExampleEngine() => ExampleEngine;
        public MGIChassis GetDefaultChassis() => DefaultChassis;
        public MGIPhysXProvider GetPhysXProvider() => MGIPhysXProvider.GetGlobal();
    }

    public class MGIEngine
    {
        public float ui_damage_redline;
    }

    public class MGIChassis
    {
        public float fuel_capacity;
    }

    public class MGIPhysXProvider : GameGlobal<MGIPhysXProvider>
    {
        public Dictionary<int, PhysType.LCarPacket> CarPackets = new Dictionary<int, PhysType.LCarPacket>();
        public Dictionary<int, Transform> CarTransforms = new Dictionary<int, Transform>();
        public PhysType.LCarPacket GetCarPacket(int carIdx) => CarPackets.TryGetValue(carIdx, out var p) ? p : null;
        public Transform GetCarTransform(int carIdx) => CarTransforms.TryGetValue(carIdx, out var t) ? t : null;
    }

    public class MGIPauseController : GameGlobal<MGIPauseController>
    {
        public bool Paused;
        public bool IsPaused() => Paused;
    }
}

namespace MGI.Input
{
    public enum GameAnalogControlType { Throttle, Brake, Clutch }

    public interface IPlayerControls
    {
        GameControllerState GetGameControllerState();
    }

    public class GameControllerState
    {
        public Dictionary<GameAnalogControlType, float> Analog = new Dictionary<GameAnalogControlType, float>();
        public float GetAnalog(GameAnalogControlType axis) => Analog.TryGetValue(axis, out var v) ? v : 0;
    }

    /// <summary>The one IPlayerControls: answers with the axis values set on its state.</summary>
    public class PlayerControls : IPlayerControls
    {
        public GameControllerState State = new GameControllerState();
        public GameControllerState GetGameControllerState() => State;
    }

    public class InputSys
    {
        public static InputSys Instance;
        public List<IPlayerControls> Players = new List<IPlayerControls>();
        public static InputSys Global() => Instance;
        public IPlayerControls GetPlayerControls(int player) => Players[player];
    }
}

namespace PhysType
{
    public static class PhysDLL
    {
        /// <summary>The status that the game's part set for each car index.</summary>
        public static Dictionary<int, LCarComponentStatus> CarComponentStatus = new Dictionary<int, LCarComponentStatus>();

        public static void LMPhysicsGetCarComponentStatus(out LCarComponentStatus status, int carIdx) =>
            CarComponentStatus.TryGetValue(carIdx, out status);
    }

    public struct LCarComponentStatus
    {
        public float[] damage_amount;
        public float est_fuel_per_lap, fuel, oil_temp, water_temp;
        public LTireStatus[] tire_status;
    }

    /// <summary>Same four floats in the same order as the model's TireStatus, which copies it byte for byte.</summary>
    public struct LTireStatus
    {
        public float wear, inner_temp, middle_temp, outer_temp;
    }

    public class LCarPacket
    {
        public float rpm, ui_damage_redline_adjusted_rpm, speed, throttle, steering, longitude, alpha, draft_gauge,
            draft_ahead_pct, engine_load, transwhine_in_RPM, transwhine_out_RPM, transwhine_load;
        public int gear, status_flags, cur_lap, place;
        public LWheelPacket wheel_lf, wheel_rf, wheel_lr, wheel_rr;
        public MGIGeom.Point3D velocity;
    }

    public struct LWheelPacket
    {
        public float skid_amount, speed, lat_terrain_speed, lon_terrain_speed, brake_pressure, wheel_speed_diff,
            wheel_slip, wheel_vert_pressure;
        public int wheel_flags, surface;
    }
}

namespace MGIGeom
{
    public struct Point3D
    {
        public float x, y, z;
    }
}
