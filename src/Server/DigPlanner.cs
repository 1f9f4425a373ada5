using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace Gnomes.Server
{
    /// <summary>
    /// Picks the cells of the cave grid a dig breaks: the ones a gnome's body crosses on the
    /// straight line from the ground it stands on towards its goal, from the first rock up to the
    /// open air behind it.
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
        /// points), at body height. null, with <paramref name="why"/>, when there is no rock on the
        /// way, the rock is thicker than <paramref name="maxBlocks"/> or the terrain there isn't
        /// loaded.
        /// </summary>
        public static Context Plan(Vector3 from, Vector3 goal, int maxBlocks, out string why)
        {
            why = null;
            var plan = new Context { From = from };
            var last = DigWorld.BodyCellOf(from);
            var a = DigWorld.CenterOf(last);
            var b = DigWorld.CenterOf(DigWorld.BodyCellOf(goal));
            // Quarter-cell steps, so the line enters every cell it crosses through a face.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b) / (DigWorld.CellSize * 0.25f)));
            for (int i = 1; i <= steps; i++)
            {
                var cell = DigWorld.CellOf(Vector3.Lerp(a, b, (float)i / steps));
                if (cell == last) continue;
                last = cell;
                if (!DigWorld.TrySampleValue(DigWorld.CenterOf(cell), out _))
                {
                    why = "terreno sem pedaço carregado no caminho";
                    return null;
                }
                if (DigWorld.IsAirCell(cell))
                {
                    // Open air past the rock: the passage is through.
                    if (plan.Cells.Count > 0) return plan;
                    continue;
                }
                if (plan.Cells.Count >= maxBlocks)
                {
                    why = $"rocha com mais de {maxBlocks} blocos";
                    return null;
                }
                plan.Cells.Add(cell);
            }
            if (plan.Cells.Count > 0) return plan;
            why = "nenhuma rocha no caminho";
            return null;
        }
    }
}
