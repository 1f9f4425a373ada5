/*
 * Base class for the rule tests. Its constructor shuts down any Mirror server and client, calls
 * Engine.Reset, resets every static cache the plug-in's rules keep, and fixes the scene name, the
 * Portuguese language and the random seed. It then redirects Console into Log so tests can search
 * the logged text. Dispose restores the console and shuts networking down again. The helpers build
 * items, item catalogues and players for the derived tests.
 */
using System;
using System.IO;
using BepInEx.Logging;
using Gnomes.Server;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Gnomes.Tests.Rules
{
    /// <summary>Each rules test starts from an empty scene, no network and the plug-in's rule statics cleared;
    /// the plug-in's log lines go to <see cref="Log"/>.</summary>
    public abstract class RulesTest : IDisposable
    {
        /// <summary>
        /// Tests read this only through ToString, searching the accumulated text for logged
        /// phrases.
        /// </summary>
        protected readonly StringWriter Log = new StringWriter();
        /// <summary>
        /// Saved before the redirect so Dispose can restore the runner's own console writer.
        /// </summary>
        private readonly TextWriter _console = Console.Out;

        protected RulesTest()
        {
            // Both sides are shut down first so a host left by an earlier test cannot carry its
            // connections or spawned objects into this one.
            NetworkServer.Shutdown();
            NetworkClient.Shutdown();
            Engine.Reset();
            SceneManager.ActiveName = "Level";
            Plugin.Log = new ManualLogSource("Gnomes");
            Catedral.Lang.Pt = true;
            // The fixed seed makes every random draw repeatable. Tests that need other draws
            // reseed themselves.
            UnityEngine.Random.InitState(7);
            ItemScanner.Reset();
            DigWorld.Reset();
            KingShield.Reset();
            TeamTomes.Reset();
            FairyLevel.Reset(false);
            CollectorCategories.ResetCache();
            SellerForge.Reset();
            // The redirect comes last, so output from the resets above is not captured in Log.
            Console.SetOut(Log);
        }

        public virtual void Dispose()
        {
            // The console is restored first, so anything written while networking shuts down goes
            // to the runner's console.
            Console.SetOut(_console);
            NetworkServer.Shutdown();
            NetworkClient.Shutdown();
            Engine.Reset();
        }

        protected static void StartHost()
        {
            // Listen accepts up to four connections. ConnectHost then creates the in-process
            // client, and tests reach it as NetworkServer.localConnection.
            NetworkServer.Listen(4);
            NetworkClient.ConnectHost();
        }

        protected static T Item<T>(string id, Rarity rarity = Rarity.Common) where T : ItemDataSO
        {
            // Both names are set to the id so that lookups and logged names show the id itself.
            var item = ScriptableObject.CreateInstance<T>();
            item.itemID = id;
            item.namePt = item.nameEn = id;
            item.Rarity = rarity;
            return item;
        }

        protected static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

        protected static T New<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();

        protected static ItemDataSO Item(string id, Rarity rarity = Rarity.Common) => Item<ItemDataSO>(id, rarity);

        /// <summary>The game's item manager holding these items.</summary>
        protected static ItemManager Catalogue(params ItemDataSO[] items)
        {
            var manager = new GameObject("ItemManager").AddComponent<ItemManager>();
            manager.itemDataBase = ScriptableObject.CreateInstance<ItemDataBaseSO>();
            manager.itemDataBase.items.AddRange(items);
            return manager;
        }

        /// <summary>A spawned, alive player standing at <paramref name="at"/>.</summary>
        protected static FirstPersonController Player(Vector3 at)
        {
            var go = new GameObject("Player");
            go.transform.position = at;
            // The player is spawned only when a server is active. Players built without StartHost
            // remain plain, unspawned objects.
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<InventorySystem>();
            go.AddComponent<PlayerStats>();
            var player = go.AddComponent<FirstPersonController>();
            if (NetworkServer.active) NetworkServer.Spawn(go);
            return player;
        }
    }
}
