/*
 * Holds the server's filter state for three gnome roles: which forge ores the seller may sell,
 * which chest kinds and rarities the runner opens, and which item categories and rarities the
 * collector picks up. Init loads the saved text file once and hooks application quitting. The
 * Allows methods answer per-item queries. Apply changes the state from a network message, raises
 * BroadcastPending and schedules a delayed save, which Tick or FlushPending then writes through
 * Flush. RefreshOres rebuilds the ore list from the forge database, and seller messages are only
 * accepted for ids in that list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Gnomes.Net;
using UnityEngine;

namespace Gnomes.Server
{
    /// <summary>
    /// O que os gnomos do servidor podem vender/apanhar: minérios da Forja para o Ferreiro, tipos e raridades de baú
    /// para o Caçador, categoria e raridade do item para o Coletor.
    /// O estado fica num arquivo de texto em persistentDataPath e é gravado com um pequeno atraso depois das mudanças.
    /// </summary>
    internal static class GnomeFilters
    {
        /// <summary>
        /// The folder and file name are joined under persistentDataPath lazily by FilePath.
        /// </summary>
        private const string FolderName = "CatedralEmChamas";
        private const string FileName = "gnomes-filtros.txt";
        /// <summary>
        /// Each change pushes the save two seconds later, but never more than ten seconds after the
        /// first unsaved change, so steady clicking still gets written.
        /// </summary>
        private const float SaveDelaySeconds = 2f;
        private const float MaxSaveDelaySeconds = 10f;

        /// <summary>
        /// The three exclusion keys store what is excluded rather than what is allowed, so an empty
        /// value means everything is allowed and a missing key keeps the default.
        /// </summary>
        private const string KeySellerOres = "SellerExcludedOres";
        private const string KeyRunnerTome = "RunnerTomeChests";
        private const string KeyRunnerItem = "RunnerItemChests";
        private const string KeyRunnerRarities = "RunnerExcludedRarities";
        private const string KeyCollectorCategories = "CollectorExcludedCategories";
        private const string KeyCollectorRarities = "CollectorExcludedRarities";

        // ----- estado dos filtros -----

        private static readonly HashSet<string> SellerExcluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Tipos de baú que o Caçador abre: baús de relíquia (tomo) e baús de arma/item.</summary>
        private static bool _runnerTome = true;
        private static bool _runnerItem = true;
        /// <summary>Máscara com todas as raridades (bits 0..4 = Comum..Lendário).</summary>
        public const byte AllRarities = 0b11111;
        /// <summary>
        /// Bit n of the mask stands for the Rarity with integer value n; the default selects all
        /// five.
        /// </summary>
        private static byte _rarityMask = AllRarities;

        /// <summary>Bits de CollectorCategory que o Coletor apanha.</summary>
        private static ushort _collectorCategories = CollectorCategories.AllMask;
        /// <summary>Raridades do item apanhado pelo Coletor (bits 0..4 = Comum..Lendário).</summary>
        private static byte _collectorRarities = AllRarities;

        /// <summary>
        /// Rebuilt only by RefreshOres, sorted by heat and then by ordinal id. It validates seller
        /// messages and fills BuildState.
        /// </summary>
        private static readonly List<Ore> Ores = new List<Ore>();   // heat crescente
        /// <summary>
        /// This database reference and entry count act as a cache key. A count of -1 means no
        /// entries were read, which matches the initial state, so a missing forge reports no
        /// change.
        /// </summary>
        private static RogueLikeDatabaseSO _oreDb;
        private static int _oreDbCount = -1;

        public struct Ore { public string Id; public int Heat; }

        // ----- inicialização -----
        private static bool _initialized;
        private static string _filePath;

        /// <summary>
        /// Calling it again does nothing. Load runs before the log line so that the log shows the
        /// restored state.
        /// </summary>
        public static void Init()
        {
            if (_initialized) return;
            _initialized = true;

            Load();                    // estado salvo antes do primeiro uso
            // Writes any save still waiting on the delay when the game closes.
            Application.quitting += FlushPending;

            Plugin.Log.LogInfo(
                  "Gnomes: filtros — Ferreiro não vende [" + string.Join(",", SortedExcluded()) + "]; "
                + $"Caçador: tomos {_runnerTome}, armas/itens {_runnerItem}, raridades {RarityListText(_rarityMask, allWord: true)}; "
                + "Coletor: categorias " + CollectorCategories.MaskText(_collectorCategories, allWord: true)
                + ", raridades " + RarityListText(_collectorRarities, allWord: true) + ".");
        }

        // ===================== o que pode sair ou entrar =====================

        /// <summary>Ferreiro: o item pode ser vendido? Id vazio sempre passa.</summary>
        public static bool SellerAllows(string itemId)
            => string.IsNullOrEmpty(itemId) || !SellerExcluded.Contains(itemId);

        /// <summary>Caçador, abrindo um baú: o tipo de baú tem que estar marcado e a raridade também.</summary>
        public static bool RunnerAllows(bool tome, Rarity rarity)
        {
            // The chest kind is checked before the rarity, so a deselected kind rejects every
            // rarity.
            if (tome ? !_runnerTome : !_runnerItem) return false;
            int value = (int)rarity;
            // Values outside 0..4 are not filtered. For example, a rarity of 5 returns true
            // whatever the mask holds.
            return value < 0 || value > 4 || ((_rarityMask >> value) & 1) != 0;
        }

        /// <summary>Nenhum tipo de baú ou nenhuma raridade marcados.</summary>
        public static bool RunnerSelectsNothing => (!_runnerTome && !_runnerItem) || (_rarityMask & AllRarities) == 0;
        /// <summary>
        /// True if any selected rarity lies in 0..maxRarity, with the bound clamped to 0..4. For
        /// example, with mask 0b10000 (only bit 4) and maxRarity 3, it returns false; a negative
        /// maxRarity checks only bit 0.
        /// </summary>
        public static bool RunnerHasRarityUpTo(int maxRarity)
        {
            int high = Mathf.Clamp(maxRarity, 0, 4);
            for (int value = 0; value <= high; value++)
                if (((_rarityMask >> value) & 1) != 0) return true;
            return false;
        }

        /// <summary>Coletor, apanhando um pickable do chão: a categoria do item e a raridade dele precisam estar marcadas.</summary>
        public static bool CollectorAllows(PickableItem item)
        {
            if (item == null) return false;
            // When every category and rarity is selected, the item passes without resolving its
            // template. Otherwise an item whose template cannot be resolved is rejected.
            if ((_collectorCategories & CollectorCategories.AllMask) == CollectorCategories.AllMask && (_collectorRarities & AllRarities) == AllRarities) return true;
            ItemDataSO template = Gnomes.Server.ItemScanner.ResolveProduced(item);
            return template != null && CollectorAllowsRarity(template.Rarity)
                && CollectorAllowsCategory(CollectorCategories.Of(item));
        }

        /// <summary>
        /// The category's numeric value is the bit index into the category mask.
        /// </summary>
        public static bool CollectorAllowsCategory(CollectorCategory category)
            => ((_collectorCategories >> (byte)category) & 1) != 0;

        public static bool CollectorAllowsRarity(Rarity rarity)
        {
            int value = (int)rarity;
            return value < 0 || value > 4 || ((_collectorRarities >> value) & 1) != 0;
        }

        /// <summary>
        /// True when the category bits or the rarity bits within their valid masks are all cleared.
        /// </summary>
        public static bool CollectorSelectsNothing => (_collectorCategories & CollectorCategories.AllMask) == 0 || (_collectorRarities & AllRarities) == 0;
        public static bool SellerSelectsNone
        {
            get
            {
                // With no ores read yet, the seller is not treated as blocked.
                if (Ores.Count == 0) return false;
                // SellerExcluded ignores case, so an exclusion stored with different casing still
                // counts.
                foreach (var ore in Ores) if (!SellerExcluded.Contains(ore.Id)) return false;
                return true;
            }
        }

        // ----- a Forja -----

        /// <summary>
        /// Relê os recursos da Forja: só os de heat maior que zero, sem repetidos, em heat crescente.
        /// Volta falso quando nada mudou desde a última leitura.
        /// </summary>
        public static bool RefreshOres()
        {
            // Prefers the upgrade manager's database and falls back to the seller's forge when
            // there is no manager.
            RogueLikeDatabaseSO db = RogueLikeUpgradeManager.Instance != null ? RogueLikeUpgradeManager.Instance.rogueLikeDatabase : null;
            if (db == null)                                       // sem gerente: tenta a Forja do Ferreiro
            {
                Forge forge = SellerForge.Find();
                db = forge != null ? forge.rogueLikeDatabase : null;
            }
            RogueLikeDatabaseSO.SResourcesValue[] entries = null;
            // If reading throws, entries stays null and the count below becomes -1, the same as
            // having no forge.
            try { if (db != null) entries = db.ResourcesValues; }
            catch (Exception exception) { Plugin.Log.LogWarning("Gnomes: erro lendo os recursos da Forja: " + exception.Message); }
            int count = entries != null ? entries.Length : -1;
            // Change is detected only by database reference and entry count, so the list is
            // rebuilt when either one differs.
            if (db == _oreDb && count == _oreDbCount) return false;   // sem mudança (null == -1 enquanto não há Forja)

            _oreDb = db;
            _oreDbCount = count;
            Ores.Clear();
            if (entries != null)
            {
                foreach (var entry in entries)
                {
                    // Skips entries with no item, an empty id or a heat of zero or less.
                    if (entry.item == null || string.IsNullOrEmpty(entry.item.itemID) || entry.value <= 0) continue;
                    bool duplicate = false;
                    // Duplicates are matched with ordinal, case-sensitive equality, and the first
                    // entry is kept.
                    foreach (var seen in Ores) if (seen.Id == entry.item.itemID) { duplicate = true; break; }   // entrada repetida: fica a primeira
                    if (duplicate) continue;
                    Ores.Add(new Ore { Id = entry.item.itemID, Heat = entry.value });
                }
            }
            // Ties in heat are broken by ordinal id, so the order stays the same between
            // refreshes.
            Ores.Sort((a, b) => a.Heat != b.Heat ? a.Heat.CompareTo(b.Heat) : string.CompareOrdinal(a.Id, b.Id));
            if (Ores.Count > 0)
            {
                var names = new StringBuilder();
                foreach (var ore in Ores) names.Append(names.Length > 0 ? ", " : "").Append(ore.Id).Append(" +").Append(ore.Heat).Append('°');
                Plugin.Log.LogInfo($"Gnomes: recursos da Forja para o filtro do Ferreiro: {names}.");
            }
            // Clients are re-announced the list even when it came out empty.
            BroadcastPending = true;
            return true;
        }

        /// <summary>O id está na lista de recursos da Forja (sem diferenciar maiúsculas).</summary>
        public static bool IsKnownOre(string itemId)
        {
            // The comparison ignores case, matching the comparer used by SellerExcluded.
            foreach (var ore in Ores) if (string.Equals(ore.Id, itemId, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Restores the initial cache key, so the next RefreshOres always reports a change and
        /// rebuilds the list.
        /// </summary>
        public static void ResetOres()       // cena nova: esquece o cache da Forja
        {
            _oreDb = null;
            _oreDbCount = -1;
            Ores.Clear();
            BroadcastPending = true;
        }

        // ===================== broadcast de estado =====================

        public static bool BroadcastPending;     // o estado mudou e precisa ser anunciado

        /// <summary>
        /// The masks are clipped to their valid bits. The three ore arrays are parallel and indexed
        /// like Ores, and OreSelected is true when the ore is not excluded.
        /// </summary>
        public static GnomeFilterStateMsg BuildState()
        {
            var msg = new GnomeFilterStateMsg
            {
                RunnerTomeChests = _runnerTome,
                RunnerItemChests = _runnerItem,
                RunnerRarityMask = (byte)(_rarityMask & AllRarities),
                OreIds = new string[Ores.Count],
                OreHeat = new int[Ores.Count],
                OreSelected = new bool[Ores.Count],
                CollectorCategoryMask = (ushort)(_collectorCategories & CollectorCategories.AllMask),
                CollectorRarityMask = (byte)(_collectorRarities & AllRarities)
            };
            for (int i = 0; i < Ores.Count; i++)
            {
                msg.OreIds[i] = Ores[i].Id;
                msg.OreHeat[i] = Ores[i].Heat;
                msg.OreSelected[i] = !SellerExcluded.Contains(Ores[i].Id);
            }
            return msg;
        }

        // ===================== aplicar uma mensagem (o servidor já validou quem mandou) =====================

        /// <param name="changed">A mensagem mudou alguma coisa?</param>
        /// <returns>Falso quando a mensagem é inválida.</returns>
        public static bool Apply(GnomeFilterMsg msg, out bool changed)
        {
            // Stays false on every early return for an invalid message.
            changed = false;
            switch (msg.Field)
            {
                case FilterField.SellerOre:
                    // The 64-character limit matches the limit ReadSeller uses when loading from
                    // the file.
                    if (string.IsNullOrEmpty(msg.ItemId) || msg.ItemId.Length > 64 || !IsKnownOre(msg.ItemId)) return false;   // id inválido ou fora da Forja
                    // Selected means "sell", so the id is removed from the exclusions. Add and
                    // Remove report whether the set changed, so repeating a message yields changed
                    // false.
                    changed = msg.Selected ? SellerExcluded.Remove(msg.ItemId) : SellerExcluded.Add(msg.ItemId);
                    break;
                case FilterField.SellerAllOres:
                    if (Ores.Count == 0) return false;            // lista da Forja ainda vazia
                    // Accumulates changes over every known ore. Excluded ids that are not in Ores
                    // are left as they are.
                    foreach (var ore in Ores) changed |= msg.Selected ? SellerExcluded.Remove(ore.Id) : SellerExcluded.Add(ore.Id);
                    break;
                case FilterField.RunnerTomeChests:
                    changed = _runnerTome != msg.Selected; _runnerTome = msg.Selected;
                    break;
                case FilterField.RunnerItemChests:
                    changed = _runnerItem != msg.Selected; _runnerItem = msg.Selected;
                    break;
                case FilterField.RunnerRarity:
                    if (msg.Rarity > 4) return false;
                    byte bit = (byte)(1 << msg.Rarity);
                    // For example, deselecting rarity 2 on mask 0b11111 uses bit 0b00100 and gives
                    // 0b11011.
                    byte nextRarity = msg.Selected ? (byte)(_rarityMask | bit) : (byte)(_rarityMask & ~bit);
                    changed = nextRarity != _rarityMask; _rarityMask = nextRarity;
                    break;
                case FilterField.CollectorCategory:
                    if (msg.Category >= CollectorCategories.Count) return false;
                    ushort flag = (ushort)(1 << msg.Category);
                    ushort nextCategories = msg.Selected ? (ushort)(_collectorCategories | flag) : (ushort)(_collectorCategories & ~flag);
                    // Keeps the result inside the known categories.
                    nextCategories &= CollectorCategories.AllMask;
                    changed = nextCategories != _collectorCategories; _collectorCategories = nextCategories;
                    break;
                case FilterField.CollectorAllCategories:
                    // Sets or clears every category at once; no validation is needed.
                    ushort nextAll = msg.Selected ? CollectorCategories.AllMask : (ushort)0;
                    changed = nextAll != _collectorCategories; _collectorCategories = nextAll;
                    break;
                case FilterField.CollectorRarity:
                    if (msg.Rarity > 4) return false;
                    byte rarityBit = (byte)(1 << msg.Rarity);
                    byte nextCollectorRarity = msg.Selected
                        ? (byte)(_collectorRarities | rarityBit)
                        : (byte)(_collectorRarities & ~rarityBit);
                    changed = nextCollectorRarity != _collectorRarities;
                    _collectorRarities = nextCollectorRarity;
                    break;
                default:
                    return false;                                 // campo desconhecido
            }
            // For example, a first change at t=100 sets _firstDirtyAt=100 and _saveAt=102. A
            // change at t=101 moves it to min(103,110)=103. A change at t=109 caps it at
            // min(111,110)=110.
            if (changed)
            {
                float now = Time.unscaledTime;
                if (_saveAt < 0f) _firstDirtyAt = now;            // o prazo de 10s conta do primeiro clique de um lote
                _saveAt = Mathf.Min(now + SaveDelaySeconds, _firstDirtyAt + MaxSaveDelaySeconds);
                BroadcastPending = true;                           // reanuncia o estado mudado
            }
            return true;
        }

        /// <summary>
        /// Builds a readable sentence for a filter message. A rarity outside the enum prints as its
        /// number through the enum's ToString.
        /// </summary>
        public static string Describe(GnomeFilterMsg msg)
        {
            switch (msg.Field)
            {
                case FilterField.SellerOre: return "Ferreiro " + (msg.Selected ? "vende" : "não vende") + " " + msg.ItemId;
                case FilterField.SellerAllOres: return msg.Selected ? "Ferreiro vende todos os minérios" : "Ferreiro não vende nenhum minério";
                case FilterField.RunnerTomeChests: return "Caçador " + (msg.Selected ? "busca" : "não busca") + " baús de relíquias";
                case FilterField.RunnerItemChests: return "Caçador " + (msg.Selected ? "busca" : "não busca") + " baús de armas e itens";
                case FilterField.RunnerRarity: return $"Caçador {(msg.Selected ? "busca" : "não busca")} baús {(Rarity)msg.Rarity}";
                // Category numbers out of range are printed raw instead of looked up.
                case FilterField.CollectorCategory: return "Coletor " + (msg.Selected ? "pega" : "não pega") + " " + (msg.Category < CollectorCategories.Count ? CollectorCategories.Label((CollectorCategory)msg.Category, true) : msg.Category.ToString());
                case FilterField.CollectorAllCategories: return msg.Selected ? "Coletor pega todas as categorias" : "Coletor não pega nenhuma categoria";
                case FilterField.CollectorRarity: return $"Coletor {(msg.Selected ? "pega" : "não pega")} itens {(Rarity)msg.Rarity}";
                default: return msg.Field.ToString();
            }
        }

        // ===================== persistência =====================

        private static float _saveAt = -1f;
        /// <summary>
        /// Both timers are -1 when no save is pending, and Flush resets them to that value.
        /// </summary>
        private static float _firstDirtyAt = -1f;

        public static void Tick()
        {
            // Needs to be called regularly. It uses unscaled time, so pausing or slowing the game
            // does not hold back the save.
            if (_saveAt > 0f && Time.unscaledTime >= _saveAt) Flush();
        }

        /// <summary>Saída limpa: o atraso de gravação não pode engolir os últimos cliques.</summary>
        public static void FlushPending()
        {
            // Runs on quitting through the hook installed by Init.
            if (_saveAt > 0f) Flush();
        }

        private static string FilePath
        {
            get
            {
                // Cached after the first success. If persistentDataPath is empty, it stays null
                // and is retried later, while Load and Flush skip their work.
                if (_filePath == null)
                {
                    string dir = Application.persistentDataPath;
                    if (!string.IsNullOrEmpty(dir)) _filePath = Path.Combine(Path.Combine(dir, FolderName), FileName);
                }
                return _filePath;
            }
        }

        private static void Load()
        {
            try
            {
                string path = FilePath;
                if (path == null || !File.Exists(path)) return;
                foreach (string raw in File.ReadAllLines(path))
                {
                    // Lines with no '=' or starting with '=' are skipped. A repeated key overrides
                    // the earlier one because fields are assigned in file order.
                    int equals = raw.IndexOf('=');
                    if (equals <= 0) continue;
                    string key = raw.Substring(0, equals).Trim();
                    string value = raw.Substring(equals + 1).Trim();
                    // ReadSeller replaces the whole exclusion set rather than merging into it.
                    if (key == KeySellerOres) ReadSeller(value);
                    else if (key == KeyRunnerTome) _runnerTome = ReadBool(value, _runnerTome);
                    else if (key == KeyRunnerItem) _runnerItem = ReadBool(value, _runnerItem);
                    else if (key == KeyRunnerRarities) _rarityMask = ReadRarityMask(key, value);
                    else if (key == KeyCollectorCategories) ReadCollectorCategories(value);
                    else if (key == KeyCollectorRarities) _collectorRarities = ReadRarityMask(key, value);
                }
            }
            catch (Exception exception)
            {
                // Fields read before the failure keep their loaded values; the rest keep their
                // defaults.
                Plugin.Log.LogWarning("Gnomes: erro ao ler os filtros salvos (o que faltou fica tudo marcado): " + exception.Message);
            }
        }

        private static void Flush()
        {
            // The schedule is cleared before any check, so a failed write is not retried until the
            // next change.
            _saveAt = -1f;
            _firstDirtyAt = -1f;
            // Skips writing before Init has run Load, which would otherwise overwrite the file
            // with defaults.
            if (!_initialized) return;
            try
            {
                string path = FilePath;
                if (path == null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var text = new StringBuilder();
                text.Append(KeySellerOres).Append('=').Append(string.Join(",", SortedExcluded())).Append('\n');
                text.Append(KeyRunnerTome).Append('=').Append(_runnerTome ? "true" : "false").Append('\n');
                text.Append(KeyRunnerItem).Append('=').Append(_runnerItem ? "true" : "false").Append('\n');
                // Writes the complement of the mask, meaning the excluded rarities. For example,
                // mask 0b11011 is written as the enum name of value 2. With allWord false, nothing
                // excluded gives an empty value.
                text.Append(KeyRunnerRarities).Append('=').Append(RarityListText((byte)(~_rarityMask & AllRarities), allWord: false)).Append('\n');
                text.Append(KeyCollectorCategories).Append('=')
                    .Append(CollectorCategories.MaskText((ushort)(~_collectorCategories & CollectorCategories.AllMask), allWord: false)).Append('\n');
                text.Append(KeyCollectorRarities).Append('=')
                    .Append(RarityListText((byte)(~_collectorRarities & AllRarities), allWord: false)).Append('\n');
                File.WriteAllText(path, text.ToString());
                if (Plugin.VerboseLog) Plugin.Log.LogInfo("Gnomes: filtros gravados em " + path + ".");
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Gnomes: erro ao gravar os filtros: " + exception.Message);
            }
        }

        // ===================== helpers =====================

        private static readonly char[] Separators = { ',', ';', ' ', '\t', '\n', '\r', '|' };

        /// <summary>
        /// Ordinal sorting keeps the file and the log output in a fixed order.
        /// </summary>
        private static List<string> SortedExcluded()
        {
            var list = new List<string>(SellerExcluded);
            list.Sort(StringComparer.Ordinal);
            return list;
        }

        /// <summary>
        /// An unparsable value keeps the current field value.
        /// </summary>
        private static bool ReadBool(string value, bool fallback)
            => bool.TryParse(value, out var parsed) ? parsed : fallback;

        /// <summary>
        /// Ids longer than 64 characters are dropped, the same limit Apply enforces.
        /// </summary>
        private static void ReadSeller(string value)
        {
            SellerExcluded.Clear();
            foreach (string parte in value.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
            {
                string id = parte.Trim();
                if (id.Length > 0 && id.Length <= 64) SellerExcluded.Add(id);
            }
        }

        /// <summary>
        /// For example, "rare, 4" sets bits 2 and 4, so excluded is 0b10100 and the returned mask
        /// is 0b01011. Unknown tokens are logged and ignored.
        /// </summary>
        private static byte ReadRarityMask(string key, string value)
        {
            byte excluded = 0;
            foreach (string parte in value.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
            {
                int rarity = ParseRarity(parte.Trim());
                if (rarity >= 0) excluded |= (byte)(1 << rarity);
                else Plugin.Log.LogWarning("Gnomes: filtros, " + key + ": raridade desconhecida \"" + parte.Trim() + "\" (ignorada).");
            }
            // a chave grava as raridades excluídas; a máscara é o complemento
            return (byte)(~excluded & AllRarities);
        }

        private static void ReadCollectorCategories(string value)
        {
            ushort excluded = 0;
            foreach (string part in value.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
            {
                int id = CollectorCategories.Parse(part.Trim());
                if (id >= 0) excluded |= (ushort)(1 << id);
                else Plugin.Log.LogWarning("Gnomes: filtros, CollectorExcludedCategories: categoria desconhecida \""
                     + part.Trim() + "\" (ignorada).");
            }
            // Categories not named in the file stay selected, and bits outside AllMask are
            // cleared.
            _collectorCategories = (ushort)(~excluded & CollectorCategories.AllMask);
        }

        /// <summary>"0".."4" ou o nome da raridade em inglês ou português, com ou sem acento; -1 quando não reconhece.</summary>
        private static int ParseRarity(string token)
        {
            if (string.IsNullOrEmpty(token)) return -1;
            // Numeric tokens outside 0..4 are rejected rather than clamped.
            if (int.TryParse(token, out int value)) return value >= 0 && value <= 4 ? value : -1;
            // Only é and á are folded to plain letters, which covers the accented names listed
            // below.
            switch (token.ToLowerInvariant().Replace('é', 'e').Replace('á', 'a'))
            {
                case "common": case "comum": return 0;
                case "uncommon": case "incomum": return 1;
                case "rare": case "raro": case "rara": return 2;
                case "epico": case "epica": case "epic": return 3;
                case "lendario": case "lendaria": case "legendary": return 4;
                default: return -1;
            }
        }

        /// <summary>
        /// With allWord true, a full mask prints "todas"; Flush passes false, so that word is never
        /// written to the file.
        /// </summary>
        private static string RarityListText(byte mask, bool allWord)
        {
            if (allWord && (mask & AllRarities) == AllRarities) return "todas";
            var names = new List<string>();
            for (int value = 0; value <= 4; value++)
                if (((mask >> value) & 1) != 0) names.Add(((Rarity)value).ToString());
            return string.Join(",", names);
        }

    }
}
