using UnityEngine;

namespace SHTelemetryExporter
{
    /// <summary>
    /// Entry points that create and destroy the single hidden object carrying the exporter.
    /// </summary>
    public class Loader
    {
        static GameObject gameObject = null;
        public static void Load()
        {
            gameObject = new GameObject();
            gameObject.AddComponent<TelemetryExporter>();
            // Keeps the exporter alive across scene loads, so telemetry continues between menus
            // and races.
            GameObject.DontDestroyOnLoad(gameObject);

        }

        public static void Unload()
        {
            GameObject.Destroy(gameObject);

        }

        public static void Init()
        {
            var thread = new System.Threading.Thread(new System.Threading.ThreadStart(() =>
            {
                // Runs on a background thread after a fixed delay, so the object is created off
                // the Unity main thread.
                System.Threading.Thread.Sleep(10000);
                gameObject = new GameObject();
                gameObject.AddComponent<TelemetryExporter>();
                GameObject.DontDestroyOnLoad(gameObject);
            }));
            thread.Start();
        }
    }
}
