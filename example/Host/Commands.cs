/*
 * Runs one typed command line against the session's level and returns everything it wrote to the
 * console. Execute splits the line on whitespace, redirects Console.Out into a buffer, and passes
 * the lower-cased command and all tokens to Run. Run's branches read their arguments by position
 * through the F, V and Key parsers. Bad numbers, missing tokens and unknown names surface as
 * exceptions, which Execute turns into a usage message. The level, the player, the plug-in and
 * frame stepping all come from the Session, and Quit is set only once quit has unloaded
 * everything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using Mirror;
using Unity.Mathematics;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The typed commands of DESIGN.md. Execute runs one line and returns what it printed,
    /// the plug-in's log included. Commands that give input (key, hold, click, clickat) run the
    /// frames that deliver it; the others act at once and leave the frames to `frames`/`seconds`.
    /// </summary>
    public sealed class Commands
    {
        /// <summary>
        /// This text is printed after every caught error and for any unknown command.
        /// </summary>
        private const string Help =
            "frames N | seconds S | player X Y Z | look X Y Z | key NAME | hold NAME S | click TEXT | clickat X Y [right]\n" +
            "screen [TEXT] | objects [NAME] | inventory [CONNECTION] | give ID N [bag] | item ID N X Y Z | chest ID X Y Z\n" +
            "enemy ID X Y Z [boss|elite] | kill all|NETID | wave | gate down|up | dig X Y Z | damage king|player|NETID N | quit (ends the level, unloads)";

        private readonly Session _session;

        /// <summary>
        /// Becomes true only through the quit command, after Unload has run.
        /// </summary>
        public bool Quit { get; private set; }

        public Commands(Session session)
        {
            _session = session;
        }

        private Level Level => _session.Level;
        private FirstPersonController Player => _session.Level.Player;

        public string Execute(string line)
        {
            // A null separator splits on any whitespace and empty entries are dropped, so "give
            // POTION  3" gives three tokens.
            string[] a = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # print nothing and run no frames.
            if (a.Length == 0 || a[0].StartsWith("#")) return "";
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Only the command is lower-cased. Ids and other arguments keep their case.
                Run(a[0].ToLowerInvariant(), a);
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                // Missing tokens (IndexOutOfRange), bad numbers (Format), and unknown key names or
                // connections (Argument) land here. For example, "give POTION" has no a[2], so it
                // prints the error followed by the usage text. Any other exception passes on once
                // the console is restored.
                Console.WriteLine("? " + a[0] + ": " + e.Message + "\n" + Help);
            }
            finally
            {
                // Restores the real console even when an exception leaves Execute.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private void Run(string command, string[] a)
        {
            switch (command)
            {
                case "frames":
                    _session.Frames(int.Parse(a[1]));
                    Console.WriteLine($"t = {Time.time:0.00} s");
                    break;
                case "seconds":
                    _session.Seconds(F(a[1]));
                    Console.WriteLine($"t = {Time.time:0.00} s");
                    break;
                case "player":
                    // Moves the transform directly and runs no frame.
                    Player.transform.position = V(a, 1);
                    Console.WriteLine("player at " + Player.transform.position);
                    break;
                case "look":
                    Level.Look(V(a, 1));
                    // One frame lets the player's interaction recompute currentTarget for the new
                    // view before it is read.
                    _session.Frames(1);
                    ICrosshairTarget target = Player.GetComponent<PlayerInteraction>().currentTarget;
                    Console.WriteLine(target is Component c ? $"aiming at {c.name}: {(target as IInteractable)?.GetInteractionText()}" : "aiming at nothing to interact with");
                    break;
                case "key":
                    Engine.PressKey(Key(a[1]));
                    _session.Frames(2);
                    break;
                case "hold":
                    Engine.HoldKey(Key(a[1]), F(a[2]));
                    // Steps the hold time plus one frame. For example, "hold W 1.5" runs 1.5 s
                    // plus Session.FrameSeconds.
                    _session.Seconds(F(a[2]) + Session.FrameSeconds);
                    break;
                case "click":
                    Click(string.Join(" ", a.Skip(1)));
                    break;
                case "clickat":
                    // The pointer button is 1 only when the fourth token is exactly "right", and 0
                    // otherwise.
                    Engine.Click(new Vector2(F(a[1]), F(a[2])), a.Length > 3 && a[3] == "right" ? 1 : 0);
                    _session.Frames(2);
                    break;
                case "screen":
                    // Tokens after the command are rejoined with single spaces, so filters and
                    // click text may contain spaces.
                    Screen(a.Length > 1 ? string.Join(" ", a.Skip(1)) : null);
                    break;
                case "objects":
                    Objects(a.Length > 1 ? a[1] : null);
                    break;
                case "inventory":
                    // With a number, the player of that server connection is listed instead of the
                    // local player. An unknown connection ends in the usage message.
                    Inventory(a.Length > 1 ? RemotePlayer(int.Parse(a[1])) : Player);
                    break;
                case "give":
                    // The fourth token must be "bag" for the items to go into the backpack.
                    Give(a[1], int.Parse(a[2]), a.Length > 3 && a[3] == "bag");
                    break;
                case "item":
                    // Arguments are ID COUNT X Y Z. A null result prints "no item".
                    PickableItem item = ItemManager.Instance.ServerInstantiatePickableItem(a[1], int.Parse(a[2]), V(a, 3));
                    Console.WriteLine(item != null ? $"{a[2]} {a[1]} on the ground at {item.transform.position}, net id {item.netId}" : "no item " + a[1]);
                    break;
                case "chest":
                    TreasureChest chest = ItemManager.Instance.ServerInstantiateChest(a[1], V(a, 2));
                    Console.WriteLine(chest != null ? $"chest {a[1]} at {chest.transform.position}, net id {chest.netId}" : "no chest " + a[1]);
                    break;
                case "enemy":
                    // The optional rank is the sixth token, after ID X Y Z.
                    Enemy(a[1], V(a, 2), a.Length > 5 ? a[5] : null);
                    break;
                case "kill":
                    Kill(a[1]);
                    break;
                case "wave":
                    Level.Enemies.ServerEndWave();
                    Console.WriteLine("wave ended; next wave index " + Level.Enemies.CurrentWaveIndex);
                    break;
                case "gate":
                    WallStats gate = Level.Manager.Wall.Stats;
                    // Applies damage equal to the gate's current health. Any word other than
                    // "down" rebuilds the gate.
                    if (a[1] == "down") gate.ServerApplyDamage(new DamageResult(gate.currentHealth, false), WeaponDataSO.WeaponType.Melee, null);
                    else gate.ServerRebuild();
                    Console.WriteLine(gate.IsDestroyed ? "gate destroyed" : "gate standing");
                    break;
                case "dig":
                    Dig(V(a, 1));
                    break;
                case "damage":
                    Damage(a[1], F(a[2]));
                    break;
                case "quit":
                    Unload();
                    Quit = true;
                    break;
                default:
                    Console.WriteLine(Help);
                    break;
            }
        }

        private void Click(string text)
        {
            // The first match, where the whole text beats a part of it and a button beats a label.
            ScreenItem? target = null;
            int best = 0;
            foreach (ScreenItem s in Engine.Screen)
            {
                // Matching ignores case, and items without text never match.
                if (s.Text == null || s.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // A part match scores 1, a whole match adds 2 and a button adds 1. So an exact
                // label (3) beats a button that only contains the text (2), and an exact button
                // scores 4. Only a strictly higher rank replaces the choice, so the earliest item
                // wins a tie.
                int rank = 1 + (s.Text.Equals(text, StringComparison.OrdinalIgnoreCase) ? 2 : 0) + (s.Kind == "Button" ? 1 : 0);
                if (rank <= best) continue;
                best = rank;
                target = s;
            }
            if (target == null)
            {
                Console.WriteLine($"nothing on the screen says \"{text}\"");
                return;
            }
            // Clicks the centre of the chosen item's rectangle with button 0, then steps two
            // frames.
            Engine.Click(target.Value.Rect.center, 0);
            Console.WriteLine($"clicked {target.Value.Kind} \"{target.Value.Text}\" at ({target.Value.Rect.center.x:0}, {target.Value.Rect.center.y:0})");
            _session.Frames(2);
        }

        /// <summary>The drawn items (those with text, or textures when unfiltered); outline copies of a label print once.</summary>
        private static void Screen(string filter)
        {
            Console.WriteLine($"cursor {(Cursor.visible ? "visible" : "hidden")}, input {InputManager.Instance?.CurrentInputState}");
            ScreenItem last = default;
            foreach (ScreenItem s in Engine.Screen)
            {
                // Textless items are printed only when there is no filter and they carry a
                // texture. So when a filter is set, s.Text is non-empty on the next line.
                if (string.IsNullOrEmpty(s.Text) && (filter != null || s.Texture == null)) continue;
                if (filter != null && s.Text.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Copies are detected only against the last printed item: same kind and text, with
                // centres at most 4 pixels apart (a squared distance of 16 or less).
                if (s.Text != null && s.Kind == last.Kind && s.Text == last.Text && (s.Rect.center - last.Rect.center).sqrMagnitude <= 16f) continue;
                last = s;
                // Kind is padded to 8 characters, and line breaks in the text are escaped so each
                // item stays on one output line.
                Console.WriteLine($"{s.Kind,-8} [{s.Rect.x:0},{s.Rect.y:0} {s.Rect.width:0}x{s.Rect.height:0}] " +
                                  (string.IsNullOrEmpty(s.Text) ? "" : "\"" + s.Text.Replace("\n", "\\n") + "\"") +
                                  (s.Texture != null ? " <" + s.Texture + ">" : ""));
            }
        }

        /// <summary>Root objects, or every object (children too) whose name contains the filter.</summary>
        private static void Objects(string filter)
        {
            // Includes inactive objects and orders the results by instance id.
            foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID))
            {
                // Without a filter only root objects pass. With a filter, any object whose name
                // contains it, ignoring case, passes.
                if (filter == null ? t.parent != null : t.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                NetworkIdentity id = t.GetComponent<NetworkIdentity>();
                Collider collider = t.GetComponent<Collider>();
                // A net id of 0 is left out, and a collider is mentioned only when it is disabled.
                Console.WriteLine($"{t.name} {t.position} {(t.gameObject.activeInHierarchy ? "active" : "inactive")}" +
                                  (id != null && id.netId != 0 ? " net id " + id.netId : "") + (collider != null && !collider.enabled ? " (collider off)" : ""));
            }
        }

        /// <summary>On the server: the player object of a remote client's connection.</summary>
        private static FirstPersonController RemotePlayer(int connectionId) =>
            NetworkServer.connections.TryGetValue(connectionId, out NetworkConnectionToClient conn) && conn.identity != null
                ? conn.identity.GetComponent<FirstPersonController>()
                : throw new ArgumentException("no player for connection " + connectionId);

        private static void Inventory(FirstPersonController player)
        {
            List<InventorySystem.InventoryEntry> slots = player.InventorySystem.InventoryEntries;
            PlayerEquipment equipment = player.PlayerEquipment;
            // Only non-empty slots print, and the slot equal to CurrentSlot is marked as held.
            for (int i = 0; i < slots.Count; i++)
                if (!slots[i].IsEmpty) Console.WriteLine($"slot {i}: {slots[i].count} {slots[i].itemID}" + (i == equipment.CurrentSlot ? " (held)" : ""));
            // Special item i is numbered SlotCount + i, the same numbering CurrentSlot uses when
            // one of them is held.
            for (int i = 0; i < equipment.SpecialItemDataList.Count; i++)
                Console.WriteLine($"special {InventorySystem.SlotCount + i}: {equipment.SpecialItemDataList[i].itemID}" +
                                  (InventorySystem.SlotCount + i == equipment.CurrentSlot ? " (held)" : ""));
            var bag = new List<(int, string, int)>();
            // The list is cleared, then filled with (slot, id, count) for each occupied backpack
            // slot.
            Backpack.BackpackApi.TryGetItems(player, bag);
            foreach ((int slot, string id, int count) in bag) Console.WriteLine($"backpack {slot}: {count} {id}");
            PlayerStats stats = player.PlayerStats;
            Console.WriteLine($"health {stats.currentHealth:0}/{stats.syncMaxHealth:0}" + (stats.isDead ? " (dead)" : ""));
        }

        private void Give(string id, int count, bool toBackpack)
        {
            // The id is checked against the catalogue first, so an unknown id prints "no item" and
            // changes nothing.
            ItemDataSO data = Level.Catalogue.Item(id);
            if (data == null)
            {
                Console.WriteLine("no item " + id);
                return;
            }
            int left = count;
            // There are three routes: the backpack's Add, one ReadTome per unit for tomes, or the
            // inventory's ServerAddItem. Each route leaves the unplaced count in left. The tome
            // loop stops early if a read returns false. For example, "give TOME_HP 3" calls
            // ReadTome three times and prints "gave 3 TOME_HP".
            if (toBackpack) left = Backpack.BackpackApi.Add(Player, id, count);
            else if (data is PickupUpgradeItemDataSO)
                for (; left > 0 && Catalogue.ReadTome(Player.PlayerStats, id); left--) { }
            else left = Player.InventorySystem.ServerAddItem(data, count);
            // Prints count - left as given, and adds the remainder when some items did not fit.
            Console.WriteLine($"gave {count - left} {id}" + (toBackpack ? " into the backpack" : "") + (left > 0 ? $" ({left} did not fit)" : ""));
        }

        private void Enemy(string id, Vector3 position, string rank)
        {
            EnemyDataSO data = Level.Enemies.GetEnemyDataByID(id);
            if (data == null)
            {
                // An unknown id prints the ids of the known enemies.
                Console.WriteLine("no enemy " + id + "; known: " + string.Join(", ", Level.Enemies.enemies.Select(e => e.ID)));
                return;
            }
            if (rank == "boss" || rank == "elite")
            {
                // Boss and elite ranks change a copy of the data, so the shared asset keeps its
                // values. GOBLIN's 50 health becomes 400 as a boss and 150 as an elite.
                data = UnityEngine.Object.Instantiate(data);
                data.EnemyType = rank == "boss" ? DamageableType.Boss : DamageableType.Elite;
                data.MaxHealth *= rank == "boss" ? 8f : 3f;
            }
            EnemyController enemy = Level.Enemies.ServerSpawnEnemy(data, position);
            enemy.currentEnemyBehaviour.caveEntrance = -2f;
            Console.WriteLine($"{id} ({data.EnemyType}) at {position}, net id {enemy.netId}");
        }

        private void Kill(string which)
        {
            var targets = new List<EnemyController>();
            // The enemies are copied into a separate list, so the loop does not walk aliveEnemies
            // while damage is applied.
            if (which == "all") targets.AddRange(Level.Enemies.aliveEnemies);
            else if (NetworkServer.spawned.TryGetValue(uint.Parse(which), out NetworkIdentity id) && id.GetComponent<EnemyController>() is EnemyController one) targets.Add(one);
            // An id that is not spawned, or is not an enemy, leaves the list empty and prints
            // "killed 0 of 0". A non-numeric id throws a FormatException, which ends in the usage
            // message. Damage of current health plus 1 is more than the enemy has, and it is
            // credited to the local player.
            foreach (EnemyController enemy in targets)
                enemy.ServerApplyDamage(new DamageResult(enemy.currentHealth + 1f, false), WeaponDataSO.WeaponType.Melee, Player.netIdentity);
            // Counts the targets that are dead after the damage.
            Console.WriteLine($"killed {targets.Count(e => e.isDead)} of {targets.Count}");
        }

        private void Dig(Vector3 point)
        {
            DiggingManager digging = Level.Digging;
            DiggingSettingsSO s = digging.DiggingSettingsSO;
            // Ground items are counted before and after the dig, and the difference is reported as
            // items that fell out. Only active objects are counted.
            int before = UnityEngine.Object.FindObjectsByType<PickableItem>(FindObjectsSortMode.None).Length;
            // Runs the dig command's body directly, as the server would for this player. It uses
            // the settings' texture and opacity, and diggSize on all three axes.
            digging.UserCode_CmdDigGround__Vector3__BrushType__ActionType__Int32__Single__float3__Boolean__Boolean__Boolean__FirstPersonController(
                point, BrushType.Sphere, ActionType.Dig, s.textureID, s.digOpacity, new float3(s.diggSize, s.diggSize, s.diggSize), false, false, false, Player);
            int dropped = UnityEngine.Object.FindObjectsByType<PickableItem>(FindObjectsSortMode.None).Length - before;
            Console.WriteLine($"dug at {point}" + (dropped > 0 ? $"; {dropped} item(s) fell out" : ""));
        }

        private void Damage(string target, float amount)
        {
            // "king" and "player" name fixed targets. Anything else is parsed as a net id, then
            // the spawned object and its children are searched for an IDamageable.
            IDamageable d = target == "king" ? Level.Manager.King
                : target == "player" ? Player.PlayerStats
                : NetworkServer.spawned.TryGetValue(uint.Parse(target), out NetworkIdentity id) ? id.GetComponentInChildren<IDamageable>() : null;
            if (d == null)
            {
                Console.WriteLine("nothing to damage: " + target);
                return;
            }
            // The first living enemy is passed as the attacker, or null when none is alive.
            EnemyController attacker = Level.Enemies.aliveEnemies.FirstOrDefault(e => e != null && !e.isDead);
            d.ServerApplyDamage(new DamageResult(amount, false), WeaponDataSO.WeaponType.Melee, attacker != null ? attacker.netIdentity : null);
            King king = Level.Manager.King;
            PlayerStats stats = Player.PlayerStats;
            // The King and the player report their health afterwards. Other targets report only
            // the amount.
            Console.WriteLine(d is King ? $"King: health {king.currentHealth:0}/{king.currentMaxHealth:0}"
                : d is PlayerStats ? $"player: health {stats.currentHealth:0}/{stats.syncMaxHealth:0}"
                : $"{amount} damage to {((Component)d).name}");
        }

        /// <summary>
        /// As the game quits: the level ends (its manager goes), then the plug-in's object is destroyed
        /// (OnDestroy runs at the end of the frame). Reports the plug-in's networked objects left and its patches.
        /// </summary>
        private void Unload()
        {
            // Destroy takes effect at the end of the frame, so two frames run before the objects
            // are counted.
            UnityEngine.Object.Destroy(Level.Manager.gameObject);
            _session.Frames(2);
            // The plug-in's networked objects are recognised by their name prefix.
            int left = UnityEngine.Object.FindObjectsByType<NetworkIdentity>(FindObjectsSortMode.None).Count(n => n.name.StartsWith("Gnomes_"));
            Console.WriteLine($"level ended; networked objects of the plug-in left: {left}");
            // Without a plug-in, only the level is ended.
            if (_session.Plugin == null) return;
            const string owner = "tordania.stonewards.gnomes";
            // Counts the methods carrying at least one patch from the owner id above.
            int Patched() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(owner));
            int before = Patched();
            UnityEngine.Object.Destroy(_session.Plugin.gameObject);
            // One frame lets the plug-in object's OnDestroy run before the second count.
            _session.Frames(1);
            Console.WriteLine($"plug-in unloaded; methods patched by {owner}: {before} before, {Patched()} after");
        }

        /// <summary>
        /// Key names ignore case. An unknown name throws an ArgumentException, which Execute
        /// reports.
        /// </summary>
        private static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);
        /// <summary>
        /// Uses the invariant culture, so "1.5" parses the same way under every locale.
        /// </summary>
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        /// <summary>
        /// Reads three consecutive tokens starting at index i. For example, V(a, 2) takes a[2],
        /// a[3] and a[4].
        /// </summary>
        private static Vector3 V(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));
    }
}
