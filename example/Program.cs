// The game's part, on the stand-ins in stubs/: starts the engine on this thread, sets up a race, loads
// the plug-in (with "init", through the delayed start), runs a menu with no focus car, then three
// seconds of race frames at the fixed step in real time, and unloads it.
using System;
using System.Diagnostics;
using System.Threading;
using MGI;
using MGI.Input;
using PhysType;
using SHTelemetryExporter;
using UnityEngine;
using UnityEngine.SceneManagement;

const int focusCar = 2;
var car = new Transform();
var packet = new LCarPacket { gear = 4, rpm = 7800, speed = 40, throttle = 0.75f };
var controls = new PlayerControls();
controls.State.Analog[GameAnalogControlType.Throttle] = 0.75f;
controls.State.Analog[GameAnalogControlType.Brake] = 0.1f;
controls.State.Analog[GameAnalogControlType.Clutch] = 0.05f;
var tyre = new LTireStatus { wear = 0.95f, inner_temp = 82, middle_temp = 80, outer_temp = 78 };
GameObject.StartEngine();

MGIGameMaster.Instance = new MGIGameMaster();
MGIOptionsHub.Instance = new MGIOptionsHub();
MGIOptionsHub.Instance.EventInfo.track = new MGITrackInfo { fullName = "Example Oval, Springfield", trackName = "Example Oval", location = "Springfield", trackLength = 2414 };
CarList.Instance = new CarList { RacingCarCount = 4 };
foreach (var name in new[] { "Ann Lee", "Bo Diaz", "Cy Park", "Di Shaw" })
    CarList.Instance.Cars.Add(new CarListEntry { driver_name = name });
MGIProviderManager.Instance = new MGIProviderManager();
MGIProviderManager.Instance.DefaultChassis.fuel_capacity = 18;
MGIPhysXProvider.Instance = new MGIPhysXProvider();
MGIPhysXProvider.Instance.CarPackets[focusCar] = packet;
MGIPhysXProvider.Instance.CarTransforms[focusCar] = car;
MGIPauseController.Instance = new MGIPauseController();
InputSys.Instance = new InputSys();
InputSys.Instance.Players.Add(controls);
PhysDLL.CarComponentStatus[focusCar] = new LCarComponentStatus
{
    fuel = 16, est_fuel_per_lap = 0.4f, oil_temp = 110, water_temp = 95,
    damage_amount = new float[4], tire_status = new[] { tyre, tyre, tyre, tyre },
};

if (args.Length > 0 && args[0] == "init")
{
    Loader.Init();
    Console.WriteLine("Loader.Init(): the exporter starts in 10 s");
    Thread.Sleep(10500);
}
else
    Loader.Load();

Console.WriteLine("menu: no focus car");
Frames(25, _ => { });
SceneManager.LoadScene("race");
MGIGameMaster.Instance.FocusCars[0] = focusCar;
MGIGameMaster.Instance.PhysicsStarted = true;
const float turn = 2.4f;
var radius = 40 * Time.fixedDeltaTime / (turn * Mathf.Deg2Rad);
Console.WriteLine($"race: the focus car circles at 40 m/s, turning {turn} degrees a tick");
Frames(150, i =>
{
    var heading = i * turn * Mathf.Deg2Rad;
    car.position = new Vector3(radius * (1 - (float)Math.Cos(heading)), 0, radius * (float)Math.Sin(heading));
    car.rotation = Quaternion.Euler(0, i * turn, 0);
    MGIGameMaster.Instance.FocusCarStats.elapsed_lap_time = i * Time.fixedDeltaTime;
});
Loader.Unload();
Console.WriteLine("unloaded");
Frames(25, _ => { });

// Runs count frames at the fixed step, paced in real time; tick moves the game before each frame.
static void Frames(int count, Action<int> tick)
{
    var clock = Stopwatch.StartNew();
    for (int i = 0; i < count; i++)
    {
        tick(i);
        GameObject.RunFrame();
        var wait = (i + 1) * Time.fixedDeltaTime * 1000 - clock.ElapsedMilliseconds;
        if (wait > 0)
            Thread.Sleep((int)wait);
    }
}
