using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Mirror;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// One run of the game in host mode: loads the plug-in (and the Backpack stand-in) the way
    /// BepInEx does, starts the server with this process's client, builds the level and adds the
    /// local player. Dispose quits the game and stops the network, so a new session can start.
    /// </summary>
    public sealed class Session : IDisposable
    {
        public const float FrameSeconds = 1f / 30f;

        public Level Level { get; }
        public BaseUnityPlugin Plugin { get; }

        public Session(string lang = "pt", int seed = 1, string dataDir = null)
        {
            Engine.Reset();
            UnityEngine.Random.InitState(seed);
            Catedral.Lang.Pt = lang != "en";
            Engine.PersistentDataPath = dataDir ?? Path.Combine(Path.GetTempPath(), "GnomesHost");
            // BepInEx loads the plug-ins at start-up, before any level exists.
            Plugin = Chainloader.LoadPlugins(typeof(Gnomes.Plugin).Assembly, typeof(Backpack.BackpackApi).Assembly)
                .Find(p => p is Gnomes.Plugin);
            Frames(1);
            NetworkServer.Listen(4);
            NetworkClient.ConnectHost();
            Level = new Level();
            Frames(2);
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) Engine.Step(FrameSeconds);
        }

        public void Seconds(float seconds) => Frames(Mathf.CeilToInt(seconds / FrameSeconds - 1e-3f));

        public void Dispose()
        {
            Engine.Quit();
            NetworkServer.Shutdown();
        }
    }
}
