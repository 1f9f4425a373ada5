using System.Collections.Generic;
using Gnomes.Net;
using Gnomes.Server;
using UnityEngine;
using UnityEngine.Rendering;

namespace Gnomes.World;

// The weapons come from several source packs, each with its own scale, unit and axis convention,
// so one fixed transform cannot hold them all: every weapon is measured when it is built.

// Every held weapon — a gnome's or a player's — is one of these, built once per weapon
// (WeaponVisuals.GetTemplate) and then merely repositioned each tick. The per-weapon calibration
// (WeaponCalibration.PoseFor) chooses how the blade lies relative to the hand.
internal static class WeaponVisuals
{
    // Built once per weapon, then never again — parked here, inactive, so it is never drawn and
    // never touches a collider. Each holder copies it once.
    private static readonly Dictionary<string, WeaponTemplate> Templates = new();

    // Failed builds are counted and retried with a back-off: a weapon that never yields a mesh
    // would otherwise redo the same scan on every write of its holder.
    private static readonly Dictionary<string, int> Failures = new();
    /// <summary>
    /// A per-item unscaledTime deadline, removed on a successful build.
    /// </summary>
    private static readonly Dictionary<string, float> RetryAt = new();
    private const int MaxFailures = 3;
    private const float FailureRetrySeconds = 5f;

    // A helper mesh with no more vertices than this is always treated as a shell.
    private const int ShellMaxVertices = 64;

    // Calibrated effects of a weapon, looked up once per weapon emitter.
    private static readonly Dictionary<string, WeaponFxData> FxCache = new();
    private static readonly WeaponFxData NoFx = new();

    private static Transform _storage;

    /// <summary>
    /// Bumps on <see cref="Invalidate"/>. Consumers that copy a template into their own transform
    /// hierarchy compare this to know that template instances must be re-copied.
    /// </summary>
    public static int Version { get; private set; }

    /// <summary>
    /// Drops every cached template built from <paramref name="family"/> (or every family when it
    /// is null), destroying the prefab copies. Combat config calls this when weapon overrides
    /// change, so the next <see cref="GetTemplate"/> rebuilds from an updated table.
    /// </summary>
    public static void Invalidate(string family)
    {
        // Keys are gathered first, because removing from a Dictionary while enumerating it throws.
        var dropped = new List<string>();
        foreach (var pair in Templates)
        {
            // The family match ignores case. Entries whose value is null are dropped whatever the
            // family.
            if (family != null && pair.Value != null &&
                !string.Equals(pair.Value.Family, family, System.StringComparison.OrdinalIgnoreCase))
                continue;
            if (pair.Value != null && pair.Value.Prefab != null) Object.Destroy(pair.Value.Prefab);
            dropped.Add(pair.Key);
        }
        foreach (var itemId in dropped) Templates.Remove(itemId);
        // Bumps even when nothing matched, so consumers re-copy anyway.
        Version++;
    }

    /// <summary>The hidden container for the templates, created on first use.</summary>
    private static Transform Storage
    {
        get
        {
            // Unity's == also reports a destroyed object as null, so a lost container is recreated
            // here.
            if (_storage == null)
            {
                var go = new GameObject("Gnomes_WeaponTemplates");
                // Deactivated before anything is parented to it, so no template copy is ever
                // active in the hierarchy.
                go.SetActive(false);
                // Keeps the templates across scene loads; without it the cache would hold
                // destroyed prefabs after a load.
                Object.DontDestroyOnLoad(go);
                _storage = go.transform;
            }
            return _storage;
        }
    }

    /// <summary>
    /// Stretches a weapon down the forearm, per family. Deliberately conservative: a gnome's arm is
    /// short so vanilla-sized swords already look oversized, while spears and staves need to read
    /// as tools instead of toothpicks. Nudge the values and see the result in game.
    /// </summary>
    public static float LengthFactor(AttackStyle style) => style switch
    {
        AttackStyle.Stab => 0.65f,     // sword family: the reach is in the pose, not the mesh
        AttackStyle.Chop => 0.95f,     // axes and hammers carry it in the grip bias instead
        AttackStyle.Smash => 0.9f,
        AttackStyle.DualChop => 0.75f, // slim blades under big meshes
        AttackStyle.Bow => 0.8f,
        AttackStyle.Crossbow => 0.9f,
        AttackStyle.Staff => 1.65f,    // a polearm reads as wrong at 1.0
        AttackStyle.Scroll => 0.45f,
        _ => 1f,
    };

    /// <summary>
    /// How far toward a weapon's grip the hand rests on the mesh's own handle axis, as a fraction
    /// of the weapon's length measured from its handle end.
    /// </summary>
    public static float GripFactor(AttackStyle style) => style switch
    {
        AttackStyle.Stab => 0.25f,     // held a quarter of the way up, the rest reaches ahead
        AttackStyle.Bow => 0.5f,       // a bow is held at its middle
        AttackStyle.Crossbow => 0.25f,
        AttackStyle.Staff => 0.35f,    // a staff is held well down its shaft
        AttackStyle.Scroll => 0.5f,    // a scroll is recited near its middle
        AttackStyle.Slash => 0.18f,    // one-handed blades sit off the hilt
        _ => 0.15f,
    };

    /// <summary>
    /// The weapon's held form, built on first use. While nothing is readable yet the result stays
    /// out of the cache, so the next write retries (with a back-off).
    /// </summary>
    /// <param name="retryIn">
    /// When null is returned because a retry is pending, how many seconds until the next attempt —
    /// so callers polling the item can wait exactly instead of guessing.
    /// </param>
    public static WeaponTemplate GetTemplate(string itemId, out float retryIn)
    {
        retryIn = 0f;
        if (string.IsNullOrEmpty(itemId)) return null;
        // A cached entry whose prefab has been destroyed falls through and is rebuilt.
        if (Templates.TryGetValue(itemId, out var cached) && cached != null
            && cached.Prefab != null) return cached;
        // Once MaxFailures is reached, the item returns null with retryIn 0, so callers see no
        // pending retry.
        if (Failures.TryGetValue(itemId, out var tries) && tries >= MaxFailures) return null;
        // Unscaled time, so a paused or slowed game does not stretch the back-off.
        if (RetryAt.TryGetValue(itemId, out var retryAt) && Time.unscaledTime < retryAt)
        {
            retryIn = retryAt - Time.unscaledTime;
            return null;
        }

        var data = ItemInfo.Get(itemId);
        // Item data that is not there yet counts as no failure and sets no back-off. The 1 s is
        // only a hint to the caller.
        if (data == null)
        {
            retryIn = 1f;
            return null;
        }
        WeaponTemplate built = null;
        string lastError = null;
        // An exception counts as a failed attempt, just like a build that finds no mesh.
        try { built = Build(itemId, data); }
        catch (System.Exception e) { lastError = e.GetType().Name + ": " + e.Message; }

        if (built != null)
        {
            Templates[itemId] = built;
            Failures.Remove(itemId);
            RetryAt.Remove(itemId);
            return built;
        }
        // No usable mesh anywhere in the prefab tree yet (bundles and their renderers are still
        // loading). Retried with a short back-off; after MaxFailures the weapon is given up on,
        // so one stubborn item cannot log or scan on every write of every holder.
        tries = Failures.TryGetValue(itemId, out var previous) ? previous + 1 : 1;
        Failures[itemId] = tries;
        var giveUp = tries >= MaxFailures;
        Plugin.Log.LogWarning($"Gnomes: não deu para montar a arma {itemId} na mão do gnomo " +
            $"(tentativa {tries}/{MaxFailures}): " + (lastError ?? "nenhuma malha visível no item") +
            (giveUp ? ". Desistindo desta arma." : ". Tentando de novo em 5 s."));
        if (giveUp) return null;
        RetryAt[itemId] = Time.unscaledTime + FailureRetrySeconds;
        retryIn = FailureRetrySeconds;
        return null;
    }

    /// <summary>
    /// Tries each prefab of the item in turn, copies its visible meshes, then measures the merged
    /// mesh and normalises it into the template frame.
    /// </summary>
    private static WeaponTemplate Build(string itemId, ItemDataSO data)
    {
        var style = WeaponFamilies.StyleOf(data as WeaponDataSO);
        var family = WeaponFamilies.FamilyOf(itemId);
        var log = new System.Text.StringBuilder();

        // Every place a mesh can live: the pickup prefab, the first visual prefab, and the
        // equipped tool's own root — the first one that yields a mesh builds the template.
        foreach (var candidate in new[]
        {
            data.pickableItemPrefab != null ? data.pickableItemPrefab.gameObject : null,
            data.visualItemPrefabs is { Count: > 0 } ? data.visualItemPrefabs[0] : null,
            data.equippedItemPrefab != null ? data.equippedItemPrefab.gameObject : null,
        })
        {
            if (candidate == null) continue;
            var source = candidate;
            // Only dual-wield weapons are cut down to one weapon of their pair; every other style
            // takes the whole source.
            if (style == AttackStyle.DualChop)
            {
                var first = FirstOfPair(candidate);
                if (first != null)
                {
                    if (Plugin.VerboseLog)
                        Plugin.Log.LogInfo($"Gnomes: arma {itemId}: '{candidate.name}' tem duas armas; " +
                            $"usando só '{first.name}' em cada mão.");
                    source = first;
                }
            }
            // The log is shared by all candidates and written only when none of them yields a
            // template.
            var template = TryBuildFrom(itemId, family, style, source, log);
            if (template != null) return template;
        }
        if (log.Length > 0)
            Plugin.Log.LogWarning($"Gnomes: arma {itemId}: {log}");
        return null;
    }

    /// <summary>One candidate source: keep every visible mesh, measure, calibrate, normalise.</summary>
    private static WeaponTemplate TryBuildFrom(string itemId, string family, AttackStyle style,
        GameObject source, System.Text.StringBuilder log)
    {
        // Real meshes and materials only: no colliders, no scripts.
        var go = new GameObject("Gnomes_Weapon_" + itemId);
        // Under the inactive storage object the copy is never drawn and none of its components
        // run.
        go.transform.SetParent(Storage, false);
        var kept = new List<MeshFilter>();
        int skinned = 0;
        var skip = LodSkipSet(source);
        // The source root's own position, rotation and scale are not copied, so its placement in
        // the world does not enter the measures.
        var copy = CopyRenderers(source.transform, go.transform, true, skip, kept, ref skinned);
        if (kept.Count == 0)
        {
            log.Append($"'{source.name}' sem malhas; ");
            Object.Destroy(go);
            return null;
        }

        // The copy's own transform is still identity here, because the root transform is not
        // copied. So boxes are measured in the frame the pose is applied to, and setting its
        // rotation and scale afterwards does not change them.
        Matrix4x4 toWeapon = copy.worldToLocalMatrix;
        var boxes = new List<Bounds>(kept.Count);
        int main = 0;
        for (int i = 0; i < kept.Count; i++)
        {
            boxes.Add(MeshBounds(kept[i], toWeapon));
            // The reference mesh is the one with the most vertices; on a tie the first one found
            // stays.
            if (kept[i].sharedMesh.vertexCount > kept[main].sharedMesh.vertexCount) main = i;
        }
        float mainSize = boxes[main].size.magnitude;

        // Shell meshes are not blade: some prefabs carry helper wrappers much bigger than the
        // blade around it, and measuring them bloats the weapon past a hand's width. The mesh
        // with the most vertices is the reference; shells around it are dropped.
        var bounds = default(Bounds);
        bool boundsSet = false;
        int dropped = 0;
        System.Text.StringBuilder droppedNames = null;
        for (int i = 0; i < kept.Count; i++)
        {
            // The reference mesh is never dropped, so at least one box always reaches the bounds.
            if (i != main && IsShell(kept[i], boxes[i], kept[main], boxes[main], mainSize))
            {
                if (Plugin.VerboseLog)
                    (droppedNames ??= new System.Text.StringBuilder())
                        .Append(droppedNames.Length > 0 ? ", " : "").Append(kept[i].name);
                var renderer = kept[i].GetComponent<MeshRenderer>();
                // DestroyImmediate rather than Destroy: a deferred destroy would leave the shell
                // in place for the shader listing below, and for a holder copying the template
                // straight after it is returned.
                if (renderer != null) Object.DestroyImmediate(renderer);
                Object.DestroyImmediate(kept[i]);
                dropped++;
                continue;
            }
            // The first box seeds the bounds; encapsulating into a default Bounds would pull the
            // origin into the box.
            if (!boundsSet) { bounds = boxes[i]; boundsSet = true; }
            else bounds.Encapsulate(boxes[i]);
        }

        // Where the weapon runs in its own frame (handle, blade, tip), so a family can be
        // calibrated instead of guessed.
        var size = bounds.size;
        // Axis indices sorted by extent: long0 is the longest, long1 the middle and long2 the
        // shortest, with ties going to x, then y. Example: size (0.1, 1.2, 0.3) gives long0 = 1
        // (y), long1 = 2 (z) and long2 = 0 (x).
        int long0 = size.x >= size.y && size.x >= size.z ? 0 : (size.y >= size.z ? 1 : 2);
        int long1 = long0 == 0 ? (size.y >= size.z ? 1 : 2) : (long0 == 1 ? (size.x >= size.z ? 0 : 2) : (size.x >= size.y ? 0 : 1));
        // The three indices are 0, 1 and 2 in some order, so the last one is what remains of their
        // sum, 3.
        int long2 = 3 - long0 - long1;

        var pose = WeaponCalibration.PoseFor(itemId, family);
        // The pose packs three choices into one number from 0 to 23. pose / 8 picks the axis the
        // weapon runs along (0 longest, 1 middle, 2 shortest). Bit 2 (pose / 4 % 2) flips the
        // handle end. pose % 4 picks the facing side. Example: pose 13 gives along = long1, twist
        // on and variant 1.
        int alongCode = pose / 8;
        int variant = pose % 4;
        bool twist = (pose / 4 % 2) != 0;
        int along = alongCode switch { 1 => long1, 0 => long0, _ => long2 };
        // crossAxisA and crossAxisB are always the two axes other than along. So side is
        // perpendicular to fore, and LookRotation below never gets parallel arguments.
        int crossAxisA = alongCode == 0 ? long1 : long0;
        int crossAxisB = alongCode == 2 ? long1 : long2;

        float length = size[along];
        // Guards the 1 / length scale below. This source is discarded and the next candidate is
        // tried.
        if (length < 0.0001f)
        {
            log.Append($"'{source.name}' com tamanho zero; ");
            Object.Destroy(go);
            return null;
        }

        // Which end of the weapon is the handle. The end nearer the mesh's own origin is taken as
        // the handle; weapons listed in the flip setting, and poses with the twist bit, take the
        // other end.
        float gripMin = bounds.min[along];
        float gripMax = bounds.max[along];
        // The handle is the end nearer the mesh origin. The flip setting and the twist bit each
        // invert it, so the two together cancel out.
        bool fromMin = Mathf.Abs(gripMin) <= Mathf.Abs(gripMax);
        bool flipped = IsFlipped(itemId, family);
        if (flipped) fromMin = !fromMin;
        if (twist) fromMin = !fromMin;

        Vector3 fore = Vector3.zero; fore[along] = fromMin ? 1f : -1f;

        Vector3 side = Vector3.zero;
        // Variants 0 and 1 face along crossAxisA, and 2 and 3 along crossAxisB. Even variants
        // take the positive direction and odd ones the negative.
        int face = variant < 2 ? crossAxisA : crossAxisB;
        side[face] = (variant % 2) == 0 ? 1f : -1f;

        // Rotate+scale (+ recentre) the copy into the template frame in one step: the grip point
        // lands on the origin and the weapon's length becomes one unit.
        Quaternion poseToWeapon = Quaternion.Inverse(Quaternion.LookRotation(
            style == AttackStyle.Crossbow ? Vector3.Cross(side, fore) : -side, fore));
        float grip = GripFactor(style);
        Vector3 c = bounds.center;
        // Example: the axis runs from -0.1 to 0.9, so length is 1.0; with grip 0.25 and the handle
        // at min, the grip point sits at 0.15 and scale is 1.0.
        c[along] = fromMin ? gripMin + length * grip : gripMax - length * grip;
        float scale = 1f / length;
        // poseToWeapon inverts a rotation whose up is fore. So in the template frame the weapon
        // always runs along +Y from the grip, and -side (or side × fore for a crossbow) lands on
        // +Z.
        copy.localRotation = poseToWeapon;
        copy.localScale = Vector3.one * scale;
        // A child point p ends up at localRotation * (localScale * p) + localPosition, so this
        // offset is what sends the grip point c to the origin.
        copy.localPosition = -(poseToWeapon * (c * scale));

        // Example: a configured length of 1.0 on a Stab weapon gives 0.65. Configured values below
        // 0.05 are raised to 0.05 first.
        WeaponTemplate template = new()
        {
            ItemId = itemId,
            Family = family,
            Style = style,
            Prefab = go,
            Grip = grip,
            // A minimum and the per-family factor; the configured length multiplies.
            Length = Mathf.Max(0.05f, CombatConfig.WeaponVisualLength) * LengthFactor(style),
        };

        if (Plugin.VerboseLog)
        {
            // The shaders in use are logged to help tell a model's parts apart.
            var shaders = new HashSet<string>();
            foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
                foreach (var mat in r.sharedMaterials)
                    if (mat != null && mat.shader != null) shaders.Add(mat.shader.name);
            Plugin.Log.LogInfo($"Gnomes: arma {itemId} (família {family}, ataque {style}) " +
                $"montada de '{source.name}': {kept.Count - dropped} malhas ({skinned} de esqueleto, " +
                $"{dropped} cascas ignoradas{(droppedNames == null ? "" : ": " + droppedNames)}), " +
                $"caixa {size.x:0.###}x{size.y:0.###}x{size.z:0.###}, " +
                $"eixo {"XYZ"[along]} cabo em {(fromMin ? "min" : "max")} ({gripMin:0.###}/{gripMax:0.###}), " +
                $"posição {pose}/23, " +
                $"{template.Length:0.##} m na mão, shaders: {string.Join(", ", shaders)}");
        }
        return template;
    }

    /// <summary>
    /// Weapon prefabs in some bundles come as one root per weapon (a twin pair). Peels a matching
    /// pair down to one weapon — recursing through single-child wrapper roots — and returns null
    /// for anything that is not a pair so the whole source is used.
    /// </summary>
    private static GameObject FirstOfPair(GameObject source)
    {
        var node = source.transform;
        // At most six wrapper levels deep; deeper trees count as no pair.
        for (int depth = 0; depth < 6; depth++)
        {
            if (HasOwnMesh(node)) return null;   // one weapon: nothing to split

            // One entry per child root with its mesh weight and its bounding-box extent: a pair
            // must match in weight and in extent alike.
            var sizes = new List<(Transform root, int verts, float extent)>();
            foreach (Transform child in node)
            {
                // Same exclusions as CopyRenderers, so the weighing sees what would actually be
                // copied.
                if (!child.gameObject.activeSelf || child.GetComponent<HandVisuals>() != null) continue;
                int verts = 0;
                bool meshed = false;
                Bounds bounds = default;
                var toNode = node.worldToLocalMatrix;
                foreach (var mf in child.GetComponentsInChildren<MeshFilter>(true))
                {
                    var renderer = mf.GetComponent<MeshRenderer>();
                    if (mf.sharedMesh == null || renderer == null || !renderer.enabled
                        || !mf.gameObject.activeSelf) continue;
                    verts += mf.sharedMesh.vertexCount;
                    var box = MeshBounds(mf, toNode);
                    if (meshed) { bounds.Encapsulate(box); }
                    else { bounds = box; meshed = true; }
                }
                // Skinned meshes add weight but no extent; a child with only skinned meshes
                // reports extent 0.
                foreach (var skin in child.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (skin.sharedMesh == null || !skin.enabled || !skin.gameObject.activeSelf) continue;
                    verts += skin.sharedMesh.vertexCount;
                    meshed = true;
                }
                // An extent of 0 means unknown, and the size test below lets it pass.
                if (verts > 0) sizes.Add((child, verts, meshed ? bounds.size.magnitude : 0f));
            }
            // A single meshed child is a wrapper: step into it and weigh again.
            if (sizes.Count == 1) { node = sizes[0].root; continue; }
            if (sizes.Count < 2) return null;
            sizes.Sort((a, b) => b.verts.CompareTo(a.verts));
            var (first, firstVerts, firstExtent) = sizes[0];
            var (second, secondVerts, secondExtent) = sizes[1];
            // Example: 1000 and 920 vertices are a pair (920 ≥ 900), and extents 0.8 and 1.0 still
            // match (0.8 ≥ 0.8).
            bool pair = secondVerts >= firstVerts * 0.9f;
            // And of the same SIZE: two meshes of near-equal weight are not necessarily paired. A
            // weapon that is one primary mesh plus a large helper of similar weight is no pair.
            // Twin weapons are mirrors, as nearly equal in extent as two different models ever are.
            bool sameSize = firstExtent <= 0f || secondExtent <= 0f
                || Mathf.Min(firstExtent, secondExtent) >= Mathf.Max(firstExtent, secondExtent) * 0.8f;
            if (!pair || !sameSize) return null;
            // The heaviest child is taken; a third or later child plays no part in the test.
            return first.gameObject;
        }
        return null;
    }

    /// <summary>True when the root itself carries one of the weapon's own meshes (not a child's).</summary>
    private static bool HasOwnMesh(Transform t)
    {
        var renderer = t.GetComponent<MeshRenderer>();
        var filter = t.GetComponent<MeshFilter>();
        if (renderer != null && filter != null && filter.sharedMesh != null && renderer.enabled) return true;
        var skin = t.GetComponent<SkinnedMeshRenderer>();
        return skin != null && skin.sharedMesh != null && skin.enabled;
    }


    /// <summary>
    /// True for helper meshes that ride a blade: much bigger than it, no heavier than it, and
    /// containing it. A candidate not clearly bigger than the blade is always kept.
    /// </summary>
    private static bool IsShell(MeshFilter candidate, Bounds box, MeshFilter primary, Bounds primaryBox,
        float primarySize)
    {
        // Compared on box diagonals: with a reference of 1.0, a candidate must exceed 1.5 to be
        // considered.
        if (box.size.magnitude <= primarySize * 1.5f) return false;   // a blade bulge, not a helper
        // The reference has the most vertices, so only an equal or lighter mesh gets past here.
        if (candidate.sharedMesh.vertexCount > primary.sharedMesh.vertexCount) return false;

        var expanded = box;
        // The tolerance is 5% of the reference diagonal plus 0.001, so a shell flush with the
        // blade still counts as containing it.
        expanded.Expand(primarySize * 0.05f + 0.001f);
        // With both corners inside an axis-aligned box, the whole reference box is inside it.
        if (!expanded.Contains(primaryBox.min) || !expanded.Contains(primaryBox.max)) return false;

        // A real helper is a coarse shape, not a second copy of the blade's surface: a candidate
        // of few vertices is dropped, anything more detailed is kept unless it is effect geometry.
        if (candidate.sharedMesh.vertexCount <= ShellMaxVertices) return true;

        // Effect geometry drawn in the transparent queue (flame puffs and the like) is dropped
        // too: kept, it stretches the weapon past its real ends. Opaque meshes stay.
        var renderer = candidate.GetComponent<MeshRenderer>();
        if (renderer == null) return false;
        foreach (var material in renderer.sharedMaterials)
            if (material != null && material.renderQueue >= (int)RenderQueue.Transparent) return true;
        return false;
    }

    /// <summary>
    /// The renderers of every LODGroup's lower LODs that the highest-quality LOD does not share:
    /// only LOD 0 is copied, so one weapon is not drawn several times over.
    /// </summary>
    private static HashSet<Renderer> LodSkipSet(GameObject source)
    {
        var skip = new HashSet<Renderer>();
        foreach (var group in source.GetComponentsInChildren<LODGroup>(true))
        {
            var lods = group.GetLODs();
            // A group with a single LOD has nothing to skip.
            if (lods == null || lods.Length < 2) continue;
            var highest = new HashSet<Renderer>(lods[0].renderers ?? System.Array.Empty<Renderer>());
            for (int i = 1; i < lods.Length; i++)
                foreach (var r in lods[i].renderers ?? System.Array.Empty<Renderer>())
                    if (r != null && !highest.Contains(r)) skip.Add(r);
        }
        return skip;
    }

    /// <summary>
    /// Copies the mesh renderers of a source tree to its template, minus inactive subtrees, hand
    /// renderers (a weapon prefab with a forearm behind it), renderers without a material and the
    /// skip set. One mesh renderer per kept source renderer, shadows cast.
    /// </summary>
    internal static Transform CopyRenderers(Transform src, Transform dstParent, bool isRoot,
        HashSet<Renderer> skip, List<MeshFilter> kept, ref int skinned)
    {
        // A node is made for every active source transform, even one without a renderer, so the
        // local transforms below still compose as in the source.
        var node = new GameObject(src.name);
        node.transform.SetParent(dstParent, false);
        if (!isRoot)
        {
            node.transform.localPosition = src.localPosition;
            node.transform.localRotation = src.localRotation;
            node.transform.localScale = src.localScale;
        }
        var renderer = src.GetComponent<MeshRenderer>();
        var mf = src.GetComponent<MeshFilter>();
        // A MeshRenderer wins over a SkinnedMeshRenderer on the same object; at most one mesh is
        // copied per node.
        if (renderer != null && mf != null && mf.sharedMesh != null && renderer.enabled
            && (skip == null || !skip.Contains(renderer))
            && HasMaterial(renderer.sharedMaterials))
            kept.Add(AddMesh(node, mf.sharedMesh, renderer.sharedMaterials));
        else
        {
            // A skinned mesh is copied as its bind-pose mesh on a plain mesh renderer.
            var skin = src.GetComponent<SkinnedMeshRenderer>();
            if (skin != null && skin.sharedMesh != null && skin.enabled
                && (skip == null || !skip.Contains(skin))
                && HasMaterial(skin.sharedMaterials))
            {
                // No bones are copied, so the mesh always shows its bind pose.
                kept.Add(AddMesh(node, skin.sharedMesh, skin.sharedMaterials));
                skinned++;
            }
        }

        foreach (Transform child in src)
        {
            // Inactive subtrees stay out.
            if (!child.gameObject.activeSelf) continue;
            // A weapon may carry a visual forearm (HandVisuals): behind the weapon it reads as a
            // second arm, so it is not copied.
            if (child.GetComponent<HandVisuals>() != null) continue;
            CopyRenderers(child, node.transform, false, skip, kept, ref skinned);
        }
        return node.transform;
    }

    private static bool HasMaterial(Material[] materials)
    {
        if (materials == null) return false;
        foreach (var m in materials) if (m != null) return true;
        return false;
    }

    private static MeshFilter AddMesh(GameObject go, Mesh mesh, Material[] materials)
    {
        var copy = go.AddComponent<MeshFilter>();
        copy.sharedMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        // The materials are shared with the source, not duplicated.
        renderer.sharedMaterials = materials;
        // Shadows are cast regardless of the source renderer's setting.
        renderer.shadowCastingMode = ShadowCastingMode.On;
        return copy;
    }

    /// <summary>AABB of a mesh in a shared space, every corner pushed through the transform.</summary>
    internal static Bounds MeshBounds(MeshFilter mf, Matrix4x4 toSpace)
    {
        var local = mf.sharedMesh.bounds;
        // Mesh local space to world, then world to the target space.
        var m = toSpace * mf.transform.localToWorldMatrix;
        // Starts from the transformed centre with zero size, so the origin is never pulled in.
        var result = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
        // All eight corners are transformed, because a rotated box's extent is not the transformed
        // extent. Under rotation the result can be larger than the mesh itself.
        for (int i = 0; i < 8; i++)
        {
            var corner = local.center + Vector3.Scale(local.extents,
                new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            result.Encapsulate(m.MultiplyPoint3x4(corner));
        }
        return result;
    }


    /// <summary>True when the weapon's item id or family is listed in <c>WeaponFlip</c>.</summary>
    private static bool IsFlipped(string itemId, string family)
    {
        // The set is filled from CombatConfig.WeaponFlip once, when the class is first used, and
        // it matches ignoring case.
        if (Flip.Count == 0) return false;
        if (itemId != null && Flip.Contains(itemId)) return true;
        return family != null && Flip.Contains(family);
    }

    // ---- Item effects (bow arrows, staff beams, hit particles, charge particles) ----------

    private static readonly HashSet<string> Flip = new(CombatConfig.WeaponFlip, System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The effects of a weapon, resolved once (null where there is nothing): its hit particles,
    /// its magic tint, and the projectile it fires — for a bow the arrow and its model, for a
    /// staff the Magic class's beam with its charge particle and sound.
    /// </summary>
    public static WeaponFxData GetFx(string itemId)
    {
        // Empty ids and items without data get the shared empty result without being cached, so a
        // later call can still resolve them.
        if (string.IsNullOrEmpty(itemId)) return NoFx;
        if (FxCache.TryGetValue(itemId, out var cached)) return cached;
        var data = ItemInfo.Get(itemId);
        if (data == null) return NoFx;

        var fx = new WeaponFxData();
        try
        {
            var weapon = data as WeaponDataSO;
            fx.MagicColor = MagicColorFor(weapon, data.Rarity);
            var equip = data.equippedItemPrefab as EquippedWeapon;
            if (equip != null && equip.weaponDamage != null)
                fx.HitParticles = equip.weaponDamage.hitParticlesPrefab;

            string projectileId = null;
            var bow = data.equippedItemPrefab as BowTool;
            if (bow != null)
            {
                projectileId = bow.arrowID;
                fx.ShootSound = "BOW_SHOOT";
            }
            else if (data.equippedItemPrefab is StaffTool staff && staff.projectileData != null)
            {
                // The Magic class's beam when a record has one, else the first usable record.
                StaffTool.MagicProjectileData best = null;
                foreach (var record in staff.projectileData)
                {
                    if (record == null || string.IsNullOrEmpty(record.projectileID)) continue;
                    // Example: a non-Magic record a followed by Magic records b and c picks b.
                    // With no Magic record, the first usable one stays.
                    if (best == null || record.playerClass == PlayerClass.Magic) best = record;
                    if (record.playerClass == PlayerClass.Magic) break;
                }
                if (best != null)
                {
                    projectileId = best.projectileID;
                    fx.ChargeParticle = best.magicChargeParticle;
                    fx.ShootSound = best.magicSoundID;
                }
            }

            // The projectile manager is consulted only on a weapon's first lookup, since the
            // result is cached either way.
            var template = !string.IsNullOrEmpty(projectileId) && ProjectileManager.Instance != null
                ? ProjectileManager.Instance.GetProjectileByID(projectileId) : null;
            if (template != null)
            {
                fx.ProjectileFx = template.projectileFX;
                fx.ImpactFx = template.impactFX;
                fx.MuzzleFx = template.muzzleFX;
                // Only bows get a standalone projectile model.
                if (data.equippedItemPrefab is BowTool) fx.ArrowModel = BuildProjectileModel(template, itemId);
            }

            if (Plugin.VerboseLog)
                Plugin.Log.LogInfo($"Gnomes: efeitos da arma {itemId}: projétil '{projectileId}' " +
                    $"{(template != null ? "achado" : "não achado")}, " +
                    $"faíscas {fx.HitParticles != null}, malha da flecha {fx.ArrowModel != null}, rastro {fx.ProjectileFx != null}, " +
                    $"impacto {fx.ImpactFx != null}, disparo {fx.MuzzleFx != null}, carga {fx.ChargeParticle != null}, som '{fx.ShootSound}'.");
        }
        catch (System.Exception error)
        {
            Plugin.Log.LogWarning($"Gnomes: não deu para ler os efeitos da arma {itemId}: {error.Message}");
        }
        // An exception leaves whatever was set before it, and that partial result is cached too,
        // so the lookup is not repeated.
        FxCache[itemId] = fx;
        return fx;
    }

    /// <summary>
    /// A standalone copy of a projectile's model: visible renderers, real meshes, no colliders,
    /// no scripts, no lower LODs — shrunk so its longest side is at most 0.6 units.
    /// </summary>
    private static GameObject BuildProjectileModel(Projectile projectile, string itemId)
    {
        var go = new GameObject("Gnomes_Arrow_" + itemId);
        go.transform.SetParent(Storage, false);
        var kept = new List<MeshFilter>();
        int skinned = 0;
        // Same filtering as the weapon copy, so lower LODs are left out.
        var copy = CopyRenderers(projectile.transform, go.transform, true, LodSkipSet(projectile.gameObject), kept, ref skinned);
        if (kept.Count == 0) { Object.Destroy(go); return null; }

        Matrix4x4 toRoot = copy.worldToLocalMatrix;
        var bounds = MeshBounds(kept[0], toRoot);
        for (int i = 1; i < kept.Count; i++) bounds.Encapsulate(MeshBounds(kept[i], toRoot));
        const float arrowLength = 0.6f;
        float longest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
        // Only shrinks, never enlarges, and does not recentre. A model 1.5 long is scaled by 0.4;
        // one 0.4 long keeps scale 1.
        if (longest > arrowLength) copy.localScale = Vector3.one * (arrowLength / longest);

        return go;
    }

    /// <summary>
    /// The tint of magic effects: the enchantment's flavour when a status effect decides it,
    /// otherwise the rarity colour.
    /// </summary>
    private static Color MagicColorFor(WeaponDataSO weapon, Rarity rarity)
    {
        var effects = weapon != null ? weapon.statusEffects : null;
        // Only the first status effect decides; an effect type without a colour here falls back to
        // the rarity colour.
        if (effects is { Count: > 0 })
            switch (effects[0].Type)
            {
                case StatusEffectType.Burn: return new Color(1f, 0.5f, 0.12f, 1f);
                case StatusEffectType.Frozen: return new Color(0.35f, 0.9f, 1f, 1f);
                case StatusEffectType.Poison: return new Color(0.45f, 1f, 0.3f, 1f);
                case StatusEffectType.Slow: return new Color(0.7f, 0.4f, 1f, 1f);
            }
        return rarity switch
        {
            Rarity.Uncommon => new Color(0.4f, 1f, 0.45f, 1f),
            Rarity.Rare => new Color(0.3f, 0.85f, 1f, 1f),
            Rarity.Epic => new Color(0.9f, 0.35f, 1f, 1f),
            Rarity.Legendary => new Color(1f, 0.62f, 0.15f, 1f),
            _ => new Color(0.8f, 0.85f, 1f, 1f),
        };
    }
}
