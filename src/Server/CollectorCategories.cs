/*
 * Maps collector item categories to display labels, descriptions, example item ids and config
 * names, and turns typed tokens back into category indices. Items are sorted into categories
 * through Of. Of(PickableItem) sends bombs straight to Bombs and otherwise classifies the item's
 * resolved produced data. Of(ItemDataSO) first checks an id-keyed cache and otherwise calls
 * Classify, which tests the item's type, then its id text, then its forge value. A result that
 * depended on the forge is cached only once the forge reports a resource database. MaskText reads
 * a bitmask with one bit per category index.
 */
using System.Collections.Generic;

namespace Gnomes.Server
{
    // Collector item categories: display names, descriptions, config names,
    // command token parsing and classification of items.
    internal static class CollectorCategories
    {
        /// <summary>
        /// Parse accepts numbers from 0 to Count-1, and MaskText scans bits 0 to Count-1 as
        /// category values, so this count sets the valid category range.
        /// </summary>
        public const int Count = 9;
        /// <summary>
        /// (1 &lt;&lt; 9) - 1 = 511, which has the low nine bits set, one for each category.
        /// </summary>
        public const ushort AllMask = (ushort)((1 << Count) - 1);
        /// <summary>
        /// Uses Catedral.Lang.Pt as the language flag for the overload below.
        /// </summary>
        public static string Label(CollectorCategory c)
        {
            return Label(c, Catedral.Lang.Pt);
        }

        // Translated display name.
        public static string Label(CollectorCategory c, bool pt)
        {
            // The default branch covers Other and any value not listed.
            switch (c)
            {
                case CollectorCategory.Ores:
                    return pt ? "Minérios" : "Ore";
                case CollectorCategory.Wood:
                    return pt ? "Madeira" : "Wood";
                case CollectorCategory.Weapons:
                    return pt ? "Armas" : "Weapons";
                case CollectorCategory.Arrows:
                    return pt ? "Flechas" : "Arrows";
                case CollectorCategory.SiegeAmmo:
                    return pt ? "Munição de balista e catapulta" : "Ballista and catapult ammo";
                case CollectorCategory.Drinks:
                    return pt ? "Poções e bebidas" : "Potions and drinks";
                case CollectorCategory.Parchments:
                    return pt ? "Pergaminhos" : "Parchments";
                case CollectorCategory.Bombs:
                    return pt ? "Bombas" : "Bombs";
                default:
                    return pt ? "Ferramentas e outros" : "Tools and misc";
            }
        }

        /// <summary>
        /// Each text goes through Catedral.Lang.T as a Portuguese and English pair. The default
        /// branch covers Other and anything unlisted.
        /// </summary>
        public static string Description(CollectorCategory c)
        {
            switch (c)
            {
                case CollectorCategory.Ores:
                    return Catedral.Lang.T("Pedra, ferro, ouro, esmeralda e diamante", "Stone, iron, gold, emerald and diamond");
                case CollectorCategory.Wood:
                    return Catedral.Lang.T("Tábuas, pedaços de madeira e barris quebrados", "Planks, wood pieces and broken barrels");
                case CollectorCategory.Weapons:
                    return Catedral.Lang.T("Espadas, machados, adagas, maças, arcos, bestas e cajados", "Swords, axes, daggers, maces, bows, crossbows and staves");
                case CollectorCategory.Arrows:
                    return Catedral.Lang.T("Flechas e aljavas", "Arrows and quivers");
                case CollectorCategory.SiegeAmmo:
                    return Catedral.Lang.T("Munição que os jogadores levam para a balista e a catapulta", "Ammo players carry to the ballista and the catapult");
                case CollectorCategory.Drinks:
                    return Catedral.Lang.T("Poções de vida e bebidas de velocidade e fôlego", "Health potions and speed and stamina drinks");
                case CollectorCategory.Parchments:
                    return Catedral.Lang.T("Pergaminhos de magia (bola de fogo, tempestade de gelo, lentidão)", "Spell parchments (fireball, ice storm, slow area)");
                case CollectorCategory.Bombs:
                    return Catedral.Lang.T("Bombas largadas no chão (as já jogadas nunca são pegas)", "Bombs dropped on the ground (thrown ones are never picked up)");
                default:
                    return Catedral.Lang.T("Corneta, placas e qualquer outro item", "Horn, signs and any other item");
            }
        }

        // An example item id for the category.
        public static string ExampleItemId(CollectorCategory c)
        {
            switch (c)
            {
                case CollectorCategory.Ores:
                    return "IRON";
                case CollectorCategory.Wood:
                    return "WOODENPLANK";
                case CollectorCategory.Weapons:
                    return "SWORD_TOOL";
                case CollectorCategory.Arrows:
                    return "ARROW";
                case CollectorCategory.SiegeAmmo:
                    return "CATAPULT_AMMO";
                case CollectorCategory.Drinks:
                    return "POTION";
                case CollectorCategory.Parchments:
                    return "FIREBALL_PARCHMENT";
                case CollectorCategory.Bombs:
                    return "BOMB";
                default:
                    return "HORN";
            }
        }

        // English id for config persistence and command tokens.
        public static string ConfigName(CollectorCategory c)
        {
            // Each name round-trips through Parse once lowercased. For example, "SIEGE_AMMO"
            // becomes "siege_ammo", which Parse maps back to SiegeAmmo.
            switch (c)
            {
                case CollectorCategory.Ores: return "ORES";
                case CollectorCategory.Wood: return "WOOD";
                case CollectorCategory.Weapons: return "WEAPONS";
                case CollectorCategory.Arrows: return "ARROWS";
                case CollectorCategory.SiegeAmmo: return "SIEGE_AMMO";
                case CollectorCategory.Drinks: return "DRINKS";
                case CollectorCategory.Parchments: return "PARCHMENTS";
                case CollectorCategory.Bombs: return "BOMBS";
                default: return "OTHER";
            }
        }

        /// <summary>
        /// Returns a category index, or -1 for a null, empty, unknown or out-of-range token. A
        /// numeric token is taken as the index itself: "3" gives 3, while "9" and "-1" give -1.
        /// </summary>
        public static int Parse(string token)
        {
            if (string.IsNullOrEmpty(token)) return -1;
            int numeric;
            if (int.TryParse(token, out numeric))
                return (numeric >= 0 && numeric < Count) ? numeric : -1;
            // Trims, lowercases, strips the listed Portuguese accents and turns spaces into
            // underscores. For example, "Munição" becomes "municao" and "Siege Ammo" becomes
            // "siege_ammo", both matching the SiegeAmmo case below.
            string t = token.Trim().ToLowerInvariant().Replace('é', 'e').Replace('ê', 'e').Replace('ç', 'c')
                .Replace('ã', 'a').Replace('á', 'a').Replace('õ', 'o').Replace(' ', '_');
            switch (t)
            {
                case "ores": case "ore": case "minerios": case "minerio": return (int)CollectorCategory.Ores;
                case "wood": case "madeira": return (int)CollectorCategory.Wood;
                case "arma": case "weapons": case "weapon": case "armas": return (int)CollectorCategory.Weapons;
                case "flechas": case "arrows": case "flecha": case "arrow": return (int)CollectorCategory.Arrows;
                case "ammo": case "municao": case "siege_ammo": case "siegeammo": return (int)CollectorCategory.SiegeAmmo;
                case "bebidas": case "potions": case "drinks": case "pocoes": case "drink": return (int)CollectorCategory.Drinks;
                case "parchments": case "pergaminho": case "parchment": case "pergaminhos": return (int)CollectorCategory.Parchments;
                case "bomb": case "bombas": case "bombs": case "bomba": return (int)CollectorCategory.Bombs;
                case "others": case "outros": case "other": case "tools": case "ferramentas": return (int)CollectorCategory.Other;
                default: return -1;
            }
        }

        /// <summary>
        /// Keyed by the raw itemID with ordinal comparison, so lookups are case-sensitive even
        /// though Classify uppercases the id.
        /// </summary>
        private static readonly Dictionary<string, CollectorCategory> Cache =
            new Dictionary<string, CollectorCategory>(System.StringComparer.Ordinal);

        /// <summary>
        /// A PickableBomb instance is Bombs whatever its data says. Any other item is classified by
        /// the data that ItemScanner.ResolveProduced returns for it.
        /// </summary>
        public static CollectorCategory Of(PickableItem item)
        {
            if (item == null) return CollectorCategory.Other;
            if (item is PickableBomb) return CollectorCategory.Bombs;
            return Of(ItemScanner.ResolveProduced(item));
        }

        public static CollectorCategory Of(ItemDataSO data)
        {
            // Missing data or an empty id gives Other without touching the cache.
            if (data == null || string.IsNullOrEmpty(data.itemID)) return CollectorCategory.Other;
            CollectorCategory cached;
            if (Cache.TryGetValue(data.itemID, out cached)) return cached;
            bool usedForge;
            CollectorCategory result = Classify(data, out usedForge);
            // A classification that consulted the forge is only cached once the
            // forge has its resource database.
            if (!usedForge || SellerForge.HasResourceDatabase)
            {
                // Once the cache holds more than 512 entries, it is emptied before the next insert
                // instead of evicting single entries.
                if (Cache.Count > 512) Cache.Clear();
                Cache[data.itemID] = result;
            }
            return result;
        }

        // Classify an item from its definition. Items not matched by type or id
        // count as ores when the forge gives them a value.
        private static CollectorCategory Classify(ItemDataSO data, out bool usedForge)
        {
            // The checks run in order and the first match wins. Weapons and pickaxes come first,
            // then parchments, drinks, prop tools, bombs, scrap, id prefixes and finally the
            // forge. A scrap bomb therefore stays Bombs. An id such as "WOOD_ARROW" becomes Wood,
            // because the WOOD prefix is tested before ARROW.
            usedForge = false;
            // Uppercasing makes the id tests below case-insensitive.
            string id = data.itemID.ToUpperInvariant();
            WeaponDataSO weapon = data as WeaponDataSO;
            if (weapon != null)
            {
                // A pickaxe IS a WeaponDataSO but it is a Pick tool, not a weapon.
                return (weapon is DiggingToolDataSO || weapon.WType == WeaponDataSO.WeaponType.Pick)
                    ? CollectorCategory.Other : CollectorCategory.Weapons;
            }
            if (data is ParchmentDataSO) return CollectorCategory.Parchments;
            if (data is DrinkDataSO) return CollectorCategory.Drinks;
            // Prop tools and pickup upgrades fall under Other.
            if (data is PropToolDataSO || data is PickupUpgradeItemDataSO) return CollectorCategory.Other;
            // Bombs are recognised by a throwable equipped prefab, a bomb pickable prefab, or
            // "BOMB" anywhere in the id.
            if (data.equippedItemPrefab is ThrowableTool ||
                data.pickableItemPrefab is PickableBomb ||
                id.Contains("BOMB"))
                return CollectorCategory.Bombs;
            // A scrap item that produces another item takes that item's category.
            if (data.isScrapItem && data.itemProduced != null && data.itemProduced != data)
                return Of(data.itemProduced);
            // A prefix test, so "WOODENPLANK" matches.
            if (id.StartsWith("WOOD", System.StringComparison.Ordinal)) return CollectorCategory.Wood;
            if (id.Contains("ARROW")) return CollectorCategory.Arrows;
            // Siege ammo before the forge check.
            if (id.Contains("AMMO")) return CollectorCategory.SiegeAmmo;
            // Everything below depends on the forge, so Of is told to withhold caching until the
            // resource database exists.
            usedForge = true;
            // Any positive forge value counts as ore.
            if (SellerForge.ForgeValue(data.itemID) > 0) return CollectorCategory.Ores;
            // Fallback: when the resource database is unavailable, recognise the
            // game's resource-name prefixes (STONE/IRON/GOLD/EMERALD/DIAMOND).
            if (!SellerForge.HasResourceDatabase)
            {
                if (id.StartsWith("STONE", System.StringComparison.Ordinal) ||
                    id.StartsWith("IRON", System.StringComparison.Ordinal) ||
                    id.StartsWith("GOLD", System.StringComparison.Ordinal) ||
                    id.StartsWith("EMERALD", System.StringComparison.Ordinal) ||
                    id.StartsWith("DIAMOND", System.StringComparison.Ordinal))
                    return CollectorCategory.Ores;
            }
            // Items that pass every test above without a match end up here.
            return CollectorCategory.Other;
        }

        // Drops all cached classifications.
        public static void ResetCache() { Cache.Clear(); }

        /// <summary>
        /// When allWord is set and all nine bits are on, the result is "todas". Otherwise it lists
        /// the config names of the set bits in index order, separated by commas. For example, mask
        /// 5 lists categories 0 and 2. Bits above 8 are ignored, and mask 0 gives an empty string.
        /// </summary>
        public static string MaskText(ushort mask, bool allWord)
        {
            if (allWord && (mask & AllMask) == AllMask) return "todas";
            List<string> names = new List<string>();
            for (int i = 0; i < Count; i++)
                if ((mask & (1 << i)) != 0) names.Add(ConfigName((CollectorCategory)i));
            return string.Join(",", names);
        }
    }
}
