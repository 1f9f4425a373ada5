/*
 * Draws the team relics panel and a gnome's profile page inside the shop window, and keeps the
 * short-lived client state behind them. DrawTomes keeps a cached list of rows built from
 * ClientState.Team. BuildTomeRows rebuilds it only when the language or a compared tome field
 * differs from the snapshot it last used. The panel then shows either an empty-state box or the
 * scrolled list, with a note about host-disabled groups kept at the bottom. Relic icons come from
 * a dictionary that is refilled whenever the upgrade database instance changes. Potion purchases
 * and filter clicks keep time-limited pending values so the screen shows the click until the
 * server's numbers catch up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Catedral;
using Gnomes.Net;
using Gnomes.Server;
using Gnomes.World;
using UnityEngine;
using CollectorCategory = Gnomes.Server.CollectorCategory;
using PixelArt = Gnomes.World.PixelArt;

namespace Gnomes.UI
{
    internal partial class ShopWindow
    {
        /// <summary>
        /// Turns one TomeGroup value into the short label used in the "off on the host" note. Any
        /// value not matched by an explicit case, including a combination of flags, gets the
        /// burn/freeze/poison label.
        /// </summary>
        static string TomeGroupName(TomeGroup group)
        {
            switch (group)
            {
                case TomeGroup.Damage: return Lang.T("dano em equipe", "team damage");
                case TomeGroup.EliteBoss: return Lang.T("elites e chefes", "elites and bosses");
                case TomeGroup.NearbyEnemies: return Lang.T("monstros perto", "nearby monsters");
                case TomeGroup.EnemiesAboveHp: return Lang.T("monstros com muita vida", "high-health monsters");
                case TomeGroup.Projectiles: return Lang.T("projéteis extras", "extra projectiles");
                case TomeGroup.Health: return Lang.T("vida", "health");
                case TomeGroup.Regen: return Lang.T("regeneração", "regen");
                case TomeGroup.Stack: return Lang.T("pilha", "stack");
                default: return Lang.T("queimar/congelar/envenenar", "burn/freeze/poison");
            }
        }

        /// <summary>
        /// These are properties, not fields, so Lang.T runs on every access and the text follows a
        /// language switch without any rebuild.
        /// </summary>
        static string RelicsLabel => Lang.T("Relíquias", "Relics");
        static string RelicsIntro => Lang.T("Os gnomos usam as relíquias do time com metade do efeito.",
            "Gnomes get half the effect of the team's relics.");

        void DrawTomes(Rect r)
        {
            // The team message is read once, and this same value is both compared against the
            // snapshot and passed to BuildTomeRows; _tomeRowsValid forces the first build before
            // any snapshot exists.
            var t = ClientState.Team;
            // As linhas se refazem quando o idioma ou os números do time mudam.
            if (!_tomeRowsValid || _tomeRowsPt != Lang.Pt || !SameTomes(t, _tomeRowsFrom))
                BuildTomeRows(t);
            float x = r.x, y = r.y, w = r.width;
            using (Enter(0))
            {
                // Room for the aggregation mode text is kept only when there is a team and
                // BuildTomeRows produced a mode. The title is narrowed by that width plus 8 px
                // padding so the two never overlap.
                var modeWidth = ClientState.HasTeam && !string.IsNullOrEmpty(_tomeMode)
                    ? Ui.TextWidth(_tomeMode, Ui.Small) + 8f : 0f;
                DrawSectionTitle(new Rect(x, y, w - modeWidth, 42f), RelicsLabel, PixelArt.Icon(UiIcon.Book));
                if (modeWidth > 0f)
                    Ui.Label(new Rect(x + w - modeWidth, y, modeWidth, 42f), _tomeMode, Ui.Small, Ui.Muted, TextAnchor.MiddleRight);
            }
            // The header band is 42 px with a 4 px gap below it; the intro band is 30 px with a 14
            // px gap below it.
            y += 46f;
            using (Enter(1)) FitLabel(new Rect(x, y, w, 30f), RelicsIntro, Ui.Small, Ui.Muted);
            y += 44f;
            if (!ClientState.HasTeam)
            {
                using (Enter(2)) Ui.Label(new Rect(x, y, w, MinRowH), WaitingServer, Ui.Body, Ui.Muted, wrap: true);
                return;
            }
            // A TomeGroups mask of zero means every group is off, so the whole list is replaced by
            // a warning and nothing else is drawn.
            if (t.TomeGroups == 0)
            {
                using (Enter(2)) Ui.Label(new Rect(x, y, w, MinRowH), Lang.T("Relíquias desligadas no host.", "Relics are off on the host."),
                    Ui.Body, Ui.Warn, wrap: true);
                return;
            }
            // The disabled-groups note is measured before the list is drawn, so the list can end
            // above it. The 10 px adds padding, and the note is drawn 6 px into its band.
            float noteHeight = 0f;
            if (!string.IsNullOrEmpty(_tomeDisabled))
                noteHeight = Ui.TextHeight(_tomeDisabled, Ui.TinyWrap, w) + 10f;
            if (_tomeRows.Count == 0)
            {
                using (Enter(2))
                {
                    // TomePlayers of zero is taken to mean the run has not reported yet; otherwise
                    // an empty row list simply means no relic has a positive value.
                    var tip = t.TomePlayers == 0 ? Lang.T("Carregando a partida...", "Loading the run...")
                        : Lang.T("Nenhuma relíquia ainda.", "No relics yet.");
                    var inset = new Rect(x, y, w, 120f);
                    Ui.Inset(inset);
                    Ui.Icon(new Rect(inset.x + 24f, inset.y + 28f, 64f, 64f), PixelArt.Icon(UiIcon.Book), 0.45f);
                    Ui.Label(new Rect(inset.x + 108f, inset.y, inset.width - 124f, inset.height), tip,
                        Ui.Body, Ui.Muted, wrap: true);
                }
            }
            else
            {
                // The list fills from the current y down to the bottom of the panel, minus the
                // height reserved for the note.
                using (Enter(2)) DrawTomeList(new Rect(x, y, w, r.yMax - noteHeight - y));
            }
            if (noteHeight > 0f)
            {
                using (Enter(3)) Ui.Label(new Rect(x, r.yMax - noteHeight + 6f, w, noteHeight),
                    _tomeDisabled, Ui.TinyWrap, Ui.Dim, wrap: true);
            }
        }

        /// <summary>A lista de relíquias.</summary>
        void DrawTomeList(Rect view)
        {
            // Each row takes 76 px: a 68 px box plus an 8 px gap. The trailing gap is removed from
            // the total, so 3 rows need 3 × 76 − 8 = 220 px of scroll content.
            const float row = 76f;
            float total = _tomeRows.Count * row - 8f;
            float width = Ui.BeginScroll(view, total, ref _tomeScroll);
            for (int i = 0; i < _tomeRows.Count; i++)
            {
                var tome = _tomeRows[i];
                // Rows are placed in the scroll area's own coordinates and shifted up by
                // _tomeScroll. Rows lying wholly above 0 or below the view height are skipped.
                var rect = new Rect(0f, i * row - _tomeScroll, width, 68f);
                if (rect.yMax < 0f || rect.y > view.height) continue;
                Ui.Inset(rect);
                var icon = new Rect(rect.x + 10f, rect.y + 8f, 52f, 52f);
                // When no sprite is found for the row's relic ID, a book icon is drawn instead,
                // inset 6 px inside the 52 px icon box.
                var sprite = RelicIcon(tome.RelicId);
                if (sprite != null) Ui.SpriteFit(icon, sprite);
                else Ui.Icon(new Rect(icon.x + 6f, icon.y + 6f, 40f, 40f), PixelArt.Icon(UiIcon.Book));
                // What the tome gives stays readable next to the icon.
                float valueWidth = Ui.TextWidth(tome.Value, Ui.H3) + 8f;
                // The name gets the row width minus the 76 px icon column, a 16 px right margin,
                // and the measured value width. A long name is fitted into that space instead of
                // running under the value.
                FitLabel(new Rect(rect.x + 76f, rect.y + 4f, rect.width - 92f - valueWidth, 32f),
                    tome.Name, Ui.H3, Ui.Text);
                Ui.Label(new Rect(rect.xMax - 16f - valueWidth, rect.y + 4f, valueWidth, 32f),
                    tome.Value, Ui.H3, Ui.Good, TextAnchor.MiddleRight);
                // The detail line is only drawn when it has text; the elite-and-boss row passes an
                // empty detail.
                if (!string.IsNullOrEmpty(tome.Detail))
                    FitLabel(new Rect(rect.x + 76f, rect.y + 34f, rect.width - 92f, 28f),
                        tome.Detail, Ui.Small, Ui.Muted);
            }
            Ui.EndScroll();
        }

        /// <summary>As quatro chances que um tipo de arma dá.</summary>
        static string[] StatusIds(WeaponDataSO.WeaponType weapon)
        {
            // Builds the four IDs by formatting the weapon type and the StatusEffectType values 0
            // to 3 into "{weapon}_{status}_CHANCE". The enum names are used as text, so renaming
            // an enum member changes the IDs.
            var ids = new string[4];
            for (int i = 0; i < 4; i++)
                ids[i] = $"{weapon}_{(StatusEffectType)i}_CHANCE";
            return ids;
        }

        /// <summary>Ícone da relíquia pelo ID do efeito ou da opção.</summary>
        static Sprite RelicIcon(string id)
        {
            // The database comes from UpgradeManager first; RogueLikeUpgradeManager is only used
            // when the first gives nothing. With neither available, no icon is returned.
            if (string.IsNullOrEmpty(id)) return null;
            RogueLikeDatabaseSO database = null;
            if (UpgradeManager.Instance != null) database = UpgradeManager.Instance.Database;
            if (database == null && RogueLikeUpgradeManager.Instance != null)
                database = RogueLikeUpgradeManager.Instance.rogueLikeDatabase;
            if (database == null) return null;
            // The icon cache is keyed to one database object and is only cleared and refilled when
            // a different instance shows up. Repeated calls with the same database just look up
            // the dictionary.
            if (!ReferenceEquals(database, _relicDb))
            {
                _relicDb = database;
                RelicIcons.Clear();
                try
                {
                    foreach (var relic in database.PickupUpgrades ?? Array.Empty<RogueLikeUpgradeSO>())
                    {
                        if (relic == null || relic.Icon == null) continue;
                        var effect = relic.Effect != null ? relic.Effect.ID : null;
                        // An effect ID always takes the slot, replacing whatever an earlier relic
                        // put there. A relic's own ID is only added when that key is still free,
                        // so an effect ID wins over an equal relic ID.
                        if (!string.IsNullOrEmpty(effect)) RelicIcons[effect] = relic.Icon;
                        if (!string.IsNullOrEmpty(relic.ID) && !RelicIcons.ContainsKey(relic.ID)) RelicIcons[relic.ID] = relic.Icon;
                    }
                }
                catch (Exception e) { Ui.LogOnce("ícones das relíquias", e); }
            }
            return RelicIcons.TryGetValue(id, out var sprite) ? sprite : null;
        }

        /// <summary>Recalcula as linhas dos tomos com os números do pacote.</summary>
        void BuildTomeRows(TeamStateMsg t)
        {
            // The snapshot, the language and the valid flag are stored before the rows are
            // rebuilt. DrawTomes compares against exactly these values on the next frame.
            _tomeRowsFrom = t;
            _tomeRowsValid = true;
            _tomeRowsPt = Lang.Pt;
            _tomeRows.Clear();
            int players = t.TomePlayers;
            // The switch order matters. HostOnly is labelled even with one player. Any other mode
            // with one player or fewer yields no label. Max and Sum get their own text, and any
            // remaining mode reads as an average. For example, Sum with 3 players reads "sum of 3
            // players".
            string mode = (TomeAggregateMode)t.TomeMode switch
            {
                TomeAggregateMode.HostOnly => Lang.T("só as do host", "host only"),
                _ when players <= 1 => null,
                TomeAggregateMode.Max => Lang.T($"maior valor entre {players} jogadores", $"highest of {players} players"),
                TomeAggregateMode.Sum => Lang.T($"soma de {players} jogadores", $"sum of {players} players"),
                _ => Lang.T($"média de {players} jogadores", $"average of {players} players"),
            };
            _tomeMode = mode;
            // Each stat row is added only when its value is above zero, always in this fixed
            // order. The last argument is the ID RelicIcon uses to find the row's sprite.
            if (t.TomeAttack > 0f) AddTomeRow(Lang.T("Dano em equipe", "Team damage"),
                $"+{TeamTomes.Percent(t.TomeAttack, "0.#")}", Lang.T("armas e soco", "weapons and fists"), "TEAM_ATTACK");
            if (t.TomeEliteBoss > 0f) AddTomeRow(Lang.T("Dano contra elites e chefes", "Damage to elites and bosses"),
                $"+{TeamTomes.Percent(t.TomeEliteBoss, "0.#")}", "", "DAMAGE_ELITE_BOSS");
            if (t.TomeNearby > 0f) AddTomeRow(Lang.T("Dano contra monstros perto", "Damage to nearby monsters"),
                $"+{TeamTomes.Percent(t.TomeNearby, "0.#")}", Lang.T($"monstro a menos de {Decimal(t.TomeNearbyDistance)} m do gnomo",
                    $"monster within {Decimal(t.TomeNearbyDistance)} m of the gnome"), "DAMAGE_TO_NEARBY_ENEMIES");
            if (t.TomeAboveHp > 0f) AddTomeRow(Lang.T("Dano contra monstros com muita vida", "Damage to high-health monsters"),
                $"+{TeamTomes.Percent(t.TomeAboveHp, "0.#")}", Lang.T(
                    $"monstro com mais de {TeamTomes.Percent(t.TomeAboveHpThreshold, "0")} da vida",
                    $"monster above {TeamTomes.Percent(t.TomeAboveHpThreshold, "0")} health"), "DAMAGE_TO_ENEMIES_ABOVE_HP");
            if (t.TomeProjectiles > 0f) AddTomeRow(Lang.T("Projéteis extras", "Extra projectiles"),
                $"+{TeamTomes.Percent(t.TomeProjectiles, "0.#")}", ProjectileDetail(t.TomeProjectiles), "PROJECTILE_BONUS");
            if (t.TomeHealth > 0f) AddTomeRow(Lang.T("Vida em equipe", "Team health"),
                $"+{TeamTomes.Percent(t.TomeHealth, "0.#")}", Lang.T("vida máxima", "max health"), "TEAM_HP");
            // Regen is the one row shown with two decimals, no plus sign and a "/s" suffix instead
            // of a bonus.
            if (t.TomeRegen > 0f) AddTomeRow(Lang.T("Regeneração de vida", "Health regen"),
                TeamTomes.Percent(t.TomeRegen, "0.##") + "/s", Lang.T("da vida máxima por segundo, de pé", "of max health per second, standing still"), "PLAYER_REGEN_LIFE");
            if (t.TomeStack > 0f) AddTomeRow(Lang.T("Tamanho de pilha", "Stack size"),
                $"+{TeamTomes.Percent(t.TomeStack, "0.#")}", Lang.T("mochila de Tarsda e Toarsda", "Tarsda's and Toarsda's backpacks"), "ITEM_STACK_COUNT");
            // For each of the four status kinds, the melee and ranged chances are read through
            // TeamTomes, and the kind is skipped when both are zero. With both positive, the value
            // reads "melee / ranged" and uses the melee icon. The ranged icon is used only when
            // melee is zero.
            for (int i = 0; i < 4; i++)
            {
                float melee = TeamTomes.StatusChanceFrom(t, TeamTomes.StatusSlot(WeaponDataSO.WeaponType.Melee, (StatusEffectType)i));
                float ranged = TeamTomes.StatusChanceFrom(t, TeamTomes.StatusSlot(WeaponDataSO.WeaponType.Ranged, (StatusEffectType)i));
                if (melee <= 0f && ranged <= 0f) continue;
                string verb = StatusVerb((StatusEffectType)i);
                var name = Lang.T("Chance de ", "Chance to ") + verb;
                if (melee > 0f && ranged > 0f)
                    AddTomeRow(name, TeamTomes.Percent(melee, "0.#") + " / " + TeamTomes.Percent(ranged, "0.#"),
                        Lang.T("por acerto: corpo a corpo e soco / à distância", "per hit: melee and fists / ranged"), MeleeStatusIds[i]);
                else if (melee > 0f)
                    AddTomeRow(name, TeamTomes.Percent(melee, "0.#"), Lang.T("por acerto corpo a corpo e soco", "per melee or fist hit"), MeleeStatusIds[i]);
                else AddTomeRow(name, TeamTomes.Percent(ranged, "0.#"), Lang.T("por acerto à distância", "per ranged hit"), RangedStatusIds[i]);
            }
            // Walks TomeGroupOrder and collects the name of every group whose bit is clear, joined
            // with commas, so the note follows that order rather than the flag values. With all
            // groups on, the note stays null and DrawTomes reserves no space for it.
            var groups = (TomeGroup)t.TomeGroups;
            string disabled = null;
            foreach (var item in TomeGroupOrder)
                if ((groups & item) == 0)
                {
                    string name = TomeGroupName(item);
                    disabled = disabled == null ? name : disabled + ", " + name;
                }
            _tomeDisabled = disabled == null ? null : Lang.T("Desligadas no host: ", "Off on the host: ") + disabled + ".";
        }

        void AddTomeRow(string name, string value, string detail, string relicId)
        {
            _tomeRows.Add(new TomeRow { Name = name, Value = value, Detail = detail, RelicId = relicId });
        }

        /// <summary>Como o bônus de projéteis aparece, coerente com o efeito no jogo.</summary>
        static string ProjectileDetail(float bonus)
        {
            // The whole part of the bonus is the number of guaranteed extra projectiles, capped at
            // 10. The fraction is the chance of one more. For example, 2.5 gives "+2 and" the 0.5
            // chance, 3.0 gives "+3 projectiles", 0.4 gives only the chance, and 12.3 gives "+10
            // projectiles (max)".
            int extras = Mathf.Min((int)bonus, 10);
            float chance = bonus - (int)bonus;
            string kinds = Lang.T("arco, besta e cajado: ", "bow, crossbow and staff: ");
            if ((int)bonus >= 10)
                return kinds + Lang.T($"+{extras} projéteis (máximo)", $"+{extras} projectiles (max)");
            if (extras == 0)
                return kinds + Lang.T(TeamTomes.Percent(chance, "0.#") + " de chance de +1 projétil",
                    TeamTomes.Percent(chance, "0.#") + " chance of +1 projectile");
            // A fraction below 0.005 is treated as a whole number, so only the count is shown.
            return kinds + (chance < 0.005f
                ? Lang.T($"+{extras} {(extras == 1 ? "projétil" : "projéteis")}",
                    $"+{extras} {(extras == 1 ? "projectile" : "projectiles")}")
                : Lang.T($"+{extras} e {TeamTomes.Percent(chance, "0.#")} de chance de mais 1",
                    $"+{extras} and {TeamTomes.Percent(chance, "0.#")} chance of one more"));
        }

        static string StatusVerb(StatusEffectType type)
            => type switch
            {
                StatusEffectType.Poison => Lang.T("envenenar", "poison"),
                StatusEffectType.Burn => Lang.T("queimar", "burn"),
                StatusEffectType.Frozen => Lang.T("congelar", "freeze"),
                _ => Lang.T("deixar lento", "slow"),
            };

        /// <summary>
        /// Formats with at most one decimal in invariant culture, then swaps the point for a comma
        /// in Portuguese. For example, 2.5 becomes "2,5" in Portuguese and stays "2.5" in English.
        /// </summary>
        static string Decimal(float value)
        {
            string invariant = value.ToString("0.#", CultureInfo.InvariantCulture);
            return Lang.Pt ? invariant.Replace('.', ',') : invariant;
        }

        /// <summary>
        /// Every field that BuildTomeRows reads is compared with exact float equality, so any
        /// change at all triggers a rebuild. A field left out here would not refresh the list when
        /// it changes.
        /// </summary>
        static bool SameTomes(TeamStateMsg a, TeamStateMsg b)
        {
            return a.TomeGroups == b.TomeGroups && a.TomeMode == b.TomeMode && a.TomePlayers == b.TomePlayers
                   && a.TomeAttack == b.TomeAttack && a.TomeEliteBoss == b.TomeEliteBoss
                   && a.TomeNearby == b.TomeNearby && a.TomeNearbyDistance == b.TomeNearbyDistance
                   && a.TomeAboveHp == b.TomeAboveHp && a.TomeAboveHpThreshold == b.TomeAboveHpThreshold
                   && a.TomeProjectiles == b.TomeProjectiles && a.TomeHealth == b.TomeHealth
                   && a.TomeRegen == b.TomeRegen && a.TomeStack == b.TomeStack
                   && a.TomeMeleePoison == b.TomeMeleePoison && a.TomeMeleeBurn == b.TomeMeleeBurn
                   && a.TomeMeleeFrozen == b.TomeMeleeFrozen && a.TomeMeleeSlow == b.TomeMeleeSlow
                   && a.TomeRangedPoison == b.TomeRangedPoison && a.TomeRangedBurn == b.TomeRangedBurn
                   && a.TomeRangedFrozen == b.TomeRangedFrozen && a.TomeRangedSlow == b.TomeRangedSlow;
        }

        void DrawGnomeProfile(Rect r, GnomeKind kind, bool lockedView = false)
        {
            var t = ClientState.Team;
            // The collector texts cover any kind that is neither the seller nor the chest runner.
            GnomeTexts texts = kind == GnomeKind.Seller ? _sellerTexts
                : kind == GnomeKind.ChestRunner ? _runnerTexts : _collectorTexts;
            bool has = ClientState.TryGetGnome(kind, out var s);
            // Only the collector, outside the locked view, stops at a waiting message when it has
            // no state. The other kinds fall through and draw a profile with placeholders.
            if (!has && kind == GnomeKind.Collector && !lockedView)
            {
                using (Enter(0)) Ui.Label(new Rect(r.x, r.y, r.width, 40f), Catedral.Lang.T("Aguardando Tarsda...", "Waiting for Tarsda..."),
                    Ui.Body, Ui.Muted, wrap: true);
                return;
            }
            // Without live state, the level comes from the team message for the seller and the
            // runner and is 1 for the collector. It is never below 1.
            int level = has ? s.Level : Mathf.Max(1, kind == GnomeKind.Seller ? t.SellerLevel
                : kind == GnomeKind.ChestRunner ? t.RunnerLevel : 1);
            float x = r.x, y = r.y;
            var portrait = new Rect(x, y, 150f, 200f);
            float textX = x + 170f, textW = 270f;
            // The locked view draws only the portrait and the name block and returns before any
            // button or upgrade is drawn.
            if (lockedView)
            {
                using (Enter(0)) GnomeSheet.PortraitWithLevel(portrait, kind, false, texts.Level(level));
                using (Enter(1)) GnomeSheet.NameBlock(new Rect(textX, y - 2f, textW, 80f), kind);
                return;
            }
            bool reachable = has;
            using (Enter(0))
            {
                // Clicking the portrait opens the evolution popup. Otherwise the backpack flag
                // reported by the same call opens that gnome's backpack. Rarity comes from live
                // state when there is one, or is derived from the level.
                if (GnomeSheet.ProfilePortrait(portrait, kind, false, texts.Level(level),
                        has ? s.RarityTier : GnomeWorker.RarityForLevel(level), reachable, reachable,
                        out bool backpackClicked))
                    OpenPopup(Popup.Evolution, kind);
                else if (backpackClicked) OpenBackpack(kind, s.NetId);
                if (has) GnomeSheet.XpBar(new Rect(x, portrait.yMax + 22f, portrait.width, 30f), s, texts);
            }
            using (Enter(1))
            {
                GnomeSheet.NameBlock(new Rect(textX, y - 2f, textW, 80f), kind);
                if (has)
                {
                    DrawStatusLine(new Rect(textX, y + 74f, textW, 28f), texts.Status(s), GnomeSheet.StatusColor(s));
                    GnomeSheet.HpBar(new Rect(textX, y + 112f, textW, 34f), s, texts);
                    // The DPS line sits at 156 px below the HP bar. When MaxHp is 1 or less, it is
                    // placed at 112 px instead.
                    GnomeSheet.DpsLine(new Rect(textX, y + (s.MaxHp > 1f ? 156f : 112f), textW, 34f), s, texts);
                }
                else Ui.Label(new Rect(textX, y + 74f, textW, 28f), Catedral.Lang.T("Chegando...", "On the way..."),
                    Ui.Small, Ui.Muted);
            }
            if (has) using (Enter(2)) GnomeSheet.SheetChips(new Rect(x, y + 266f, 440f, 88f), s, texts);
            string weapon = has ? s.WeaponItemId : null;
            using (Enter(3)) GnomeSheet.WeaponInfo(new Rect(x, y + 364f, 76f, 76f),
                new Rect(x + 90f, y + 373f, 350f, 58f), weapon, texts);
            using (Enter(4)) DrawWeaponButtons(new Rect(x, r.yMax - 52f, 440f, 52f), kind, weapon, reachable);
            // The right column starts 470 px from the left edge, after the 440 px left column and
            // a 30 px gap.
            float rightX = r.x + 470f, rightW = r.xMax - rightX;
            using (Enter(1))
            {
                DrawSectionTitle(new Rect(rightX, y, rightW - 104f - 10f, 40f),
                    Catedral.Lang.T("Melhorias", "Upgrades"), PixelArt.Candy);
                DrawFilterButton(new Rect(r.xMax - 104f, y - 2f, 104f, 44f), kind);
            }
            var potionRect = new Rect(rightX, r.yMax - 52f, rightW, 52f);
            // Upgrades fill the space from under the 48 px header down to TileGap above the potion
            // row, and are drawn only when the gnome has state.
            if (has) DrawUpgrades(new Rect(rightX, y + 48f, rightW, potionRect.y - TileGap - (y + 48f)), kind, s, 2);
            // The potion row's Enter index follows the upgrade rows, which start at index 2.
            using (Enter(2 + UpgradeRows(kind)))
                DrawPotionRow(potionRect, kind, has, s, texts, reachable);
        }

        /// <summary>Nome do que o gnomo filtra.</summary>
        static string FilterTitle(GnomeKind kind)
            => kind switch
            {
                GnomeKind.Seller => Catedral.Lang.T("O que Toarsda vende", "What Toarsda sells"),
                GnomeKind.ChestRunner => Catedral.Lang.T("O que Tiarsda pega", "What Tiarsda fetches"),
                _ => Catedral.Lang.T("O que Tarsda pega", "What Tarsda picks up"),
            };

        /// <summary>Botão do filtro no cabeçalho do perfil.</summary>
        void DrawFilterButton(Rect r, GnomeKind kind)
        {
            Texture2D icon;
            Rect? iconUV = null;
            // The chest runner's button shows the whole chest texture. The other kinds show the
            // icon of the ore example item with its UV rectangle, or a generic ore icon when that
            // item has no texture.
            if (kind == GnomeKind.ChestRunner) icon = PixelArt.Chest.texture;
            else
            {
                var info = ItemInfo.Get(CollectorCategories.ExampleItemId(CollectorCategory.Ores));
                if (info != null && info.itemIcon != null && info.itemIcon.texture != null)
                {
                    icon = info.itemIcon.texture;
                    iconUV = PixelArt.UV(info.itemIcon);
                }
                else icon = PixelArt.Icon(UiIcon.Ore);
            }
            if (Ui.Button(r, null, ButtonKind.Blue, true, PixelArt.Icon(UiIcon.Gear), iconTexture: icon,
                    iconUV: iconUV, tooltip: FilterTitle(kind)))
                OpenFilter(kind);
        }

        /// <summary>Linha da poção, mostrando quantas o gnomo leva.</summary>
        void DrawPotionRow(Rect r, GnomeKind kind, bool has, in GnomeStateMsg s, GnomeTexts texts, bool interactive = true)
        {
            // The kind is clamped to 0–2 because it indexes the two pending-purchase arrays.
            int index = Mathf.Clamp((int)kind, 0, 2);
            int capacity = ClientState.PotionCapacity;
            int carried = !has ? 0 : s.CarriedPotions;
            int cost = ClientState.PotionCost;
            int candies = ClientState.HasTeam ? ClientState.Team.Candies : 0;
            Ui.Inset(r);
            // The potion icon is centred vertically and dimmed to 0.45 opacity when the gnome
            // carries none.
            Ui.Icon(new Rect(r.x + TileGap, r.y + (r.height - 32f) / 2f, 32f, 32f),
                PixelArt.Icon(UiIcon.Potion), carried > 0 ? 1f : 0.45f);
            var button = new Rect(r.xMax - 184f - 5f, r.y + 4f,
                184f, r.height - 8f);
            // The label fills the space between the icon area and the button, with an 8 px gap,
            // and its width never goes below zero.
            var labelRect = new Rect(r.x + 54f, r.y,
                Mathf.Max(0f, button.x - 8f - (r.x + 54f)), r.height);
            FitLabel(labelRect, texts.Potions(carried, capacity),
                Ui.Body, carried > 0 ? Ui.Text : Ui.Muted);
            // Only the seller shows the ally potion tip.
            if (kind == GnomeKind.Seller && Event.current.type == EventType.Repaint && Ui.MouseOver(labelRect))
            {
                var tip = AllyHealTip();
                if (tip != null) Ui.Tooltip(tip);
            }
            // A purchase counts as pending for one second after the click, but only while the
            // carried count still equals the count at click time. Once the server's count changes,
            // the button frees up early.
            bool full = carried >= capacity;
            bool pending = Time.unscaledTime < _pendingPotionUntil[index] && _pendingPotionFrom[index] == carried;
            bool afford = candies >= cost;
            // Hint priority: none without a gnome, then full, then missing candies, then buying.
            // For example, a cost of 30 with 12 candies calls MissingCandies(18).
            string hint = !has ? null : full ? Catedral.Lang.T("Já está no máximo", "Already at max")
                : !afford ? MissingCandies(cost - candies) : pending ? Buying : null;
            // The button is enabled only when interaction is allowed, the gnome exists, has room,
            // the team can pay, and no purchase is pending. The check after the call blocks a
            // second send while pending.
            if (Ui.Button(button, "", ButtonKind.Green, interactive && has && !full && afford && !pending,
                    null, cost, hint)
                && !pending)
            {
                // The deadline and the current count are stored before sending, so the pending
                // test above holds from the very next frame.
                _pendingPotionUntil[index] = Time.unscaledTime + 1f;
                _pendingPotionFrom[index] = carried;
                Send(ShopAction.BuyPotion, kind, 0, 0);
            }
        }

        /// <summary>O aviso da poção para aliado, com a vida em que ela é usada; nulo quando está desligada.</summary>
        string AllyHealTip()
        {
            // The tooltip exists only with a team and with the ally heal switched on; null tells
            // the caller to show nothing.
            if (!ClientState.HasTeam || !ClientState.Team.AllyHealOn) return null;
            int percent = ClientState.Team.AllyHealThreshold;
            // The cached text is rebuilt only when the key made by LangKey from the percent
            // differs from the stored one; otherwise the stored text is returned.
            if (_allyHealTip.Needs(LangKey(percent))) return _allyHealTip.Set(LangKey(percent),
                Catedral.Lang.T($"Também joga em aliado com até {percent}% de vida",
                    $"Also throws one to an ally at {percent}% health or less"));
            return _allyHealTip.Text;
        }

        /// <summary>Abre o filtro do gnomo pedido, com a aba do que ele pega ou vende.</summary>
        void OpenFilter(GnomeKind kind)
        {
            // Opening a filter picks its view, scrolls to the top, drops any pending marks, and
            // forces a fresh data request.
            _filterView = kind == GnomeKind.Seller ? FilterView.Seller
                : kind == GnomeKind.ChestRunner ? FilterView.Runner : FilterView.Collector;
            _filterScroll = 0f;
            _pendingFilter.Clear();
            RequestFilterData(true);
        }

        /// <summary>Pede ao servidor os dados do filtro; sem força, no máximo uma vez por segundo.</summary>
        void RequestFilterData(bool force)
        {
            // Nothing is sent without an active client. Unforced calls within a second of the last
            // request are ignored. A forced call also pushes the next allowed time one second
            // ahead.
            if (!Mirror.NetworkClient.active || !force && Time.unscaledTime < _nextFilterRequest) return;
            _nextFilterRequest = Time.unscaledTime + 1f;
            GnomeNet.SendToServer(default(StashRequestMsg));
        }

        /// <summary>A escolha a mostrar: a do servidor, ou a do clique recém-feito, até confirmar.</summary>
        bool ShownValue(string key, bool server)
        {
            // A pending entry holds the clicked choice, the time it was marked, and its deadline.
            var pending = _pendingFilter.TryGetValue(key, out var p) ? (bool?)p.Item1 : null;
            if (pending == null) return server;
            var now = Time.unscaledTime;
            // Dropped at its deadline, or once the server agrees and a moment has passed.
            if (now >= p.Item3 || (p.Item1 == server && now - p.Item2 >= PendingSettleSeconds))
            {
                _pendingFilter.Remove(key);
                return server;
            }
            // Until it expires or settles, the clicked choice is shown even when the server still
            // reports the old value.
            return pending.Value;
        }

        /// <summary>Guarda o recém-clicado até o servidor confirmar ou até o prazo.</summary>
        void MarkPending(string key, bool selected)
        {
            var now = Time.unscaledTime;
            // Marking the same key again replaces the earlier entry, which restarts both the
            // settle timer and the deadline.
            _pendingFilter[key] = (selected, now, now + PendingSeconds);
        }
    }
}
