/*
 * A Unity component sends telemetry for the car in focus in viewport 0. On every physics step it
 * reads that car from the game's global objects, works out motion values from the change since the
 * previous step, and sends the whole snapshot as indented JSON in one UDP datagram to 127.0.0.1.
 * FixedUpdate drives the whole process. It fetches the physics packet and the transform, then
 * computes velocity, acceleration and angular rates from the last* fields kept between calls. Next
 * it converts the game structs into model types through ToPacket and the Convert overloads, and
 * finally calls SendData. Any exception during a step is swallowed, so a failed step sends nothing
 * and the next step tries again.
 */
using MGI;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using GSIReader.NascarHeat;
using PhysType;
using MGI.Input;

namespace SHTelemetryExporter
{
    public class TelemetryExporter : MonoBehaviour
    {
        /// <summary>
        /// The default port. The constructor replaces it when the first line of the config file
        /// beside the assembly parses as an integer.
        /// </summary>
        private int Port = 11080;
        /// <summary>
        /// State kept between FixedUpdate calls for the step-to-step differences. Every field
        /// starts at zero, so on the first step velocity is measured from the origin and the rates
        /// from zero rotation, and the values can spike.
        /// </summary>
        private Vector3 lastVelocity = Vector3.zero;
        private Vector3 lastRotation = Vector3.zero;
        private Vector3 lastRotVel = Vector3.zero;
        private Vector3 lastPosition = Vector3.zero;
        /// <summary>
        /// Records the start time for the on-screen label and reads the port. A missing file, an
        /// empty file (FirstOrDefault gives null, which TryParse rejects) or a non-numeric first
        /// line leaves the port at 11080.
        /// </summary>
        public TelemetryExporter()
        {
            this.StartDate = DateTime.UtcNow;
            var file = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "SHTelemetryExporter.config");


            if (File.Exists(file))
                if (int.TryParse(File.ReadAllLines(file).FirstOrDefault(), out int v))
                {
                    Port = v;
                }
        }

        protected float get_analog(IPlayerControls controls, GameAnalogControlType axis)
        {
            return controls.GetGameControllerState().GetAnalog(axis);
        }

        public DateTime StartDate { get; }


        /// <summary>
        /// Draws the status label only during the first 15 seconds after StartDate.
        /// </summary>
        private void OnGUI()
        {
            if ((DateTime.UtcNow - StartDate).TotalSeconds < 15)
                GUI.Label(new Rect(10, 10, 200, 40), $"TELRODOR telemetry plugin running (port {Port}).");
        }

        void FixedUpdate()
        {
            try
            {
                // Only viewport 0 is read. The packet is null when there is no focus car, and then
                // the step does nothing.
                var packet = get_focus_car_packet(0);
                var carTransform = get_focus_car_transform(0);

                if (packet != null)
                {
                    var optionsHub = MGIOptionsHub.GetGlobal();
                    var carStats = MGIGameMaster.GetGlobal().GetFocusCarStats(0);
                    var eventInfo = optionsHub.GetEventInfo();
                    var carList = CarList.GetGlobal();
                    var carIdx = MGIGameMaster.GetGlobal().GetFocusCar(0);
                    var controls = InputSys.Global().GetPlayerControls(0);
                    PhysType.LCarComponentStatus carComponentStatus;
                    PhysDLL.LMPhysicsGetCarComponentStatus(out carComponentStatus, carIdx);
                    var redline = MGIProviderManager.GetGlobal().GetExampleEngine().ui_damage_redline;

                    // Ends the step without sending when the car list is missing or the index lies
                    // past the racing cars. This check guards the carList[carIdx] lookup further
                    // down.
                    if (carList == null || carIdx >= carList.GetRacingCarCount())
                        return;

                    GSIReader.NascarHeat.MotionValues telemetryMotionValues = new GSIReader.NascarHeat.MotionValues();
                    var pos = carTransform.position;
                    var rotation = carTransform.rotation;

                    // Velocity is the world displacement over one fixed step, rotated into the
                    // car's local axes. For example, a move of 0.5 units with fixedDeltaTime 0.02
                    // gives 25 units/s. Acceleration is the difference between two local
                    // velocities, so turning at constant world speed also produces acceleration.
                    var velocity = (pos - lastPosition) / Time.fixedDeltaTime;
                    lastPosition = pos;
                    velocity = carTransform.InverseTransformDirection(velocity);
                    var acceleration = (velocity - lastVelocity) / Time.fixedDeltaTime;
                    lastVelocity = velocity;
                    telemetryMotionValues.PositionX = pos.x;
                    telemetryMotionValues.PositionY = pos.y;
                    telemetryMotionValues.PositionZ = pos.z;
                   
                    // Unity's euler angles are in degrees from 0 to 360. Pitch, yaw and roll take
                    // the x, y and z angles.
                    var rotationInRad = rotation.eulerAngles * Mathf.Deg2Rad;
                    telemetryMotionValues.Pitch = rotationInRad.x;
                    telemetryMotionValues.Yaw = rotationInRad.y;
                    telemetryMotionValues.Roll = rotationInRad.z;
                    telemetryMotionValues.VelocityX = velocity.x;
                    telemetryMotionValues.VelocityY = velocity.y;
                    telemetryMotionValues.ValocityZ = velocity.z;
                    telemetryMotionValues.AccelerationX = acceleration.x;
                    telemetryMotionValues.AccelerationY = acceleration.y;
                    telemetryMotionValues.AccelerationZ = acceleration.z;


                    // The wrap handles the 0/2π seam. For example, 6.2 to 0.05 radians is 355.2°
                    // to 2.86°, which gives +7.6° (about 0.13 rad) instead of about -6.15 rad.
                    telemetryMotionValues.PitchVelocity = CalculateAngularChange(lastRotation.x, rotationInRad.x) / Time.fixedDeltaTime;
                    telemetryMotionValues.YawVelocity = CalculateAngularChange(lastRotation.y, rotationInRad.y) / Time.fixedDeltaTime;
                    telemetryMotionValues.RollVelocity = CalculateAngularChange(lastRotation.z, rotationInRad.z) / Time.fixedDeltaTime;

                    // Saved before the accelerations are computed. The accelerations read
                    // lastRotVel, which is updated only after them.
                    lastRotation = rotationInRad;

                    telemetryMotionValues.PitchAcceleration = (telemetryMotionValues.PitchVelocity - lastRotVel.x) / Time.fixedDeltaTime;
                    telemetryMotionValues.YawAcceleration = (telemetryMotionValues.YawVelocity - lastRotVel.y) / Time.fixedDeltaTime;
                    telemetryMotionValues.RollAcelleration = (telemetryMotionValues.RollVelocity - lastRotVel.z) / Time.fixedDeltaTime;

                    lastRotVel = new Vector3(telemetryMotionValues.PitchVelocity, telemetryMotionValues.YawVelocity, telemetryMotionValues.RollVelocity);

                    // Most fields come straight from the focus car's stats and the event info.
                    // Fuel capacity uses the same 3.79 gallon-to-litre factor as Convert.
                    var telemetry = new GSIReader.NascarHeat.Telemetry()
                    {
                        IsPaused = MGIPauseController.GetGlobal().IsPaused(),
                        LCarPacket = ToPacket(packet),
                        TrackFullName = eventInfo.track.fullName,
                        TrackName = eventInfo.track.trackName,
                        TrackLocation = eventInfo.track.location,
                        TrackLength = eventInfo.track.trackLength,
                        DriverName = carList[carIdx].driver_name,
                        ElapsedLapTime = carStats.elapsed_lap_time,
                        CurrentLap = carStats.cur_lap,
                        Place = carStats.place,
                        FastestLap = carStats.fastest_lap,
                        LastLapTime = carStats.last_laptime,
                        TimeFromLeader = carStats.time_from_leader,
                        IsPitOpen = carStats.is_pit_open,
                        DriverStatus = (TelemetryDriverStatus)carStats.driver_status,
                        HasFinishedStage = carStats.has_finished_stage,
                        Cluth = this.get_analog(controls, GameAnalogControlType.Clutch),
                        Brake = this.get_analog(controls, GameAnalogControlType.Brake),
                        Throttle = this.get_analog(controls, GameAnalogControlType.Throttle),
                        FuelCapacityLiters = MGIProviderManager.GetGlobal().GetDefaultChassis().fuel_capacity * 3.79f,
                        MotionValues = telemetryMotionValues


                    };

                    telemetry.CarComponentStatus = Convert(carComponentStatus);

                    // Sends one datagram per physics step. A send that throws only drops that
                    // step, because the catch below absorbs it.
                    SendData(telemetry);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Takes two angles in radians and returns the shortest signed change from sourceA to
        /// targetA, in radians, within -π..π.
        /// </summary>
        public static float CalculateAngularChange(float sourceA, float targetA)
        {
            sourceA = sourceA * Mathf.Rad2Deg;
            targetA = targetA * Mathf.Rad2Deg;
            float difference = targetA - sourceA;
            // Mathf.Sign returns 1 for zero, so an unchanged angle gives (0+180)%360-180 = 0.
            float sign = Mathf.Sign(difference);
            // Wraps the difference into -180..180 degrees before restoring the sign. Example: 350
            // to 10 degrees gives difference -340, (340+180)%360-180 = -20, times sign -1 = +20
            // degrees.
            float wrapped = (Mathf.Abs(difference) + 180.0f) % 360.0f - 180.0f;
            return wrapped * sign * Mathf.Deg2Rad;
        }

        /// <summary>
        /// Needs tire_status to hold at least four entries. Each entry is copied into the model's
        /// TireStatus by CopyStruct.
        /// </summary>
        private CarComponentStatus Convert(PhysType.LCarComponentStatus lCarComponentStatus)
        {
            var model = new GSIReader.NascarHeat.CarComponentStatus();

            model.DamageAmount = lCarComponentStatus.damage_amount;
            // Multiplies the game's fuel values, in gallons, by 3.79 litres a gallon.
            model.EstimatedFuelPerLapLiters = lCarComponentStatus.est_fuel_per_lap * 3.79f;
            model.FuelLiters = lCarComponentStatus.fuel * 3.79f;
            model.OilTemp = lCarComponentStatus.oil_temp;
            model.TireStatus = new TireStatus[4];
            for (int i = 0; i < 4; i++)
            {
                model.TireStatus[i] = CopyStruct<GSIReader.NascarHeat.TireStatus>(lCarComponentStatus.tire_status[i]);
            }
            model.water_temp = lCarComponentStatus.water_temp;


            return model;
        }

        /// <summary>
        /// Pins the boxed source, reads its memory as a T and then releases the pin. Pinning works
        /// only for blittable data; for any other type GCHandle.Alloc throws an ArgumentException.
        /// </summary>
        private static T CopyStruct<T>(object source)
        {
            var handle = GCHandle.Alloc(source, GCHandleType.Pinned);
            var ptr = handle.AddrOfPinnedObject();

            var copy = (T)Marshal.PtrToStructure(ptr, typeof(T));
            handle.Free();

            return copy;
        }

        /// <summary>
        /// Copies the engine, draft and race values one to one. Wheels and velocity go through the
        /// Convert overloads.
        /// </summary>
        private TelemetryCarPacket ToPacket(PhysType.LCarPacket packet)
        {
            return new TelemetryCarPacket()
            {
                Rpm = packet.rpm,
                ui_damage_redline_adjusted_rpm = packet.ui_damage_redline_adjusted_rpm,
                speed = packet.speed,
                throttle = packet.throttle,
                steering = packet.steering,
                longitude = packet.longitude,
                gear = packet.gear,
                status_flags = packet.status_flags,
                cur_lap = packet.cur_lap,
                place = packet.place,
                alpha = packet.alpha,
                draft_gauge = packet.draft_gauge,
                draft_ahead_pct = packet.draft_ahead_pct,
                engine_load = packet.engine_load,
                transwhine_in_RPM = packet.transwhine_in_RPM,
                transwhine_out_RPM = packet.transwhine_out_RPM,
                transwhine_load = packet.transwhine_load,
                wheel_lf = Convert(packet.wheel_lf),
                wheel_lr = Convert(packet.wheel_lr),
                wheel_rf = Convert(packet.wheel_rf),
                wheel_rr = Convert(packet.wheel_rr),
                velocity = Convert(packet.velocity)


            };
        }

        private TelemetryPoint3D Convert(MGIGeom.Point3D point)
        {
            return new TelemetryPoint3D()
            {
                x = point.x,
                y = point.y,
                z = point.z
            };
        }

        private Wheel Convert(PhysType.LWheelPacket wheel)
        {
            return new Wheel()
            {
                skid_amount = wheel.skid_amount,
                speed = wheel.speed,
                wheel_flags = wheel.wheel_flags,
                surface = (TelemetrySurfaceType)wheel.surface,
                lat_terrain_speed = wheel.lat_terrain_speed,
                lon_terrain_speed = wheel.lon_terrain_speed,
                brake_pressure = wheel.brake_pressure,
                wheel_speed_diff = wheel.wheel_speed_diff,
                wheel_slip = wheel.wheel_slip,
                wheel_vert_pressure = wheel.wheel_vert_pressure
            };
        }

        /// <summary>
        /// Indented JSON makes the datagram larger. A payload beyond the UDP limit of 65,507 bytes
        /// makes Send throw, and FixedUpdate's catch absorbs it.
        /// </summary>
        void SendData(object data)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data, Formatting.Indented) ?? "");

            SendData(bytes);

            
        }

        void SendData(byte[] bytes)
        {
            // Creates a new client for each datagram, bound to the loopback address, so only
            // processes on this machine can receive the data. The client is disposed as soon as
            // Send returns.
            using (UdpClient client = new UdpClient("127.0.0.1", Port))
            {
                client.Send(bytes, bytes.Length);
            }
        }

        /// <summary>
        /// Returns null when there is no game master or the viewport has no focus car. The ?. and
        /// ?? false turn a missing master into false.
        /// </summary>
        protected static LCarPacket get_focus_car_packet(int viewport_idx)
        {
            if (MGIGameMaster.TryGlobal()?.IsFocusCar(viewport_idx) ?? false)
            {
                int carIdx = MGIGameMaster.GetGlobal().GetFocusCar(viewport_idx);
                return MGIProviderManager.GetGlobal().GetPhysXProvider().GetCarPacket(carIdx);
            }
            return null;
        }
        /// <summary>
        /// Returns null unless the PhysX provider and the game master both exist, physics has
        /// started and the viewport has a focus car. These checks are stricter than those in
        /// get_focus_car_packet.
        /// </summary>
        protected static Transform get_focus_car_transform(int viewport_idx)
        {
            Transform result = null;
            MGIGameMaster gameMaster = MGIGameMaster.TryGlobal();
            MGIPhysXProvider physXProvider = MGIPhysXProvider.GetGlobal();
            if (physXProvider != null && gameMaster != null && gameMaster.HasPhysicsStarted() && gameMaster.IsFocusCar(viewport_idx))
            {
                int carIdx = MGIGameMaster.GetGlobal().GetFocusCar(viewport_idx);
                result = physXProvider.GetCarTransform(carIdx);
            }
            return result;
        }
    }
}
