/*
 * Shows a miniature stack of chests above each gnome whose synced state calls for one, driven
 * every LateUpdate by a scan of GnomeEntity.All. Tick decides visibility for each gnome, Create
 * attaches a root to the gnome, and Rebuild turns the comma-separated id list into one template
 * per id. Layout then instantiates copies and records the pile height, which SetVisible publishes
 * as HeadLoadTop. GetTemplate and Build make each chest id's template once and keep it, along with
 * the voxel fallback, under a hidden persistent Storage object that all instances share. Rebuild
 * and Layout share static scratch lists, so Layout only works right after Rebuild has filled them.
 */
using System;
using System.Collections.Generic;
using Gnomes.Net;
using Mirror;
using UnityEngine;

namespace Gnomes.World
{
    // Enquanto o gnomo carrega um baú (CarryingChest / WaitingChest), o baú aparece na
    // cabeça, em miniatura. É só o lado visual.
    //
    // A malha vem do prefab do baú (CarriableDataSO.CarriableObjectPrefab), com o
    // CarriedObjectPrefab como segunda opção. Fica uma cópia por tipo de baú, cacheada num
    // objeto desativado. Se o prefab falhar, cai no baú de voxels.
    //
    // O visual é mostrado/escondido em vez de recriado, e só é remontado quando a lista de
    // ids muda ou quando há uma nova tentativa pendente.
    internal class CarriedChestVisual : MonoBehaviour
    {
        /// <summary>
        /// State for one gnome, kept in _visuals under the gnome's instance id; Rebuild clears
        /// Pieces and Renderers and Layout refills them for the current Ids.
        /// </summary>
        private sealed class Visual
        {
            public GnomeEntity Entity;
            public Transform Root;
            public readonly List<GameObject> Pieces = new List<GameObject>();
            public readonly List<Renderer> Renderers = new List<Renderer>();
            /// <summary>
            /// The id string the current pieces were built from; it is null until the first
            /// Rebuild.
            /// </summary>
            public string Ids;
            /// <summary>
            /// Scaled stack height set by Layout, never below 0.05.
            /// </summary>
            public float Pile;
            /// <summary>
            /// Unscaled time at which a failed template lookup is tried again; 0 means no retry is
            /// pending. Rebuild resets it and sets it again only when GetTemplate asks for a retry.
            /// </summary>
            public float RetryAt;
            /// <summary>
            /// Last state passed to SetVisible; Tick reads it to keep the stack up during the
            /// potion and horn states.
            /// </summary>
            public bool Shown;

            // Altura do pé do gnomo até o topo da pilha (ver GnomeEntity.HeadLoadTop).
            public float Top { get { return HeightFor(Entity) + Pile; } }
        }

        // Cada miniatura é escalada até caber nesta caixa, mantendo o formato.
        private const string ChildName = "Gnomes_CarriedChest";
        private const float VoxelScale = 0.55f;
        /// <summary>
        /// Build applies the width limit to the larger of the X and Z extents and the height limit
        /// to Y, and the smaller of the two ratios wins.
        /// </summary>
        private const float MiniatureWidth = 0.46f;
        private const float MiniatureMaxHeight = 0.42f;
        /// <summary>
        /// Delay before another try at a chest id whose lookup failed because ItemManager was not
        /// available yet.
        /// </summary>
        private const float RetrySeconds = 2f;

        private readonly Dictionary<int, Visual> _visuals = new Dictionary<int, Visual>();
        /// <summary>
        /// Keys to remove are collected here and removed after the loop, because a Dictionary
        /// cannot be changed while it is being enumerated.
        /// </summary>
        private readonly List<int> _dead = new List<int>();

        /// <summary>
        /// Static cache per chest id, shared by all instances. A stored null marks a permanent
        /// failure, while an entry whose object was destroyed is rebuilt by GetTemplate.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Templates = new Dictionary<string, GameObject>();
        /// <summary>
        /// Scaled bounds of each built miniature; Rebuild falls back to the voxel chest when an id
        /// has no entry here.
        /// </summary>
        private static readonly Dictionary<string, Vector3> TemplateSizes = new Dictionary<string, Vector3>();
        /// <summary>
        /// Scratch lists reused by every Rebuild: IdParts holds the parsed ids, and PieceTemplates
        /// and PieceSizes hold the matching template and size that Layout reads by index.
        /// </summary>
        private static readonly List<string> IdParts = new List<string>();
        private static readonly List<GameObject> PieceTemplates = new List<GameObject>();
        private static readonly List<Vector3> PieceSizes = new List<Vector3>();
        private static GameObject _voxelTemplate;
        private static Vector3 _voxelSize;
        private static Transform _storage;

        // Altura máxima da pilha e número máximo de baús desenhados.
        private const float MaxPileHeight = 0.62f;
        private const int MaxPieces = 8;

        private static float HeightFor(GnomeEntity entity)
        {
            // Uses Stage 1 when the entity is missing or its Stage is 0 or negative.
            return VoxelLibrary.GnomeHeadLoadY(entity != null && entity.Stage > 0 ? entity.Stage : 1);
        }

        private void LateUpdate()
        {
            // An error is logged with its message only and ends the rest of that frame's Tick; the
            // next frame runs it again.
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Gnomes: erro no visual do baú carregado: " + e.Message);
            }
        }

        private void Tick()
        {
            // Drops entries whose gnome or root has been destroyed (Unity's overloaded null
            // check), so a gnome seen again gets a fresh Visual.
            _dead.Clear();
            foreach (var kv in _visuals)
            {
                if (kv.Value.Entity == null || kv.Value.Root == null) _dead.Add(kv.Key);
            }
            for (int i = 0; i < _dead.Count; i++) _visuals.Remove(_dead[i]);

            var entities = GnomeEntity.All;
            for (int k = 0; k < entities.Count; k++)
            {
                var ge = entities[k];
                if (ge == null) continue;
                Visual v;
                _visuals.TryGetValue(ge.GetInstanceID(), out v);

                GnomeStateMsg st;
                bool have = ge.TryGetState(out st);
                // O ChestRunner que já tem um item carregado mostra o baú também na busca.
                bool fetching = have && ge.Kind == GnomeKind.ChestRunner && !string.IsNullOrEmpty(st.CarriedItemId);
                // DrinkingPotion and BlowingHorn only keep a stack that is already visible. Once
                // it is hidden, Shown is false, so it stays off until a carrying, waiting or
                // fetching state shows it again.
                bool want = have && (st.State == GnomeState.CarryingChest ||
                    st.State == GnomeState.WaitingChest || (st.State == GnomeState.FetchingChest && fetching) ||
                    // Bebendo poção ou tocando a corneta: o baú continua se já estava visível.
                    (st.State == GnomeState.DrinkingPotion && v != null && v.Shown) ||
                    (st.State == GnomeState.BlowingHorn && v != null && v.Shown));

                if (!want)
                {
                    // Hiding keeps the Visual and its pieces for reuse instead of destroying them.
                    if (v != null) SetVisible(v, false);
                    continue;
                }
                if (v == null)
                {
                    v = Create(ge);
                    if (v == null) continue;
                    _visuals[ge.GetInstanceID()] = v;
                }

                // New ids are read only while fetching; in every other state the last built list
                // is kept. A gnome first seen carrying with no list gets "", which Rebuild turns
                // into a single voxel chest.
                string ids = fetching ? st.CarriedItemId : (v.Ids ?? "");
                // Rebuilds when nothing is built yet, when the id list changed (ordinal
                // comparison), or when a pending retry time has passed.
                if (v.Pieces.Count == 0 || !string.Equals(ids, v.Ids, StringComparison.Ordinal) ||
                    (v.RetryAt > 0f && Time.unscaledTime >= v.RetryAt)) Rebuild(v, ids);

                // Bob of ±0.03 at 6 radians per second; adding the instance id shifts the phase
                // for each gnome.
                float bob = Mathf.Sin(Time.time * 6f + ge.GetInstanceID()) * 0.03f;
                // The height is set again from the head height every frame, so a change of Stage
                // is followed without a rebuild.
                v.Root.localPosition = new Vector3(0f, HeightFor(ge) + bob, 0f);
                SetVisible(v, true);
            }
        }

        private static void SetVisible(Visual v, bool on)
        {
            v.Shown = on;
            if (v.Root != null && v.Root.gameObject.activeSelf != on) v.Root.gameObject.SetActive(on);
            // HeadLoadTop gets the foot-to-top height while shown and 0 while hidden. The
            // renderers are switched as well as the root's active flag.
            if (v.Entity != null) v.Entity.HeadLoadTop = on ? v.Top : 0f;
            for (int i = 0; i < v.Renderers.Count; i++)
            {
                if (v.Renderers[i] != null) v.Renderers[i].enabled = on;
            }
        }

        private static Visual Create(GnomeEntity entity)
        {
            // Attaches to Standing when present, otherwise to the gnome's own transform. A
            // leftover child with the same name is destroyed first so an old root does not stay
            // next to the new one.
            Transform parentRoot = entity.Standing != null ? entity.Standing : entity.transform;
            Transform existing = parentRoot.Find(ChildName);
            if (existing != null) UnityEngine.Object.Destroy(existing.gameObject);

            GameObject root = new GameObject(ChildName);
            root.transform.SetParent(parentRoot, false);
            root.transform.localPosition = new Vector3(0f, HeightFor(entity), 0f);
            root.transform.localRotation = Quaternion.identity;
            root.transform.localScale = Vector3.one;
            return new Visual
            {
                Entity = entity,
                Root = root.transform
            };
        }

        // Cada id da lista (separada por vírgulas, no máximo MaxPieces) leva a miniatura do
        // prefab; se ela falhar, entra o baú de voxels na escala da cabeça (VoxelScale).
        private static void Rebuild(Visual v, string ids)
        {
            for (int i = 0; i < v.Pieces.Count; i++)
            {
                var p = v.Pieces[i];
                if (p == null) continue;
                // Pieces are deactivated before Destroy because Unity only destroys objects at the
                // end of the frame; this hides the old stack at once.
                p.SetActive(false);
                UnityEngine.Object.Destroy(p);
            }
            v.Pieces.Clear();
            v.Renderers.Clear();
            v.Ids = ids;
            v.RetryAt = 0f;

            IdParts.Clear();
            if (!string.IsNullOrEmpty(ids))
            {
                int start = 0;
                // Scanning up to ids.Length inclusive flushes the last segment. Empty segments are
                // skipped, and parsing stops at MaxPieces. Example: "a,,b, c" gives a, b and c.
                for (int i = 0; i <= ids.Length && IdParts.Count < MaxPieces; i++)
                {
                    if (i < ids.Length && ids[i] != ',') continue;
                    if (i > start) IdParts.Add(ids.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            // An empty list gets one null entry, which resolves to the voxel chest, so at least
            // one piece is built.
            if (IdParts.Count == 0) IdParts.Add(null);

            PieceTemplates.Clear();
            PieceSizes.Clear();
            for (int k = 0; k < IdParts.Count; k++)
            {
                bool retry = false;
                // Empty ids, including segments that were only spaces, skip the lookup and use the
                // voxel chest.
                var template = string.IsNullOrEmpty(IdParts[k]) ? null : GetTemplate(IdParts[k], out retry);
                // Only an unavailable ItemManager asks for a retry; other failures are cached as
                // null and are not retried.
                if (template == null && retry) v.RetryAt = Time.unscaledTime + RetrySeconds;
                Vector3 size;
                if (template == null || !TemplateSizes.TryGetValue(IdParts[k], out size))
                {
                    // VoxelTemplate is read before _voxelSize because the getter sets _voxelSize
                    // when it first builds the template.
                    template = VoxelTemplate;
                    size = _voxelSize;
                }
                PieceTemplates.Add(template);
                PieceSizes.Add(size);
            }
            Layout(v);
        }

        // Monta as caixas na cabeça. Um ou dois: empilhados no Y local, o segundo virado 12
        // graus. Três a oito: em pares lado a lado, grupo sobre grupo, alternando a orientação
        // (0 e 90 graus). A altura da pilha cabe em MaxPileHeight reduzindo a escala.
        private static void Layout(Visual v)
        {
            int n = PieceTemplates.Count;
            // Base scale is 1 for one piece, 0.8 for two and 0.62 for three or more. baseHeight is
            // the unscaled stack height used to cap it.
            float scale = n == 2 ? 0.8f : (n == 1 ? 1.0f : 0.62f);
            float baseHeight = 0f;
            if (n <= 2)
            {
                for (int i = 0; i < n; i++) baseHeight += PieceSizes[i].y;
            }
            else
            {
                // From three pieces on, each group of two counts once, at the height of its taller
                // piece; an odd last piece forms a group of its own. Example: five pieces make the
                // groups {0,1}, {2,3} and {4}.
                for (int group = 0; group * 2 < n; group++)
                {
                    float h = PieceSizes[group * 2].y;
                    if (group * 2 + 1 < n) h = Mathf.Max(h, PieceSizes[group * 2 + 1].y);
                    baseHeight += h;
                }
            }
            // Caps only stacks of two or more. Example: two voxel chests are 0.616 tall each, so
            // baseHeight is 1.232; 1.232 × 0.8 = 0.986 exceeds 0.62, so scale becomes 0.62 / 1.232
            // ≈ 0.503. A single chest keeps scale 1.
            if (n > 1 && baseHeight * scale > MaxPileHeight) scale = MaxPileHeight / Mathf.Max(0.01f, baseHeight);

            float y = 0f;
            for (int i = 0; i < n; i++)
            {
                Vector3 size = PieceSizes[i];
                Vector3 position;
                Quaternion rotation;
                if (n <= 2)
                {
                    position = new Vector3(0f, y, 0f);
                    rotation = Quaternion.Euler(0f, i == 0 ? 0f : 12f, 0f);
                    y += size.y * scale;
                }
                else
                {
                    int group = i / 2;
                    bool pair = group * 2 + 1 < n;
                    bool flat = group % 2 == 0;
                    // Each member of a pair sits half its own scaled width plus 0.01 from the
                    // centre. Even groups spread on X, and odd groups spread on Z and are turned
                    // 90 degrees.
                    float gap = pair ? size.x * scale * 0.5f + 0.01f : 0f;
                    float lateral = pair ? (i % 2 == 0 ? -gap : gap) : 0f;
                    position = flat ? new Vector3(lateral, y, 0f) : new Vector3(0f, y, lateral);
                    rotation = Quaternion.Euler(0f, flat ? 0f : 90f, 0f);
                    // y rises once per group, after its second piece or after a lone last piece,
                    // by the height of the taller piece in the group.
                    if (i % 2 == 1 || !pair)
                    {
                        float h = PieceSizes[i].y;
                        if (pair) h = Mathf.Max(h, PieceSizes[i - 1].y);
                        y += h * scale;
                    }
                }
                var piece = UnityEngine.Object.Instantiate(PieceTemplates[i], v.Root, false);
                piece.name = "Chest" + i;
                piece.SetActive(true);
                piece.transform.localPosition = position;
                piece.transform.localRotation = rotation;
                piece.transform.localScale = Vector3.one * scale;
                v.Pieces.Add(piece);
                // Inactive children are included so that SetVisible can switch every renderer.
                v.Renderers.AddRange(piece.GetComponentsInChildren<Renderer>(true));
            }
            // Pile feeds Visual.Top and from there HeadLoadTop.
            v.Pile = Mathf.Max(y, 0.05f);
        }

        private static Transform Storage
        {
            get
            {
                // Created on first use, inactive and kept across scene loads, so templates
                // parented under it stay invisible and outlive scene changes. It is created again
                // if it was destroyed.
                if (_storage == null)
                {
                    var go = new GameObject("Gnomes_ChestMiniatures");
                    go.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _storage = go.transform;
                }
                return _storage;
            }
        }

        // Baú de voxels na escala da cabeça (VoxelLibrary, bloco de 0.07 escalado por
        // VoxelScale), com a tampa presa na dobradiça da borda de trás. Usado quando a
        // miniatura do prefab está indisponível.
        private static GameObject VoxelTemplate
        {
            get
            {
                // Built on first access and reused afterwards.
                if (_voxelTemplate != null) return _voxelTemplate;
                var root = new GameObject("Gnomes_ChestMini_Voxel");
                root.transform.SetParent(Storage, false);
                var model = new GameObject("Voxel");
                model.transform.SetParent(root.transform, false);
                model.transform.localScale = Vector3.one * VoxelScale;
                float block = 0.07f;
                Mesh body;
                Material bodyMaterial;
                VoxelLibrary.GetWoodChest(out body, out bodyMaterial);
                CreateModel(model.transform, body, bodyMaterial);
                var hinge = new GameObject("LidHinge");
                hinge.transform.SetParent(model.transform, false);
                // The hinge sits 10 blocks up and 5.5 blocks along Z, and the lid model is moved
                // back by 5.5 blocks inside it.
                hinge.transform.localPosition = new Vector3(0f, 10f * block, 5.5f * block);
                Mesh lid;
                Material lidMaterial;
                VoxelLibrary.GetWoodChestLid(out lid, out lidMaterial);
                CreateModel(hinge.transform, lid, lidMaterial).transform.localPosition =
                    new Vector3(0f, 0f, -5.5f * block);
                // 16 × 16 × 11 blocks scaled by VoxelScale: 0.616 × 0.616 × 0.4235.
                _voxelSize = new Vector3(16 * block * VoxelScale, 16 * block * VoxelScale, 11 * block * VoxelScale);
                _voxelTemplate = root;
                return root;
            }
        }

        private static MeshRenderer CreateModel(Transform parent, Mesh mesh, Material material)
        {
            var model = new GameObject("Model");
            model.transform.SetParent(parent, false);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = model.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            return renderer;
        }

        /// <summary>
        /// Returns the cached or newly built miniature for a chest id, or null. retry is true only
        /// when ItemManager is not available yet, and that outcome is not cached.
        /// </summary>
        private static GameObject GetTemplate(string chestId, out bool retry)
        {
            retry = false;
            GameObject cached;
            if (Templates.TryGetValue(chestId, out cached))
            {
                if (cached != null) return cached;
                // A real null stored here is a recorded failure and returns at once. An entry that
                // Unity reports as null only because it was destroyed falls through and is built
                // again.
                if ((object)cached == null) return null;
            }

            var im = ItemManager.Instance;
            if (im == null) { retry = true; return null; }

            GameObject miniature = null;
            string failure = null;
            try
            {
                var so = im.GetCarriableDataSoByID(chestId);
                if (so == null) failure = "id não existe no banco de baús do jogo";
                else
                {
                    // Primeiro o CarriableObjectPrefab; o CarriedObjectPrefab só se ele falhar.
                    if (so.CarriableObjectPrefab != null) miniature = Build(chestId, so.CarriableObjectPrefab.gameObject);
                    if (miniature == null && so.CarriedObjectPrefab != null) miniature = Build(chestId, so.CarriedObjectPrefab.gameObject);
                    if (miniature == null) failure = "o baú não tem malhas visíveis";
                }
            }
            catch (Exception e)
            {
                failure = e.GetType().Name + ": " + e.Message;
                // A partly built miniature is discarded, so the failure is cached as null.
                if (miniature != null) { UnityEngine.Object.Destroy(miniature); miniature = null; }
            }
            // Success and failure are both cached, so the warning for a failed id is logged once.
            Templates[chestId] = miniature;
            if (miniature == null)
                Plugin.Log.LogWarning("Gnomes: miniatura do baú " + chestId + " indisponível (" + failure +
                    "); usando o baú de voxels na cabeça do Caçador.");
            return miniature;
        }

        // Em cada LODGroup ativo com dois ou mais níveis, fica o primeiro nível que tem algum
        // renderer; os renderers dos outros níveis que não estão nele são pulados na cópia.
        private static HashSet<Renderer> LodSkipSet(GameObject source)
        {
            var skip = new HashSet<Renderer>();
            var groups = source.GetComponentsInChildren<LODGroup>(true);
            for (int g = 0; g < groups.Length; g++)
            {
                var lod = groups[g];
                if (lod == null || !lod.enabled) continue;
                LOD[] levels = lod.GetLODs();
                if (levels == null || levels.Length < 2) continue;
                int keep = -1;
                for (int i = 0; i < levels.Length && keep < 0; i++)
                {
                    if (levels[i].renderers == null) continue;
                    foreach (var r in levels[i].renderers)
                    {
                        if (r != null) { keep = i; break; }
                    }
                }
                // A group with no live renderer in any level is left alone. Example: LOD0 with A
                // and B and LOD1 with A and C skips only C; if LOD0 has no live renderer, LOD1 is
                // kept instead.
                if (keep < 0) continue;
                var kept = new HashSet<Renderer>();
                foreach (var r in levels[keep].renderers) if (r != null) kept.Add(r);
                for (int i = 0; i < levels.Length; i++)
                {
                    if (i == keep || levels[i].renderers == null) continue;
                    foreach (var r in levels[i].renderers)
                    {
                        if (r != null && !kept.Contains(r)) skip.Add(r);
                    }
                }
            }
            return skip;
        }

        private static GameObject Build(string chestId, GameObject source)
        {
            GameObject root = new GameObject("Gnomes_ChestMini_" + chestId);
            root.transform.SetParent(Storage, false);
            var filters = new List<MeshFilter>();
            int skinned = 0;
            Transform clone = WeaponVisuals.CopyRenderers(source.transform, root.transform, true,
                LodSkipSet(source), filters, ref skinned);
            // No copied mesh filters means nothing to show. The root is destroyed, and the null
            // result lets GetTemplate try the other prefab or record the failure.
            if (filters.Count == 0)
            {
                UnityEngine.Object.Destroy(root);
                return null;
            }

            // As medidas são tomadas no espaço local do clone.
            Matrix4x4 toClone = clone.worldToLocalMatrix;
            Bounds b = WeaponVisuals.MeshBounds(filters[0], toClone);
            for (int i = 1; i < filters.Count; i++) b.Encapsulate(WeaponVisuals.MeshBounds(filters[i], toClone));
            float span = Mathf.Max(b.size.x, b.size.z);
            // The width check uses the larger of X and Z, and a near-zero width or height is
            // rejected.
            if (span < 0.001f || b.size.y < 0.001f) { UnityEngine.Object.Destroy(root); return null; }

            // Example: bounds 1.0 wide and 0.8 tall give min(0.46, 0.525) = 0.46, so the copy ends
            // up 0.46 wide and 0.368 tall.
            float scale = Mathf.Min(MiniatureWidth / span, MiniatureMaxHeight / b.size.y);
            Quaternion flip = Quaternion.Euler(0f, 180f, 0f);
            Vector3 anchor = new Vector3(b.center.x, b.min.y, b.center.z);
            clone.localRotation = flip;
            clone.localScale = Vector3.one * scale;
            // The clone is turned 180 degrees and shifted so the bottom centre of its bounds lands
            // on the root's origin; Layout stacks pieces from that point.
            clone.localPosition = -(flip * (anchor * scale));
            // Stored sizes are already scaled, and the 180-degree turn leaves the X and Z extents
            // unchanged.
            TemplateSizes[chestId] = new Vector3(
                b.size.x * scale,
                b.size.y * scale,
                b.size.z * scale);

            if (Plugin.VerboseLog) Plugin.Log.LogInfo(string.Format(
                "Gnomes: miniatura do baú {0} montada de '{1}': {2} malhas ({3} de esqueleto), ",
                chestId, source.name, filters.Count, skinned) + string.Format(
                "caixa {0:0.##}x{1:0.##}x{2:0.##} m, escala {3:0.###}.", b.size.x, b.size.y, b.size.z, scale));
            return root;
        }
    }
}
