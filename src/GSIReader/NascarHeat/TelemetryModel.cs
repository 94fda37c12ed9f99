/*
 * Plain data types hold one snapshot of a car and race session, which the exporter fills from game
 * state and serializes to JSON. Telemetry is the root. It nests CarComponentStatus (with one
 * TireStatus per tire), a TelemetryCarPacket (wheels, poses, engine and draft values) and
 * MotionValues, which come from differences between physics steps. The two enums name integer
 * codes that are cast straight from the game: TelemetryDriverStatus as bit flags and
 * TelemetrySurfaceType as a single code. Member names become the JSON keys as they stand, so
 * renaming a member changes what readers of the JSON receive.
 */
using MGIGeom;
using System;
using UnityEngine;

namespace GSIReader.NascarHeat
{
    /// <summary>
    /// Positions are in world units and angles in radians, with each angle in 0..2π. Linear
    /// velocity and acceleration are in the car's local axes. Angular rates come from the wrapped
    /// change between two fixed steps.
    /// </summary>
    public class MotionValues
    {
        public float PositionX;
        public float PositionY;
        public float PositionZ;
        public float Yaw;
        public float Pitch;
        public float Roll;
        public float VelocityX;
        public float VelocityY;
        public float ValocityZ;
        public float AccelerationX;
        public float AccelerationY;
        public float AccelerationZ;
        public float PitchVelocity;
        public float YawVelocity;
        public float RollVelocity;
        public float PitchAcceleration;
        public float YawAcceleration;
        public float RollAcelleration;
    }
    /// <summary>
    /// Fuel values are in litres, converted from the game's gallons at 3.79 per gallon.
    /// Temperatures and DamageAmount are copied unchanged. TireStatus is filled with exactly four
    /// entries, taken in the game's tire order.
    /// </summary>
    public class CarComponentStatus
    {
        public float OilTemp;
        public float water_temp;
        public float FuelLiters;
        public float EstimatedFuelPerLapLiters;
        public float[] DamageAmount;
        public TireStatus[] TireStatus;

    }

    public class Telemetry
    {
        public CarComponentStatus CarComponentStatus;
        public TelemetryCarPacket LCarPacket;
        public string TrackFullName;
        public float TrackLength;
        public string TrackName;
        public string TrackLocation;
        public string DriverName;
        public float ElapsedLapTime;
        public int CurrentLap;
        public int Place;
        public float FastestLap;
        public float LastLapTime;
        public float TimeFromLeader;
        public bool IsPitOpen;
        /// <summary>
        /// Cast directly from the game's integer. Several flags can be set at once, and bits with
        /// no name here pass through unchanged.
        /// </summary>
        public TelemetryDriverStatus DriverStatus;
        public bool HasFinishedStage;
        public float FuelCapacity { get; internal set; }
        public float FuelCapacityLiters { get; internal set; }
        public float Brake;
        public float Cluth;
        public float Throttle;
        public bool IsPaused;
        /// <summary>
        /// Initialized here so a new Telemetry always has an instance. The exporter replaces it
        /// each step with a freshly filled one.
        /// </summary>
        public MotionValues MotionValues = new MotionValues();
    }

    public class TelemetryPoint3D
    {
        public double x { get; set; }
        public double y { get; set; }
        public double z { get; set; }
    }
    public class Quaternion2
    {
        public double x { get; set; }
        public double y { get; set; }
        public double z { get; set; }
        public double w { get; set; }
    }
    public class ModelF
    {
        public TelemetryPoint3D Position { get; set; }
        public int pad { get; set; }
        public Quaternion2 Rotation { get; set; }
    }
    public class RigidbodyF
    {
        public TelemetryPoint3D Position { get; set; }
        public int pad { get; set; }
        public Quaternion2 Rotation { get; set; }
    }
    public class PhysicsPose
    {
        public TelemetryPoint3D Position { get; set; }
        public int pad { get; set; }
        public Quaternion2 Rotation { get; set; }
    }
    /// <summary>
    /// Contact values for one wheel, copied field by field from the game's wheel packet. Surface is
    /// a cast integer, so a code with no name in TelemetrySurfaceType still serializes as its
    /// number.
    /// </summary>
    public class Wheel
    {
        public PhysicsPose Pose { get; set; }
        public double skid_amount { get; set; }
        public double speed { get; set; }
        public int wheel_flags { get; set; }
        public TelemetrySurfaceType surface { get; set; }
        public double lat_terrain_speed { get; set; }
        public double lon_terrain_speed { get; set; }
        public double brake_pressure { get; set; }
        public double wheel_speed_diff { get; set; }
        public double wheel_slip { get; set; }
        public double wheel_vert_pressure { get; set; }
    }
    public class TelemetryCarPacket
    {
        public ModelF model_f { get; set; }
        public RigidbodyF rigidbody_f { get; set; }
        public TelemetryPoint3D velocity { get; set; }
        public Wheel wheel_lf { get; set; }
        public Wheel wheel_rf { get; set; }
        public Wheel wheel_lr { get; set; }
        public Wheel wheel_rr { get; set; }
        public double Rpm { get; set; }
        public double ui_damage_redline_adjusted_rpm { get; set; }
        public double speed { get; set; }
        public double throttle { get; set; }
        public double steering { get; set; }
        public double longitude { get; set; }
        public int gear { get; set; }
        public int status_flags { get; set; }
        public int cur_lap { get; set; }
        public int place { get; set; }
        public double alpha { get; set; }
        public double draft_gauge { get; set; }
        public double draft_ahead_pct { get; set; }
        public double engine_load { get; set; }
        public double transwhine_in_RPM { get; set; }
        public double transwhine_out_RPM { get; set; }
        public double transwhine_load { get; set; }
        public bool IsPaused { get; set; }

        /// <summary>
        /// Returns left-front, right-front, left-rear and right-rear, in that order. Any wheel that
        /// has not been assigned appears as null.
        /// </summary>
        public Wheel[] GetWheels()
        {
            return new[] { wheel_lf, wheel_rf, wheel_lr, wheel_rr };
        }
    }

    /// <summary>
    /// Each value is a separate bit, so statuses combine. For example, 0x28 means IS_PLAYER and
    /// IN_LANE together.
    /// </summary>
    [Flags]
    public enum TelemetryDriverStatus
    {
        DRIVERSTATUS_PIT_SOON = 1,
        DRIVERSTATUS_PIT_DESIRE = 2,
        DRIVERSTATUS_IN_STALL = 4,
        DRIVERSTATUS_IN_LANE = 8,
        DRIVERSTATUS_WARN_NOCONTROLS = 0x10,
        DRIVERSTATUS_IS_PLAYER = 0x20,
        DRIVERSTATUS_NETCAR_ABANDONED = 0x40,
        DRIVERSTATUS_PITARM_WAVING = 0x80,
        DRIVERSTATUS_PLAYER_STRANDED = 0x100
    }

    /// <summary>
    /// The numbering has gaps, for example 8, 9 and 17 to 19 are unnamed, so the values cannot be
    /// treated as a contiguous range.
    /// </summary>
    public enum TelemetrySurfaceType
    {
        TERRAIN_ASPHALT = 0,
        TERRAIN_GRAVEL = 1,
        TERRAIN_DIRT = 2,
        TERRAIN_MUD = 3,
        TERRAIN_SNOW = 4,
        TERRAIN_TRACK_ASPHALT = 5,
        TERRAIN_TRACK_DIRT = 6,
        TERRAIN_APRON = 7,
        TERRAIN_PENALTY_GRASS = 10,
        TERRAIN_PENALTY_TALLGRASS = 11,
        TERRAIN_PENALTY_ROCK = 12,
        TERRAIN_PENALTY_SAND = 13,
        TERRAIN_PENALTY_WATER = 14,
        TERRAIN_PENALTY_OFFROADMUD = 15,
        TERRAIN_PENALTY_BERM = 16,
        TERRAIN_GRASS = 20,
        TERRAIN_TALLGRASS = 21,
        TERRAIN_ROCK = 22,
        TERRAIN_SAND = 23,
        TERRAIN_SHALLOW_WATER = 24,
        TERRAIN_OFFROADMUD = 25,
        ST_DEFAULT = 100,
        ST_CONCRETE = 101,
        ST_FLESH = 102,
        ST_FUR = 103,
        ST_GLASS = 104,
        ST_METAL = 105,
        ST_PLASTIC = 106,
        ST_RUBBER = 107,
        ST_WOOD = 108,
        ST_CAR = 109,
        ST_WALL = 110,
        ST_INVALID = 111,
        ST_SPECIAL_PIT_ENTRY = 1000,
        ST_SPECIAL_CHEATER = 1001,
        ST_SPECIAL_PIT_EXIT_INVALID = 1002,
        ST_SPECIAL_PIT_ENTRY_2 = 1003,
        ST_SPECIAL_PIT_ENTRY_WARN = 1004,
        ST_SPECIAL_PIT_ENTRY_WARN_2 = 1005,
        ST_SPECIAL_PIT_EXIT = 1006
    }
    /// <summary>
    /// Its field order must match the game's tire record, because CopyStruct copies that record
    /// into this struct byte for byte. Reordering or adding fields changes what each field
    /// receives.
    /// </summary>
    public struct TireStatus
    {
        public float Wear;
        public float InnerTemp;
        public float MiddleTemp;
        public float OuterTemp;
    }
}
