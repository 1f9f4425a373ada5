using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Gnomes.Server
{
    /// <summary>
    /// Grid de células 8 m do <see cref="PickableItem"/> — o dono único da varredura dos itens.
    ///
    /// O contrato:
    /// - <see cref="Rebuild"/> reescreve a grade; cada célula guarda os ÍNDICES do array.
    /// - <see cref="Query"/> devolve os índices dos itens até <c>raio</c> do centro, procurando
    ///   nas células até <c>raio + Slack</c>; os índices só valem até o próximo <c>Rebuild</c>.
    /// - <see cref="Clear"/> no reset do mundo esvazia o array e a grade.
    /// </summary>
    internal static class ItemGrid
    {
        /// <summary>Tamanho da célula.</summary>
        public const float Cell = 8f;

        // folga para o deslocamento do item entre dois rebuilds
        private const float Slack = 1.5f;
        /// <summary>
        /// Wider queries scan the whole array, since walking that many cells would cost more.
        /// </summary>
        private const int MaxCellsPerQuery = 512;             // até 8 × 8 × 8 células
        private const float InvCell = 0.125f;                 // 1 / Cell

        /// <summary>
        /// Each cell maps to the most recently inserted index. Further items in that cell are
        /// chained through `_next`, with -1 ending the chain.
        /// </summary>
        private static readonly Dictionary<long, int> Heads = new Dictionary<long, int>();
        private static int[] _next = new int[256];
        private static Vector3[] _pos = new Vector3[256];
        private static PickableItem[] _items = Array.Empty<PickableItem>();
        // tamanho do array no último rebuild
        private static int _count;

        public static PickableItem[] Items => _items;

        public static void Clear()
        {
            Heads.Clear();
            _items = Array.Empty<PickableItem>();
            _count = 0;
        }

        public static void Rebuild(PickableItem[] items)
        {
            _items = items ?? Array.Empty<PickableItem>();
            _count = _items.Length;
            Heads.Clear();
            if (_count == 0) return;

            // The arrays only grow, in powers of two, so rebuilds of a similar size do not
            // allocate.
            if (_next.Length < _count)
            {
                int n = Mathf.NextPowerOfTwo(_count);
                _next = new int[n];
                _pos = new Vector3[n];
            }

            for (int i = 0; i < _count; i++)
            {
                var item = _items[i];
                // Null entries go into no cell, so no query ever returns them.
                if (item == null) { _next[i] = -1; continue; }
                var v = item.transform.position;
                _pos[i] = v;
                long key = KeyOf(CellIndex(v.x), CellIndex(v.y), CellIndex(v.z));
                _next[i] = Heads.TryGetValue(key, out int head) ? head : -1;
                Heads[key] = i;
            }
        }

        /// <summary>
        /// Índices dos itens até <paramref name="radius"/> do centro; com células demais (ou grade vazia)
        /// a busca percorre o array inteiro.
        /// </summary>
        public static void Query(Vector3 center, float radius, List<int> result)
        {
            result.Clear();
            if (_count == 0) return;

            float r2 = radius * radius;
            // Cells are searched out to `radius + Slack` because items may have moved since the
            // rebuild. Hits still need a live position within `radius`.
            float reach = radius + Slack;
            int x0 = CellIndex(center.x - reach), x1 = CellIndex(center.x + reach);
            int y0 = CellIndex(center.y - reach), y1 = CellIndex(center.y + reach);
            int z0 = CellIndex(center.z - reach), z1 = CellIndex(center.z + reach);
            // Example: radius 6 at the origin gives reach 7.5, cells -1..0 on each axis, so 8
            // cells.
            long cells = (long) (x1 - x0 + 1) * (y1 - y0 + 1) * (z1 - z0 + 1);

            // If the box holds more cells than there are items, a straight scan of the array is
            // cheaper.
            if (Heads.Count == 0 || cells > MaxCellsPerQuery || cells > _count) { QueryBrute(center, r2, result); return; }

            for (int x = x0; x <= x1; x++)
            for (int y = y0; y <= y1; y++)
            for (int z = z0; z <= z1; z++)
            {
                if (!Heads.TryGetValue(KeyOf(x, y, z), out int i)) continue;
                while (i >= 0)
                {
                    var item = _items[i];
                    if (item != null && (item.transform.position - center).sqrMagnitude <= r2)
                        result.Add(i);
                    i = _next[i];
                }
            }
        }

        private static void QueryBrute(Vector3 center, float r2, List<int> result)
        {
            int n = _count;
            for (int i = 0; i < n; i++)
            {
                var item = _items[i];
                if (item != null && (item.transform.position - center).sqrMagnitude <= r2)
                    result.Add(i);
            }
        }

        private static int CellIndex(float v) => Mathf.FloorToInt(v * InvCell);

        // 21 bits por eixo, recortados por máscara
        private static long KeyOf(int x, int y, int z) => ((long) (x & 0x1FFFFF) << 42) | ((long) (y & 0x1FFFFF) << 21) | (z & 0x1FFFFF);
    }
}
