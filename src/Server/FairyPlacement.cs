using System.Collections.Generic;
using Gnomes.World;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace Gnomes.Server;

/// <summary>
/// Onde nasce a casa da fada. Três modos, nesta ordem:
/// <para>
/// 1 - <see cref="FixedSpots"/>: lugar fixo de um mapa, escolhido a dedo no editor.
/// </para>
/// <para>
/// 2 - Automático: varre o corredor entre a caverna inicial e a parede em busca de um ponto
///     plano, desimpedido, longe de outros interativos e com caminho pelo navmesh da frente da
///     casa até a caverna inicial.
/// </para>
/// <para>
/// 3 - Desamparo: perto do Rei, sem garantia do navmesh.
/// </para>
/// </summary>
internal static class FairyPlacement
{
    private const float MinCorridorDistance = 10f;
    private const float MinNpcDistance = 7f;

    /// <summary>Meia-caixa de desimpedimento ao redor da casa.</summary>
    private static readonly Vector3 ClearHalfExtents = new Vector3(1.8f, 2.4f, 1.8f);

    /// <summary>Frente da casa, no espaço local dela.</summary>
    public static Vector3 HomeFrontLocal = new Vector3(0f, 0f, -3.3f);
    /// <summary>Estoque, no espaço local da casa.</summary>
    public static Vector3 StashLocal = new Vector3(1.8f, 0f, -2.66f);
    /// <summary>Onde a fada aparece quando é invocada, no espaço local da casa.</summary>
    public static Vector3 SummonLocal = new Vector3(-0.5f, 0f, -2.1f);

    /// <summary>Casas fixadas a dedo por mapa: posição (X, Z) e giro em graus.</summary>
    private static readonly Dictionary<string, (float X, float Z, float Yaw)> FixedSpots = new()
    {
        ["MAP_001"] = (69.4f, 155.8f, 270f),
        ["MAP_002"] = (71.4f, 157f, 311f),
    };

    /// <summary>
    /// This buffer is shared by IsClear and IsStashClear. Each query reports at most 32 colliders,
    /// and any beyond that are not seen.
    /// </summary>
    private static readonly Collider[] Overlaps = new Collider[32];

    /// <summary>Cena atual como chave.</summary>
    public static string MapKey => SceneManager.GetActiveScene().name;

    /// <summary>Onde nasce a casa da fada e como isso foi escolhido (para o log de depuração).</summary>
    public static bool Find(LevelManager lm, out Vector3 position, out Quaternion rotation, out string source)
    {
        if (TryFixed(out position, out rotation))
        {
            source = $"lugar fixo do {MapKey}";
            // The stash check here only warns. The fixed spot is used either way.
            if (Plugin.VerboseLog && !IsStashClear(position, rotation))
                Plugin.Log.LogWarning($"Gnomes: o baú de cogumelo encosta em algo sólido no lugar fixo do {MapKey} (pegada de 1,4 m, chapéu abrindo para trás): confira no jogo.");
            return true;
        }

        if (TryAuto(lm, out position, out rotation)) { source = "automático"; return true; }

        // Desamparo: perto do Rei, no deslocamento configurado.
        var king = lm.King.transform.position;
        position = king + new Vector3(Plugin.HomeOffsetX, 0f, Plugin.HomeOffsetZ);
        if (NavMesh.SamplePosition(position, out var nav, 8f, NavMesh.AllAreas)) position = nav.position;
        var back = king - position;
        back.y = 0f;
        // The front faces the King. If the offset puts the spot on top of him, the rotation is
        // identity.
        rotation = back.sqrMagnitude > 0.01f ? Quaternion.LookRotation(-back.normalized) : Quaternion.identity;
        source = "perto do Rei (nenhum lugar livre encontrado)";
        // This returns false even though it still gives a usable position.
        return false;
    }

    private static bool TryFixed(out Vector3 position, out Quaternion rotation)
    {
        position = Vector3.zero;
        rotation = Quaternion.identity;
        if (!FixedSpots.TryGetValue(MapKey, out var spot)) return false;

        // The ray starts at y = 50 and reaches down to y = -50. If both the navmesh sample and the
        // ray miss, the spot keeps y = 50.
        position = new Vector3(spot.X, 50f, spot.Z);
        if (NavMesh.SamplePosition(new Vector3(spot.X, 8f, spot.Z), out var nav, 30f, NavMesh.AllAreas))
        {
            position = nav.position;
        }
        else if (Physics.Raycast(position, Vector3.down, out var hit, 100f))
        {
            position = hit.point;
        }
        rotation = Quaternion.Euler(0f, spot.Yaw, 0f);
        return true;
    }

    private static bool TryAuto(LevelManager lm, out Vector3 position, out Quaternion rotation)
    {
        position = Vector3.zero;
        rotation = Quaternion.identity;

        var gen = DiggingManager.Instance ? DiggingManager.Instance.CaveLevelGenerator : null;
        if (!gen) return false;

        var cave = gen.StartingCavePosition;
        var king = lm.King.transform.position;
        // With no wall, the corridor is assumed to run 35 m along +X from the cave.
        var wall = lm.Wall ? lm.Wall.transform.position : cave + Vector3.right * 35f;
        bool caveHasNavmesh = NavMesh.SamplePosition(cave, out var navCave, 6f, NavMesh.AllAreas);

        var interactables = CollectInteractables();

        // Grade de 1,5 m no corredor entre a caverna inicial e a parede.
        float minX = cave.x + 5f, maxX = Mathf.Max(minX + 12f, wall.x - 6f);
        float midZ = (cave.z + wall.z) * 0.5f;
        const float span = 1.5f;
        var candidates = new List<Candidate>();
        for (float x = minX; x <= maxX; x += span)
        {
            // This covers 68 m across the corridor centre, 46 rows at 1.5 m spacing.
            for (float z = midZ - 34f; z <= midZ + 34f; z += span)
            {
                // Sampling happens at the King's height with a 3 m radius, so only navmesh near
                // his level is found.
                if (!NavMesh.SamplePosition(new Vector3(x, king.y, z), out var hit, 3f, NavMesh.AllAreas)) continue;

                var pos = hit.position;
                // The sample must land within 0.75 m of the grid point in the plane. A snap
                // further than that moved to another surface.
                if (FlatDistance(pos, new Vector3(x, pos.y, z)) > 0.75f) continue; // navmesh de outro andar

                var corridorPoint = ClosestOnSegmentXZ(pos, cave, wall);
                var corridorDist = FlatDistance(pos, corridorPoint);
                if (corridorDist < MinCorridorDistance || FlatDistance(pos, king) < 8f) continue;
                bool crowded = false;
                foreach (var other in interactables)
                {
                    if (FlatDistance(pos, other) < MinNpcDistance) { crowded = true; break; }
                }
                if (crowded) continue;

                // Lower is better: the distance to the cave, plus 1.5 per metre beyond 12 m off
                // the corridor. For example, 20 m from the cave and 16 m off the corridor gives 20
                // + 4 × 1.5 = 26.
                float score = FlatDistance(pos, cave)
                    + Mathf.Max(0f, corridorDist - 12f) * 1.5f;
                candidates.Add(new Candidate { Pos = pos, Score = score, CorridorPoint = corridorPoint });
            }
        }

        // No máximo 250 testes, dos melhores para os piores.
        candidates.Sort((a, b) => a.Score.CompareTo(b.Score));
        int tested = 0;
        foreach (var candidate in candidates)
        {
            // Only the 250 best-scoring spots get the costly physics and path checks.
            if (++tested > 250) break;

            // The house's local -Z front, where HomeFrontLocal sits, faces the corridor. back
            // points from the spot to its corridor point, and the house looks the opposite way.
            var back = candidate.CorridorPoint - candidate.Pos;
            back.y = 0f;
            var rot = back.sqrMagnitude > 0.01f ? Quaternion.LookRotation(-back.normalized) : Quaternion.identity;

            if (!IsFlatAndWalkable(candidate.Pos, rot) || !IsClear(candidate.Pos, rot) || !IsStashClear(candidate.Pos, rot)) continue;

            // Da frente da casa até a caverna inicial pelo navmesh, caminho completo.
            if (caveHasNavmesh)
            {
                var front = candidate.Pos + rot * HomeFrontLocal;
                var path = new NavMeshPath();
                if (!NavMesh.SamplePosition(front, out var frontHit, 1.5f, NavMesh.AllAreas)
                    || !NavMesh.CalculatePath(frontHit.position, navCave.position, NavMesh.AllAreas, path)
                    || path.status != NavMeshPathStatus.PathComplete)
                    continue;
            }

            position = candidate.Pos;
            rotation = rot;
            return true;
        }

        return false;
    }

    /// <summary>Cantos da casa, frente, estoque e invocação sobre o navmesh, na altura do centro.</summary>
    private static bool IsFlatAndWalkable(Vector3 center, Quaternion rot)
    {
        foreach (var local in new[] { new Vector3(-2.6f, 0f, -2.3f), new Vector3(2.6f, 0f, -2.3f),
            new Vector3(-2.6f, 0f, 2.3f), new Vector3(2.6f, 0f, 2.3f), HomeFrontLocal, StashLocal, SummonLocal })
        {
            var p = center + rot * local;
            if (!NavMesh.SamplePosition(p, out var hit, 1.2f, NavMesh.AllAreas)) return false;
            // Every sampled point must be within 0.7 m of the centre's height and 0.6 m of its
            // target in the plane.
            if (Mathf.Abs(hit.position.y - center.y) > 0.7f || FlatDistance(hit.position, p) > 0.6f) return false;
        }
        return true;
    }

    /// <summary>Nenhum colisor sólido na caixa da casa, erguida 0,5 m acima do chão.</summary>
    private static bool IsClear(Vector3 center, Quaternion rot)
    {
        // The box is raised by its half height plus 0.5, so it spans 0.5 m to 5.3 m above the
        // centre. Low ground bumps therefore never block the house.
        var cnt = Physics.OverlapBoxNonAlloc(center + Vector3.up * (ClearHalfExtents.y + 0.5f), ClearHalfExtents, Overlaps,
            rot, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < cnt; i++) if (PhysicsUtil.IsSolid(Overlaps[i], null)) return false;
        return true;
    }

    /// <summary>Nenhum colisor sólido na caixa do baú de cogumelo, assentado no navmesh.</summary>
    private static bool IsStashClear(Vector3 center, Quaternion rot)
    {
        var anchor = center + rot * StashLocal;
        if (NavMesh.SamplePosition(anchor, out var navAnchor, 1.5f, NavMesh.AllAreas))
            anchor.y = navAnchor.position.y;

        const float stashTop = 2.4311f;
        const float stashBack = -0.8225f;
        const float stashFront = 1.3475f;
        // The box runs from 0.15 m up to stashTop, and from stashBack to stashFront along the
        // stash's Z. That gives a centre of (0, 1.29, 0.26) and half sizes of (0.72, 1.14, 1.09),
        // a 1.435 m wide footprint.
        var boxCenter = new Vector3(0f, (0.15f + stashTop) * 0.5f, (stashBack + stashFront) * 0.5f);
        var boxHalf = new Vector3(0.7175f, (stashTop - 0.15f) * 0.5f, (stashFront - stashBack) * 0.5f);
        var cnt = Physics.OverlapBoxNonAlloc(anchor + rot * boxCenter, boxHalf, Overlaps,
            rot, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < cnt; i++) if (PhysicsUtil.IsSolid(Overlaps[i], null)) return false;
        return true;
    }

    /// <summary>Posições de interativos, do Rei e da forja, sem itens soltos, jogadores, props destrutíveis e as entidades próprias.</summary>
    private static List<Vector3> CollectInteractables()
    {
        var list = new List<Vector3>();
        foreach (var behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            if (behaviour == null || !behaviour.isActiveAndEnabled) continue;
            // Exclusions are checked before inclusion, so an excluded type that also matches an
            // included one is skipped.
            if (behaviour is PickableItem || behaviour is CarriableObject || behaviour is FirstPersonController || behaviour is DestructibleProp) continue;
            if (behaviour is GnomeEntity or StashEntity or FairyEntity) continue;
            if (behaviour is ICrosshairTarget or IItemInteractable or King or Forge)
                list.Add(behaviour.transform.position);
        }
        return list;
    }

    private static float FlatDistance(Vector3 a, Vector3 b) { a.y = 0f; b.y = 0f; return Vector3.Distance(a, b); }

    /// <summary>Ponto do segmento mais próximo de <paramref name="p"/> no plano, na altura dele.</summary>
    private static Vector3 ClosestOnSegmentXZ(Vector3 p, Vector3 a, Vector3 b)
    {
        var ap = new Vector2(p.x - a.x, p.z - a.z);
        var ab = new Vector2(b.x - a.x, b.z - a.z);
        // A zero-length segment gives t = 0, so a is returned.
        var t = ab.sqrMagnitude > 0.001f ? Mathf.Clamp01(Vector2.Dot(ap, ab) / ab.sqrMagnitude) : 0f;
        return new Vector3(a.x + ab.x * t, p.y, a.z + ab.y * t);
    }

    private struct Candidate
    {
        public Vector3 Pos;
        public float Score;
        public Vector3 CorridorPoint;
    }
}
