using System;
using System.Collections.Generic;
using System.Linq;
using Gnomes.Net;
using Gnomes.World;
using UnityEngine;
using WeaponCat = WeaponDataSO.WeaponCategory;

namespace Gnomes.Server
{
    /// <summary>
    /// Weapon families by item-id prefix, weapons by family and rarity, and the attack style a
    /// weapon swings with.
    /// </summary>
    internal static class WeaponFamilies
    {
        /// <summary>
        /// The weapon's family, from its item id: cut at the first separator and drop a trailing tier
        /// number. "AXE_AKIMBO" is a family of its own.
        /// </summary>
        public static string FamilyOf(string itemId)
        {
            if (string.IsNullOrEmpty(itemId)) return "";
            string upper = itemId.ToUpperInvariant();
            // Checked before the separator cut, which would otherwise turn "AXE_AKIMBO_2" into
            // plain "AXE".
            if (upper.StartsWith("AXE_AKIMBO")) return "AXE_AKIMBO";
            int sep = upper.IndexOf('_');
            string prefix = sep > 0 ? upper.Substring(0, sep) : upper;
            // Only a leading separator keeps the whole id: "_X" stays "_X". Trailing digits and
            // spaces go, so "SWORD2_FIRE" and "SWORD" share the family "SWORD". An id of only
            // digits comes out as "".
            return prefix.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9', ' ');
        }

        /// <summary>
        /// How it swings. Digging and block tools chop; ranged weapons shoot by family; melee weapons
        /// by family, then by category.
        /// </summary>
        public static AttackStyle StyleOf(WeaponDataSO weapon)
        {
            // A missing weapon swings like an empty hand.
            if (weapon == null) return AttackStyle.Fist;
            if (weapon is DiggingToolDataSO || weapon.WType == WeaponDataSO.WeaponType.BlockTool)
                return AttackStyle.Chop;

            string fam = FamilyOf(weapon.itemID);
            List<WeaponCat> cats = weapon.weaponCategories;
            // A weapon with no category list counts as having none.
            bool HasCategory(WeaponCat c) => cats != null && cats.Contains(c);

            // Range is decided before family. So a ranged STAFF shoots and a melee STAFF falls to
            // the melee switch below.
            if (CombatConfig.IsRanged(weapon))
            {
                switch (fam)
                {
                    case "CROSSBOW": return AttackStyle.Crossbow;
                    case "BOW": return AttackStyle.Bow;
                    case "STAFF": return AttackStyle.Staff;
                }
                // Ranged weapons outside the three named families: consumables fire as scrolls,
                // and the rest go by the Wand category.
                if (weapon.WType == WeaponDataSO.WeaponType.Consumable) return AttackStyle.Scroll;
                return HasCategory(WeaponCat.Wand) ? AttackStyle.Staff : AttackStyle.Bow;
            }

            // Dual-wield wins over family, so a dual-wield SWORD chops with both hands.
            if (fam == "AXE_AKIMBO" || HasCategory(WeaponCat.DualWieldMelee)) return AttackStyle.DualChop;
            switch (fam)
            {
                case "SWORD": return AttackStyle.Slash;
                case "AXE": return AttackStyle.Chop;
                case "DAGGER": return AttackStyle.Stab;
                case "MACE": return AttackStyle.Smash;
                case "STAFF": return AttackStyle.Smash; // a staff hit is a bonker: swing it down
            }
            if (HasCategory(WeaponCat.Axe)) return AttackStyle.Chop;
            return AttackStyle.Slash; // plain blades and everything else
        }

        /// <summary>A projectile weapon: bows, crossbows, staffs and scrolls.</summary>
        public static bool IsProjectileStyle(AttackStyle style)
            => style == AttackStyle.Bow || style == AttackStyle.Crossbow || style == AttackStyle.Staff || style == AttackStyle.Scroll;

        /// <summary>A staff or scroll: the ball is the gnome's own magic, not something shot.</summary>
        public static bool IsMagicStyle(AttackStyle style)
            => style == AttackStyle.Staff || style == AttackStyle.Scroll;

        /// <summary>"um Arco Raro", "um Machado Épico", "uma Espada Épica".</summary>
        public static string WeaponLabel(string family, string exampleItemId, Rarity rarity)
        {
            switch (family)
            {
                case "BOW": return "um Arco " + Adjective(rarity, false, false);
                case "CROSSBOW": return "uma Besta " + Adjective(rarity, true, false);
                case "SWORD": return "uma Espada " + Adjective(rarity, true, false);
                case "AXE": return "um Machado " + Adjective(rarity, false, false);
                case "AXE_AKIMBO": return "Machados Duplos " + Adjective(rarity, false, true);
                case "DAGGER": return "uma Adaga " + Adjective(rarity, true, false);
                case "MACE": return "uma Maça " + Adjective(rarity, true, false);
                case "STAFF": return "um Cajado " + Adjective(rarity, false, false);
            }
            // Covers the "" that FamilyOf returns for a missing id. "arma" is feminine, so the
            // adjective follows.
            if (string.IsNullOrEmpty(family)) return "uma arma " + Adjective(rarity, true, false);
            // Any other family keeps the item's own name with the rarity in brackets, and gets no
            // article.
            return ItemInfo.Name(exampleItemId) + " (" + PixelArt.RarityName(rarity) + ")";
        }

        private static string Adjective(Rarity rarity, bool feminine, bool plural)
        {
            switch (rarity)
            {
                case Rarity.Common: return plural ? "Comuns" : "Comum";
                case Rarity.Uncommon: return plural ? "Incomuns" : "Incomum";
                case Rarity.Rare: return plural ? "Raros" : feminine ? "Rara" : "Raro";
                case Rarity.Epic: return plural ? "Épicos" : feminine ? "Épica" : "Épico";
                // Legendary and any rarity past it.
                default: return plural ? "Lendários" : feminine ? "Lendária" : "Lendário";
            }
        }

        /// <summary>
        /// A random family that has weapons at this rarity, and one of its weapons. False when the item
        /// database is not loaded yet or no weapon has this rarity.
        /// </summary>
        public static bool PickRandomWeapon(Rarity rarity, out string family, out string exampleItemId)
        {
            family = null;
            exampleItemId = null;
            if (ItemManager.Instance == null || ItemManager.Instance.itemDataBase == null) return false;
            // Groups by family first, so every family is equally likely whatever its size. With 1
            // bow and 9 swords, the bow comes up half the time.
            var byFamily = new Dictionary<string, List<string>>();
            foreach (ItemDataSO item in ItemManager.Instance.itemDataBase.items)
            {
                if (item == null || item.Rarity != rarity || !GnomeBrain.IsFeedableWeapon(item)) continue;
                string fam = FamilyOf(item.itemID);
                if (!byFamily.TryGetValue(fam, out List<string> ids)) byFamily[fam] = ids = new List<string>();
                ids.Add(item.itemID);
            }
            if (byFamily.Count == 0) return false;
            List<string> fams = new List<string>(byFamily.Keys);
            // The int overload of Range excludes its upper bound, so every index 0..Count-1 can
            // come up.
            family = fams[UnityEngine.Random.Range(0, fams.Count)];
            List<string> pool = byFamily[family];
            exampleItemId = pool[UnityEngine.Random.Range(0, pool.Count)];
            return true;
        }

        /// <summary>This rarity's weapons, of this family when there are any and of any family otherwise.</summary>
        public static string PickWeapon(string family, Rarity rarity)
        {
            if (ItemManager.Instance == null || ItemManager.Instance.itemDataBase == null) return null;
            // The buffer is shared across calls and emptied before use. A failed family search
            // leaves it empty.
            PickBuffer.Clear();
            if (!string.IsNullOrEmpty(family))
            {
                foreach (ItemDataSO item in ItemManager.Instance.itemDataBase.items)
                {
                    if (item != null && item.Rarity == rarity && GnomeBrain.IsFeedableWeapon(item))
                        if (FamilyOf(item.itemID) == family) PickBuffer.Add(item.itemID);
                }
            }
            if (PickBuffer.Count > 0)
            {
                string id = PickBuffer[UnityEngine.Random.Range(0, PickBuffer.Count)];
                PickBuffer.Clear();
                return id;
            }
            // No weapon of that family at this rarity: any family's weapon of the rarity, or null
            // when there is none.
            return PickRandomWeapon(rarity, out _, out string any) ? any : null;
        }

        private static readonly List<string> PickBuffer = new List<string>();
    }
}
