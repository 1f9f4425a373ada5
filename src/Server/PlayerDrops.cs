using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Gnomes.Server
{
    // Marca os itens que o jogador solta ou joga pelos comandos dele, para que
    // não contem como coleta dos gnomos. A marcação segue a pilha quando ela se
    // funde com outra.
    internal static class PlayerDrops
    {
        // Intervalo entre as limpezas das pilhas que já sumiram.
        private const float PruneSeconds = 10f;

        // netId -> unidades marcadas.
        private static readonly Dictionary<uint, int> Units =
            new Dictionary<uint, int>();
        /// <summary>
        /// Scratch list for Tick, because entries cannot be removed from Units while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<uint> Gone = new List<uint>();
        private static bool _tracking;
        /// <summary>
        /// A counter rather than a flag, so nested player commands are handled. It never goes below
        /// 0.
        /// </summary>
        private static int _dropDepth;
        private static float _nextPrune;
        private static float _nextErrorLog;

        public static void Reset(bool tracking)
        {
            Units.Clear();
            _tracking = tracking;
            _dropDepth = 0;
            _nextPrune = 0f;
        }

        /// <summary>
        /// Runs at most every 10 s of real time and does nothing while no pile is marked.
        /// </summary>
        public static void Tick()
        {
            if (Units.Count == 0 || UnityEngine.Time.unscaledTime < _nextPrune)
            {
                return;
            }
            _nextPrune = UnityEngine.Time.unscaledTime + PruneSeconds;
            Gone.Clear();
            // Esquece as pilhas que não existem mais no servidor.
            foreach (KeyValuePair<uint, int> pair in Units)
            {
                // A netId missing from the server's spawned set means the pile is gone.
                if (!Mirror.NetworkServer.spawned.ContainsKey(pair.Key))
                {
                    Gone.Add(pair.Key);
                }
            }
            for (int i = 0; i < Gone.Count; i++)
            {
                Units.Remove(Gone[i]);
            }
        }

        // Devolve as unidades marcadas da pilha e a esquece.
        public static int Take(uint netId)
        {
            int units;
            // netId 0 is never stored, so it always gives 0. Taking removes the entry, so the same
            // units cannot be counted twice.
            if (netId == 0 || !Units.TryGetValue(netId, out units))
            {
                return 0;
            }
            Units.Remove(netId);
            return UnityEngine.Mathf.Max(0, units);
        }

        internal static void BeginPlayerDrop()
        {
            _dropDepth++;
        }

        internal static void EndPlayerDrop()
        {
            // An unmatched End cannot push the depth below 0.
            _dropDepth = UnityEngine.Mathf.Max(0, _dropDepth - 1);
        }

        // Pilha criada durante um comando do jogador.
        internal static void OnSpawned(PickableItem item)
        {
            // Only piles created inside a player command are marked, and only on the server with
            // tracking on.
            if (_dropDepth <= 0 || !_tracking || item == null || !Mirror.NetworkServer.active)
            {
                return;
            }
            uint netId = item.netId;
            if (netId != 0)
            {
                // A pile that reports no items still counts as one unit.
                Units[netId] = UnityEngine.Mathf.Max(1, item.GetItemCount());
            }
        }

        internal static void OnMerge(PickableItem target, PickableItem other)
        {
            // Every Merge call lands here. Only a merge aimed at this target moves the mark.
            if (Units.Count == 0 || target == null || other == null ||
                other.mergeTarget != target)
            {
                return;
            }
            uint sourceId = other.netId;
            uint targetId = target.netId;
            int units;
            // Unmarked sources, zero ids and a pile merging with itself change nothing.
            if (sourceId == 0 || targetId == 0 || sourceId == targetId ||
                !Units.TryGetValue(sourceId, out units))
            {
                return;
            }
            Units.Remove(sourceId);
            if (units > 0)
            {
                int targetUnits;
                // Adds to any units the target already carries: 3 marked units merging into 2
                // gives 5.
                Units[targetId] =
                    Units.TryGetValue(targetId, out targetUnits) ? targetUnits + units : units;
            }
        }

        internal static void LogError(string what, System.Exception ex)
        {
            if (UnityEngine.Time.unscaledTime < _nextErrorLog)
            {
                return;
            }
            _nextErrorLog = UnityEngine.Time.unscaledTime + 10f;
            Plugin.Log.LogError("Gnomes: erro ao marcar item solto por jogador (" + what + "): " + ex);
        }
    }

    // Comandos do jogador que soltam ou jogam itens. Os nomes gerados pela rede
    // são buscados pelo começo, e há aviso se algum não for achado.
    [HarmonyPatch]
    internal static class PlayerDropCommandPatch
    {
        private static readonly string[] Names =
        {
            "UserCode_CmdReleaseItem",
            "UserCode_CmdThrowEquipment"
        };

        private static System.Collections.Generic.List<System.Reflection.MethodBase> Targets()
        {
            var methods = new System.Collections.Generic.List<System.Reflection.MethodBase>(Names.Length);
            foreach (System.Reflection.MethodInfo m in AccessTools.GetDeclaredMethods(typeof(FirstPersonController)))
            {
                foreach (string name in Names)
                {
                    // Generated names carry extra text after these prefixes. The break keeps a
                    // method from being added twice.
                    if (m.Name.StartsWith(name, System.StringComparison.Ordinal))
                    {
                        methods.Add(m);
                        break;
                    }
                }
            }
            return methods;
        }

        private static bool Prepare()
        {
            int count = Targets().Count;
            if (count < Names.Length)
            {
                Plugin.Log.LogWarning(
                    "Gnomes: comandos de soltar/jogar item do jogador mudaram (" + count +
                    "/" + Names.Length + " achados); minério solto por jogador pode " +
                    "voltar a dar XP a Tarsda.");
            }
            // The patch applies as long as at least one command was found.
            return count > 0;
        }

        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            return Targets();
        }

        private static void Prefix()
        {
            PlayerDrops.BeginPlayerDrop();
        }

        private static System.Exception Finalizer(System.Exception __exception)
        {
            // The finalizer runs even when the command throws, so the depth always drops back. The
            // exception is returned unchanged.
            PlayerDrops.EndPlayerDrop();
            return __exception;
        }
    }

    // Cada item criado no mundo passa por aqui; só os criados durante um
    // comando do jogador são marcados.
    [HarmonyPatch(typeof(ItemManager), nameof(ItemManager.ServerInstantiatePickableItem))]
    internal static class PlayerDropSpawnPatch
    {
        private static void Postfix(PickableItem __result)
        {
            try
            {
                // Errors are logged and never stop the item from being created.
                PlayerDrops.OnSpawned(__result);
            }
            catch (System.Exception ex)
            {
                PlayerDrops.LogError("item criado", ex);
            }
        }
    }

    // Quando uma pilha marcada se funde com outra, a marcação passa para a
    // pilha que fica.
    [HarmonyPatch(typeof(PickableItem), nameof(PickableItem.Merge))]
    internal static class PlayerDropMergePatch
    {
        private static void Postfix(PickableItem __instance, PickableItem _Other)
        {
            try
            {
                PlayerDrops.OnMerge(__instance, _Other);
            }
            catch (System.Exception ex)
            {
                PlayerDrops.LogError("fusão de pilhas", ex);
            }
        }
    }
}
