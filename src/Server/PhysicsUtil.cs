/*
 * Decides whether a collider counts as wall or floor for the gnomes and caches each answer by
 * collider instance ID. IsSolid drives the per-frame bookkeeping. That bookkeeping expires the
 * cache and, at most once per second, rebuilds a table of the layers the local player's
 * CharacterController collides with. Colliders the player passes through are then treated as open.
 * IsBlocked, CapsuleFits and IsClearBothWays run Unity physics queries and filter the results
 * through IsSolid.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Gnomes.Server
{
    // Decide o que conta como parede/chão para os gnomos: colliders sólidos que
    // não são itens, jogadores, monstros ou gnomos, e que o jogador também não
    // atravessa.
    internal static class PhysicsUtil
    {
        /// <summary>
        /// Shared non-alloc buffers; a query only sees the first 16 results, and each result must
        /// be read before the next query reuses the buffer.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[16];
        private static readonly Collider[] Overlaps = new Collider[16];
        /// <summary>
        /// Cleared every 5 s, past 8192 entries, and whenever the layer table changes or fails, so
        /// cached answers never outlive the table they used.
        /// </summary>
        private static readonly Dictionary<int, bool> SolidByCollider = new Dictionary<int, bool>();
        private static readonly bool[] PlayerCollidesWithLayer = new bool[32];
        /// <summary>
        /// Scratch table built on each refresh and compared with PlayerCollidesWithLayer before it
        /// is copied over.
        /// </summary>
        private static readonly bool[] NewTable = new bool[32];
        private static int _playerLayer = -1;
        private static int _terrainLayer = -1;
        private static int _lastCheckFrame = -1;
        private static float _solidCacheClearAt;
        private static bool _layerTableValid;
        private static int _playerControllerId;
        private static float _nextPlayerCheck;
        /// <summary>
        /// -1 marks that the warning about the player not colliding with terrain was already given.
        /// </summary>
        private static int _loggedTableHash;
        private static bool _errorLogged;

        private static void PerFrame()
        {
            int frame = Time.frameCount;
            // IsSolid may be called many times per frame; the bookkeeping runs on the first call
            // only.
            if (frame == _lastCheckFrame)
            {
                return;
            }
            _lastCheckFrame = frame;

            float now = Time.time;
            if (now >= _solidCacheClearAt || SolidByCollider.Count > 8192)
            {
                SolidByCollider.Clear();
                _solidCacheClearAt = now + 5f;
            }

            if (Time.unscaledTime < _nextPlayerCheck)
            {
                return;
            }
            _nextPlayerCheck = Time.unscaledTime + 1f;
            try
            {
                RefreshPlayerLayers();
            }
            catch (Exception ex)
            {
                // Without a valid table, IsSolid falls back to the component checks alone. The
                // warning is logged once, since _errorLogged is never cleared.
                if (_layerTableValid)
                {
                    SolidByCollider.Clear();
                }
                _layerTableValid = false;
                if (!_errorLogged)
                {
                    _errorLogged = true;
                    Plugin.Log.LogWarning(
                        "Gnomes: erro ao ler a camada de colisão do jogador (os gnomos tratam todos os colliders como sólidos): " +
                        ex.Message);
                }
            }
        }

        private static CharacterController FindPlayerController()
        {
            // Prefers the game's local player and otherwise uses the first usable entry in
            // LocalPlayers.
            FirstPersonController local = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
            if (local != null && local.Controller != null)
            {
                return local.Controller;
            }
            foreach (FirstPersonController player in FirstPersonController.LocalPlayers)
            {
                if (player != null && player.Controller != null)
                {
                    return player.Controller;
                }
            }
            return null;
        }

        private static void RefreshPlayerLayers()
        {
            CharacterController controller = FindPlayerController();
            if (controller == null)
            {
                // With no player found, the previous table and its validity are kept.
                return;
            }

            int layer = controller.gameObject.layer;
            int include = controller.includeLayers.value;
            int exclude = controller.excludeLayers.value;
            for (int i = 0; i < 32; i++)
            {
                // Starts from the physics collision matrix. The controller's includeLayers forces
                // a layer on and its excludeLayers forces it off, and exclude wins because it is
                // applied last.
                bool collides = !Physics.GetIgnoreLayerCollision(layer, i);
                if (((include >> i) & 1) != 0)
                {
                    collides = true;
                }
                if (((exclude >> i) & 1) != 0)
                {
                    collides = false;
                }
                NewTable[i] = collides;
            }

            if (_terrainLayer < 0)
            {
                // NameToLayer returns -1 when the layer does not exist; the lookup is then retried
                // on each refresh.
                _terrainLayer = LayerMask.NameToLayer("DiggableTerrain");
            }

            // Uma tabela em que o jogador não pisa no terreno não serve.
            bool sane = NewTable[0] && (_terrainLayer < 0 || NewTable[_terrainLayer]);
            int controllerId = controller.GetInstanceID();
            bool changed = !_layerTableValid || !sane || layer != _playerLayer ||
                controllerId != _playerControllerId;
            if (!changed)
            {
                for (int i = 0; i < 32; i++)
                {
                    if (NewTable[i] != PlayerCollidesWithLayer[i])
                    {
                        changed = true;
                        break;
                    }
                }
            }
            // Stored even when nothing else changed, so the next refresh compares against this
            // controller.
            _playerControllerId = controllerId;
            if (!changed)
            {
                return;
            }

            SolidByCollider.Clear();
            if (!sane)
            {
                // Warns once per transition into the rejected state, not on every refresh.
                if (_layerTableValid || _loggedTableHash != -1)
                {
                    Plugin.Log.LogWarning("Gnomes: o jogador (camada " + LayerName(layer) +
                        ") não colide com o terreno; os gnomos tratam todos os colliders como sólidos.");
                }
                _layerTableValid = false;
                _loggedTableHash = -1;
                return;
            }

            Array.Copy(NewTable, PlayerCollidesWithLayer, 32);
            _playerLayer = layer;
            _layerTableValid = true;

            if (Plugin.VerboseLog)
            {
                // Used only to avoid logging the same table twice. Example: layer 8 with
                // pass-through layers 2 and 9 gives 8×31+3 = 251, then 251×31+10 = 7791.
                int hash = layer;
                for (int i = 0; i < 32; i++)
                {
                    if (!PlayerCollidesWithLayer[i])
                    {
                        hash = hash * 31 + i + 1;
                    }
                }
                if (hash != _loggedTableHash)
                {
                    _loggedTableHash = hash;
                    StringBuilder passes = new StringBuilder();
                    for (int i = 0; i < 32; i++)
                    {
                        if (PlayerCollidesWithLayer[i])
                        {
                            continue;
                        }
                        if (passes.Length > 0)
                        {
                            passes.Append(", ");
                        }
                        string name = LayerMask.LayerToName(i);
                        passes.Append(string.IsNullOrEmpty(name) ? "#" + i : name + " (" + i + ")");
                    }
                    Plugin.Log.LogInfo("Gnomes: camada do jogador = " + LayerName(layer) + " (" + layer +
                        "); camadas que o jogador atravessa (não contam como parede/chão para os gnomos): " +
                        (passes.Length > 0 ? passes.ToString() : "nenhuma") + ".");
                }
            }
        }

        public static string LayerName(int layer)
        {
            string name = layer >= 0 && layer < 32 ? LayerMask.LayerToName(layer) : null;
            return !string.IsNullOrEmpty(name) ? name : "#" + layer;
        }

        public static bool IsSolid(Collider c, Transform ignoreRoot = null)
        {
            if (c == null || c.isTrigger)
            {
                return false;
            }
            Transform t = c.transform;
            // Checked before the cache, because a cache entry is per collider and does not depend
            // on ignoreRoot.
            if (ignoreRoot != null && (t == ignoreRoot || t.IsChildOf(ignoreRoot)))
            {
                return false;
            }

            PerFrame();
            int id = c.GetInstanceID();
            bool solid;
            if (SolidByCollider.TryGetValue(id, out solid))
            {
                return solid;
            }

            // Items, players, enemies and gnomes are never walls, whatever their layer.
            solid = c.GetComponentInParent<PickableItem>() == null &&
                c.GetComponentInParent<FirstPersonController>() == null &&
                c.GetComponentInParent<EnemyController>() == null &&
                c.GetComponentInParent<Gnomes.World.GnomeEntity>() == null;
            // Only consulted while the table is valid; this guarantees _playerLayer has been set.
            if (solid && _layerTableValid && !CollidesWithPlayer(c))
            {
                solid = false;
            }
            SolidByCollider[id] = solid;
            return solid;
        }

        private static bool CollidesWithPlayer(Collider c)
        {
            // Terrain always counts, even when the table would say otherwise.
            if (c is TerrainCollider)
            {
                return true;
            }
            int layer = c.gameObject.layer;
            if (layer == _terrainLayer)
            {
                return true;
            }
            bool collides = PlayerCollidesWithLayer[layer & 31];
            int playerBit = 1 << (_playerLayer & 31);
            // A collider's own include and exclude masks, checked against the player's layer bit,
            // override the table; exclude wins.
            if ((c.includeLayers.value & playerBit) != 0)
            {
                collides = true;
            }
            if ((c.excludeLayers.value & playerBit) != 0)
            {
                collides = false;
            }
            return collides;
        }

        public static bool IsBlocked(Vector3 from, Vector3 to, Transform ignoreRoot = null)
        {
            Vector3 dir = to - from;
            float dist = dir.magnitude;
            // Points closer than 0.01 m count as clear.
            if (dist < 0.01f)
            {
                return false;
            }
            dir /= dist;
            int count = Physics.RaycastNonAlloc(from, dir, Hits, dist, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                // Hits within the last 0.35 m before the target are ignored, so a surface at the
                // destination does not block it. Example: for dist 5, a hit at 4.8 is ignored and
                // a hit at 4.6 blocks.
                if (Hits[i].distance < dist - 0.35f && IsSolid(Hits[i].collider, ignoreRoot))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool CapsuleFits(Vector3 ground, float radius, float bottom, float top, Transform ignoreRoot = null)
        {
            // Example: radius 0.3, bottom 0.2 and top 1.8 put the sphere centres at 0.5 and 1.5
            // above ground, so the capsule spans 0.2 to 1.8.
            Vector3 low = ground + Vector3.up * (bottom + radius);
            // When top - radius is below bottom + radius, both centres coincide and the shape is a
            // sphere, which can reach past top.
            Vector3 high = ground + Vector3.up * Mathf.Max(bottom + radius, top - radius);
            int count = Physics.OverlapCapsuleNonAlloc(low, high, radius, Overlaps, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                if (IsSolid(Overlaps[i], ignoreRoot))
                {
                    return false;
                }
            }
            return true;
        }

        public static bool IsClearBothWays(Vector3 a, Vector3 b, Transform ignoreRoot = null)
        {
            // Unity raycasts do not report a collider that contains the ray's origin, so both
            // directions are tested.
            return !IsBlocked(a, b, ignoreRoot) && !IsBlocked(b, a, ignoreRoot);
        }
    }
}
