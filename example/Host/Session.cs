using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Mirror;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// One run of the game: loads the plug-in (and the Backpack stand-in) the way BepInEx does,
    /// builds the level and adds the local player. As host (the default) it starts the server with
    /// this process's client, and with a port above 0 also takes remote clients on 127.0.0.1:port;
    /// with a server address ("127.0.0.1:N") it joins that host as a remote client instead. While a
    /// remote peer is connected, frames keep to real time so both processes run at the same pace.
    /// otherVersion makes the host act as one whose plug-in speaks another protocol: it drops the
    /// clients' hello unanswered.
    /// Dispose quits the game and stops the network, so a new session can start.
    /// </summary>
    public sealed class Session : IDisposable
    {
        public const float FrameSeconds = 1f / 30f;

        public Level Level { get; }
        /// <summary>Null when the session runs without the plug-in.</summary>
        public BaseUnityPlugin Plugin { get; }

        private readonly bool _client;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private double _nextFrameAt;

        public Session(string lang = "pt", int seed = 1, string dataDir = null, int port = 0, string server = null, bool plugin = true,
            bool otherVersion = false)
        {
            Engine.Reset();
            // The level is the game's "Level" scene.
            UnityEngine.SceneManagement.SceneManager.ActiveName = "Level";
            UnityEngine.Random.InitState(seed);
            Catedral.Lang.Pt = lang != "en";
            Engine.PersistentDataPath = dataDir ?? Path.Combine(Path.GetTempPath(), "GnomesHost");
            // BepInEx loads the plug-ins at start-up, before any level exists.
            if (plugin)
                Plugin = Chainloader.LoadPlugins(typeof(Gnomes.Plugin).Assembly, typeof(Backpack.BackpackApi).Assembly)
                    .Find(p => p is Gnomes.Plugin);
            Frames(1);
            if (server != null)
            {
                string[] address = server.Split(':');
                if (!NetworkClient.Connect(address[0], int.Parse(address[1])))
                    throw new InvalidOperationException("cannot join " + server);
                _client = true;
                // The plug-in registers its client handlers in the frame after the connection.
                Frames(1);
                Level = new Level("Client");
                NetworkClient.Ready();
                NetworkClient.AddPlayer(Level.Player.netIdentity);
            }
            else
            {
                NetworkServer.Listen(4, port);
                NetworkClient.ConnectHost();
                Level = new Level();
                NetworkServer.ReplaceHandler<AddPlayerMessage>((conn, msg) => Level.AddRemotePlayer(conn));
            }
            Frames(2);
            // The plug-in registered its server handlers in those frames.
            if (otherVersion) NetworkServer.ReplaceHandler<Gnomes.Net.GnomeHelloMsg>((conn, msg) => { }, false);
        }

        /// <summary>A remote client, or a server with a remote client connected.</summary>
        private bool Remote => _client || NetworkServer.connections.Count > (NetworkServer.localConnection != null ? 1 : 0);

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (Remote)
                {
                    double wait = _nextFrameAt - _clock.Elapsed.TotalSeconds;
                    if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                }
                _nextFrameAt = _clock.Elapsed.TotalSeconds + FrameSeconds;
                Engine.Step(FrameSeconds);
            }
        }

        public void Seconds(float seconds) => Frames(Mathf.CeilToInt(seconds / FrameSeconds - 1e-3f));

        public void Dispose()
        {
            Engine.Quit();
            if (_client) NetworkClient.Shutdown();
            else NetworkServer.Shutdown();
        }
    }
}
