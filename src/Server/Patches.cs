/*
 * Harmony patches and helpers for the server side of the gnome mod. Dig commands feed DigWorld's
 * index of gnome passages. The enemy patches let monsters pick, keep, drop and see gnomes as
 * targets, all through the shared checks in EnemyTargeting. Player projectiles pass through
 * gnomes, while arched projectiles damage them. FairyLevel counts kills during a match into a
 * level, and on each level change FairyDifficulty.Sync turns that level into a game difficulty
 * modifier; FairyDifficulty.Reset takes the modifier off again at the end of a match.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Gnomes.Net;
using Gnomes.World;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
namespace Gnomes.Server
{
    [HarmonyPatch(typeof(DiggingManager), "UserCode_CmdDigGround__Vector3__BrushType__ActionType__Int32__Single__float3__Boolean__Boolean__Boolean__FirstPersonController")]
    internal static class DigHitRecordPatch
    {
        /// <summary>
        /// Turns the patch off when the target method is missing or can't be resolved, so Harmony
        /// doesn't fail; the warning says the passage index then only keeps up through its periodic
        /// read.
        /// </summary>
        private static bool Prepare()
        {
            try
            {
                if (AccessTools.Method(typeof(DiggingManager), "UserCode_CmdDigGround__Vector3__BrushType__ActionType__Int32__Single__float3__Boolean__Boolean__Boolean__FirstPersonController") != null)
                    return true;
            }
            catch { }
            Plugin.Log.LogWarning("Gnomes: DiggingManager.UserCode_CmdDigGround mudou; o índice das passagens dos gnomos só acompanha pela leitura periódica.");
            return false;
        }
        /// <summary>
        /// Runs on the server only; exceptions are swallowed so a failed index update can't break
        /// the dig command.
        /// </summary>
        private static void Postfix(DiggingManager __instance)
        {
            try { if (NetworkServer.active) DigWorld.OnHitAdded(__instance); }
            catch { }
        }
    }
    internal static class EnemyTargeting
    {
        /// <summary>
        /// Every gnome-targeting patch checks this, so the feature only works on a running server
        /// with the config option on.
        /// </summary>
        public static bool Enabled => NetworkServer.active && CombatConfig.EnemiesTargetGnomes;
        /// <summary>
        /// Gnome targets are Companion targets with no Companion component, which is exactly what
        /// MakeTarget builds.
        /// </summary>
        public static bool IsGnomeTarget(in EnemyTarget target) => target.Type == EnemyTargetType.Companion && target.Companion == null;
        /// <summary>
        /// Rejects gnomes that can't be targeted or sit left of the enemy's caveEntrance x. It also
        /// rejects gnomes that are out of range, measured as squared distance so no square root is
        /// needed. Melee enemies then need a valid path position, line-of-sight enemies need a
        /// clear view, and any other behaviour accepts.
        /// </summary>
        public static bool IsCandidate(BaseEnemyBehaviour behaviour, GnomeVitals gnome, float range)
        {
            if (gnome == null || !gnome.CanBeTargeted || behaviour.controller == null) return false;
            Vector3 position = gnome.transform.position;
            if (position.x < behaviour.caveEntrance) return false;
            Vector3 toTarget = position - behaviour.Transform.position;
            if (toTarget.sqrMagnitude > range * range) return false;
            if (behaviour is MeleeBehaviour)
                return behaviour.controller.TryGetValidPathPosition(position, out _);
            return !(behaviour is LineOfSightBehaviour lineOfSight) || lineOfSight.HasLineOfSight(gnome.transform);
        }
        /// <summary>
        /// Scans GnomeVitals.All for the nearest candidate. A strict less-than means that on equal
        /// distances the earlier gnome wins. With no match it returns null and sqrDistance stays
        /// float.MaxValue.
        /// </summary>
        public static GnomeVitals FindClosest(BaseEnemyBehaviour behaviour, float range, out float sqrDistance)
        {
            sqrDistance = float.MaxValue;
            GnomeVitals best = null;
            Vector3 position = behaviour.Transform.position;
            for (int i = 0; i < GnomeVitals.All.Count; i++)
            {
                var gnome = GnomeVitals.All[i];
                if (gnome == null) continue;
                float distance = (gnome.transform.position - position).sqrMagnitude;
                // The distance test comes first, so the pathfinding and raycast work in
                // IsCandidate only runs for gnomes nearer than the best found so far.
                if (distance >= sqrDistance || !IsCandidate(behaviour, gnome, range)) continue;
                sqrDistance = distance;
                best = gnome;
            }
            return best;
        }
        /// <summary>
        /// Player, WallStats, King and Companion are set to null on purpose, so IsGnomeTarget can
        /// recognise this target later.
        /// </summary>
        public static EnemyTarget MakeTarget(BaseEnemyBehaviour behaviour, GnomeVitals gnome)
        {
            var position = gnome.transform.position;
            var target = new EnemyTarget { Type = EnemyTargetType.Companion, Transform = gnome.transform,
                WorldPosition = position, Player = null, WallStats = null, King = null, Companion = null };
            // Moving shooters aim at a point from GetRandomPositionAroundTarget, called with 180f,
            // instead of at the gnome's exact position.
            if (behaviour is MovingShooterBehaviour shooter)
                target.WorldPosition = shooter.GetRandomPositionAroundTarget(position, 180f);
            return target;
        }
        /// <summary>
        /// Drops gnome targets in siege mode, once the gnome becomes untargetable or crosses left
        /// of the cave entrance, or once it leaves LoseAggroRange. LoseAggroRange falls back to 15
        /// units when the enemy has no data asset.
        /// </summary>
        public static bool IsGnomeTargetValid(BaseEnemyBehaviour behaviour)
        {
            if (behaviour.controller == null || behaviour.controller.SiegeMode) return false;
            var gnome = GnomeVitals.Find(behaviour.currentTarget.Transform);
            if (gnome == null || !gnome.CanBeTargeted) return false;
            if (gnome.transform.position.x < behaviour.caveEntrance) return false;
            float range = behaviour.controller.EnemyDataSO != null ? behaviour.controller.EnemyDataSO.LoseAggroRange : 15f;
            var distanceVector = gnome.transform.position - behaviour.Transform.position;
            return distanceVector.sqrMagnitude <= range * range;
        }
        /// <summary>Ataque de um gnome provoca o monstro também fora da área de procura.</summary>
        public static void Provoke(EnemyController enemy, GnomeVitals gnome)
        {
            try
            {
            if (!Enabled || enemy == null || enemy.isDead || gnome == null || enemy.SiegeMode) return;
            var behaviour = enemy.currentEnemyBehaviour;
            if (behaviour == null || behaviour is ExplodeEnemyBehavior) return;
            var type = behaviour.currentTarget.Type;
            // Provocation never replaces a player or companion target, and that includes a gnome
            // the enemy is already chasing.
            if (type == EnemyTargetType.Player || type == EnemyTargetType.Companion) return;
            float range = enemy.EnemyDataSO != null ? enemy.EnemyDataSO.LoseAggroRange : 15f;
            if (!IsCandidate(behaviour, gnome, range)) return;
            behaviour.SetTarget(MakeTarget(behaviour, gnome));
            // Records the time of this target change in lastTargetCheck.
            behaviour.lastTargetCheck = Time.time;
            }
            catch (Exception ex) { PatchLog.Error("provocar monstro", ex); }
        }
    }
    internal static class PatchLog
    {
        /// <summary>
        /// Unscaled time, so pausing or slowing the game doesn't stretch the throttle window.
        /// </summary>
        private static float _nextErrorLog;
        /// <summary>
        /// DeclaredMethod only finds methods declared on that exact type, not inherited ones, so
        /// every combat patch's Prepare turns the patch off when its method isn't declared there.
        /// </summary>
        public static bool Has(Type type, string method)
        {
            if (AccessTools.DeclaredMethod(type, method) != null) return true;
            Plugin.Log.LogWarning("Gnomes: método " + type.Name + "." + method + " não encontrado; patch de combate desativado.");
            return false;
        }
        /// <summary>
        /// Logs at most one error every 10 seconds, and errors in between are dropped. For example,
        /// errors at t=0, 3 and 11 log only at 0 and 11.
        /// </summary>
        public static void Error(string what, Exception ex)
        {
            if (Time.unscaledTime < _nextErrorLog) return;
            _nextErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogError($"Gnomes: erro no patch ({what}): {ex}");
        }
    }
    [HarmonyPatch(typeof(BaseEnemyBehaviour), "IsCurrentTargetValid")]
    internal static class EnemyIsCurrentTargetValidPatch
    {
        private static bool Prepare() => PatchLog.Has(typeof(BaseEnemyBehaviour), "IsCurrentTargetValid");
        /// <summary>
        /// Only gnome targets are judged here; every other target runs the original method. On an
        /// exception the target counts as invalid and the original is skipped.
        /// </summary>
        private static bool Prefix(BaseEnemyBehaviour __instance, ref bool __result)
        {
            try
            {
                if (!EnemyTargeting.IsGnomeTarget(__instance.currentTarget)) return true;
                __result = EnemyTargeting.Enabled && EnemyTargeting.IsGnomeTargetValid(__instance);
                return false;
            }
            catch (Exception ex) { PatchLog.Error("IsCurrentTargetValid", ex); __result = false; return false; }
        }
    }

    [HarmonyPatch(typeof(BaseEnemyBehaviour), "SelectTarget")]
    internal static class EnemySelectTargetPatch
    {
        private static bool Prepare() => PatchLog.Has(typeof(BaseEnemyBehaviour), "SelectTarget");
        /// <summary>
        /// Runs after the game has picked its own target and can replace it with a gnome within
        /// AggroRange.
        /// </summary>
        private static void Postfix(BaseEnemyBehaviour __instance, ref EnemyTarget __result)
        {
            try
            {
            if (!EnemyTargeting.Enabled || GnomeVitals.All.Count == 0) return;
            if (__instance.controller == null || __instance.controller.SiegeMode) return;
            var data = __instance.controller.EnemyDataSO;
            if (data == null) return;
            // A player who last attacked this enemy keeps its aggro, whatever gnomes are near.
            if (__result.Type == EnemyTargetType.Player && __result.Player != null && __result.Player == __instance.lastAttacker) return;
            var gnome = EnemyTargeting.FindClosest(__instance, data.AggroRange, out float sqrDist);
            if (gnome == null) return;
            // An equal distance keeps the original player or companion target. For example, a
            // player 4 units away and a gnome 4 units away give sqrMagnitudes of 16 and 16, and
            // the player stays the target.
            if ((__result.Type == EnemyTargetType.Player || __result.Type == EnemyTargetType.Companion)
                && __result.Transform != null
                && (__result.Transform.position - __instance.Transform.position).sqrMagnitude <= sqrDist) return;
            __result = EnemyTargeting.MakeTarget(__instance, gnome);
            }
            catch (Exception ex) { PatchLog.Error("SelectTarget", ex); }
        }
    }

    [HarmonyPatch(typeof(BaseEnemyBehaviour), "TryTargetClosestPlayerOrCompanion")]
    internal static class EnemyTryTargetClosestPatch
    {
        private static bool Prepare() => PatchLog.Has(typeof(BaseEnemyBehaviour), "TryTargetClosestPlayerOrCompanion");
        /// <summary>
        /// Only fills the gap when the game found no player or companion, leaving the target the
        /// original method chose in all other cases.
        /// </summary>
        private static void Postfix(BaseEnemyBehaviour __instance)
        {
            try
            {
            if (!EnemyTargeting.Enabled || GnomeVitals.All.Count == 0) return;
            if (__instance.controller == null || __instance.controller.SiegeMode) return;
            var type = __instance.currentTarget.Type;
            if (type == EnemyTargetType.Player || type == EnemyTargetType.Companion) return;
            var data = __instance.controller.EnemyDataSO;
            if (data == null) return;
            var gnome = EnemyTargeting.FindClosest(__instance, data.AggroRange, out _);
            if (gnome != null) __instance.SetTarget(EnemyTargeting.MakeTarget(__instance, gnome));
            }
            catch (Exception ex) { PatchLog.Error("TryTargetClosestPlayerOrCompanion", ex); }
        }
    }

    [HarmonyPatch(typeof(BaseEnemyBehaviour), "ExecuteBehaviour")]
    internal static class EnemyExecuteBehaviourPatch
    {
        private static bool Prepare() => PatchLog.Has(typeof(BaseEnemyBehaviour), "ExecuteBehaviour");
        /// <summary>
        /// The IsGnomeTarget check sits outside the try so that ordinary targets return at once.
        /// </summary>
        private static void Prefix(BaseEnemyBehaviour __instance)
        {
            if (!EnemyTargeting.IsGnomeTarget(__instance.currentTarget)) return;
            try
            {
                var transform = __instance.currentTarget.Transform;
                var gnome = transform != null ? GnomeVitals.Find(transform) : null;
                // A gnome target that is still valid lets the behaviour run as normal.
                if (EnemyTargeting.Enabled && gnome != null && gnome.CanBeTargeted) return;
                __instance.lastTargetCheck = Time.time;
                // Otherwise the enemy picks a new target, through the patched SelectTarget, before
                // the original behaviour acts on a stale gnome.
                __instance.SetTarget(__instance.SelectTarget());
            }
            catch (Exception ex) { PatchLog.Error("ExecuteBehaviour", ex); }
        }
    }

    [HarmonyPatch(typeof(LineOfSightBehaviour), "HasLineOfSight")]
    internal static class EnemyLineOfSightPatch
    {
        private static bool Prepare() => PatchLog.Has(typeof(LineOfSightBehaviour), "HasLineOfSight");
        /// <summary>
        /// Only targets that belong to a gnome use this raycast; for any other target the original
        /// method runs.
        /// </summary>
        private static bool Prefix(LineOfSightBehaviour __instance, Transform _TargetTransform, ref bool __result)
        {
            try
            {
            if (_TargetTransform == null || GnomeVitals.All.Count == 0) return true;
            if (GnomeVitals.Find(_TargetTransform) == null) return true;
            // Casts from the bullet spawn when there is one, otherwise from one unit above the
            // enemy's pivot.
            Vector3 origin = __instance.bulletSpawn != null
                ? __instance.bulletSpawn.position
                : __instance.Transform.position + Vector3.up;
            // Aims half a unit above the gnome's pivot instead of at its feet.
            Vector3 toBody = _TargetTransform.position + Vector3.up * 0.5f - origin;
            // The ray never goes past the gnome; when attackStats is set it also stops at the
            // attack range. For example, a gnome 12 units away with attackRange 8 gives a ray of
            // 8.
            float maxDistance = Mathf.Min(__instance.attackStats != null ? __instance.attackStats.attackRange : toBody.magnitude, toBody.magnitude);
            // A hit only counts as a clear view when it lands on the gnome's own hierarchy. When
            // nothing on the mask is hit within the range, the view counts as clear.
            if (Physics.Raycast(origin, toBody.normalized, out var hit, maxDistance, __instance.lineOfSightMask))
                __result = hit.collider != null && hit.collider.transform.IsChildOf(_TargetTransform);
            else __result = true;
            return false;
            }
            catch (Exception ex) { PatchLog.Error("HasLineOfSight", ex); return true; }
        }
    }

    internal static class GnomeProjectileHits
    {
        /// <summary>
        /// A GnomeHurtbox on the collider comes first; otherwise the GnomeVitals on the nearest
        /// parent GnomeEntity is used.
        /// </summary>
        public static GnomeVitals GnomeOf(Collider c)
        {
            if (c == null) return null;
            var hurt = c.GetComponent<GnomeHurtbox>();
            if (hurt != null) return hurt.Vitals;
            var entity = c.GetComponentInParent<GnomeEntity>();
            return entity != null ? entity.GetComponent<GnomeVitals>() : null;
        }
        public static bool IsGnomeCollider(Collider c)
            => c != null && (c.GetComponent<GnomeHurtbox>() != null || c.GetComponentInParent<GnomeEntity>() != null);
    }
    [HarmonyPatch(typeof(PlayerProjectile), "ProcessHit")]
    internal static class PlayerProjectileGnomePatch
    {
        private static bool Prepare() => PatchLog.Has(typeof(PlayerProjectile), "ProcessHit");
        /// <summary>
        /// Returning false for gnome colliders skips ProcessHit, so this projectile flies through
        /// gnomes. If the check throws, the original runs.
        /// </summary>
        private static bool Prefix(Collider _Other)
        {
            try { return !GnomeProjectileHits.IsGnomeCollider(_Other); }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(PlayerFireProjectile), "ProcessHit")]
    internal static class PlayerFireProjectileGnomePatch
    {
        private static bool Prepare() => PatchLog.Has(typeof(PlayerFireProjectile), "ProcessHit");
        /// <summary>
        /// Same pass-through rule as PlayerProjectile, for fire projectiles.
        /// </summary>
        private static bool Prefix(Collider _Other)
        {
            try { return !GnomeProjectileHits.IsGnomeCollider(_Other); }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(HealingProjectile), "ProcessHit")]
    internal static class HealingProjectileGnomePatch
    {
        private static bool Prepare() => PatchLog.Has(typeof(HealingProjectile), "ProcessHit");
        /// <summary>
        /// Same pass-through rule for healing projectiles, so they don't act on gnomes.
        /// </summary>
        private static bool Prefix(Collider _Other)
        {
            try { return !GnomeProjectileHits.IsGnomeCollider(_Other); }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(ArchedProjectile), "ProcessHit")]
    internal static class ArchedProjectileGnomePatch
    {
        private static bool Prepare() => PatchLog.Has(typeof(ArchedProjectile), "ProcessHit");
        /// <summary>
        /// Gnome hits never reach the original ProcessHit. On the server, damage is applied here
        /// instead, and other colliders are left to the game.
        /// </summary>
        private static bool Prefix(ArchedProjectile __instance, Collider _Other)
        {
            try
            {
                if (!GnomeProjectileHits.IsGnomeCollider(_Other)) return true;
                // Clients and projectiles that have already exploded ignore gnome hits without
                // applying damage.
                if (!NetworkServer.active || __instance.HasExploded) return false;
                var gnome = GnomeProjectileHits.GnomeOf(_Other);
                // Only physical damage reaches gnomes, and AlreadyHit stops one projectile from
                // damaging the same gnome twice.
                if (gnome != null && __instance.DamageType == DamageType.Physical
                    && !__instance.AlreadyHit.Contains(gnome) && gnome.CanBeDamaged)
                {
                    __instance.AlreadyHit.Add(gnome);
                    gnome.ServerApplyDamage(__instance.Damage, __instance.WeaponType, __instance.SpawnerIdentity);
                }
                return false;
            }
            catch (Exception ex) { PatchLog.Error("ArchedProjectile", ex); return true; }
        }
    }

    /// <summary>O nível da fada vira dificuldade do jogo.</summary>
    internal static class FairyDifficulty
    {
        /// <summary>
        /// Tags the modifier so Set can remove exactly the ones it added.
        /// </summary>
        public const string Source = "GNOMES_FAIRY_LEVEL";
        /// <summary>
        /// The manager that currently holds the fairy modifier, or null when none is applied.
        /// </summary>
        private static DifficultyManager _manager;
        private static int _percent;
        public static void Sync()
        {
            if (!NetworkServer.active) return;
            try
            {
                // Unity's == is also true for a destroyed manager, so this clears a cached manager
                // that no longer exists together with its percent.
                if (_manager == null) { _manager = null; _percent = 0; }
                var dm = DifficultyManager.Instance;
                if (dm == null) return;
                var director = GnomeDirector.Instance;
                // Outside a match the bonus is 0, which takes the modifier off.
                int pct = director != null && director.InMatch ? Math.Max(0, FairyLevel.MonsterBonusPercent) : 0;
                // A new DifficultyManager instance gets the modifier removed from the old one
                // first.
                if (_manager != null && _manager != dm) Set(_manager, 0);
                // Skips any work when nothing changed. For example, 25% already applied to dm
                // returns here, but 25% cached on a replaced manager goes through to Set.
                if (pct == _percent && (pct == 0 || _manager == dm)) return;
                Set(dm, pct);
            }
            catch (Exception ex) { KingShield.LogError("dificuldade do jogo pelo nível da fada", ex); }
        }
        /// <summary>
        /// The state is cleared even if removing the modifier throws.
        /// </summary>
        public static void Reset()
        {
            try { if (_manager != null && NetworkServer.active) Set(_manager, 0); }
            catch (Exception ex) { KingShield.LogError("dificuldade da fada no fim da partida", ex); }
            _manager = null; _percent = 0;
        }
        private static void Set(DifficultyManager dm, int percent)
        {
            var stat = dm.difficultyMultiplierStat;
            if (stat == null) return;
            float before = dm.GetDifficulty();
            // Every modifier with this source is removed first, so repeated calls replace the
            // bonus instead of stacking it.
            bool removed = stat.RemoveAllModifiersFromSource(Source);
            // The percent becomes a Factor modifier, so 25 becomes 0.25.
            if (percent > 0) dm.AddDifficultyModifier(percent / 100f, StatModType.Factor, Source);
            else if (removed) { dm.NetworksyncMultiplierStat = stat.Value; dm.Recalculate(); }
            _manager = percent > 0 ? dm : null; _percent = percent;
            if (percent > 0 || removed)
                Plugin.Log.LogInfo(percent > 0
                    ? $"Gnomes: fada no nível {FairyLevel.Level}: dificuldade do jogo +{percent}% ({before:0.##}x → {dm.GetDifficulty():0.##}x)."
                    : $"Gnomes: a dificuldade da fada saiu ({before:0.##}x → {dm.GetDifficulty():0.##}x).");
        }
    }

    /// <summary>Nível da fada: cada monstro morto na partida dá 5 XP; o nível vai até 99.</summary>
    internal static class FairyLevel
    {
        /// <summary>
        /// Kills in this match, used only in the level-up log.
        /// </summary>
        private static int _kills;
        public static int Level { get; private set; }
        public static int Xp { get; private set; }
        /// <summary>
        /// XP needed to leave the current level, and 0 at the level cap of 99.
        /// </summary>
        public static int XpNext => Level < 99 ? GnomeWorker.XpForLevel(Level) : 0;

        public static int MonsterBonusPercent => BonusPercentAt(Level);
        /// <summary>
        /// The King's shield percent equals the fairy level, so level 40 gives 40%.
        /// </summary>
        public static int ShieldPercent => Level;

        /// <summary>A cada 30 níveis a dificuldade do jogo sobe 25%.</summary>
        public static int BonusPercentAt(int level)
            => 25 * (Mathf.Clamp(level, 0, 99) / 30);

        public static void Reset(bool matchStart)
        {
            // A debug start level only applies at match start, and negative values mean none is
            // set.
            int debugStart = matchStart ? Plugin.DebugFairyStartLevel : -1;
            // Outside a match start the level is 0; otherwise it is the clamped debug level, or
            // level 1 when no debug level is set.
            Level = !matchStart ? 0
                : debugStart >= 0 ? Mathf.Clamp(debugStart, 0, 99)
                : Mathf.Clamp(1, 0, 99);
            Xp = 0; _kills = 0;
            if (Level > 0) Plugin.Log.LogInfo($"Gnomes: fada começa a partida no nível {Level}: escudo do Rei {ShieldPercent}%, dificuldade do jogo +{MonsterBonusPercent}%.");
        }

        /// <summary>
        /// Kills only count while the director reports a match.
        /// </summary>
        public static void OnEnemyKilled(EnemyController enemy)
        {
            var director = GnomeDirector.Instance;
            if (director == null || !director.InMatch) return;
            _kills++;
            if (Level >= 99) return;
            int before = Level;
            Xp += 5;
            // A loop because one kill can pay for several levels. For example, if XpForLevel gave
            // 3 for two levels in a row, Xp 1 + 5 = 6 would rise two levels and leave 0.
            while (Level < 99)
            {
                int next = GnomeWorker.XpForLevel(Level);
                if (Xp < next) break;
                Xp -= next;
                Level++;
                OnLevelUp(Level);
            }
            // XP is cleared at the cap so leftovers don't show.
            if (Level >= 99) Xp = 0;
            // Team state is broadcast and difficulty is synced once per kill, not once per level
            // gained.
            if (Level != before) { director.BroadcastTeamSoon(); FairyDifficulty.Sync(); }
        }

        private static void OnLevelUp(int level)
        {
            int bonus = BonusPercentAt(level);
            Plugin.Log.LogInfo($"Gnomes: fada no nível {level} ({_kills} monstros nesta partida): escudo do Rei {level}%" + (bonus > 0 ? $", dificuldade do jogo +{bonus}%." : "."));
            // Players are only notified when a 30-level threshold is crossed. For example, level
            // 30 compares 25 with 0 and reports "went up 25%", while level 60 compares 50 with 25
            // and reports "another 25%".
            int previous = BonusPercentAt(level - 1);
            if (bonus > previous)
                GnomeNet.NotifyAll(previous > 0
                    ? $"A fada chegou ao nível {level}. A dificuldade do jogo subiu mais {bonus - previous}%."
                    : $"A fada chegou ao nível {level}. A dificuldade do jogo subiu {bonus - previous}%.",
                    previous > 0 ? $"The fairy reached level {level}. Game difficulty went up another {bonus - previous}%."
                                 : $"The fairy reached level {level}. Game difficulty went up {bonus - previous}%.",
                    NoticeStyle.Legendary, null);
        }
    }
}
