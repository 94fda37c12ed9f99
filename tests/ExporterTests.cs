using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GSIReader.NascarHeat;
using MGI;
using MGI.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PhysType;
using SHTelemetryExporter;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The plug-in and the stand-ins keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ExporterTests : IDisposable
{
    const int FocusCar = 2;
    readonly Transform car = new Transform { position = new Vector3(10, 0, 5), rotation = UnityEngine.Quaternion.Euler(0, 90, 0) };
    /// <summary>
    /// Bound before the plug-in loads and open for the whole test, so datagrams queue here until
    /// Receive reads them.
    /// </summary>
    readonly UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 11080));
    /// <summary>
    /// Kept as a field so tests can change FocusCars and PhysicsStarted after Load; the plug-in
    /// sees the same object through MGIGameMaster.Instance.
    /// </summary>
    readonly MGIGameMaster master = new MGIGameMaster { FocusCars = new[] { FocusCar }, PhysicsStarted = true };

    // A race as the game sets it up: four racing cars and a pace car, the focus car at index 2,
    // which is turned 90 degrees from world Z to face world X.
    public ExporterTests()
    {
        GameObject.StartEngine();
        MGIGameMaster.Instance = master;
        MGIOptionsHub.Instance = new MGIOptionsHub();
        // Five entries but four racing cars: index 4 is the pace car, which the last focus-car
        // case relies on.
        CarList.Instance = new CarList { RacingCarCount = 4 };
        foreach (var name in new[] { "A", "B", "Focus Driver", "D", "Pace Car" })
            CarList.Instance.Cars.Add(new CarListEntry { driver_name = name });
        MGIProviderManager.Instance = new MGIProviderManager();
        MGIProviderManager.Instance.DefaultChassis.fuel_capacity = 18;
        MGIPhysXProvider.Instance = new MGIPhysXProvider();
        MGIPhysXProvider.Instance.CarTransforms[FocusCar] = car;
        // Distinct wheel speeds 1 to 4 let the first test check wheel order after a JSON round
        // trip.
        MGIPhysXProvider.Instance.CarPackets[FocusCar] = new LCarPacket
        {
            wheel_lf = new LWheelPacket { speed = 1 }, wheel_rf = new LWheelPacket { speed = 2 },
            wheel_lr = new LWheelPacket { speed = 3 }, wheel_rr = new LWheelPacket { speed = 4 },
        };
        MGIPauseController.Instance = new MGIPauseController();
        var controls = new PlayerControls();
        controls.State.Analog[GameAnalogControlType.Throttle] = 0.7f;
        controls.State.Analog[GameAnalogControlType.Brake] = 0.2f;
        controls.State.Analog[GameAnalogControlType.Clutch] = 0.1f;
        InputSys.Instance = new InputSys();
        InputSys.Instance.Players.Add(controls);
        // Only tyre index 2 carries values, so the test can tell where it lands in the output
        // array.
        PhysDLL.CarComponentStatus[FocusCar] = new LCarComponentStatus
        {
            fuel = 10, damage_amount = new float[0],
            tire_status = new[] { new LTireStatus(), new LTireStatus(), new LTireStatus { wear = 0.5f, inner_temp = 70, middle_temp = 71, outer_temp = 72 }, new LTireStatus() },
        };
    }

    public void Dispose()
    {
        // Runs after every test, including those that already called Unload themselves.
        Loader.Unload();
        listener.Dispose();
    }

    static JObject Receive(UdpClient from)
    {
        // With a 2000 ms timeout, Receive throws a SocketException instead of blocking, so a
        // missing datagram fails the test.
        from.Client.ReceiveTimeout = 2000;
        IPEndPoint sender = null;
        return JObject.Parse(Encoding.UTF8.GetString(from.Receive(ref sender)));
    }

    /// <summary>
    /// Poll takes microseconds: true when nothing becomes readable within 0.2 s.
    /// </summary>
    bool Silent() => !listener.Client.Poll(200_000, SelectMode.SelectRead);

    [Fact]
    public void ExportSendsTheFocusCarsTelemetry()
    {
        Loader.Load();
        GameObject.RunFrame();
        // The first frame's datagram is dropped; velocity is checked on the second, after the car
        // moves.
        Receive(listener);
        car.position = new Vector3(10.8f, 0, 5);
        GameObject.RunFrame();
        var json = Receive(listener);

        // 0.8 m along world X in one 0.02 s tick is 40 m/s straight ahead for a car facing X.
        var motion = json["MotionValues"];
        Assert.Equal(0, (float)motion["VelocityX"], 2);
        Assert.Equal(40, (float)motion["ValocityZ"], 2);
        // Fuel 10 and capacity 18 are expected as 37.9 and 68.22, both scaled by 3.79.
        Assert.Equal(37.9f, (float)json["CarComponentStatus"]["FuelLiters"], 4);
        Assert.Equal(68.22f, (float)json["FuelCapacityLiters"], 4);
        var tyre = json["CarComponentStatus"]["TireStatus"][2];
        Assert.Equal(new[] { 0.5f, 70, 71, 72 }, new[] { "Wear", "InnerTemp", "MiddleTemp", "OuterTemp" }.Select(k => (float)tyre[k]));
        Assert.Equal("Focus Driver", (string)json["DriverName"]);
        Assert.Equal(new[] { 0.7f, 0.2f, 0.1f }, new[] { "Throttle", "Brake", "Cluth" }.Select(k => (float)json[k]));

        // Round-trips the JSON through the reader's Telemetry model to check it parses back into
        // wheel packets.
        var telemetry = JsonConvert.DeserializeObject<Telemetry>(json.ToString());
        Assert.Equal(new double[] { 1, 2, 3, 4 }, telemetry.LCarPacket.GetWheels().Select(w => w.speed));
    }

    [Fact]
    public void UnloadStopsTheExport()
    {
        Loader.Load();
        GameObject.RunFrame();
        Receive(listener);
        Loader.Unload();
        // One frame after Unload must bring nothing within Silent's 0.2 s.
        GameObject.RunFrame();
        Assert.True(Silent());
    }

    [Fact]
    public void ExporterOutlivesASceneLoad()
    {
        Loader.Load();
        // LoadScene drops every object not marked DontDestroyOnLoad, so a datagram after it shows
        // the exporter's object was kept.
        SceneManager.LoadScene("race");
        GameObject.RunFrame();
        Receive(listener);
    }

    [Fact]
    public void InitStartsTheExporterAfterTenSeconds()
    {
        Loader.Init();
        Thread.Sleep(1000);
        GameObject.RunFrame();
        // One second after Init, a frame sends nothing; after 10.5 s in all, one does.
        Assert.True(Silent());
        Thread.Sleep(9500);
        GameObject.RunFrame();
        Receive(listener);
    }

    [Fact]
    public void ConfigFirstLineSetsThePort()
    {
        // Written beside the plug-in's assembly and deleted in finally, so other tests keep the
        // default port.
        var config = Path.Combine(Path.GetDirectoryName(typeof(Loader).Assembly.Location), "SHTelemetryExporter.config");
        try
        {
            // A bare number on the first line moves the output to 11081; Silent then shows nothing
            // reached 11080.
            File.WriteAllText(config, "11081\nignored");
            using (var other = new UdpClient(new IPEndPoint(IPAddress.Loopback, 11081)))
            {
                Loader.Load();
                GameObject.RunFrame();
                Receive(other);
                Assert.True(Silent());
            }
            Loader.Unload();

            // A first line that is not a bare number leaves the default 11080.
            File.WriteAllText(config, "port 11081");
            Loader.Load();
            GameObject.RunFrame();
            Receive(listener);
        }
        finally
        {
            File.Delete(config);
        }
    }

    [Fact]
    public void NoticeShowsTheRunningPort()
    {
        // Captures the console over Load and one frame; the notice must be the only line printed.
        var screen = new StringWriter();
        var console = Console.Out;
        Console.SetOut(screen);
        try
        {
            Loader.Load();
            GameObject.RunFrame();
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Equal("TELRODOR telemetry plugin running (port 11080)." + Environment.NewLine, screen.ToString());
    }

    [Fact]
    public void TicksWithoutAUsableFocusCarSendNothing()
    {
        Loader.Load();
        // No focus car: -1 fails IsFocusCar.
        master.FocusCars[0] = -1;
        GameObject.RunFrame();
        Assert.True(Silent());

        master.FocusCars[0] = FocusCar;
        master.PhysicsStarted = false;
        GameObject.RunFrame();
        Assert.True(Silent());
        master.PhysicsStarted = true;

        // Index 4 has a packet, transform and status, yet sends nothing, being past the four
        // racing cars.
        master.FocusCars[0] = 4;
        MGIPhysXProvider.Instance.CarPackets[4] = new LCarPacket();
        MGIPhysXProvider.Instance.CarTransforms[4] = car;
        PhysDLL.CarComponentStatus[4] = PhysDLL.CarComponentStatus[FocusCar];
        GameObject.RunFrame();
        Assert.True(Silent());

        master.FocusCars[0] = FocusCar;
        MGIPhysXProvider.Instance.CarTransforms.Remove(FocusCar);
        GameObject.RunFrame();
        Assert.True(Silent());
        MGIPhysXProvider.Instance.CarTransforms[FocusCar] = car;
        // Restoring the transform brings a datagram back, showing the earlier silences did not
        // come from a stopped exporter.
        GameObject.RunFrame();
        Receive(listener);
    }

    [Fact]
    public void YawRateIsTheShortestTurnAcrossTheWrap()
    {
        car.rotation = UnityEngine.Quaternion.Euler(0, 359, 0);
        Loader.Load();
        GameObject.RunFrame();
        Receive(listener);
        car.rotation = UnityEngine.Quaternion.Euler(0, 1, 0);
        GameObject.RunFrame();
        // 359 to 1 degrees is a +2 degree turn in 0.02 s, about 1.745 rad/s, not -358 degrees.
        Assert.Equal(2 * Mathf.Deg2Rad / 0.02f, (float)Receive(listener)["MotionValues"]["YawVelocity"], 3);

        // CalculateAngularChange(from, to) gives the signed shortest change: 350 to 10 is +20
        // degrees, 10 to 350 is -20.
        Assert.Equal(20 * Mathf.Deg2Rad, TelemetryExporter.CalculateAngularChange(350 * Mathf.Deg2Rad, 10 * Mathf.Deg2Rad), 4);
        Assert.Equal(-20 * Mathf.Deg2Rad, TelemetryExporter.CalculateAngularChange(10 * Mathf.Deg2Rad, 350 * Mathf.Deg2Rad), 4);
        Assert.Equal(20 * Mathf.Deg2Rad, TelemetryExporter.CalculateAngularChange(10 * Mathf.Deg2Rad, 30 * Mathf.Deg2Rad), 4);
    }
}
