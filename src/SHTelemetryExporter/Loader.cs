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
            var mainThreadContext = System.Threading.SynchronizationContext.Current;
            var thread = new System.Threading.Thread(() =>
            {
                // Waits on a background thread for a fixed delay, then hands the creation back to
                // the Unity main thread, the only one that may create Unity objects.
                System.Threading.Thread.Sleep(10000);
                mainThreadContext.Post(_ =>
                {
                    gameObject = new GameObject();
                    gameObject.AddComponent<TelemetryExporter>();
                    GameObject.DontDestroyOnLoad(gameObject);
                }, null);
            });
            thread.Start();
        }
    }
}
