using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace Gnomes.Server
{
    /// <summary>
    /// Picks the cells of the cave grid a dig breaks: the ones a gnome's body crosses on the
    /// straight line from the ground it stands on towards its goal, from the first rock up to the
    /// open room behind it.
    /// </summary>
    internal static class DigPlanner
    {
        /// <summary>A planned passage: where it starts, where it leads and the cells still to break.</summary>
        internal sealed class Context
        {
            public DigKind Kind;
            /// <summary>The item or chest the passage leads to; null for a way out or a wall.</summary>
            public NetworkBehaviour Target;
            /// <summary>Ground on the gnome's side where the digging starts.</summary>
            public Vector3 From;
            /// <summary>Route to <see cref="From"/>; null when the gnome finds its own way there.</summary>
            public List<Vector3> Walk;
            public readonly List<Vector3Int> Cells = new List<Vector3Int>();
            /// <summary>Index of the next cell to break.</summary>
            public int Next;
            public int BlocksLeft => Cells.Count - Next;
        }

        /// <summary>
        /// The cells from <paramref name="from"/> towards <paramref name="goal"/> (both ground
        /// points), at body height, each sharing a face with the one before: from the first rock up
        /// to open room behind it that no gnome dug. The dig starts from the floor of the last open
        /// cell before the rock, or from <paramref name="from"/> when the rock starts at the
        /// gnome's own cell. null, with <paramref name="why"/>, when there is no rock on the way,
        /// the rock is thicker than <paramref name="maxBlocks"/> or the terrain there isn't loaded.
        /// </summary>
        public static Context Plan(Vector3 from, Vector3 goal, int maxBlocks, Transform ignore, out string why)
        {
            why = null;
            var plan = new Context { From = from };
            var start = DigWorld.BodyCellOf(from);
            var a = DigWorld.CenterOf(start);
            var b = DigWorld.CenterOf(DigWorld.BodyCellOf(goal));
            // Quarter-cell steps along the line; between two samples the cells go one axis at a time.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b) / (DigWorld.CellSize * 0.25f)));
            var last = start;
            bool first = true;
            for (int i = 0; i <= steps; i++)
            {
                var target = DigWorld.CellOf(Vector3.Lerp(a, b, (float)i / steps));
                while (first || last != target)
                {
                    var cell = first ? start : Toward(last, target);
                    first = false;
                    if (!DigWorld.TrySampleValue(DigWorld.CenterOf(cell), out _))
                    {
                        why = "terreno sem pedaço carregado no caminho";
                        return null;
                    }
                    if (Open(cell))
                    {
                        // Open air past the rock: the passage is through.
                        if (plan.Cells.Count > 0 && !DigWorld.IsGnomeDug(cell)) return plan;
                    }
                    else if (plan.Cells.Count >= maxBlocks)
                    {
                        why = $"rocha com mais de {maxBlocks} blocos";
                        return null;
                    }
                    else
                    {
                        if (plan.Cells.Count == 0 && cell != start
                            && (DigWorld.TryStandInCell(last, ignore, out var stand) || DigWorld.TryStandInCell(Up(last), ignore, out stand)))
                            plan.From = stand;
                        plan.Cells.Add(cell);
                    }
                    last = cell;
                }
            }
            if (plan.Cells.Count > 0) return plan;
            why = "nenhuma rocha no caminho";
            return null;
        }

        /// <summary>
        /// The ground a flood reached nearest <paramref name="p"/>: where a dig out of the flooded
        /// pocket, or into the pocket of a target, starts. <paramref name="scratch"/> is overwritten.
        /// </summary>
        public static bool NearestGround(CavePathfinder flood, Vector3 p, List<CavePathfinder.NodeRef> scratch,
            out CavePathfinder.NodeRef nearest)
        {
            nearest = default;
            float best = float.MaxValue;
            flood.CopyNodes(scratch, int.MaxValue);
            foreach (var n in scratch)
            {
                float d = (n.Pos - p).sqrMagnitude;
                if (d >= best) continue;
                best = d;
                nearest = n;
            }
            return best < float.MaxValue;
        }

        // Room for a body: the cell is air, or it is the floor under air (a step up, not rock to break).
        private static bool Open(Vector3Int cell) => DigWorld.IsAirCell(cell) || DigWorld.IsAirCell(Up(cell));

        private static Vector3Int Up(Vector3Int cell) => new Vector3Int(cell.x, cell.y + 1, cell.z);

        private static Vector3Int Toward(Vector3Int from, Vector3Int to)
        {
            if (from.x != to.x) return new Vector3Int(from.x + System.Math.Sign(to.x - from.x), from.y, from.z);
            if (from.z != to.z) return new Vector3Int(from.x, from.y, from.z + System.Math.Sign(to.z - from.z));
            return new Vector3Int(from.x, from.y + System.Math.Sign(to.y - from.y), from.z);
        }
    }
}
