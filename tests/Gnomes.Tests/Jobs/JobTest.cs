using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Gnomes.Net;
using Gnomes.Server;
using Host;
using Mirror;
using UnityEngine;

namespace Gnomes.Tests.Jobs
{
    /// <summary>
    /// Each job test plays a fresh level of the host example, the plug-in loaded as at a process start, driven by
    /// the typed commands (or the messages the plug-in's windows send); <see cref="Log"/> holds all it printed.
    /// </summary>
    public abstract class JobTest : IDisposable
    {
        protected static readonly string Data = Path.Combine(Path.GetTempPath(), "gnomes-jobs");
        protected static readonly string FilterFile = Path.Combine(Data, "CatedralEmChamas", "gnomes-filtros.txt");
        protected readonly StringWriter Log = new StringWriter();
        protected readonly Session S;
        protected readonly Commands C;
        private readonly TextWriter _console = Console.Out;

        protected JobTest()
        {
            Console.SetOut(Log);
            ForgetFilters();
            S = NewSession();
            C = new Commands(S);
        }

        /// <summary>The plug-in's settable statics as this process first saw them (taken as the test assembly loads).</summary>
        private static readonly (FieldInfo Field, object Value)[] Statics = typeof(Plugin).Assembly.GetTypes()
            .Where(t => !t.ContainsGenericParameters)
            .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            .Where(f => !f.IsInitOnly && !f.IsLiteral)
            .Select(f => (f, f.GetValue(null))).ToArray();

        [ModuleInitializer]
        internal static void AtProcessStart() => RuntimeHelpers.RunClassConstructor(typeof(JobTest).TypeHandle);

        /// <summary>As a new process would find them (a game loads the plug-in once): the plug-in's settable statics at their first values.</summary>
        private static void FreshProcess()
        {
            foreach ((FieldInfo field, object value) in Statics) field.SetValue(null, value);
        }

        private static void ForgetFilters()
        {
            if (File.Exists(FilterFile)) File.Delete(FilterFile);
        }

        /// <summary>A new process's session; it reads the saved filters.</summary>
        protected Session NewSession()
        {
            FreshProcess();
            return new Session(dataDir: Data);
        }

        public void Dispose()
        {
            S.Dispose();
            Console.SetOut(_console);
            FreshProcess();
            ForgetFilters();
        }

        private protected static GnomeDirector Director => GnomeDirector.Instance;
        private protected static TeamProgress Team => Director.Team;
        private protected static GnomeWorker Gnome(GnomeKind kind) => Director.Workers.First(w => w.Kind == kind);
        protected FirstPersonController Player => S.Level.Player;

        protected static T Named<T>(string name) where T : Component =>
            UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(c => c.name == name);

        /// <summary>How many of an item the player carries in the inventory.</summary>
        protected int Held(string id) => Player.InventorySystem.InventoryEntries.Where(e => e.itemID == id).Sum(e => e.count);

        /// <summary>Clicks the last frame's picture (the catalogue's item icons are "Item." + id); the answer comes in a few frames.</summary>
        protected void ClickPicture(string texture, bool right = false)
        {
            Rect tile = Engine.Screen.Last(s => s.Texture == texture).Rect;
            Run(FormattableString.Invariant($"clickat {tile.center.x} {tile.center.y}") + (right ? " right" : ""), "frames 5");
        }

        /// <summary>Whether the last frame drew this text.</summary>
        protected static bool Shows(string text) => Engine.Screen.Any(s => s.Text == text);

        /// <summary>A point as the commands take it.</summary>
        protected static string At(Vector3 v) => FormattableString.Invariant($"{v.x} {v.y} {v.z}");

        /// <summary>Whether an active object of this name is in the scene.</summary>
        protected static bool Exists(string name) => Named<Transform>(name) != null;

        /// <summary>Runs the game in steps of a third of a second until <paramref name="done"/> holds or the time is up; returns it.</summary>
        protected bool Until(Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds && !done(); t += 10 * Session.FrameSeconds) S.Frames(10);
            return done();
        }

        /// <summary>Runs command lines; returns what they printed.</summary>
        protected string Run(params string[] lines)
        {
            var output = new StringBuilder();
            foreach (string line in lines) output.Append(C.Execute(line));
            Log.Write(output);
            return output.ToString();
        }

        /// <summary>Setup: bosses die until the three hats lie on the ground; the player picks up those of <paramref name="kinds"/>.</summary>
        private protected void Hats(params GnomeKind[] kinds)
        {
            for (int i = 0; i < 12 && GnomeHats.OnGroundMask != 7; i++)
                Run($"enemy OGRE 20 0 {i * 4 - 20} boss", "kill all");
            foreach (GnomeKind kind in kinds)
            {
                NetworkIdentity hat = Named<NetworkIdentity>("Gnomes_Hat_" + kind);
                Player.transform.position = hat.transform.position + Vector3.forward;
                GnomeNet.SendToServer(new GnomeHatPickupMsg { NetId = hat.netId });
                S.Frames(2);
            }
            Player.transform.position = Level.Spawn;
        }

        /// <summary>Setup for the jobs of awake gnomes: their hats handed to the fairy (the shop's message), candies given.</summary>
        private protected void Summon(params GnomeKind[] kinds)
        {
            Hats(kinds);
            Player.transform.position = NearFairy;
            foreach (GnomeKind kind in kinds)
            {
                Team.AddCandies(TeamProgress.BuyCost(kind), "teste", "test", false);
                GnomeNet.SendToServer(new ShopActionMsg { Action = ShopAction.GiveHat, Target = kind });
                S.Frames(2);
            }
            S.Seconds(GnomeDirector.SummonChargeSeconds + GnomeDirector.SummonAppearSeconds);
        }

        /// <summary>Where the player stands to use the fairy (at 1, 0, -10) of the host's level.</summary>
        protected static readonly Vector3 NearFairy = new Vector3(1f, 0f, -5f);

        private protected static readonly GnomeKind[] All = { GnomeKind.Collector, GnomeKind.Seller, GnomeKind.ChestRunner };
    }
}
