using System;
using System.Collections.Generic;
using Gnomes.Net;
using UnityEngine;

namespace Gnomes.World;

/// <summary>Calibração das poses das armas: um índice de pose entre <see cref="PoseCount"/> passos,
/// por item ID ou, na falta dele, por família.</summary>
internal class WeaponCalibration : MonoBehaviour
{
    public const int PoseCount = 24;
    private const string DefaultPoses = "BOW=1,CROSSBOW=5";   // por família; item ID overrides

    private static readonly Dictionary<string, int> Poses = ReadPairs(DefaultPoses);

    private static Dictionary<string, int> ReadPairs(string source)
    {
        Dictionary<string, int> pairs = new(StringComparer.OrdinalIgnoreCase);
        foreach (string entry in source.Split(','))
        {
            string[] kv = entry.Split('=');
            // Entries are skipped if they lack exactly one '=', have a non-integer value or have
            // an empty key. A repeated key keeps its last value.
            if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out int v) && kv[0].Trim().Length > 0)
                pairs[kv[0].Trim()] = ((v % PoseCount) + PoseCount) % PoseCount;
        }
        return pairs;
    }

    /// <summary>
    /// The item ID wins over the family, and keys match case-insensitively. If neither is found the
    /// pose is 0.
    /// </summary>
    public static int PoseFor(string itemId, string family) =>
        itemId != null && Poses.TryGetValue(itemId, out int p) ? p :
        family != null && Poses.TryGetValue(family, out int f) ? f : 0;
}

/// <summary>Um prefab de arma do jogo com sua família de disparo e o estilo de ataque.</summary>
internal sealed class WeaponTemplate
{
    public string ItemId;
    public string Family;
    public AttackStyle Style;
    public GameObject Prefab;
    public float Grip, Length;
}

/// <summary>FX das armas reais.</summary>
internal sealed class WeaponFxData
{
    public ParticleSystem HitParticles;
    public GameObject ArrowModel;
    public GameObject ProjectileFx;
    public GameObject ImpactFx;
    public GameObject MuzzleFx;
    public ParticleSystem ChargeParticle;
    public string ShootSound;
    public Color MagicColor = new(0.55f, 0.75f, 1f, 1f);
}
