using System.Globalization;
using Gnomes.Net;
using Gnomes.Server;
using Gnomes.World;
using UnityEngine;

namespace Gnomes.UI
{
    // The per-frame string cache of GnomeSheet: each text is rebuilt only when
    // the values it depends on change. Each property is the text shown on its row.
    internal sealed class GnomeTexts
    {
        CachedText _hp;

        // Sheet row vs bar: same info, shortened where the bar is narrow.
        CachedText _xp;
        CachedText _xpShort;
        CachedText _dps;
        CachedText _level;
        CachedText _slots;
        CachedText _stack;
        CachedText _speed;
        CachedText _rarity;
        CachedText _xpSource;
        CachedText _weaponInfo;
        CachedText _levelBonus;
        CachedText _potions;

        // Status depends on several fields, so its cache keeps each of them
        // rather than packing them into a key.
        string _status;
        GnomeState _statusState = (GnomeState)255;
        GnomeKind _statusKind = (GnomeKind)255;
        string _statusWanted;
        byte _statusReviveTarget = 254;
        bool _statusPt = true;
        CachedText _stackShort;
        CachedText _speedShort;
        CachedText _levelBonusShort;
        CachedText _extraShort;
        CachedText _levelOfMax;

        // The endgame rule text and the missing-requirement line that goes with it.
        CachedText _endgame;
        string _endgameMissing;

        CachedText _sellerWeapons;

        public string Hp(in GnomeStateMsg s)
        {
            // Rounding up means 0.2 HP shows as 1 rather than 0, and 99.1 shows as 100. Negative
            // values show as 0.
            int current = Mathf.CeilToInt(Mathf.Max(0, s.Hp));
            int max = Mathf.CeilToInt(Mathf.Max(0, s.MaxHp));
            long key = CachedText.Key(current, max);
            return _hp.Needs(key)
                ? _hp.Set(key, string.Format("{0} / {1}", current, max))
                : _hp.Text;
        }

        public string Xp(in GnomeStateMsg s, bool shortText = false)
        {
            bool maxed = s.Level >= ClientState.MaxGnomeLevel && !s.Maxed;
            // -1 stands in for the XP while maxed, so the max text keeps one key whatever the XP
            // does.
            long key = CachedText.Key(maxed ? -1 : s.Xp, s.XpNext);
            if (shortText)
            {
                return _xpShort.Needs(key) ? _xpShort.Set(key, maxed ? Catedral.Lang.T("MÁX", "MAX")
                    : string.Format("{0}/{1}", s.Xp, s.XpNext)) : _xpShort.Text;
            }

            return _xp.Needs(key)
                ? _xp.Set(key, maxed ? Catedral.Lang.T("XP MÁX", "XP MAX")
                    : string.Format("XP {0} / {1}", s.Xp, s.XpNext)) : _xp.Text;
        }

        // Turns an invariant number into the current language's decimal mark.
        internal static string Point(string invariant)
        {
            // Only the '.' is swapped, so this expects text already formatted with the invariant
            // culture.
            return Catedral.Lang.Pt ? invariant.Replace('.', ',') : invariant;
        }

        // Below 10 the DPS shows one decimal, above it whole numbers; the key
        // keeps the two ranges apart.
        public string Dps(float dps)
        {
            // NaN is mapped to zero first, so neither the key nor the text ever carries it.
            float value = float.IsNaN(dps) ? 0f : Mathf.Max(0f, dps);
            // Values from 9.95 upward would round to "10.0" at one decimal, so they switch to
            // whole numbers. For example, 9.94 gives key 99 and "9.9", while 9.96 gives key
            // 1000010 and "10".
            bool small = value < 9.95f;
            int key = small
                ? Mathf.RoundToInt(value * 10f)
                : 1000000 + Mathf.RoundToInt(value);
            if (!_dps.Needs(key))
            {
                return _dps.Text;
            }

            string number = small
                ? Point((Mathf.Round(value * 10f) / 10f).ToString("0.#", CultureInfo.InvariantCulture))
                : Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
            return _dps.Set(key, "DPS " + number);
        }


        public string Level(int level)
        {
            return _level.Needs(level)
                ? _level.Set(level, Catedral.Lang.T("Nv ", "Lvl ") + Txt.Int(level))
                : _level.Text;
        }

        public string Slots(int slots)
        {
            if (!_slots.Needs(slots))
            {
                return _slots.Text;
            }

            string value;
            if (Catedral.Lang.Pt)
            {
                // Only exactly 1 takes the singular, and 0 reads as plural.
                value = slots == 1 ? "1 espaço" : string.Format("{0} espaços", slots);
            }
            else
            {
                value = slots == 1 ? "1 slot" : string.Format("{0} slots", slots);
            }

            return _slots.Set(slots, value);
        }

        public string Stack(int percent)
        {
            return _stack.Needs(percent)
                ? _stack.Set(percent, Catedral.Lang.T("Pilhas ", "Stack ")
                    + UpgradeConfig.StackText(percent)) : _stack.Text;
        }

        public string Speed(float multiplier)
        {
            // The key is in thousandths, so 1.25 gives 1250 and changes smaller than 0.0005 keep
            // the old text.
            int key = Mathf.RoundToInt(multiplier * 1000f);
            return _speed.Needs(key)
                ? _speed.Set(key, Catedral.Lang.T("Veloc. ", "Speed ")
                    + UpgradeConfig.SpeedText(multiplier)) : _speed.Text;
        }

        // The compact bar hides labels, so it carries its own short values.
        public string StackShort(int percent)
        {
            return _stackShort.Needs(percent)
                ? _stackShort.Set(percent, UpgradeConfig.StackText(percent)) : _stackShort.Text;
        }

        public string SpeedShort(float multiplier)
        {
            int key = Mathf.RoundToInt(multiplier * 1000f);
            return _speedShort.Needs(key)
                ? _speedShort.Set(key, UpgradeConfig.SpeedText(multiplier))
                : _speedShort.Text;
        }

        public string LevelBonusShort(int level)
        {
            float bonus = ChestRunnerConfig.LevelSpeedMultiplier(level) - 1f;
            // For example, a multiplier of 1.15 gives bonus 0.15, key 150 and "+15%". The format
            // has no decimals, so the culture's decimal mark never appears.
            int key = Mathf.RoundToInt(bonus * 1000f);

            // The bar has no room for the word, only the signed amount.
            return _levelBonusShort.Needs(key)
                ? _levelBonusShort.Set(key, string.Format("+{0:0}%", bonus * 100f))
                : _levelBonusShort.Text;
        }

        // What the seller would sell now, and the colour to show it in.
        public string SellerRarityText(in GnomeStateMsg s, out Color color)
        {
            int rarity = GnomeSheet.SellerSellRarity(in s);
            // A negative rarity means nothing is for sale yet, and -1 also serves as its own cache
            // key.
            color = rarity < 0 ? Ui.Muted : PixelArt.RarityColor((Rarity)rarity);

            return _rarity.Needs(rarity)
                ? _rarity.Set(rarity, rarity < 0 ? Catedral.Lang.T("Nada ainda", "Nothing yet")
                    : Catedral.Lang.T("Até ", "Up to ") + PixelArt.RarityName((Rarity)rarity))
                : _rarity.Text;
        }

        public string LevelBonus(int level)
        {
            float bonus = ChestRunnerConfig.LevelSpeedMultiplier(level) - 1f;
            int key = Mathf.RoundToInt(bonus * 1000f);
            return _levelBonus.Needs(key)
                ? _levelBonus.Set(key, Catedral.Lang.T("Nível ", "Level ")
                    + string.Format("+{0:0}%", bonus * 100f)) : _levelBonus.Text;
        }

        // The state line from GnomeEntity, rebuilt only when one of its inputs
        // or the language changes.
        public string Status(in GnomeStateMsg s)
        {
            // The first call always rebuilds because `_status` starts null, and the starting
            // values of the other fields play no part in that.
            if (_status == null || s.State != _statusState || s.Kind != _statusKind
                || s.WantedLabel != _statusWanted
                || s.ReviveTargetKind != _statusReviveTarget || _statusPt != Catedral.Lang.Pt)
            {
                _statusState = s.State;
                _statusKind = s.Kind;
                _statusWanted = s.WantedLabel;
                _statusReviveTarget = s.ReviveTargetKind;
                // The language is stored with the inputs, so switching it rebuilds the status
                // line.
                _statusPt = Catedral.Lang.Pt;
                _status = GnomeEntity.StateText(s);
            }

            return _status;
        }

        // Carried over capacity.
        public string Potions(int carried, int capacity)
        {
            long key = CachedText.Key(carried, capacity);
            return _potions.Needs(key)
                ? _potions.Set(key, PotionConfig.CountText(carried, capacity))
                : _potions.Text;
        }

        public string XpSource(GnomeKind kind)
        {
            // Ore pays by its rarity, and auto-picked weapons by their own
            // rarity, so neither is one flat number.
            int weaponXp = 0;
            int weaponXpMax = 0;
            if (kind == GnomeKind.Collector)
            {
                WeaponXpRange(out weaponXp, out weaponXpMax);
            }

            int oreXp;
            int oreXpMax;
            switch (kind)
            {
                case GnomeKind.Seller:
                    // XP is kept in tenths to match `Tenths`. For example, 1.5 XP becomes 15 and
                    // is shown as "1.5" or "1,5".
                    oreXp = SellerConfig.XpForOre(Rarity.Common) * 10;
                    oreXpMax = SellerConfig.XpForOre(Rarity.Legendary) * 10;
                    break;
                case GnomeKind.ChestRunner:
                    oreXp = ChestRunnerConfig.XpForChest(Rarity.Common) * 10;
                    oreXpMax = ChestRunnerConfig.XpForChest(Rarity.Legendary) * 10;
                    break;
                default:
                    oreXp = Mathf.RoundToInt(GnomeBrain.OreXp(Rarity.Common) * 10f);
                    oreXpMax = Mathf.RoundToInt(GnomeBrain.OreXp(Rarity.Legendary) * 10f);
                    break;
            }
            // Ore XP is clamped to 16 bits and weapon XP to 15 bits. Shifting weapon XP by 16 then
            // stays below the int sign bit, so each packed word stays nonnegative. Kind takes the
            // low 4 bits and wave XP sits above them.
            int oreKey = Mathf.Clamp(oreXp, 0, 65535);
            int oreMaxKey = Mathf.Clamp(oreXpMax, 0, 65535);
            int weaponKey = Mathf.Clamp(weaponXp, 0, 32767);
            int weaponMaxKey = Mathf.Clamp(weaponXpMax, 0, 32767);
            // Wave XP is part of the key, so a config change to it rebuilds the text.
            int wave = Mathf.Clamp(Plugin.WaveXpPerGnome, 0, 65535);
            long key = CachedText.Key((int)kind | (wave << 4),
                oreKey | (weaponKey << 16),
                oreMaxKey | (weaponMaxKey << 16));
            if (!_xpSource.Needs(key))
            {
                return _xpSource.Text;
            }

            string oreMin = Tenths(oreXp);
            string oreMaxText = Tenths(oreXpMax);
            string rarityRange = oreMin + Catedral.Lang.T(" a ", " to ") + oreMaxText
                + Catedral.Lang.T(" XP, pela raridade.", " XP, by rarity.");
            string baseText;
            switch (kind)
            {
                case GnomeKind.Seller:
                    baseText = Catedral.Lang.T("Minério vendido na Forja: ", "Ore sold at the Forge: ") + rarityRange;
                    break;
                case GnomeKind.ChestRunner:
                    baseText = Catedral.Lang.T("Baú entregue ao anão: ", "Chest handed to the dwarf: ") + rarityRange;
                    break;
                default:
                    baseText = Catedral.Lang.T("Minério pego do chão: ", "Ore picked off the ground: ") + rarityRange;
                    break;
            }
            string sourceText = baseText;
            // `weaponMaxKey` is positive only when the weapon table has a positive entry, so the
            // weapon line appears only for miners with a paying table.
            if (weaponMaxKey > 0)
            {
                string weaponPrefix = Catedral.Lang.T("\nArma pega do chão: ", "\nWeapon picked off the ground: ");
                // When every paying tier gives the same amount, a single number is shown instead
                // of a range.
                sourceText += weaponXp == weaponXpMax
                    ? string.Format("{0}{1} XP.", weaponPrefix, weaponXpMax)
                    : weaponPrefix + string.Format("{0}{1}{2}", weaponXp,
                        Catedral.Lang.T(" a ", " to "), weaponXpMax)
                        + Catedral.Lang.T(" XP, pela raridade.", " XP, by rarity.");
            }

            return _xpSource.Set(key, wave > 0
                ? sourceText + Catedral.Lang.T("\nWave vencida: ", "\nWave cleared: ") + string.Format("{0} XP.", wave)
                : sourceText);
        }

        // Runtime config can zero every tier, so the range is over the nonzero
        // entries and reports zero when the pickup pays nothing at all.
        static void WeaponXpRange(out int low, out int high)
        {
            low = high = 0;
            int[] table = Plugin.CollectorXpPerWeaponByRarity;
            if (table == null)
            {
                return;
            }

            bool any = false;
            for (int i = 0; i < table.Length; i++)
            {
                int v = table[i];
                if (v > 0)
                {
                    // The first positive entry sets both bounds. For example, {0, 5, 0, 20} gives
                    // 5 to 20.
                    low = any ? Mathf.Min(low, v) : v;
                    high = any ? Mathf.Max(high, v) : v;
                    any = true;
                }
            }
        }

        // What the seller sells to the fairy at its current level. Null while
        // it sells no weapons at all.
        public string SellerWeapons()
        {
            int level = ClientState.SellerWeaponsLevel;
            if (level <= 0)
            {
                // A null return is how the caller knows the seller sells no weapons at all.
                return null;
            }

            int max = (int)ClientState.SellerWeaponsMaxRarity;
            long key = CachedText.Key(level, max);
            if (!_sellerWeapons.Needs(key))
            {
                return _sellerWeapons.Text;
            }

            string rarities = WeaponRarities(Rarity.Common);
            for (int rarity = 1; rarity <= max; rarity++)
            {
                // The last rarity is joined with "and", the others with commas. For example, max 2
                // gives "common, uncommon and rare", and max 0 gives "common" alone.
                rarities += rarity == max
                    ? Catedral.Lang.T(" e ", " and ") : ", ";
                rarities += WeaponRarities((Rarity)rarity);
            }

            return _sellerWeapons.Set(key, Catedral.Lang.Pt
                ? string.Format("Nível {0}: vende armas {1} na fada.", level, rarities)
                : string.Format("Level {0}: sells {1} weapons to the fairy.", level, rarities));
        }

        static string WeaponRarities(Rarity rarity)
        {
            switch (rarity)
            {
                case Rarity.Common:
                    return Catedral.Lang.T("comuns", "common");
                case Rarity.Uncommon:
                    return Catedral.Lang.T("incomuns", "uncommon");
                case Rarity.Rare:
                    return Catedral.Lang.T("raras", "rare");
                case Rarity.Epic:
                    return Catedral.Lang.T("épicas", "epic");
                default:
                    return Catedral.Lang.T("lendárias", "legendary");
            }
        }

        // XP given in tenths, with one decimal only when it is not whole, so
        // "1" never gets a ".0".
        static string Tenths(int tenths)
        {
            // For example, 20 gives "2" and 15 gives "1.5", or "1,5" in Portuguese.
            return tenths % 10 == 0
                ? (tenths / 10).ToString(CultureInfo.InvariantCulture)
                : Point((tenths / 10f).ToString("0.0", CultureInfo.InvariantCulture));
        }

        // The short extra-level text for the compact bar.
        public string ExtraShort(int extraLevels)
        {
            long key = CachedText.Key(extraLevels, ClientState.ExtraLevelKey);
            return _extraShort.Needs(key)
                ? _extraShort.Set(key, ClientState.ExtraLevelShortText(extraLevels)) : _extraShort.Text;
        }

        // The level followed by "/ max", or the level alone once past the max.
        public string LevelOfMax(int level, int max)
        {
            long key = CachedText.Key(level, max);
            if (!_levelOfMax.Needs(key))
            {
                return _levelOfMax.Text;
            }

            string levelWord = Catedral.Lang.T("Nível ", "Level ");
            // Past the max level, "/ max" would read as over-full, so only the level is shown.
            return _levelOfMax.Set(key, level > max
                ? levelWord + level
                : string.Format("{0}{1} / {2}", levelWord, level, max));
        }

        // Above the max level, the number of levels over it and what they
        // give; before that, what each level above it would give. `missing`
        // says how far the gnome still is from the max, or null.
        public string Endgame(in GnomeStateMsg s, out string missing)
        {
            int cap = ClientState.MaxGnomeLevel;
            // The inputs that decide this text: Maxed, the level, the max
            // level, and the extra-level reward key.
            long key = CachedText.Key(s.Maxed ? 1 : 0,
                Mathf.Clamp(s.Level, 0, 16383) | (Mathf.Clamp(cap, 0, 4095) << 14),
                ClientState.ExtraLevelKey);

            if (!_endgame.Needs(key))
            {
                // `missing` is cached with the text, so a cache hit returns the same line the text
                // was built with.
                missing = _endgameMissing;
                return _endgame.Text;
            }

            int above = Mathf.Max(0, s.Level - cap);
            // The missing line is cleared before every rebuild, so a requirement from an earlier
            // level never survives into a text that has none.
            _endgameMissing = null;
            string note;
            if (above > 0)
            {
                note = Catedral.Lang.Pt
                    ? string.Format("{0} {1} acima do {2}: {3}.", above,
                        above == 1 ? "nível" : "níveis", cap,
                        ClientState.ExtraLevelBonusText(above))
                    : string.Format("{0} level{1} above {2}: {3}.", above,
                        above == 1 ? "" : "s", cap, ClientState.ExtraLevelBonusText(above));
            }
            else if (s.Maxed)
            {
                note = Catedral.Lang.T(string.Format("Cada nível acima do {0}: ", cap),
                    string.Format("Each level above {0}: ", cap))
                    + ClientState.ExtraLevelBonusText(1) + ".";
            }
            else
            {
                note = Catedral.Lang.T(string.Format("Acima do {0}, cada nível dá ", cap),
                    string.Format("Above {0}, each level gives ", cap))
                    + ClientState.ExtraLevelBonusText(1) + ".";
                // The missing line appears only below the max level when the gnome is not maxed.
                if (s.Level < cap)
                {
                    _endgameMissing = Catedral.Lang.T("Falta: nível ", "Missing: level ")
                        + string.Format("{0}/{1}", s.Level, cap);
                }
            }
            missing = _endgameMissing;
            return _endgame.Set(key, note);
        }

        // Rarity and melee/ranged, built once per changed weapon.
        public string WeaponInfo(ItemDataSO data)
        {
            // A null item returns the shared line without touching the cache, so the last weapon's
            // text stays cached.
            if (data == null)
            {
                return GnomeSheet.NoWeaponLine;
            }

            WeaponDataSO wep = data as WeaponDataSO;
            int type = wep != null ? (int)wep.WType : -1;
            // The asset's instance ID identifies the weapon, so the same asset reuses its text.
            long key = CachedText.Key(data.GetInstanceID(), type);
            if (!_weaponInfo.Needs(key))
            {
                return _weaponInfo.Text;
            }

            string kind = wep == null ? "item"
                : wep.WType == WeaponDataSO.WeaponType.Ranged ? Catedral.Lang.T("à distância", "ranged")
                : Catedral.Lang.T("corpo a corpo", "melee");
            return _weaponInfo.Set(key, PixelArt.RarityName(data.Rarity) + " · " + kind);
        }
    }
}
