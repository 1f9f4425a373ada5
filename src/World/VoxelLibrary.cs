using System;
using System.Collections.Generic;
using Gnomes.Net;
using UnityEngine;

namespace Gnomes.World
{
    /// <summary>
    /// Every model the plug-in builds itself, as plain blocky voxel shapes, built on first use
    /// and cached. The geometry points come from the same cell numbers as the meshes they
    /// describe. Models face -z (their right side is -x).
    /// </summary>
    internal static class VoxelLibrary
    {
        public enum GnomePart { Body, LegR, LegL, ArmR, ArmL, HatGlow }
        public enum StashPart { Body, BodyGlow, Lid, LidGlow }

        // Cell sizes in metres. The gnome grid is 16×30×16 (1.07 m tall at stage 1), the stash grid
        // 41×51×41 (1.435 × 1.785 m), the fairy body grid 32×86×21 (1.505 m tall).
        private const float GnomeVoxel = 0.0356f;
        private const float StashVoxel = 0.035f;
        private const float FairyVoxel = 0.0175f;
        private const float ChestVoxel = 0.07f;
        private const float PlantVoxel = 0.025f;
        private const float DotVoxel = 0.03f;

        /// <summary>Height of the hat's brim above the gnome's feet, and the hat's own height.</summary>
        public const float HatMeshDrop = 21 * GnomeVoxel;
        public const float HatHeight = 9 * GnomeVoxel;

        /// <summary>Lid hinge (top of the body, back edge) in stash space.</summary>
        public static readonly Vector3 StashHingeLocal = new Vector3(0f, 36 * StashVoxel, 19.5f * StashVoxel);

        // Fairy parts in hover space: the light core in front of the chest, the wing roots on the
        // back. The mesh offsets put the core mesh's centre and the wing's root on their pivots.
        public static readonly Vector3 FairyCoreLocal = new Vector3(0f, 47 * FairyVoxel, -5 * FairyVoxel);
        public static readonly Vector3 FairyCoreMeshOffset = new Vector3(0f, -2.5f * FairyVoxel, 0f);
        public static readonly Vector3 FairyWingLocal = new Vector3(0.1f, 50 * FairyVoxel, 3.5f * FairyVoxel);
        public static readonly Vector3 FairyWingMeshOffset = new Vector3(0f, -14 * FairyVoxel, 12 * FairyVoxel);

        private static readonly Color32
            Skin = C(240, 190, 150), Beard = C(236, 236, 228), Nose = C(226, 140, 130), Mouth = C(120, 50, 50),
            Eye = C(30, 30, 40), FuryEye = C(230, 40, 30), Shirt = C(96, 120, 70), Belt = C(90, 60, 35),
            Pants = C(70, 70, 95), Boot = C(70, 45, 30), Gold = C(240, 200, 80), Wood = C(150, 100, 55),
            WoodDark = C(110, 70, 40), Iron = C(90, 90, 100), Dress = C(200, 120, 220), Bodice = C(230, 170, 240),
            Hair = C(250, 215, 110), FairySkin = C(250, 220, 195), Gem = C(150, 230, 255), Wing = C(200, 240, 255),
            White = C(255, 255, 255), Leaf = C(70, 140, 50), MossLight = C(130, 190, 90), Cap = C(200, 50, 45);
        private static readonly Color32[] HatColors = { C(196, 40, 44), C(52, 96, 200), C(56, 150, 70) };
        private static readonly Color32[] MossColors = { C(70, 140, 60), C(90, 165, 70), C(60, 120, 55) };
        private static readonly Color32[] PlantColors = { C(250, 220, 70), C(110, 150, 240), C(90, 160, 60) };

        private static Color32 C(byte r, byte g, byte b) => new Color32(r, g, b, 255);

        [Flags]
        private enum Opt { None = 0, Glow = 1, Lod = 2, Centre = 4 }

        private sealed class Part
        {
            public Mesh Near, Far;
            public Material Material;

            public void Out(out Mesh mesh, out Material material)
            {
                mesh = Near;
                material = Material;
            }
        }

        private static readonly Dictionary<string, Part> Cache = new Dictionary<string, Part>();
        private static readonly bool[] StageWarm = new bool[4];
        private static Vector3[] _dotVertices, _dotNormals;
        private static int[] _dotTriangles;
        private static Material _dotMaterial;

        // ---------------------------------------------------------------- materials

        /// <summary>
        /// Lit material drawing the atlas. Emission is wired to the atlas too, black until a
        /// caller or a property block sets _EmissionColor. Null when no lit shader is found.
        /// </summary>
        public static Material CreateMaterial(Texture2D atlas, string name)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            if (shader == null)
                return null;
            var material = new Material(shader) { name = name, mainTexture = atlas };
            material.EnableKeyword("_EMISSION");
            material.SetTexture("_EmissionMap", atlas);
            material.SetColor("_EmissionColor", Color.black);
            return material;
        }

        private static Material Glow(Material material)
        {
            if (material != null)
                material.SetColor("_EmissionColor", Color.white);
            return material;
        }

        /// <summary>Builds (once) the mesh, optional half-resolution far mesh and material of a model.</summary>
        private static Part Get(string key, float voxel, Opt opt, Func<VoxelModel> build)
        {
            if (Cache.TryGetValue(key, out Part part) && part.Near != null)
                return part;
            VoxelModel model = build();
            string name = "Gnomes_" + key;
            part = new Part { Near = model.BuildMesh(voxel, name, out Texture2D atlas, false) };
            if ((opt & Opt.Centre) != 0)
            {
                Vector3[] vertices = part.Near.vertices;
                for (int i = 0; i < vertices.Length; i++)
                    vertices[i].y -= model.SizeY * voxel * 0.5f;
                part.Near.vertices = vertices;
                part.Near.RecalculateBounds();
            }
            if ((opt & Opt.Lod) != 0)
            {
                part.Far = model.Coarse().BuildMesh(voxel * 2f, name + "_Far", out Texture2D farAtlas, false);
                // The coarse model keeps the palette, so the near atlas serves both meshes.
                UnityEngine.Object.Destroy(farAtlas);
            }
            part.Material = CreateMaterial(atlas, name + "_Material");
            if ((opt & Opt.Glow) != 0)
                Glow(part.Material);
            Cache[key] = part;
            return part;
        }

        // Fills a box on the right side (low x), or its mirror image on the left side.
        private static void Pair(VoxelModel m, bool right, int x0, int y0, int z0, int x1, int y1, int z1, Color32 c)
        {
            if (right)
                m.Fill(x0, y0, z0, x1, y1, z1, c);
            else
                m.Fill(m.SizeX - 1 - x1, y0, z0, m.SizeX - 1 - x0, y1, z1, c);
        }

        private static void Both(VoxelModel m, int x0, int y0, int z0, int x1, int y1, int z1, Color32 c)
        {
            Pair(m, true, x0, y0, z0, x1, y1, z1, c);
            Pair(m, false, x0, y0, z0, x1, y1, z1, c);
        }

        // Three crossing bars: a small star for sparkles and firefly dots.
        private static VoxelModel Plus(Color32 c)
        {
            var m = new VoxelModel(3, 3, 3);
            m.Fill(0, 1, 1, 2, 1, 1, c);
            m.Fill(1, 0, 1, 1, 2, 1, c);
            m.Fill(1, 1, 0, 1, 1, 2, c);
            return m;
        }

        // ---------------------------------------------------------------- gnome

        private static int Stage(int stage) => Mathf.Clamp(stage, 1, 3);

        // Stage 2 (top level) and 3 (fury) are the stage-1 model, 15 % larger a stage (fury with red eyes).
        private static float StageScale(int stage) => 1f + 0.15f * (Stage(stage) - 1);

        private static float Side(bool right) => right ? -1f : 1f;

        private static Vector3 GnomeCell(int stage, float x, float y, float z) =>
            new Vector3(x, y, z) * (GnomeVoxel * StageScale(stage));

        public static Vector3 GnomeStagePoint(int stage, Vector3 basePoint) => basePoint * StageScale(stage);

        public static float GnomeHeight(int stage) => 30 * GnomeVoxel * StageScale(stage);

        /// <summary>Where carried loads sit: the top of the hat.</summary>
        public static float GnomeHeadLoadY(int stage) => GnomeHeight(stage);

        /// <summary>Leg joint: top centre of the leg.</summary>
        public static Vector3 GnomeHip(int stage, bool right) => GnomeCell(stage, Side(right) * 2.5f, 5f, 0f);

        /// <summary>Waist height (top of the legs), the pivot of the body's lean.</summary>
        public static float GnomeHipY(int stage) => GnomeHip(stage, true).y;

        /// <summary>Arm joint: inside the top of the sleeve.</summary>
        public static Vector3 GnomeShoulder(int stage, bool right) => GnomeCell(stage, Side(right) * 6f, 13.5f, 0f);

        /// <summary>Centre of the hand at the bottom of the arm mesh.</summary>
        public static Vector3 GnomeGrip(int stage, bool right) => GnomeCell(stage, Side(right) * 6f, 9f, 0f);

        /// <summary>Front face of the mouth on the beard.</summary>
        public static Vector3 GnomeMouthOuter(int stage) => GnomeCell(stage, 0f, 14.5f, -6f);

        public static void GetGnomePart(int stage, GnomeKind kind, GnomePart part, out Mesh full, out Mesh far,
            out Material material)
        {
            stage = Stage(stage);
            Part p = Get("Gnome" + stage + "_" + kind + "_" + part, GnomeVoxel * StageScale(stage),
                part == GnomePart.HatGlow ? Opt.Glow | Opt.Lod : Opt.Lod, () => Gnome(kind, part, stage));
            far = p.Far;
            p.Out(out full, out material);
        }

        public static bool GnomeStageReady(int stage) => StageWarm[Stage(stage)];

        /// <summary>Builds every kind's parts of a stage ahead of use.</summary>
        public static void PrewarmGnomeStage(int stage)
        {
            foreach (GnomeKind kind in Enum.GetValues(typeof(GnomeKind)))
                for (int i = 0; i < 6; i++)
                    GetGnomePart(stage, kind, (GnomePart)i, out _, out _, out _);
            StageWarm[Stage(stage)] = true;
        }

        public static void GetHat(GnomeKind kind, out Mesh hat, out Material hatMaterial, out Mesh glow,
            out Material glowMaterial)
        {
            // The hat as it sits on a stage-1 gnome; HatMeshDrop brings its brim down to 0.
            Get("Hat_" + kind, GnomeVoxel, Opt.None, () =>
            {
                var m = new VoxelModel(16, 30, 16);
                Hat(m, HatColors[(int)kind]);
                return m;
            }).Out(out hat, out hatMaterial);
            GetGnomePart(1, kind, GnomePart.HatGlow, out glow, out _, out glowMaterial);
        }

        // Every part shares the 16×30×16 grid, so each mesh is already in body space. Cells: legs
        // y 0-4, torso 5-13, head 14-20, hat 21-29; front is z 2-3.
        private static VoxelModel Gnome(GnomeKind kind, GnomePart part, int stage)
        {
            var m = new VoxelModel(16, 30, 16);
            bool right = part == GnomePart.LegR || part == GnomePart.ArmR;
            switch (part)
            {
                case GnomePart.Body:
                    m.Fill(3, 5, 4, 12, 13, 11, Shirt);
                    m.Fill(3, 8, 4, 12, 8, 11, Belt);
                    m.Fill(7, 8, 3, 8, 8, 3, Gold);
                    m.Fill(4, 14, 3, 11, 20, 12, Skin);
                    m.Fill(5, 10, 2, 10, 14, 3, Beard);
                    m.Fill(7, 14, 2, 8, 14, 2, Mouth);
                    m.Fill(7, 15, 2, 8, 16, 2, Nose);
                    Both(m, 5, 17, 3, 6, 17, 3, stage == 3 ? FuryEye : Eye);
                    Hat(m, HatColors[(int)kind]);
                    break;
                case GnomePart.LegR:
                case GnomePart.LegL:
                    Pair(m, right, 4, 2, 6, 6, 4, 9, Pants);
                    Pair(m, right, 4, 0, 5, 6, 1, 9, Boot);
                    break;
                case GnomePart.ArmR:
                case GnomePart.ArmL:
                    Pair(m, right, 1, 10, 7, 2, 13, 8, Shirt);
                    Pair(m, right, 1, 8, 7, 2, 9, 8, Skin);
                    break;
                default:
                    // Glowing band around the hat's lowest tier.
                    Both(m, 3, 22, 3, 3, 22, 12, Gold);
                    m.Fill(4, 22, 3, 11, 22, 3, Gold);
                    m.Fill(4, 22, 12, 11, 22, 12, Gold);
                    break;
            }
            return m;
        }

        // A brim and four narrowing tiers, from y 21 to the top of the grid.
        private static void Hat(VoxelModel m, Color32 c)
        {
            m.Fill(2, 21, 2, 13, 21, 13, c);
            for (int i = 0; i < 4; i++)
                m.Fill(4 + i, 22 + 2 * i, 4 + i, 11 - i, 23 + 2 * i, 11 - i, c);
        }

        // ---------------------------------------------------------------- stash and chest

        public static void GetStashPart(StashPart part, out Mesh near, out Mesh far, out Material material)
        {
            bool glow = part == StashPart.BodyGlow || part == StashPart.LidGlow;
            Part p = Get("Stash_" + part, StashVoxel, glow ? Opt.Glow | Opt.Lod : Opt.Lod, () => Stash(part));
            far = p.Far;
            p.Out(out near, out material);
        }

        // One 41×51×41 grid for all four parts: body y 0-35, lid y 36-50, glow pieces on the
        // front face (z 0).
        private static VoxelModel Stash(StashPart part)
        {
            var m = new VoxelModel(41, 51, 41);
            switch (part)
            {
                case StashPart.Body:
                    m.Fill(1, 0, 1, 39, 35, 39, Wood);
                    for (int y = 6; y < 33; y += 6)
                        m.Fill(1, y, 1, 39, y, 39, WoodDark);
                    m.Fill(0, 0, 0, 40, 1, 40, Iron);
                    m.Fill(0, 33, 0, 40, 34, 40, Iron);
                    for (int x = 0; x <= 39; x += 39)
                        for (int z = 0; z <= 39; z += 39)
                            m.Fill(x, 0, z, x + 1, 35, z + 1, Iron);
                    break;
                case StashPart.BodyGlow:
                    m.Fill(17, 24, 0, 23, 31, 0, Gold);
                    m.Fill(20, 26, 0, 20, 28, 0, WoodDark);
                    break;
                case StashPart.Lid:
                    m.Fill(1, 36, 1, 39, 46, 39, Wood);
                    m.Fill(1, 47, 3, 39, 48, 37, Wood);
                    m.Fill(1, 49, 7, 39, 50, 33, Wood);
                    m.Fill(0, 36, 0, 40, 37, 40, Iron);
                    break;
                default:
                    m.Fill(19, 40, 0, 21, 42, 0, Gem);
                    break;
            }
            return m;
        }

        /// <summary>Carried chest body: 16×10×11 blocks of 0.07; the lid adds 6 blocks on top.</summary>
        public static void GetWoodChest(out Mesh mesh, out Material material) => Get("WoodChest", ChestVoxel, Opt.None, () =>
        {
            var m = new VoxelModel(16, 10, 11);
            m.Fill(0, 0, 0, 15, 9, 10, Wood);
            m.Fill(0, 0, 0, 15, 0, 10, Iron);
            m.Fill(0, 9, 0, 15, 9, 10, Iron);
            m.Fill(7, 5, 0, 8, 7, 0, Gold);
            return m;
        }).Out(out mesh, out material);

        /// <summary>Carried chest lid, pivot at its bottom centre (the body's top centre).</summary>
        public static void GetWoodChestLid(out Mesh mesh, out Material material) => Get("WoodChestLid", ChestVoxel, Opt.None, () =>
        {
            var m = new VoxelModel(16, 6, 11);
            m.Fill(0, 0, 0, 15, 3, 10, Wood);
            m.Fill(0, 4, 1, 15, 5, 9, Wood);
            m.Fill(0, 0, 0, 15, 0, 10, Iron);
            m.Fill(7, 0, 0, 8, 1, 0, Gold);
            return m;
        }).Out(out mesh, out material);

        // ---------------------------------------------------------------- fairy

        public static void GetFairyBody(out Mesh mesh, out Material material) => FairyBody().Out(out mesh, out material);

        public static void GetFairyWing(out Mesh mesh, out Material material) => FairyWing().Out(out mesh, out material);

        public static void GetFairyCore(out Mesh mesh, out Material material) => FairyCore().Out(out mesh, out material);

        /// <summary>The half-resolution meshes of body, wing and core.</summary>
        public static void GetFairyLod(out Mesh body, out Mesh wing, out Mesh core)
        {
            body = FairyBody().Far;
            wing = FairyWing().Far;
            core = FairyCore().Far;
        }

        // Skirt tiers, torso, arms (the right hand holds the staff), head, hair and antennae. The
        // staff's top cell (3, 79, 7) is FairyEntity's staff tip.
        private static Part FairyBody() => Get("FairyBody", FairyVoxel, Opt.Lod, () =>
        {
            var m = new VoxelModel(32, 86, 21);
            Both(m, 12, 0, 8, 14, 3, 12, Bodice);
            for (int i = 0; i < 4; i++)
                m.Fill(8 + i, 4 + 9 * i, 4 + i, 23 - i, 12 + 9 * i, 16 - i, Dress);
            m.Fill(12, 40, 7, 19, 53, 13, Bodice);
            Both(m, 9, 40, 8, 11, 52, 10, Bodice);
            Pair(m, false, 9, 38, 8, 11, 39, 10, FairySkin);
            m.Fill(3, 16, 7, 3, 74, 7, Wood);
            m.Fill(2, 75, 6, 4, 77, 8, Gem);
            m.Fill(3, 78, 7, 3, 79, 7, Gem);
            m.Fill(5, 42, 8, 8, 44, 9, FairySkin);
            m.Fill(2, 42, 6, 4, 44, 8, FairySkin);
            m.Fill(10, 54, 4, 21, 69, 16, FairySkin);
            Both(m, 12, 61, 4, 13, 62, 4, Eye);
            m.Fill(15, 57, 4, 16, 57, 4, Nose);
            m.Fill(9, 66, 3, 22, 74, 17, Hair);
            Both(m, 13, 75, 9, 13, 83, 9, Hair);
            Both(m, 12, 84, 8, 14, 85, 10, Gem);
            return m;
        });

        // A one-cell-thick plate reaching back (+z) from its root at y 14, z 0.
        private static Part FairyWing() => Get("FairyWing", FairyVoxel, Opt.Glow | Opt.Lod, () =>
        {
            var m = new VoxelModel(1, 36, 24);
            m.Fill(0, 14, 0, 0, 35, 23, Wing);
            m.Fill(0, 0, 0, 0, 13, 15, Wing);
            m.Fill(0, 14, 0, 0, 14, 23, White);
            m.Fill(0, 0, 0, 0, 35, 0, White);
            return m;
        });

        private static Part FairyCore() => Get("FairyCore", FairyVoxel, Opt.Glow | Opt.Lod, () =>
        {
            var m = new VoxelModel(5, 5, 5);
            m.Fill(1, 0, 1, 3, 4, 3, White);
            m.Fill(0, 1, 1, 4, 3, 3, White);
            m.Fill(1, 1, 0, 3, 3, 4, White);
            return m;
        });

        /// <summary>
        /// Box in hover space holding both wings at every flap angle between the two limits,
        /// with the wings placed and turned as GnomeFactory and FairyEntity place them.
        /// </summary>
        public static void FairyWingBounds(float openMinDeg, float openMaxDeg, out Vector3 center, out Vector3 size)
        {
            Vector3 min = Vector3.one * float.MaxValue, max = -min;
            for (int side = -1; side <= 1; side += 2)
            {
                var pivot = new Vector3(-0.00875f + FairyWingLocal.x * side, FairyWingLocal.y, FairyWingLocal.z);
                for (int step = 0; step <= 8; step++)
                {
                    float open = Mathf.Lerp(openMinDeg, openMaxDeg, step / 8f);
                    Quaternion turn = Quaternion.Euler(0f, open * side, -12f * side);
                    for (int k = 0; k < 8; k++)
                    {
                        // Corners of the wing mesh (1×36×24 cells, centred on x and z), moved by the mesh offset.
                        var corner = new Vector3(((k & 1) - 0.5f) * FairyVoxel, (k & 2) == 0 ? 0f : 36 * FairyVoxel,
                            ((k & 4) == 0 ? -12f : 12f) * FairyVoxel) + FairyWingMeshOffset;
                        Vector3 p = pivot + turn * new Vector3(corner.x * side, corner.y, corner.z);
                        min = Vector3.Min(min, p);
                        max = Vector3.Max(max, p);
                    }
                }
            }
            center = (min + max) * 0.5f;
            size = max - min;
        }

        public static void GetFairySparkle(out Mesh mesh, out Material material) =>
            Get("FairySparkle", 0.02f, Opt.Glow | Opt.Centre, () => Plus(White)).Out(out mesh, out material);

        /// <summary>Texel centre of a firefly colour in the dot atlas: hue across, glow level up.</summary>
        public static Vector2 FairyDotUv(int hue, int level) => new Vector2((hue + 0.5f) / 16f, (level + 0.5f) / 16f);

        /// <summary>A centred firefly dot, and a glowing material whose atlas holds 16 hues × 16 levels.</summary>
        public static void GetFairyDot(out Vector3[] vertices, out Vector3[] normals, out int[] triangles,
            out Material material)
        {
            if (_dotMaterial == null)
            {
                var colors = new Color32[256];
                for (int level = 0; level < 16; level++)
                    for (int hue = 0; hue < 16; hue++)
                    {
                        // Pastel hue wheel, scaled by the level (level 0 is black).
                        float h = hue / 16f * 6f, k = level / 15f * 255f;
                        float r = Mathf.Clamp01(Mathf.Abs(h - 3f) - 1f), g = Mathf.Clamp01(2f - Mathf.Abs(h - 2f)),
                            b = Mathf.Clamp01(2f - Mathf.Abs(h - 4f));
                        colors[level * 16 + hue] = new Color32((byte)((0.6f * r + 0.4f) * k), (byte)((0.6f * g + 0.4f) * k),
                            (byte)((0.6f * b + 0.4f) * k), 255);
                    }
                _dotMaterial = Glow(CreateMaterial(VoxelModel.PaletteTexture(colors, "Gnomes_FairyDotAtlas"),
                    "Gnomes_FairyDotMaterial"));
                var v = new List<Vector3>();
                var n = new List<Vector3>();
                var t = new List<int>();
                Plus(White).Faces(DotVoxel, v, n, new List<Vector2>(), t);
                for (int i = 0; i < v.Count; i++)
                    v[i] -= new Vector3(0f, 1.5f * DotVoxel, 0f);
                _dotVertices = v.ToArray();
                _dotNormals = n.ToArray();
                _dotTriangles = t.ToArray();
            }
            vertices = _dotVertices;
            normals = _dotNormals;
            triangles = _dotTriangles;
            material = _dotMaterial;
        }

        // ---------------------------------------------------------------- garden

        /// <summary>Variants 0-2 are moss tufts, 3 a mushroom, 4-5 flowers, 6 a grass clump.</summary>
        public static bool GardenIsMoss(int variant) => variant < 3;

        public static void GetGardenPlant(int variant, out Mesh mesh, out Material material)
        {
            variant = Mathf.Clamp(variant, 0, 6);
            Get("Plant" + variant, PlantVoxel, Opt.None, () => Plant(variant)).Out(out mesh, out material);
        }

        private static VoxelModel Plant(int variant)
        {
            if (GardenIsMoss(variant))
            {
                int n = 4 + variant;
                var moss = new VoxelModel(n, 2, n);
                moss.Fill(0, 0, 1, n - 1, 0, n - 2, MossColors[variant]);
                moss.Fill(1, 0, 0, n - 2, 0, n - 1, MossColors[variant]);
                moss.Fill(1, 1, 1, n - 2, 1, n - 2, MossLight);
                return moss;
            }
            var m = new VoxelModel(5, 7, 5);
            switch (variant)
            {
                case 3:
                    m.Fill(2, 0, 2, 2, 2, 2, Beard);
                    m.Fill(0, 3, 0, 4, 3, 4, Cap);
                    m.Fill(1, 4, 1, 3, 4, 3, Cap);
                    m.Set(1, 4, 1, White);
                    m.Set(3, 3, 0, White);
                    break;
                case 6:
                    m.Fill(2, 0, 2, 2, 5, 2, PlantColors[2]);
                    m.Fill(1, 0, 2, 1, 3, 2, PlantColors[2]);
                    m.Fill(3, 0, 1, 3, 4, 1, Leaf);
                    m.Fill(2, 0, 3, 2, 2, 3, Leaf);
                    break;
                default:
                    Color32 petal = PlantColors[variant - 4];
                    m.Fill(2, 0, 2, 2, 4, 2, Leaf);
                    m.Set(1, 1, 2, Leaf);
                    m.Set(3, 2, 2, Leaf);
                    m.Fill(1, 5, 2, 3, 5, 2, petal);
                    m.Fill(2, 5, 1, 2, 5, 3, petal);
                    m.Set(2, 6, 2, petal);
                    m.Set(2, 5, 2, Gold);
                    break;
            }
            return m;
        }
    }
}
