/*
 * Builds a blocky moss carpet as one mesh on the ground around the fairy and the stash. A
 * coroutine polls the two anchors and waits until they hold still. It then drives a Job through
 * stages under a per-frame time budget. Batched downward raycasts find coarse ground, a flood fill
 * keeps only ground connected to the anchors, and a worker thread picks the covered tiles with
 * deterministic noise from Pattern. A second raycast batch finds each tile's surface, and another
 * worker thread turns the Field grid into Geometry. Columns climbing the stash outline are added
 * on the main thread, and Show places the mesh with a cached palette material.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Gnomes.World
{
    /// <summary>Musgo em blocos no chão em volta da fada e do baú.
    ///
    /// O chão é amostrado por raios, em lotes espalhados por vários quadros, e o
    /// tapete vira uma malha só, com os tons lidos de uma pequena textura de paleta.</summary>
    internal class MossCarpet : MonoBehaviour
    {
        // ---- Paleta (RGBA8).

        private static readonly Color32[] Palette =
        {
            new Color32(47, 94, 39, 255), new Color32(40, 92, 64, 255), new Color32(63, 132, 52, 255),
            new Color32(82, 162, 60, 255), new Color32(109, 187, 72, 255), new Color32(147, 209, 96, 255),
            new Color32(111, 143, 44, 255), new Color32(148, 176, 58, 255), new Color32(185, 201, 87, 255),
            new Color32(35, 74, 31, 255), new Color32(30, 74, 51, 255), new Color32(90, 116, 36, 255),
            new Color32(242, 239, 228, 255), new Color32(244, 206, 58, 255), new Color32(233, 139, 181, 255),
            new Color32(174, 143, 230, 255), new Color32(240, 169, 40, 255), new Color32(59, 122, 47, 255),
            new Color32(238, 226, 196, 255), new Color32(207, 60, 46, 255), new Color32(154, 98, 52, 255),
            new Color32(158, 42, 34, 255), new Color32(116, 72, 42, 255),
        };

        // Lado: um passo mais escuro que o topo. Lighter: um passo mais claro.
        internal const byte Settled = 2;
        /// <summary>
        /// Indexed by tone: a tone below the table length maps to the listed entry, and any other
        /// tone maps to itself (see Side and Lighter). Both tables have twelve entries, so tones
        /// from twelve upward are never shifted.
        /// </summary>
        private static readonly byte[] SideOf = { 9, 10, 0, 2, 3, 4, 11, 6, 7, 9, 10, 11 };
        private static readonly byte[] LighterOf = { 2, 2, 3, 4, 5, 5, 7, 8, 8, 0, 1, 6 };

        // ---- Desenho

        internal const float Tile = 0.06f;
        /// <summary>
        /// Radii in metres of the carpet around each anchor, as used by Density. FairyRadius is
        /// measured from the edge of a FairyFootprint disc around the fairy, and StashRadius from
        /// the stash outline.
        /// </summary>
        internal const float FairyRadius = 3.8f;
        internal const float FairyFootprint = 0.25f;
        internal const float StashRadius = 3.3f;
        /// <summary>
        /// Largest shift of the border by low-frequency noise. It also forms part of the margin
        /// beyond which Density returns zero without sampling noise.
        /// </summary>
        internal const float BorderWarp = 0.8f;
        /// <summary>
        /// Core is the fraction of the radius kept at full density. Falloff is both the exponent of
        /// the fade curve and the distance over which the border warp ramps up from zero at the
        /// anchor.
        /// </summary>
        internal const float Core = 0.12f;
        internal const float Falloff = 1.2f;
        /// <summary>
        /// BaseTop lifts the top face above the sampled ground, and Sink is the half-height of the
        /// side walls around that ground. Both are 0.012, so the wall tops meet the top face
        /// exactly; changing only one of them opens a seam or makes the faces overlap.
        /// </summary>
        internal const float BaseTop = 0.012f;
        internal const float Sink = 0.012f;
        internal const float TuftLayer = 0.026f;
        /// <summary>
        /// Per-tile chance of a decoration, applied only where density is at least 0.8.
        /// </summary>
        internal const float DecoChance = 0.008f;

        // ---- Mundo

        private const float ClimbMax = 0.12f;
        /// <summary>
        /// Only stash vertices at most this high in the stash's local space enter the footprint
        /// outline.
        /// </summary>
        private const float FootprintProbe = 0.14f;
        /// <summary>
        /// Result slots reserved per ray in the batched results; Nearest scans at most this many
        /// for each ray.
        /// </summary>
        private const int MaxHits = 4;

        // Distância até onde o tapete é desenhado.
        private const float DrawDistance = 55f;

        // ---- Solo

        private const int Coarse = 5;
        /// <summary>
        /// Largest height difference between neighbouring coarse points that Flood still treats as
        /// connected.
        /// </summary>
        private const float MaxStep = 0.26f;
        /// <summary>
        /// A coarse point within this distance of the fairy, or of the stash outline, can seed the
        /// flood.
        /// </summary>
        private const float SeedRadius = 1f;
        /// <summary>
        /// Smallest up component of a hit normal that still counts as ground, for coarse points,
        /// tiles and climb ground alike. It also keeps the division by n.y in PlaneY and EmitExtras
        /// away from zero.
        /// </summary>
        private const float MinNormalY = 0.55f;

        // ---- Montagem

        private const float BudgetMs = 2f;
        /// <summary>
        /// Milliseconds of main-thread time that Step may use in each frame.
        /// </summary>
        private const float PollSeconds = 0.5f;
        /// <summary>
        /// SettleSeconds is how long the anchors must stay unchanged before a build starts.
        /// RetrySeconds and MaxRetries govern new attempts after Flood finds no seed.
        /// </summary>
        private const float SettleSeconds = 1f;
        private const float RetrySeconds = 2f;
        private const int MaxRetries = 5;
        /// <summary>
        /// Shared buffer for the single rays in Cast; RaycastNonAlloc writes at most these twelve
        /// slots, so hits past the twelfth are not seen.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[12];

        // Camadas que não contam como chão.
        private static readonly string[] NotGround =
        {
            "TransparentFX", "Ignore Raycast", "Water", "UI", "EquippedTools", "Player", "Destructible",
            "Chest", "Interactable", "PlayerBag", "Shield", "Enemy", "Projectile", "PickableItem", "UIDamage",
            "DoorTrigger", "VFXMineImpact", "PlayerHitbox", "AttackHitbox", "EnemyHitbox", "Player Limits",
            "Companion", "CharacterSelection", "PostProcessVolume", "HideForLocal",
        };

        /// <summary>
        /// Snapshot of the two anchors and their positions. Snapshots are compared between polls to
        /// decide when the carpet must be rebuilt or a running job dropped.
        /// </summary>
        private struct Anchors
        {
            public FairyEntity Fairy;
            public StashEntity Stash;
            public Vector3 FairyPos;
            public Vector3 StashPos;

            public bool Any => Fairy != null || Stash != null;
            /// <summary>
            /// The fairy's scene wins when both anchors exist. With neither, this is the default
            /// Scene value, which fails Show's IsValid check.
            /// </summary>
            public Scene Scene => Fairy != null ? Fairy.gameObject.scene
                : Stash != null ? Stash.gameObject.scene : default;

            /// <summary>
            /// Reads the current fairy and stash; a missing one leaves its reference null and its
            /// position at zero.
            /// </summary>
            public static Anchors Read()
            {
                var a = new Anchors();
                var fairy = FairyEntity.Current;
                if (fairy != null) { a.Fairy = fairy; a.FairyPos = fairy.transform.position; }
                var stash = StashEntity.Current;
                if (stash != null) { a.Stash = stash; a.StashPos = stash.transform.position; }
                return a;
            }

            // Tolerância de um quarto de metro.
            public bool Same(in Anchors other)
            {
                // Different objects always count as a change. Positions are compared only for
                // anchors that are present, as squared distances; 0.0625 is 0.25 squared, so a
                // move of 0.3 m is a change and a move of 0.2 m is not.
                if (!ReferenceEquals(Fairy, other.Fairy) || !ReferenceEquals(Stash, other.Stash)) return false;
                if (!ReferenceEquals(Fairy, null) && (FairyPos - other.FairyPos).sqrMagnitude > 0.0625f) return false;
                return ReferenceEquals(Stash, null) || (StashPos - other.StashPos).sqrMagnitude <= 0.0625f;
            }
        }

        // ------------------------------------------------------------- domínio

        /// <summary>Onde ficam a fada e o baú, no espaço do tapete. O contorno do
        /// baú é convexo; sem ele vale a distância ao centro.</summary>
        internal sealed class Shape
        {
            /// <summary>
            /// Pattern seed, derived in Setup from the rounded focus position.
            /// </summary>
            public uint Seed;
            public bool HasFairy;
            public bool HasStash;
            /// <summary>
            /// Positions are in carpet UV space: u runs along the carpet's right axis and v along
            /// its forward axis, measured from the grid's minimum corner once Setup recentres them.
            /// </summary>
            public Vector2 Fairy;
            public Vector2 StashCenter;
            public Vector2[] Hull;      // nulo quando não deu um contorno

            /// <summary>
            /// Reach of each anchor in metres. Setup grows the grid by these amounts, and InReach
            /// limits coarse rays to points inside them.
            /// </summary>
            public static float FairyReach => 5.1500006f;
            public static float StashReach => 4.4f;
        }

        /// <summary>Forma do tapete, só dele: densidade, cobertura, tons e extras,
        /// tudo por ruído determinístico a partir da semente.</summary>
        internal static class Pattern
        {
            /// <summary>
            /// Tone picks the row from a broad noise band and the column from a finer pick; each
            /// entry is a palette index.
            /// </summary>
            private static readonly byte[,] Families =
            {
                { 1, 0, 2 },
                { 2, 3, 4 },
                { 6, 7, 8 },
            };

            /// <summary>
            /// Tuning for Covered and Tuft. CoverGain and CoverOffset map density to a coverage
            /// threshold, CoverStretch sharpens the noise around it, and TuftChance scales the tuft
            /// probability.
            /// </summary>
            internal const float CoverGain = 1.1f;
            internal const float CoverOffset = 0.06f;
            internal const float CoverStretch = 2.4f;
            internal const float TuftChance = 0.045f;

            /// <summary>
            /// Computes the stash distance itself; FindCandidates instead passes a precomputed one
            /// to the other overload.
            /// </summary>
            public static float Density(Vector2 p, Shape s)
                => Density(p, s, s.HasStash ? StashDistance(p, s) : 0);

            /// <summary>
            /// Combines the per-anchor falloffs as 1 minus the product of their complements, so
            /// overlapping areas never exceed 1 and a single anchor gives its own curve. Example
            /// with only the fairy, warp zero and 1.9 m past its footprint: t = 1.9 / 3.8 = 0.5,
            /// Curve gives about 0.51, and so does the density.
            /// </summary>
            public static float Density(Vector2 p, Shape s, float stashDistance)
            {
                // An absent anchor gets float.MaxValue, so the early exit below depends only on
                // the anchors that are present. The stash distance is clamped at zero, so every
                // point inside the outline counts as the full-density centre.
                float fairy = s.HasFairy ? Mathf.Max(0, Vector2.Distance(p, s.Fairy) - FairyFootprint) : float.MaxValue;
                float stash = s.HasStash ? Mathf.Max(0f, stashDistance) : float.MaxValue;
                const float edge = BorderWarp + 0.25f;
                // Past radius plus edge (1.05 m), even the largest negative warp leaves t at 1 or
                // more, where Curve is zero, so the noise is skipped. Example: fairy at 3.8 + 1.05
                // and warp -1.05 gives t = 1.
                if (fairy >= FairyRadius + edge && stash >= StashRadius + edge) return 0;

                // Two noise octaves: a broad one scaled to plus or minus BorderWarp and a finer
                // one of plus or minus 0.25. Together they shift the border by at most 1.05 m
                // either way.
                float warp = (Noise(p.x * 0.62f, p.y * 0.62f, s.Seed + 1) - 0.5f) * 2f * BorderWarp
                           + (Noise(p.x * 1.9f, p.y * 1.9f, s.Seed + 2) - 0.5f) * 0.5f;

                float outside = 1;
                // The warp is scaled by distance / Falloff, clamped to 1. It is therefore zero at
                // the anchor and fully applied from 1.2 m out, which keeps the centre solid while
                // the rim varies.
                if (s.HasFairy) outside *= 1 - Curve((fairy + warp * Mathf.Clamp01(fairy / Falloff)) / FairyRadius);
                if (s.HasStash) outside *= 1 - Curve((stash + warp * Mathf.Clamp01(stash / Falloff)) / StashRadius);
                return 1 - outside;
            }

            /// <summary>
            /// Maps a normalised distance t to 1 up to Core, falling to 0 at t = 1 with the shape
            /// (1 - x)^Falloff.
            /// </summary>
            private static float Curve(float t)
            {
                float x = Mathf.Clamp01((t - Core) / (1 - Core));
                return Mathf.Pow(1 - x, Falloff);
            }

            /// <summary>
            /// Decides whether a tile gets moss. The threshold c = density * 1.1 - 0.06 reaches 1
            /// at a density of about 0.964, where every tile is covered, and is at or below zero
            /// under about 0.055, where none is. In between, a noise sum v is stretched around 0.5
            /// and compared with c. At density 0.5, c = 0.49 and the tile is covered when v is
            /// below about -0.004.
            /// </summary>
            public static bool Covered(Vector2 p, int i, int j, float density, uint seed)
            {
                float c = density * CoverGain - CoverOffset;
                if (c >= 1) return true;

                // Low density uses the finer 0.2 m noise for ragged patches and high density the
                // broader 0.45 m noise. The blend weight density * 1.6 - 0.2 rises from 0 at
                // density 0.125 to 1 at 0.75.
                float thick = Mathf.Lerp(Noise(p.x / 0.2f, p.y / 0.2f, seed + 14),
                                         Noise(p.x / 0.45f, p.y / 0.45f, seed + 3),
                                         Mathf.Clamp01(density * 1.6f - 0.2f));
                // The weights add to 1, so v lies in [-0.5, 0.5) before stretching; the Rand term
                // adds per-tile speckle.
                float v = 0.55f * thick + 0.33f * Noise(p.x / 1.3f, p.y / 1.3f, seed + 4)
                        + 0.12f * Rand(i, j, seed + 5) - 0.5f;
                return Mathf.Clamp01(v * CoverStretch + 0.5f) < c;
            }

            /// <summary>
            /// Picks a palette index in two steps: a broad noise band chooses the Families row, and
            /// finer noise plus per-tile jitter chooses the column.
            /// </summary>
            public static byte Tone(Vector2 p, int i, int j, float density, uint seed)
            {
                float broad = Noise(p.x / 1.2f, p.y / 1.2f, seed + 6)
                            + (Rand(i, j, seed + 9) - 0.5f) * 0.07f;
                // The middle row spans 0.3 - 0.12d to 0.74 + 0.16d and widens with density d: at d
                // = 1 it covers 0.18 to 0.9, and at d = 0 only 0.3 to 0.74.
                int b = broad < 0.3f - 0.12f * density ? 0 : broad > 0.74f + 0.16f * density ? 2 : 1;

                float pick = 0.82f * Noise(p.x / 0.36f, p.y / 0.36f, seed + 7) + 0.18f * Rand(i, j, seed + 8);
                int t = pick < 0.38f ? 0 : pick < 0.64f ? 1 : 2;
                return Families[b, t];
            }

            /// <summary>
            /// Returns 0 for no tuft, 1 for a single box and 2 for a stacked one. Both chances
            /// scale with density squared. At density 1 a tile has a 4.5% tuft chance, and a tuft
            /// has a 30% chance of the second layer. At density 0.5 the tuft chance falls to about
            /// 1.1%.
            /// </summary>
            public static byte Tuft(int i, int j, float density, uint seed)
            {
                float weight = density * density;
                if (Rand(i, j, seed + 10) >= TuftChance * weight) return 0;
                return (byte)(Rand(i, j, seed + 11) < 0.3f * weight ? 2 : 1);
            }

            /// <summary>
            /// Returns 0 for none, 1 to 4 for one kind of decoration and 5 or 6 for another.
            /// Decorations are drawn only at density 0.8 or more, with a 0.8% chance.
            /// </summary>
            public static byte Deco(int i, int j, float density, uint seed)
            {
                if (density < 0.8f || Rand(i, j, seed + 12) >= DecoChance) return 0;
                float which = Rand(i, j, seed + 13);
                // Below 0.7 the value splits into four equal bands. For example, which = 0.5 gives
                // 0.5 / 0.7 * 4 = 2.86, truncated to 2, so kind 3. Values from 0.7 to 0.87 give 5,
                // and higher values give 6.
                return (byte)(which < 0.7f ? 1 + (int)(which / 0.7f * 4) : which < 0.87f ? 5 : 6);
            }

            /// <summary>Distância com sinal até o contorno convexo do baú.
            /// Negativa por dentro. Sem contorno, conta do centro do baú.</summary>
            public static float StashDistance(Vector2 p, Shape s)
            {
                var hull = s.Hull;
                // With no usable outline, the stash is treated as a disc of radius 0.76405 around
                // its centre; Setup grows the grid by the same amount.
                if (hull == null || hull.Length < 3) return Vector2.Distance(p, s.StashCenter) - 0.76405f;

                bool inside = true;
                float nearest = float.MaxValue;
                for (int k = 0; k < hull.Length; k++)
                {
                    var a = hull[k];
                    var e = hull[(k + 1) % hull.Length] - a;
                    // A point on the right of any edge is outside. This relies on the
                    // counter-clockwise order from ConvexHull, whose positive-area check rejects
                    // the other order.
                    if (e.x * (p.y - a.y) - e.y * (p.x - a.x) < 0) inside = false;

                    // Projects p onto the edge, clamped to the segment; the 1e-6 floor avoids
                    // dividing by zero on a degenerate edge. The loop compares squared distances
                    // and takes one square root after it.
                    float t = Mathf.Clamp01(Vector2.Dot(p - a, e) / Mathf.Max(e.sqrMagnitude, 1e-6f));
                    float d = (a + e * t - p).sqrMagnitude;
                    if (d < nearest) nearest = d;
                }

                nearest = Mathf.Sqrt(nearest);
                return inside ? -nearest : nearest;
            }

            /// <summary>
            /// Integer hash of a lattice cell and seed, built from multiply and xor-shift mixing.
            /// Equal inputs always give equal outputs, which makes every pattern reproducible from
            /// the seed.
            /// </summary>
            public static uint Hash(int x, int y, uint seed)
            {
                uint h = seed * 0x9E3779B1u ^ (uint)x * 0x8DA6B343u ^ (uint)y * 0xD8163841u;
                h = (h ^ (h >> 15)) * 0x2C1B3C6Du;
                h = (h ^ (h >> 12)) * 0x297A2D39u;
                return h ^ (h >> 15);
            }

            /// <summary>
            /// Keeps the low 24 bits, which a float represents exactly, and divides by 2^24, giving
            /// a value in [0, 1).
            /// </summary>
            public static float Rand(int x, int y, uint seed)
                => (Hash(x, y, seed) & 0xFFFFFFu) / 16777216f;

            /// <summary>
            /// Value noise: Rand values at the four surrounding integer lattice points are blended
            /// bilinearly with smoothstep weights. The result is continuous, stays in [0, 1) and
            /// equals Rand exactly at lattice points.
            /// </summary>
            public static float Noise(float x, float y, uint seed)
            {
                int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
                float fx = x - ix, fy = y - iy;
                fx = fx * fx * (3f - 2f * fx);
                fy = fy * fy * (3f - 2f * fy);
                float a = Rand(ix, iy, seed), b = Rand(ix + 1, iy, seed);
                float c = Rand(ix, iy + 1, seed), d = Rand(ix + 1, iy + 1, seed);
                return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
            }
        }

        /// <summary>Grade do tapete: estado, tom, extras e superfície de cada quadro.</summary>
        internal sealed class Field
        {
            /// <summary>
            /// Grid of Nx by Ny tiles, each Tile wide, stored in flat arrays at index i + Nx * j,
            /// with i along u and j along v.
            /// </summary>
            public int Nx, Ny;
            public uint Seed;
            public byte[] State;        // 0 vazia, 1 candidata, 2 assentada
            public byte[] Tone;
            public byte[] Tuft;
            public byte[] Deco;
            public float[] Y;           // superfície do tapete, relativa à base comum
            /// <summary>
            /// Ground normal in the carpet frame: x along right, y up, z along forward.
            /// </summary>
            public Vector3[] Normal;

            public Field(int nx, int ny, uint seed)
            {
                Nx = nx; Ny = ny; Seed = seed;
                int n = nx * ny;
                State = new byte[n]; Tone = new byte[n]; Tuft = new byte[n];
                Deco = new byte[n]; Y = new float[n]; Normal = new Vector3[n];
            }

            /// <summary>
            /// Out-of-range indices count as empty, so tiles on the grid border get walls there.
            /// </summary>
            public bool Has(int i, int j) => i >= 0 && j >= 0 && i < Nx && j < Ny && State[i + Nx * j] == Settled;

            /// <summary>
            /// Height at (u, v) on the tilted plane through the tile centre, using height Y and the
            /// tile's normal. Example: normal (0.6, 0.8, 0) and u 0.03 m past the centre give Y -
            /// 0.6 * 0.03 / 0.8 = Y - 0.0225. Only settled tiles have a normal whose y is at least
            /// MinNormalY; other tiles hold a zero normal, which would divide by zero.
            /// </summary>
            public float PlaneY(int i, int j, float u, float v)
            {
                int k = i + Nx * j;
                var n = Normal[k];
                return Y[k] - (n.x * (u - (i + 0.5f) * Tile) + n.z * (v - (j + 0.5f) * Tile)) / n.y;
            }
        }

        // ------------------------------------------------------------- malha

        /// <summary>Malha do tapete em espaço local da base: o tom vai na UV da
        /// paleta; quadros seguidos do mesmo tom e plano viram uma face só.</summary>
        internal sealed class Geometry
        {
            /// <summary>
            /// Parallel lists: each vertex has one normal and one UV, and Triangles indexes into
            /// them. The initial capacities only preallocate.
            /// </summary>
            public readonly List<Vector3> Vertices = new List<Vector3>(8192);
            public readonly List<Vector3> Normals = new List<Vector3>(8192);
            public readonly List<Vector2> Uvs = new List<Vector2>(8192);
            public readonly List<int> Triangles = new List<int>(16384);

            /// <summary>
            /// Adds four vertices that share one normal and one palette UV, as the triangles a-b-c
            /// and a-c-d. The corners must be given in order around the quad.
            /// </summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal, byte tone)
            {
                int s = Vertices.Count;
                Vertices.Add(a); Vertices.Add(b); Vertices.Add(c); Vertices.Add(d);
                var uv = PaletteUv(tone);
                for (int k = 0; k < 4; k++) { Normals.Add(normal); Uvs.Add(uv); }
                Triangles.Add(s); Triangles.Add(s + 1); Triangles.Add(s + 2);
                Triangles.Add(s); Triangles.Add(s + 2); Triangles.Add(s + 3);
            }

            // Parede vertical de pa a pb, com alturas próprias em cada ponta.
            public void Wall(Vector2 pa, Vector2 pb, float botA, float topA, float botB, float topB, byte tone)
            {
                // In (u, y, v) space, the normal (-e.y, 0, e.x) is the edge direction turned a
                // quarter turn within the ground plane. The side the wall faces therefore depends
                // on the direction from pa to pb, and callers swap the endpoints for opposite
                // sides.
                var e = pb - pa;
                var normal = new Vector3(-e.y, 0, e.x).normalized;
                Quad(V(pb, botB), V(pb, topB), V(pa, topA), V(pa, botA), normal, tone);
            }

            // Prisma de topo plano; os bits de skip omitem paredes. top<=bottom não emite.
            public void Prism(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3,
                float bottom, float top, byte topTone, byte sideTone, int skip = 0)
            {
                // Nothing is emitted when top is not above bottom.
                if (top <= bottom) return;
                Quad(V(p0, top), V(p1, top), V(p2, top), V(p3, top), Vector3.up, topTone);
                // Skip bit 1 drops wall p0-p1, bit 2 drops p1-p2, bit 4 drops p2-p3 and bit 8
                // drops p3-p0; the top face is always drawn.
                if ((skip & 1) == 0) Wall(p0, p1, bottom, top, bottom, top, sideTone);
                if ((skip & 2) == 0) Wall(p1, p2, bottom, top, bottom, top, sideTone);
                if ((skip & 4) == 0) Wall(p2, p3, bottom, top, bottom, top, sideTone);
                if ((skip & 8) == 0) Wall(p3, p0, bottom, top, bottom, top, sideTone);
            }

            /// <summary>
            /// Axis-aligned square prism of half-width half, centred at (cu, cv), with all four
            /// walls.
            /// </summary>
            public void Box(float cu, float cv, float half, float bottom, float top, byte topTone, byte sideTone)
                => Prism(new Vector2(cu - half, cv - half), new Vector2(cu - half, cv + half),
                         new Vector2(cu + half, cv + half), new Vector2(cu + half, cv - half),
                         bottom, top, topTone, sideTone);

            private static Vector3 V(Vector2 p, float y) => new Vector3(p.x, y, p.y);
        }

        /// <summary>
        /// Centre of the texel for an index in the 16 by 16 palette texture, row by row from the
        /// bottom left. Index 17 gives ((1 + 0.5) / 16, (1 + 0.5) / 16).
        /// </summary>
        internal static Vector2 PaletteUv(byte index)
            => new Vector2((index % 16 + 0.5f) / 16f, (index / 16 + 0.5f) / 16f);

        internal static byte Side(byte tone) => tone < SideOf.Length ? SideOf[tone] : tone;
        internal static byte Lighter(byte tone) => tone < LighterOf.Length ? LighterOf[tone] : tone;

        /// <summary>Paredes ao longo de um lado da faixa: uma só por trecho sem
        /// vizinho, e costura quadro a quadro onde há vizinho.</summary>
        private static void RunWalls(Field f, Geometry g, int first, int last, int j, int nj, float v, byte tone)
        {
            // Builds the walls along one long side of the strip first..last of row j, facing row
            // nj (j + 1 or j - 1) at v. Each run of tiles without a settled neighbour becomes one
            // wall. A tile with a neighbour goes through Edge, which may draw a partial wall or
            // none. The loop goes one past last so that an open run reaching the end is still
            // emitted.
            bool up = nj > j;
            int start = -1;
            for (int i = first; i <= last + 1; i++)
            {
                if (i <= last && !f.Has(i, nj))
                {
                    if (start < 0) start = i;
                    continue;
                }
                if (start >= 0)
                {
                    // Uma parede só, do início do trecho até aqui.
                    float u0 = start * Tile, u1 = i * Tile;
                    // Heights come from the first tile's plane because Mergeable only joins tiles
                    // that lie on it. Example: tiles 3 to 7 with no neighbour on row j + 1 get one
                    // wall from u 0.18 to 0.48 instead of five.
                    float ya = f.PlaneY(first, j, u0, v), yb = f.PlaneY(first, j, u1, v);
                    if (up) g.Wall(new Vector2(u0, v), new Vector2(u1, v), ya - Sink, ya + Sink, yb - Sink, yb + Sink, tone);
                    else g.Wall(new Vector2(u1, v), new Vector2(u0, v), yb - Sink, yb + Sink, ya - Sink, ya + Sink, tone);
                    start = -1;
                }

                // The extra iteration only emits a pending run; it has no tile of its own.
                if (i > last) break;
                float past = i * Tile, next = past + Tile;
                if (up)
                    Edge(f, g, i, nj, new Vector2(past, v), new Vector2(next, v),
                        f.PlaneY(first, j, past, v), f.PlaneY(first, j, next, v), tone);
                else
                    Edge(f, g, i, nj, new Vector2(next, v), new Vector2(past, v),
                        f.PlaneY(first, j, next, v), f.PlaneY(first, j, past, v), tone);
            }
        }

        /// <summary>
        /// Tile k joins a strip that starts at first only if it is settled and has the same tone.
        /// Its normal must also be within about 1.8 degrees (dot 0.9995), and its centre within 1.5
        /// mm of the first tile's extended plane. This keeps the single merged quad on each tile's
        /// own surface.
        /// </summary>
        private static bool Mergeable(Field f, int first, int k, int j)
        {
            int a = first + f.Nx * j, b = k + f.Nx * j;
            if (f.State[b] != Settled || f.Tone[b] != f.Tone[a]) return false;
            if (Vector3.Dot(f.Normal[a], f.Normal[b]) < 0.9995f) return false;
            float u = (k + 0.5f) * Tile, v = (j + 0.5f) * Tile;
            return Mathf.Abs(f.PlaneY(first, j, u, v) - f.Y[b]) < 0.0015f;
        }

        /// <summary>
        /// Wall on the boundary between this tile and neighbour (ni, nj), from pa to pb at this
        /// tile's heights ya and yb. With no settled neighbour, the wall spans Sink below and above
        /// the surface.
        /// </summary>
        private static void Edge(Field f, Geometry g, int ni, int nj, Vector2 pa, Vector2 pb,
            float ya, float yb, byte tone)
        {
            float topA = ya + Sink, topB = yb + Sink;
            float botA = ya - Sink, botB = yb - Sink;
            if (f.Has(ni, nj))
            {
                // Vizinho tão alto quanto este: a costura não aparece. Mais baixo:
                // a parede desce só até o topo dele.
                float sa = f.PlaneY(ni, nj, pa.x, pa.y) + Sink, sb = f.PlaneY(ni, nj, pb.x, pb.y) + Sink;
                // The 3 mm tolerance hides walls between tiles whose tops differ only slightly.
                if (sa >= topA - 0.003f && sb >= topB - 0.003f) return;
                // When the neighbour is higher at only one end, that end's bottom equals its top
                // and the quad narrows to a triangle there.
                botA = Mathf.Min(sa, topA);
                botB = Mathf.Min(sb, topB);
            }
            g.Wall(pa, pb, botA, topA, botB, topB, tone);
        }

        // ------------------------------------------------------------- extras

        private static void EmitExtras(Field f, Geometry g, int i, int j)
        {
            // Adds the tuft or decoration of one tile. A tile never has both, because
            // FindCandidates clears Deco wherever there is a tuft.
            int k = i + f.Nx * j;
            byte tuft = f.Tuft[k], deco = f.Deco[k];
            if (tuft == 0 && deco == 0) return;

            float cell = Tile * 0.22f;
            // Each extra snaps to one of three positions per axis: -1, 0 or +1 times 22% of a tile
            // from the centre, chosen per tile from the seed.
            float cu = (i + 0.5f) * Tile + (Mathf.Floor(Pattern.Rand(i, j, f.Seed + 21) * 3f) - 1f) * cell;
            float cv = (j + 0.5f) * Tile + (Mathf.Floor(Pattern.Rand(i, j, f.Seed + 22) * 3f) - 1f) * cell;
            var n = f.Normal[k];
            // Boxes stand on the top face (plane plus BaseTop) at the chosen point. drift times a
            // box's half-width is the largest drop of the tile plane at a box corner. Lowering the
            // bottom by that amount plus 4 mm keeps the box base buried where the surface slopes
            // away.
            float base0 = f.PlaneY(i, j, cu, cv) + BaseTop;
            float drift = (Mathf.Abs(n.x) + Mathf.Abs(n.z)) / n.y;

            byte tone = f.Tone[k];
            if (tuft > 0)
            {
                const float r = 0.015f;
                byte light = Lighter(tone);
                // A tuft is a box from the buried base to TuftLayer above the surface, with a
                // lighter top. A second, narrower box stacks on it up to 0.052 m, lighter again.
                g.Box(cu, cv, r, base0 - drift * r - 0.004f, base0 + TuftLayer, light, tone);
                if (tuft > 1) g.Box(cu, cv, r * 0.56f, base0 + TuftLayer, base0 + 0.052f, Lighter(light), light);
            }
            else if (deco <= 4)
            {
                // Kinds 1 to 4 map to palette indices 12 to 15 for the wide middle box. It sits
                // between a thin lower stem and a thin cap, which have fixed indices.
                byte lab = (byte)(11 + deco);
                g.Box(cu, cv, 0.008f, base0 - drift * 0.008f - 0.004f, base0 + 0.045f, 17, 17);
                g.Box(cu, cv, 0.02f, base0 + 0.045f, base0 + 0.063f, lab, lab);
                g.Box(cu, cv, 0.008f, base0 + 0.063f, base0 + 0.072f, 16, 16);
            }
            else
            {
                // Kinds 5 and 6 choose a palette pair, 19 with 21 or 20 with 22, for the top and
                // sides of two stacked wider boxes on a short base.
                byte p = deco == 5 ? (byte)19 : (byte)20, l = deco == 5 ? (byte)21 : (byte)22;
                g.Box(cu, cv, 0.011f, base0 - drift * 0.011f - 0.004f, base0 + 0.034f, 18, 18);
                g.Box(cu, cv, 0.03f, base0 + 0.034f, base0 + 0.056f, p, l);
                g.Box(cu, cv, 0.018f, base0 + 0.056f, base0 + 0.068f, p, l);
            }
        }

        // ------------------------------------------------------------- material

        private static Material _material;
        /// <summary>
        /// Set on the first call whatever the outcome, so a failed material is never rebuilt; later
        /// calls return the same cached value, null included.
        /// </summary>
        private static bool _materialTried;

        private static Material CarpetMaterial()
        {
            if (_materialTried) return _material;
            _materialTried = true;

            // Point filtering and clamping keep each UV from PaletteUv on the exact colour of one
            // texel.
            var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave, name = "Gnomes_MossCarpetPalette" };
            // 256 pixels fill the whole texture; entries past the palette keep the array's default
            // value.
            var px = new Color32[256];
            for (int k = 0; k < Palette.Length; k++) px[k] = MossCarpet.Palette[k];
            tex.SetPixels32(px);
            // Uploads without mipmaps and releases the CPU copy, so the texture can no longer be
            // read.
            tex.Apply(false, true);

            _material = VoxelLibrary.CreateMaterial(tex, "Gnomes_MossCarpetMaterial");
            return _material;
        }

        // ------------------------------------------------------------- emissão

        internal static void EmitRow(Field f, Geometry g, int j)
        {
            // Scans row j for settled tiles and grows each one into the longest mergeable strip.
            // It then emits the strip's top quad, its two end walls through Edge, its long-side
            // walls through RunWalls and each tile's extras. i then jumps past the strip, so each
            // tile is emitted once.
            for (int i = 0; i < f.Nx;)
            {
                int cell = i + f.Nx * j;
                if (f.State[cell] != Settled) { ++i; continue; }

                int last = i;
                while (last + 1 < f.Nx && Mergeable(f, i, last + 1, j)) ++last;

                float u0 = i * Tile, u1 = (last + 1) * Tile;
                float v0 = j * Tile, v1 = (j + 1) * Tile;
                // The top face follows the first tile's plane at the four strip corners, raised by
                // BaseTop, with that tile's normal and tone.
                g.Quad(new Vector3(u0, f.PlaneY(i, j, u0, v0) + BaseTop, v0),
                       new Vector3(u0, f.PlaneY(i, j, u0, v1) + BaseTop, v1),
                       new Vector3(u1, f.PlaneY(i, j, u1, v1) + BaseTop, v1),
                       new Vector3(u1, f.PlaneY(i, j, u1, v0) + BaseTop, v0),
                       f.Normal[cell], f.Tone[cell]);

                // All walls of the strip use the side tone of its top tone.
                byte tone = Side(f.Tone[cell]);
                Edge(f, g, i - 1, j, new Vector2(u0, v0), new Vector2(u0, v1), f.PlaneY(i, j, u0, v0), f.PlaneY(i, j, u0, v1), tone);
                Edge(f, g, last + 1, j, new Vector2(u1, v1), new Vector2(u1, v0), f.PlaneY(i, j, u1, v1), f.PlaneY(i, j, u1, v0), tone);
                RunWalls(f, g, i, last, j, j + 1, v1, tone);
                RunWalls(f, g, i, last, j, j - 1, v0, tone);
                for (int x = i; x <= last; x++) EmitExtras(f, g, x, j);
                i = last + 1;
            }
        }

        // ------------------------------------------------------------- o trabalho

        private sealed class Job
        {
            /// <summary>
            /// The anchors this job was started for; StepJob drops the job when the live anchors no
            /// longer match them.
            /// </summary>
            public readonly Anchors Anchors;
            public readonly Geometry Geometry = new Geometry();
            /// <summary>
            /// World pose of the finished mesh. Origin is the grid's minimum corner at base height,
            /// and Rotation turns the carpet's u and v into the anchor's right and forward.
            /// </summary>
            public Vector3 Origin;
            public Quaternion Rotation;
            /// <summary>
            /// Set when Flood finds no seed, so StepJob schedules a retry instead of showing an
            /// empty carpet.
            /// </summary>
            public bool GroundNotReady;

            /// <summary>
            /// Statistics that accumulate while the job runs.
            /// </summary>
            public int Tiles;
            public int Raycasts;
            public int Frames;
            public double SpentMs;

            private readonly Shape _shape = new Shape();
            private readonly List<Renderer> _water = new List<Renderer>();
            private Vector3 _right, _fwd;
            /// <summary>
            /// _baseY is the height that all tile heights are stored relative to. _topY is where
            /// coarse rays start, and _castLength is how far they go. _stashY is the stash height,
            /// used for seeding and climbing.
            /// </summary>
            private float _baseY, _topY, _castLength, _stashY;
            private Field _field;
            private int _cnx, _cny;
            /// <summary>
            /// _coarse holds, per coarse point, 0 for no ground, 1 for ground, or Settled for
            /// ground reached by Flood; _coarseY holds the hit height.
            /// </summary>
            private byte[] _coarse;
            private float[] _coarseY;
            private Transform _stashT;
            /// <summary>
            /// _mask selects the ground layers for every ground ray. _waterMask is the Water layer
            /// alone, or 0 when no layer has that name.
            /// </summary>
            private int _mask, _waterMask;
            /// <summary>
            /// Becomes true once any water is seen near the carpet; only then does ReadTiles run a
            /// water check for each tile.
            /// </summary>
            private bool _wet;
            /// <summary>
            /// Index of the current stage in Step; it only moves forward.
            /// </summary>
            private int _phase;

            private float CoarseStep => Coarse * Tile;

            // Os raios vão em lotes para os workers da física.
            private NativeArray<RaycastCommand> _commands;
            /// <summary>
            /// Native buffers held by the job between Schedule and Release; Release frees them, and
            /// Dispose goes through Release.
            /// </summary>
            private NativeArray<RaycastHit> _results;
            private JobHandle _handle;
            private bool _scheduled;

            /// <summary>
            /// The current ray set: for ray k, the cell it belongs to, the height it starts at and
            /// its length. _cursor records how far reading has got, so reading can resume in a
            /// later frame.
            /// </summary>
            private int[] _rayOwner;
            private float[] _rayFrom, _rayLength;
            private int _rayCount, _cursor;
            private Task _work;

            public Job(Anchors anchors) { Anchors = anchors; }

            // -------- o escalonamento: quando um pedaço termina, o próximo sai

            public bool Step(float budgetMs)
            {
                // Runs stages until the job ends, a batch or worker thread is still busy, or
                // budgetMs of main-thread time is used. It returns true only when the carpet, or a
                // no-seed result, is ready. Each stage leaves _phase on the next one, so the
                // following call resumes there.
                long t0 = Stopwatch.GetTimestamp();
                long limit = t0 + (long)(budgetMs * Stopwatch.Frequency / 1000.0);
                Frames++;

                bool done = false, stop = false;
                // Time is only checked between stages and every 64 rays while reading, so a single
                // stage such as Setup or Climb can run past the budget.
                while (!done && !stop && Stopwatch.GetTimestamp() < limit)
                {
                    switch (_phase)
                    {
                        case 0: // o raio cai de cima do ponto mais alto das âncoras
                            Setup();
                            ScheduleCoarse();
                            _phase = 1;
                            break;
                        // A false ReadCoarse breaks out of the switch with the time already spent,
                        // so the loop ends for this frame and _phase stays at 1.
                        case 1:
                            if (!Ready()) { stop = true; break; }
                            if (!ReadCoarse(limit)) break; // a leitura continua no próximo quadro
                            Release();
                            ScheduleWater();
                            _phase = 2;
                            break;
                        case 2:
                            if (!Ready()) { stop = true; break; }
                            ReadWater();
                            Release();
                            // When Flood finds no seed, the job ends without geometry.
                            if (!Flood()) { GroundNotReady = true; done = true; break; }
                            // Os candidatos saem numa thread à parte.
                            _work = Task.Run(FindCandidates);
                            _phase = 3;
                            break;
                        case 3:
                            // FindCandidates must finish before its ray lists can be scheduled.
                            if (!Finished()) { stop = true; break; }
                            ScheduleTiles();
                            _phase = 4;
                            break;
                        case 4:
                            if (!Ready()) { stop = true; break; }
                            if (!ReadTiles(limit)) break;
                            Release();
                            // A malha também sai fora da thread principal.
                            _work = Task.Run(EmitAll);
                            _phase = 5;
                            break;
                        default:
                            if (!Finished()) { stop = true; break; }
                            // Climb casts single Physics rays, so it runs here on the main thread
                            // once EmitAll is done; it appends to the same Geometry.
                            Climb();
                            done = true;
                            break;
                    }
                }

                SpentMs += (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
                return done;
            }

            /// <summary>
            /// Completes any pending batch and frees the native buffers.
            /// </summary>
            public void Dispose() => Release();

            /// <summary>
            /// Completes a finished batch so its results can be read; with nothing scheduled it
            /// reports ready at once.
            /// </summary>
            private bool Ready()
            {
                if (!_scheduled) return true;
                if (!_handle.IsCompleted) return false;
                _handle.Complete();
                return true;
            }

            private void Release()
            {
                // Complete must come before Dispose, since the batch may still be writing the
                // arrays. Resetting _rayCount to 0 means a skipped Schedule leaves an empty ray
                // set.
                if (_scheduled) { _handle.Complete(); _scheduled = false; }
                if (_commands.IsCreated) _commands.Dispose();
                if (_results.IsCreated) _results.Dispose();
                _rayCount = _cursor = 0;
            }

            /// <summary>
            /// Rethrows a worker failure on the main thread, wrapping its inner exception, where
            /// StepJob's handler catches it.
            /// </summary>
            private bool Finished()
            {
                if (_work == null) return true;
                if (!_work.IsCompleted) return false;
                var done = _work;
                _work = null;
                if (done.IsFaulted) throw new InvalidOperationException("thread do tapete falhou", done.Exception?.InnerException);
                return true;
            }

            // -------- ida e volta dos raios

            private void Schedule(int maxHits, int mask, QueryTriggerInteraction triggers, bool coarse)
            {
                // With no rays nothing is scheduled and _scheduled stays false, so the next Ready
                // returns true and reading loops over zero rays.
                if (_rayCount == 0) return;

                _commands = new NativeArray<RaycastCommand>(_rayCount, Allocator.Persistent);
                // Each ray owns maxHits consecutive result slots.
                _results = new NativeArray<RaycastHit>(_rayCount * maxHits, Allocator.Persistent);
                var q = new QueryParameters(mask, false, triggers, false);

                for (int k = 0; k < _rayCount; k++)
                {
                    int cell = _rayOwner[k];
                    // Coarse owners are grid points at multiples of CoarseStep; tile owners are
                    // tile centres.
                    var uv = coarse
                        ? new Vector2((cell % _cnx) * CoarseStep, (cell / _cnx) * CoarseStep)
                        : new Vector2(((cell % _field.Nx) + 0.5f) * Tile, ((cell / _field.Nx) + 0.5f) * Tile);
                    _commands[k] = new RaycastCommand(ToWorld(uv, _rayFrom[k]), Vector3.down, q, _rayLength[k]);
                }

                // Each worker job takes at least 32 commands, and ScheduleBatchedJobs hands the
                // batch to the workers right away.
                _handle = RaycastCommand.ScheduleBatch(_commands, _results, 32, maxHits, default);
                _scheduled = true;
                _cursor = 0;
                Raycasts += _rayCount;
                JobHandle.ScheduleBatchedJobs();
            }

            /// <summary>O acerto de chão mais próximo do raio k; os acertos de
            /// um raio terminam no primeiro colisor nulo.</summary>
            private bool Nearest(int k, out Vector3 point, out Vector3 normal)
            {
                // Picks the closest hit that IsGround accepts among the ray's MaxHits slots. Hits
                // on rigidbodies, character controllers or the stash are passed over in favour of
                // ground below them.
                point = default;
                normal = Vector3.up;
                float best = float.MaxValue;
                int pick = -1;

                int o = k * MaxHits;
                for (int h = o, end = o + MaxHits; h < end; h++)
                {
                    var hit = _results[h];
                    var collider = hit.collider;
                    if (collider == null) break;       // acabaram os acertos deste raio
                    if (hit.distance >= best) continue;
                    if (!IsGround(collider)) continue;
                    best = hit.distance;
                    pick = h;
                }

                if (pick < 0) return false;
                point = _results[pick].point;
                normal = _results[pick].normal;
                return true;
            }

            /// <summary>Chão: sem corpo rígido, sem CharacterController e fora do baú.</summary>
            private bool IsGround(Collider c)
                => c.attachedRigidbody == null
                && !(c is CharacterController)
                && (_stashT == null || !c.transform.IsChildOf(_stashT));

            // -------- por onde vai

            private void Setup()
            {
                bool hasFairy = Anchors.Fairy != null, hasStash = Anchors.Stash != null;

                // The carpet is oriented by the stash when present, otherwise by the fairy.
                // Forward is flattened, and it falls back to world forward when the anchor points
                // almost straight up or down.
                var forward = (hasStash ? Anchors.Stash.transform.rotation : Anchors.Fairy.transform.rotation) * Vector3.forward;
                forward.y = 0;
                _fwd = forward.sqrMagnitude > 1e-4f ? forward.normalized : Vector3.forward;
                Rotation = Quaternion.LookRotation(_fwd, Vector3.up);
                _right = Rotation * Vector3.right;

                // The focus is the fairy when present, otherwise the stash; lo and hi are the
                // lowest and highest anchor heights.
                var focus = hasFairy ? Anchors.FairyPos : Anchors.StashPos;
                float lo = hasFairy ? Anchors.FairyPos.y : Anchors.StashPos.y;
                float hi = lo;
                if (hasStash) { lo = Mathf.Min(lo, Anchors.StashPos.y); hi = Mathf.Max(hi, Anchors.StashPos.y); }

                // Coarse rays start 1.1 m above the higher anchor and end 1.6 m below the lower
                // one. Example: fairy at 10 and stash at 11 give base 10.5, a start at 12.1 and a
                // length of 1 + 1.1 + 1.6 = 3.7, ending at 8.4.
                _baseY = (lo + hi) * 0.5f;
                _topY = hi + 1.1f;
                _castLength = (hi - lo) + 1.1f + 1.6f;
                Origin = new Vector3(focus.x, _baseY, focus.z);
                // Rounding the focus to 0.1 m makes the same pattern appear again for an anchor
                // back at the same spot.
                _shape.Seed = Pattern.Hash(Mathf.RoundToInt(focus.x * 10), Mathf.RoundToInt(focus.z * 10), 24301u);

                // A grade cobre o alcance da fada e do baú.
                float minU = float.MaxValue, minV = float.MaxValue, maxU = float.MinValue, maxV = float.MinValue;
                // Expands the grid's UV bounding box, still measured from the focus at this point,
                // to include a square of half-size by around at.
                void Grow(Vector2 at, float by)
                {
                    minU = Mathf.Min(minU, at.x - by); minV = Mathf.Min(minV, at.y - by);
                    maxU = Mathf.Max(maxU, at.x + by); maxV = Mathf.Max(maxV, at.y + by);
                }

                if (hasFairy) { _shape.HasFairy = true; _shape.Fairy = ToUv(Anchors.FairyPos); Grow(_shape.Fairy, Shape.FairyReach); }
                if (hasStash)
                {
                    _shape.HasStash = true;
                    _stashT = Anchors.Stash.transform;
                    _stashY = Anchors.StashPos.y;
                    _shape.StashCenter = ToUv(Anchors.StashPos);
                    // Footprint must run here, before Origin moves below. It converts points
                    // through ToUv with the focus-based origin, and the hull is then shifted by
                    // recentre along with the other positions.
                    _shape.Hull = Footprint(_stashT);
                    // O centro e cada vértice do contorno.
                    Grow(_shape.StashCenter, 0.76405f + Shape.StashReach);
                    // The centre grows by the fallback disc radius plus reach, and each hull
                    // vertex by reach alone.
                    if (_shape.Hull != null)
                        foreach (var v in _shape.Hull) Grow(v, Shape.StashReach);
                }

                // A origem vai para o canto mínimo da grade.
                var recentre = new Vector2(minU, minV);
                // Moving the origin to the minimum corner makes every UV in the box non-negative,
                // so UV / Tile gives valid grid indices. Every stored position shifts by the same
                // amount to stay consistent.
                Origin += _right * minU + _fwd * minV;
                _shape.Fairy -= recentre;
                _shape.StashCenter -= recentre;
                if (_shape.Hull != null)
                    for (int k = 0; k < _shape.Hull.Length; k++) _shape.Hull[k] -= recentre;

                // Example: a fairy alone spans 2 * 5.15 = 10.3 m, so nx = ceil(10.3 / 0.06) = 172
                // tiles.
                int nx = Mathf.CeilToInt((maxU - minU) / Tile);
                int ny = Mathf.CeilToInt((maxV - minV) / Tile);
                _field = new Field(nx, ny, _shape.Seed);

                // Coarse points lie on every fifth tile edge, at multiples of 0.3 m, and the two
                // extra points keep corner pi + 1 of the last tile in range. For nx = 172 this
                // gives 172 / 5 + 2 = 36 points, and the last tile's corners are 34 and 35.
                _cnx = nx / Coarse + 2;
                _cny = ny / Coarse + 2;
                _coarse = new byte[_cnx * _cny];
                _coarseY = new float[_cnx * _cny];

                _mask = GroundMask();
                int layer = LayerMask.NameToLayer("Water");
                _waterMask = layer >= 0 ? 1 << layer : 0;

                // World XZ bounds of the rotated grid, taken from its four corners, used to pick
                // nearby water volumes.
                var c0 = Origin;
                var c1 = Origin + _right * (nx * Tile) + _fwd * (ny * Tile);
                Vector3 c2 = Origin + _right * (nx * Tile), c3 = Origin + _fwd * (ny * Tile);
                float minX = Mathf.Min(Mathf.Min(c0.x, c1.x), Mathf.Min(c2.x, c3.x));
                float maxX = Mathf.Max(Mathf.Max(c0.x, c1.x), Mathf.Max(c2.x, c3.x));
                float minZ = Mathf.Min(Mathf.Min(c0.z, c1.z), Mathf.Min(c2.z, c3.z));
                float maxZ = Mathf.Max(Mathf.Max(c0.z, c1.z), Mathf.Max(c2.z, c3.z));

                // Keeps the water volumes whose renderer bounds overlap the grid horizontally, and
                // vertically the range from 3 m below the lower anchor up to the ray start.
                // Finding any turns on the per-tile water checks.
                foreach (var v in UnityEngine.Object.FindObjectsByType<Bitgem.VFX.StylisedWater.WaterVolumeBase>(FindObjectsSortMode.None))
                {
                    var r = v != null ? v.GetComponent<Renderer>() : null;
                    if (r == null) continue;
                    var b = r.bounds;
                    if (b.max.x < minX || b.min.x > maxX || b.max.z < minZ || b.min.z > maxZ) continue;
                    if (b.max.y < lo - 3f || b.min.y > _topY) continue;
                    _water.Add(r);
                    _wet = true;
                }
            }

            /// <summary>Contorno convexo, no plano do tapete, das partes do baú
            /// perto da base.</summary>
            private Vector2[] Footprint(Transform stash)
            {
                // Collects points from the stash's low parts in carpet UV. It returns their convex
                // outline, or null when fewer than three points or too small an area remain.
                var points = new List<Vector2>(512);
                var scratch = new List<Vector3>(2048);

                // Só o LOD 0 conta.
                var skip = new HashSet<Renderer>();
                // Renderers in LOD levels above 0 are skipped, except those that are also listed
                // in LOD 0; those are removed from the set afterwards.
                foreach (var group in stash.GetComponentsInChildren<LODGroup>(true))
                {
                    var lods = group.GetLODs();
                    for (int l = 1; l < lods.Length; l++)
                        foreach (var r in lods[l].renderers) if (r != null) skip.Add(r);
                    if (lods.Length > 0)
                        foreach (var r in lods[0].renderers) skip.Remove(r);
                }

                var toLocal = stash.worldToLocalMatrix;
                foreach (var filter in stash.GetComponentsInChildren<MeshFilter>(true))
                {
                    var mesh = filter != null ? filter.sharedMesh : null;
                    if (mesh == null) continue;
                    // A filter whose renderer is missing or not in the skip set is used.
                    if (skip.Count > 0 && skip.Contains(filter.GetComponent<Renderer>())) continue;

                    var local = filter.transform.localToWorldMatrix;
                    // toStash maps mesh vertices into the stash's local space, where the
                    // FootprintProbe height test applies. local maps them to world, from which
                    // ToUv projects them.
                    var toStash = toLocal * local;

                    if (mesh.isReadable)
                    {
                        mesh.GetVertices(scratch);
                        foreach (var v in scratch)
                            if (toStash.MultiplyPoint3x4(v).y <= FootprintProbe)
                                points.Add(ToUv(local.MultiplyPoint3x4(v)));
                    }
                    else
                    {
                        // Malha sem leitura: usa os cantos da caixa.
                        var b = mesh.bounds;
                        // An unreadable mesh falls back to the eight corners of its local bounds.
                        // If the lowest corner is within FootprintProbe, all eight are added, so
                        // the whole box projects into the outline.
                        float lo = float.MaxValue;
                        for (int k = 0; k < 8; k++) lo = Mathf.Min(lo, toStash.MultiplyPoint3x4(Corner(b, k)).y);
                        if (lo > FootprintProbe) continue;
                        for (int k = 0; k < 8; k++) points.Add(ToUv(local.MultiplyPoint3x4(Corner(b, k))));
                    }
                }

                return ConvexHull(points);
            }

            /// <summary>
            /// Bit 0 of k picks min or max x, bit 1 picks y and bit 2 picks z, giving the eight
            /// corners for k from 0 to 7.
            /// </summary>
            private static Vector3 Corner(Bounds b, int k)
                => new Vector3((k & 1) == 0 ? b.min.x : b.max.x,
                               (k & 2) == 0 ? b.min.y : b.max.y,
                               (k & 4) == 0 ? b.min.z : b.max.z);

            // Cadeia monótona: metade de baixo, depois a de cima.
            private static Vector2[] ConvexHull(List<Vector2> points)
            {
                // After sorting by x and then y, the lower chain is built left to right and the
                // upper chain right to left. A point is popped while the turn is not strictly
                // counter-clockwise, so collinear points drop out and the result runs
                // counter-clockwise. The caller's list is sorted in place.
                const float eps = 1e-7f;
                int count = points.Count;
                if (count < 3) return null;

                points.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
                var hull = new Vector2[count * 2];
                int n = 0, i;

                for (i = 0; i < count; i++)
                {
                    while (n >= 2 && Cross(hull[n - 2], hull[n - 1], points[i]) <= eps) n--;
                    hull[n++] = points[i];
                }

                // lower keeps the finished lower chain from being popped during the upper pass.
                int lower = n + 1;
                for (i = count - 2; i >= 0; i--)
                {
                    while (n >= lower && Cross(hull[n - 2], hull[n - 1], points[i]) <= eps) n--;
                    hull[n++] = points[i];
                }
                // The upper pass ends on the first point again, so its repeat is dropped.
                n--;

                // Consecutive points closer than 5 cm (0.0025 is 0.05 squared) are merged. The
                // last point is merged with the first in the same way when more than three remain.
                var unique = new List<Vector2>(n);
                for (i = 0; i < n; i++)
                    if (unique.Count == 0 || (hull[i] - unique[unique.Count - 1]).sqrMagnitude >= 0.0025f) unique.Add(hull[i]);
                if (unique.Count > 3 && (unique[0] - unique[unique.Count - 1]).sqrMagnitude < 0.0025f) unique.RemoveAt(unique.Count - 1);

                n = unique.Count;
                if (n < 3) return null;
                var result = unique.ToArray();

                // Área pequena: sem contorno.
                float area = 0;
                // The shoelace sum is twice the signed area. Requiring more than 0.02 rejects
                // outlines smaller than 0.01 m² and any clockwise result.
                for (i = 0; i < n; i++) area += result[i].x * result[(i + 1) % n].y - result[(i + 1) % n].x * result[i].y;
                return area > 0.02f ? result : null;
            }

            /// <summary>
            /// Positive when o, a and b turn counter-clockwise.
            /// </summary>
            private static float Cross(Vector2 o, Vector2 a, Vector2 b)
                => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);

            /// <summary>
            /// World to carpet UV: the horizontal offset from Origin along right and forward. The
            /// vertical part is dropped because both axes are flat.
            /// </summary>
            private Vector2 ToUv(Vector3 world)
            {
                var d = world - Origin;
                return new Vector2(Vector3.Dot(d, _right), Vector3.Dot(d, _fwd));
            }

            /// <summary>
            /// Carpet UV back to world, with y given as an absolute height rather than relative to
            /// Origin.
            /// </summary>
            private Vector3 ToWorld(Vector2 uv, float y)
                => new Vector3(Origin.x, y, Origin.z) + _right * uv.x + _fwd * uv.y;

            private bool InReach(Vector2 p)
                => (_shape.HasFairy && Vector2.Distance(p, _shape.Fairy) <= Shape.FairyReach)
                || (_shape.HasStash && Pattern.StashDistance(p, _shape) <= Shape.StashReach);

            /// <summary>
            /// Casts one ray down from _topY at each coarse point within reach of an anchor.
            /// </summary>
            private void ScheduleCoarse()
            {
                var owners = new List<int>(_cnx * _cny);
                for (int j = 0; j < _cny; j++)
                    for (int i = 0; i < _cnx; i++)
                        if (InReach(new Vector2(i * CoarseStep, j * CoarseStep))) owners.Add(i + _cnx * j);

                _rayOwner = owners.ToArray();
                _rayCount = _rayOwner.Length;
                _rayFrom = new float[_rayCount];
                _rayLength = new float[_rayCount];
                for (int k = 0; k < _rayCount; k++) { _rayFrom[k] = _topY; _rayLength[k] = _castLength; }
                Schedule(MaxHits, _mask, QueryTriggerInteraction.Ignore, true);
            }

            /// <summary>Lê os raios grossos até acabar o orçamento do quadro;
            /// falso quando falta ler mais no próximo.</summary>
            private bool ReadCoarse(long stop)
            {
                while (_cursor < _rayCount)
                {
                    // The clock is read once every 64 rays. Stopping returns false and keeps
                    // _cursor, so the next frame continues from there.
                    if ((_cursor & 63) == 0 && Stopwatch.GetTimestamp() >= stop) return false;
                    // An accepted point gets state 1 and its height; steep hits and misses leave
                    // the point at 0.
                    if (Nearest(_cursor, out var point, out var normal) && normal.y >= MinNormalY)
                    {
                        if (WetVolume(point)) _wet = true; // ponto dentro de água fica de fora
                        else { int cell = _rayOwner[_cursor]; _coarse[cell] = 1; _coarseY[cell] = point.y; }
                    }
                    _cursor++;
                }
                return true;
            }

            private void ScheduleWater()
            {
                // With no Water layer no batch is made. Release has already reset _rayCount, so
                // ReadWater finds nothing.
                if (_waterMask == 0) return;

                var owners = new List<int>(_coarse.Length);
                for (int k = 0; k < _coarse.Length; k++) if (_coarse[k] == 1) owners.Add(k);

                _rayOwner = owners.ToArray();
                _rayCount = _rayOwner.Length;
                _rayFrom = new float[_rayCount];
                _rayLength = new float[_rayCount];
                // Each ray starts 2.5 m above the point's ground and stops 1 cm above it, so water
                // overhead is hit and the ground itself is not. Triggers are included.
                for (int k = 0; k < _rayCount; k++) { _rayFrom[k] = _coarseY[_rayOwner[k]] + 2.5f; _rayLength[k] = 2.49f; }
                Schedule(1, _waterMask, QueryTriggerInteraction.Collide, true);
            }

            private void ReadWater()
            {
                for (int k = 0; k < _rayCount; k++)
                {
                    var hit = _results[k];
                    if (hit.collider == null) continue;
                    // A point under water goes back to 0, so Flood neither seeds from it nor
                    // spreads through it.
                    _coarse[_rayOwner[k]] = 0;
                    _wet = true;
                }
            }

            // -------- o solo, alastrando a partir da fada e do baú

            private bool Flood()
            {
                // Breadth-first fill over the coarse points. Each point is marked Settled before
                // it is queued, so it enters the queue at most once, and a queue the size of the
                // grid is enough.
                var queue = new int[_coarse.Length];
                int head = 0, count = 0;

                for (int j = 0; j < _cny; j++)
                    for (int i = 0; i < _cnx; i++)
                    {
                        int k = i + _cnx * j;
                        if (_coarse[k] != 1) continue;
                        var uv = new Vector2(i * CoarseStep, j * CoarseStep);
                        float y = _coarseY[k];
                        // A seed lies within SeedRadius horizontally of the fairy, or of the stash
                        // outline (inside included), and within 0.5 m of that anchor's height.
                        // Ground far above or below the anchor therefore does not seed.
                        bool seed = ((_shape.HasFairy && Vector2.Distance(uv, _shape.Fairy) <= SeedRadius
                                 && Mathf.Abs(y - Anchors.FairyPos.y) <= 0.5f)
                                 || (_shape.HasStash && Pattern.StashDistance(uv, _shape) <= SeedRadius
                                 && Mathf.Abs(y - _stashY) <= 0.5f));
                        if (!seed) continue;
                        _coarse[k] = Settled;
                        queue[count++] = k;
                    }
                // No seed means no carpet on this attempt; Step reports it through GroundNotReady.
                if (count == 0) return false;

                while (head < count)
                {
                    int k = queue[head++];
                    int i = k % _cnx, j = k / _cnx;
                    float y = _coarseY[k];
                    for (int d = 0; d < 4; d++)
                    {
                        int a = i + (d == 0 ? 1 : d == 1 ? -1 : 0);
                        int b = j + (d == 2 ? 1 : d == 3 ? -1 : 0);
                        if (a < 0 || b < 0 || a >= _cnx || b >= _cny) continue;
                        int n = a + _cnx * b;
                        // Spreads only to ground points in state 1 within MaxStep of this point's
                        // height, so ledges and steep rises stop the fill.
                        if (_coarse[n] != 1 || Mathf.Abs(_coarseY[n] - y) > MaxStep) continue;
                        _coarse[n] = Settled;
                        queue[count++] = n;
                    }
                }
                return true;
            }

            // -------- os candidatos

            // Ponto grosso alcançado pelo alastramento.
            private bool Linked(int ci, int cj)
                => ci >= 0 && cj >= 0 && ci < _cnx && cj < _cny && _coarse[ci + _cnx * cj] == Settled;

            /// <summary>
            /// Runs on a worker thread. For each tile it checks the four coarse points at the
            /// corners of the coarse cell that contains the tile centre. When at least one was
            /// reached by Flood, it applies the Pattern rules. A tile that gets moss is recorded as
            /// a candidate, with its tone, tuft, decoration and a ray to find its ground.
            /// </summary>
            private void FindCandidates()
            {
                var f = _field;
                var owner = new List<int>(8192);
                var from = new List<float>(8192);
                // O raio de cada candidato sai acima do ponto grosso vizinho mais
                // alto e passa do mais baixo.
                var lengths = new List<float>(8192);

                for (int j = 0; j < f.Ny; j++)
                {
                    // Example: tile 7 has its centre at 7.5 / 5 = 1.5 coarse steps, so its index
                    // is 1 and its corners are coarse points 1 and 2. These lie at 0.3 and 0.6 m,
                    // on either side of the centre at 0.45 m.
                    int pj = Mathf.FloorToInt((j + 0.5f) / Coarse);
                    for (int i = 0; i < f.Nx; i++)
                    {
                        int pi = Mathf.FloorToInt((i + 0.5f) / Coarse);

                        float lo = float.MaxValue, up = float.MinValue;
                        for (int o = 0; o < 4; o++)
                        {
                            int ci = pi + (o & 1), cj = pj + (o >> 1);
                            if (!Linked(ci, cj)) continue;
                            float y = _coarseY[ci + _cnx * cj];
                            lo = Mathf.Min(lo, y);
                            up = Mathf.Max(up, y);
                        }
                        if (up < lo) continue; // nenhum vizinho ligado

                        var p = new Vector2((i + 0.5f) * Tile, (j + 0.5f) * Tile);
                        float stash = _shape.HasStash ? Pattern.StashDistance(p, _shape) : 0;
                        // Tiles more than 1.8 cm inside the stash outline are skipped, which
                        // leaves the area under the stash bare.
                        if (_shape.HasStash && stash < -0.018000001f) continue;
                        float density = Pattern.Density(p, _shape, stash);
                        if (density <= 0.02f || !Pattern.Covered(p, i, j, density, _shape.Seed)) continue;

                        int cell = i + f.Nx * j;
                        f.State[cell] = 1;
                        f.Tone[cell] = Pattern.Tone(p, i, j, density, _shape.Seed);
                        f.Tuft[cell] = Pattern.Tuft(i, j, density, _shape.Seed);
                        // A tile with a tuft gets no decoration.
                        f.Deco[cell] = f.Tuft[cell] == 0 ? Pattern.Deco(i, j, density, _shape.Seed) : (byte)0;
                        owner.Add(cell);
                        // Example: linked heights 10.2 and 10.5 give a ray from 10.8 of length
                        // 0.9, reaching 9.9, which is 0.3 m past each extreme.
                        from.Add(up + 0.3f);
                        lengths.Add(up - lo + 0.6f);
                    }
                }

                _rayOwner = owner.ToArray();
                _rayFrom = from.ToArray();
                _rayLength = lengths.ToArray();
            }

            // -------- ida e volta: o chão de cada candidato

            private void ScheduleTiles()
            {
                // Release cleared _rayCount, so it is set here from the candidate list. The worker
                // thread filled that list, and Finished has waited for it.
                _rayCount = _rayOwner.Length;
                Schedule(MaxHits, _mask, QueryTriggerInteraction.Ignore, false);
            }

            /// <summary>Lê os raios dos candidatos até acabar o orçamento do quadro.
            /// Assenta o quadro cujo chão casa com um ponto grosso ligado vizinho e
            /// não está na água.</summary>
            private bool ReadTiles(long stop)
            {
                var f = _field;
                while (_cursor < _rayCount)
                {
                    if ((_cursor & 63) == 0 && Stopwatch.GetTimestamp() >= stop) return false;
                    int cell = _rayOwner[_cursor];
                    // Each candidate is reset to empty first and set to Settled only if its ground
                    // passes, so no tile is left in state 1.
                    f.State[cell] = 0;

                    if (Nearest(_cursor, out var point, out var normal) && normal.y >= MinNormalY)
                    {
                        int i = cell % f.Nx, j = cell / f.Nx;
                        var p = new Vector2((i + 0.5f) * Tile, (j + 0.5f) * Tile);

                        // Folga de altura cresce com a distância ao ponto grosso.
                        int pi = Mathf.FloorToInt(p.x / CoarseStep), pj = Mathf.FloorToInt(p.y / CoarseStep);
                        // The hit counts as the tile's ground when it lies within 0.08 m, plus 0.9
                        // m per metre of horizontal distance, of a linked corner. Example: a tile
                        // centre midway in its coarse cell is 0.212 m from each corner, which
                        // allows 0.08 + 0.19 = 0.27 m.
                        bool grounded = false;
                        for (int k = 0; k < 4 && !grounded; k++)
                        {
                            int a = pi + (k & 1), b = pj + (k >> 1);
                            if (!Linked(a, b)) continue;
                            float d = Vector2.Distance(p, new Vector2(a * CoarseStep, b * CoarseStep));
                            grounded = Mathf.Abs(point.y - _coarseY[a + _cnx * b]) <= 0.08f + 0.9f * d;
                        }

                        if (grounded && (!_wet || !Wet(point)))
                        {
                            f.State[cell] = Settled;
                            // Heights are stored relative to _baseY, which is Origin's y, so the
                            // mesh can use them directly as local coordinates.
                            f.Y[cell] = point.y - _baseY;
                            // The world normal is re-expressed along the carpet's right, up and
                            // forward axes to match the mesh's local frame.
                            f.Normal[cell] = new Vector3(Vector3.Dot(normal, _right), normal.y, Vector3.Dot(normal, _fwd));
                            Tiles++;
                        }
                    }
                    _cursor++;
                }
                return true;
            }

            /// <summary>
            /// Runs on a worker thread and touches only the Field and the job's Geometry.
            /// </summary>
            private void EmitAll()
            {
                for (int j = 0; j < _field.Ny; j++) MossCarpet.EmitRow(_field, Geometry, j);
            }

            // -------- borda do baú

            /// <summary>Colunas de musgo subindo pelas bordas do contorno do baú.</summary>
            private void Climb()
            {
                // Without an outline there is no climbing moss.
                var hull = _shape.Hull;
                if (hull == null) return;
                uint seed = _shape.Seed + 40;
                // Outward widths for the bottom, middle and top layers. tops, prev and next hold
                // the layer tops of the current, previous and next column.
                var widths = new[] { 0.03f, 0.019f, 0.01f };
                float[] tops = new float[3], prev = new float[3], next = new float[3];

                for (int e = 0; e < hull.Length; e++)
                {
                    var a = hull[e];
                    var span = hull[(e + 1) % hull.Length] - a;
                    float length = span.magnitude;
                    if (length < 0.01f) continue;

                    var dir = span / length;
                    // For the counter-clockwise outline, turning the edge direction clockwise
                    // gives the outward side.
                    var outward = new Vector2(dir.y, -dir.x);
                    // About one column per tile length, and at least one; an edge of 0.5 m gives
                    // round(8.33) = 8 columns of 0.0625 m.
                    int segments = Mathf.Max(1, Mathf.RoundToInt(length / Tile));
                    float step = length / segments;

                    // Ground is sampled one tile outward from the middle of each column.
                    float ground = ClimbGround(a + dir * (step * 0.5f) + outward * Tile);
                    ColumnTops(e, 0, ground, seed, tops);

                    for (int s = 0; s < segments; s++)
                    {
                        // The next column is computed one step ahead, so the shared wall can be
                        // dropped when that neighbour's layer is at least as tall.
                        float nextGround = s + 1 < segments
                            ? ClimbGround(a + dir * (step * (s + 1.5f)) + outward * Tile) : 0f;
                        if (s + 1 < segments) ColumnTops(e, s + 1, nextGround, seed, next);

                        var q0 = a + dir * (step * s);
                        var q1 = q0 + dir * step;
                        // A column starts on one of two tones, the first with a 30% chance, and
                        // each higher layer uses the lighter tone of the one below.
                        byte tone = Pattern.Rand(e, s, seed + 5) < 0.3f ? (byte)0 : (byte)2;

                        for (int p = 0; p < 3; p++)
                        {
                            if (float.IsNegativeInfinity(tops[p])) break;

                            // The bottom layer starts Sink below the sampled ground, and each
                            // upper layer starts 2 mm below the top of the layer beneath it.
                            float bottom = p == 0 ? ground - _baseY - Sink : tops[p - 1] - 0.002f;
                            // Bit 1 always drops the wall along the outline, which sits 6 mm
                            // inside the edge. Bit 8 drops the wall toward the previous column,
                            // and bit 2 the wall toward the next, when that neighbour's layer is
                            // at least as high.
                            int skip = 1;
                            if (s > 0 && prev[p] >= tops[p]) skip |= 8;
                            if (s + 1 < segments && next[p] >= tops[p]) skip |= 2;

                            Geometry.Prism(q0 - outward * 0.006f, q1 - outward * 0.006f,
                                q1 + outward * widths[p], q0 + outward * widths[p],
                                bottom, tops[p], Lighter(tone), tone, skip);
                            tone = Lighter(tone);
                        }

                        // Shifts the window: the current tops become prev, and the next tops
                        // become current.
                        Array.Copy(tops, prev, 3);
                        Array.Copy(next, tops, 3);
                        ground = nextGround;
                    }
                }
            }

            /// <summary>Alturas das até três camadas de uma coluna; camada
            /// ausente fica em menos infinito.</summary>
            private void ColumnTops(int edge, int s, float ground, uint seed, float[] tops)
            {
                // Columns start at the higher of the sampled ground and the stash height. The
                // bottom layer is 3 to 5.5 cm tall. A middle layer appears with a 72% chance, 2 to
                // 7 cm above it, and a top layer with a 28% chance of those, 1.5 to 4.5 cm higher.
                // Both upper layers are capped at ClimbMax.
                float bottom = Mathf.Max(ground, _stashY) - _baseY;
                float h0 = 0.03f + 0.025f * Pattern.Rand(edge, s, seed);
                float h1 = Pattern.Rand(edge, s, seed + 1) < 0.72f
                    ? Mathf.Min(ClimbMax, h0 + 0.02f + 0.05f * Pattern.Rand(edge, s, seed + 2)) : 0f;
                float h2 = h1 > 0 && Pattern.Rand(edge, s, seed + 3) < 0.28f
                    ? Mathf.Min(ClimbMax, h1 + 0.015f + 0.03f * Pattern.Rand(edge, s, seed + 4)) : 0f;

                tops[0] = bottom + h0;
                // A layer whose capped height is not above the layer below is marked absent, which
                // ends Climb's layer loop. Example: when h1 is already capped at 0.12, h2 is
                // capped at 0.12 as well and is dropped.
                tops[1] = h1 > h0 ? bottom + h1 : float.NegativeInfinity;
                tops[2] = h2 > h1 && h1 > h0 ? bottom + h2 : float.NegativeInfinity;
            }

            /// <summary>
            /// The ray spans from 0.35 m above to 0.45 m below the stash base. A hit that is too
            /// steep or further than 0.25 m from the stash height falls back to the stash
            /// height.
            /// </summary>
            private float ClimbGround(Vector2 p)
                => Cast(ToWorld(p, _stashY + 0.35f), 0.8f, out var point, out var normal)
                    && normal.y >= MinNormalY && Mathf.Abs(point.y - _stashY) <= 0.25f
                    ? point.y : _stashY;

            // -------- raios isolados (borda, água)

            /// <summary>Um raio: o mais próximo de nossos colisores, na máscara do
            /// chão; falso quando não achou chão.</summary>
            private bool Cast(Vector3 from, float length, out Vector3 point, out Vector3 normal)
            {
                // A synchronous ray on the main thread, counted in Raycasts like the batched ones.
                Raycasts++;
                point = default;
                normal = Vector3.up;

                // Triggers are ignored here, unlike in the water checks.
                int n = Physics.RaycastNonAlloc(from, Vector3.down, Hits, length, _mask, QueryTriggerInteraction.Ignore);
                float best = float.MaxValue;
                int pick = -1;
                for (int i = 0; i < n; i++)
                {
                    var collider = Hits[i].collider;
                    if (collider == null || Hits[i].distance >= best || !IsGround(collider)) continue;
                    best = Hits[i].distance; pick = i;
                }
                if (pick < 0) return false;
                point = Hits[pick].point;
                normal = Hits[pick].normal;
                return true;
            }

            /// <summary>2,5 m acima do ponto, para baixo, na camada de água e nos volumes.</summary>
            private bool Wet(Vector3 ground)
            {
                if (_waterMask != 0)
                {
                    Raycasts++;
                    if (Physics.Raycast(ground + Vector3.up * 2.5f, Vector3.down, 2.49f, _waterMask, QueryTriggerInteraction.Collide))
                        return true;
                }
                return WetVolume(ground);
            }

            /// <summary>
            /// A point counts as wet when it lies inside a volume renderer's horizontal bounds, no
            /// more than 5 cm above its top, and below the volume's reported surface plus 0.1 m. A
            /// volume that reports no height does not make the point wet.
            /// </summary>
            private bool WetVolume(Vector3 ground)
            {
                foreach (var r in _water)
                {
                    if (r == null) continue;
                    var b = r.bounds;
                    if (ground.x < b.min.x || ground.x > b.max.x || ground.z < b.min.z || ground.z > b.max.z) continue;
                    if (ground.y > b.max.y + 0.05f) continue;

                    try
                    {
                        var v = r.GetComponent<Bitgem.VFX.StylisedWater.WaterVolumeBase>();
                        float? h = v.GetHeight(ground);
                        if (h.HasValue && ground.y < h.Value + 0.1f) return true;
                    }
                    catch { return true; } // sem leitura, conta como água
                }
                return false;
            }

            // -------- os colisores que valem de chão

            private static int GroundMask()
            {
                int mask = Physics.DefaultRaycastLayers; // tudo menos Ignore Raycast
                // When a local player controller exists, the mask becomes every layer its body
                // collides with in the physics matrix, plus its include layers and minus its
                // exclude layers.
                var player = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
                var c = player != null ? player.Controller : null;
                if (c != null)
                {
                    int body = c.gameObject.layer;
                    int include = c.includeLayers.value, exclude = c.excludeLayers.value;
                    int layers = 0;
                    for (int k = 0; k < 32; k++)
                    {
                        bool on = !Physics.GetIgnoreLayerCollision(body, k);
                        if ((include >> k & 1) != 0) on = true;
                        if ((exclude >> k & 1) != 0) on = false;
                        if (on) layers |= 1 << k;
                    }
                    int diggable = LayerMask.NameToLayer("DiggableTerrain");
                    // That mask is used only if it contains layer 0 and, where a DiggableTerrain
                    // layer exists, that layer too; otherwise the default stays.
                    if ((layers & 1) != 0 && (diggable < 0 || (layers & (1 << diggable)) != 0)) mask = layers;
                }
                // NotGround layers are removed in every case; names without a layer are skipped.
                foreach (var name in NotGround)
                {
                    int layer = LayerMask.NameToLayer(name);
                    if (layer >= 0) mask &= ~(1 << layer);
                }
                int interactable = GnomeFactory.InteractableLayer();
                // Layer 0 is never removed here, even when it is the interactable layer.
                if (interactable > 0) mask &= ~(1 << interactable);
                return mask;
            }

            public Mesh CreateMesh()
            {
                var mesh = new Mesh
                {
                    name = "Gnomes_MossCarpetMesh",
                    hideFlags = HideFlags.HideAndDontSave,
                };
                // 16-bit indices can address at most 65535 vertices, so larger meshes switch to
                // 32-bit indices.
                if (Geometry.Vertices.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(Geometry.Vertices);
                mesh.SetNormals(Geometry.Normals);
                mesh.SetUVs(0, Geometry.Uvs);
                mesh.SetTriangles(Geometry.Triangles, 0);
                mesh.RecalculateBounds();
                // The CPU copy is released after upload, so the mesh cannot be read back; its
                // bounds were computed before that.
                mesh.UploadMeshData(true);
                return mesh;
            }
        }

        // ------------------------------------------------------------- no mundo

        private Anchors _anchors;
        /// <summary>
        /// _job is the build in progress, and _built blocks new builds until the anchors change.
        /// _changedAt and _retryAt decide when the next build may start.
        /// </summary>
        private Job _job;
        private bool _built;
        private float _changedAt, _retryAt;
        private int _retries;

        private GameObject _root;
        private Mesh _mesh;
        private float _nextErrorLog;

        private void OnEnable() => StartCoroutine(Watch());
        /// <summary>
        /// Disabling drops any running build but keeps the shown carpet; destruction removes that
        /// as well.
        /// </summary>
        private void OnDisable() => DropJob();
        private void OnDestroy() { DropJob(); Clear(); }

        private void DropJob()
        {
            _job?.Dispose();
            _job = null;
        }

        /// <summary>
        /// While a job exists it is stepped every frame; otherwise the anchors are polled every
        /// PollSeconds of unscaled time. When Poll creates a job, the loop goes round at once, so
        /// the first step runs in the same frame.
        /// </summary>
        private IEnumerator Watch()
        {
            var poll = new WaitForSecondsRealtime(PollSeconds);
            while (true)
            {
                if (_job != null)
                {
                    StepJob();
                    yield return null;
                    continue;
                }

                Poll();
                if (_job == null) yield return poll;
            }
        }

        private void Poll()
        {
            try
            {
                // O objeto foi destruído por fora: solta também a malha.
                if (_root == null && _mesh != null) Clear();

                var now = Anchors.Read();
                // A change clears the carpet and resets the settle timer and retry count. The
                // build waits for a later poll, so anchors that are still moving are not built
                // for.
                if (!now.Same(_anchors))
                {
                    _anchors = now;
                    _changedAt = Time.unscaledTime;
                    _built = false;
                    _retries = 0;
                    _retryAt = 0;
                    Clear();
                    return;
                }

                // A build starts only when none is done yet, an anchor is present, the anchors
                // have been still for SettleSeconds and any retry delay has passed. Example: a
                // change seen at 10.0 s is built at the poll near 11.0 s.
                if (_built || !now.Any || Time.unscaledTime - _changedAt < SettleSeconds || Time.unscaledTime < _retryAt) return;
                _job = new Job(now);
            }
            catch (Exception e)
            {
                // After an error, no further build is tried until the anchors change.
                _job = null;
                _built = true;
                LogError(e);
            }
        }

        private void StepJob()
        {
            try
            {
                // Dropping the job leaves _anchors unchanged, so the next Poll sees the move,
                // clears the carpet and waits for the anchors to settle again.
                if (!Anchors.Read().Same(_job.Anchors)) { DropJob(); return; } // moveram: refaz do zero

                if (!_job.Step(BudgetMs)) return;
                var job = _job;
                DropJob();

                if (job.GroundNotReady)
                {
                    // Failures are retried every RetrySeconds; the fifth failed attempt marks the
                    // carpet built and stops further tries.
                    if (++_retries >= MaxRetries) _built = true; else _retryAt = Time.unscaledTime + RetrySeconds;
                    return;
                }

                _built = true;
                Show(job);
            }
            catch (Exception e)
            {
                DropJob();
                _built = true;
                LogError(e);
            }
        }

        private void Show(Job job)
        {
            // An empty result still counts as built, so it is not retried.
            if (job.Geometry.Triangles.Count == 0) return;
            var material = CarpetMaterial();
            if (material == null) return;

            _mesh = job.CreateMesh();
            var go = new GameObject("Gnomes_MossCarpet");
            // The object stays inactive while its components are added and is activated once it is
            // complete.
            go.SetActive(false);
            // The mesh is in local space: u along right, v along forward, and height relative to
            // Origin's y.
            go.transform.SetPositionAndRotation(job.Origin, job.Rotation);

            // Fica na mesma cena das âncoras.
            var scene = job.Anchors.Scene;
            if (scene.IsValid() && scene.isLoaded && go.scene != scene)
            {
                // The DontDestroyOnLoad scene is joined through DontDestroyOnLoad rather than by
                // moving the object into it.
                if (scene.name == "DontDestroyOnLoad") UnityEngine.Object.DontDestroyOnLoad(go);
                else SceneManager.MoveGameObjectToScene(go, scene);
            }

            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = _mesh;

            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = true;

            // Some além de DrawDistance.
            var lod = go.AddComponent<LODGroup>();
            lod.fadeMode = LODFadeMode.None;
            // A single LOD level, so the renderer is culled once the object's screen height falls
            // below CullHeight. With size 1 and the reference point at the mesh bounds centre,
            // that height is measured for a 1 m object at the carpet's centre.
            lod.SetLODs(new[] { new LOD(CullHeight(), new Renderer[] { renderer }) });
            lod.localReferencePoint = _mesh.bounds.center;
            lod.size = 1f;

            go.SetActive(true);
            _root = go;
        }

        private static float CullHeight() => GnomeCamera.LodHeightAt(1f, DrawDistance);

        /// <summary>
        /// Destroys the shown object and its mesh; the material and palette texture stay cached for
        /// later carpets.
        /// </summary>
        private void Clear()
        {
            if (_root != null) Destroy(_root);
            _root = null;
            if (_mesh != null) Destroy(_mesh);
            _mesh = null;
        }

        // Uma reclamação a cada dez segundos, no máximo.
        private void LogError(Exception ex)
        {
            if (Time.unscaledTime < _nextErrorLog) return;
            _nextErrorLog = Time.unscaledTime + 10;
            Plugin.Log.LogError($"Gnomes: erro (tapete de musgo): {ex}");
        }
    }
}
