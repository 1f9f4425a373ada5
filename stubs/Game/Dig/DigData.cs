// Stand-in for the game's dig data: settings, terrain-matter profiles, brushes and cave patterns.
using System.Collections.Generic;
using UnityEngine;

public enum ETerrainMaterialType
{
    REGOLITH,
    ROCK,
    ORE,
    BEDROCK
}

public enum BrushType
{
    Sphere,
    RoundedCube
}

public enum ActionType
{
    Dig
}

public class DiggingSettingsSO : ScriptableObject
{
    // Brush radius of one player swing, in metres.
    public float diggSize = 1f;
    public float digOpacity = 1f;
    public int textureID;
    // One profile per terrain texture (ID = texture index); the last one also stands for unpainted rock.
    public DigMatterProfileSO[] digMatterProfiles = new DigMatterProfileSO[0];
}

/// <summary>What a kind of terrain is and what digging it may yield.</summary>
public class DigMatterProfileSO : ScriptableObject
{
    public string ID = "0";
    public ETerrainMaterialType terrainType;
    // Chance of a drop per first dig of a point, raised by increasePerFail after each miss.
    public float baseChance;
    public float increasePerFail;
    public List<DigResource> resources = new List<DigResource>();
    public string rockImpactParticleID;
    public float rockImpactFXDistanceFromSurface;
    public string nonDestructionParticleID;
    public float nonDestructionFxDistanceFromSurface;
    public string hitSoundID;

    public class DigResource
    {
        public ItemDataSO item;
        public float weight = 1f;
        public int minAmount = 1;
        public int maxAmount = 1;
    }

    /// <summary>One resource picked by weight, with an amount in its range; (null, 0) when there is none.</summary>
    public (ItemDataSO item, int amount) GetRandomResource()
    {
        float total = 0f;
        foreach (var r in resources) total += r.weight;
        float pick = Random.value * total;
        foreach (var r in resources)
        {
            pick -= r.weight;
            if (pick <= 0f && r.weight > 0f) return (r.item, Random.Range(r.minAmount, r.maxAmount + 1));
        }
        return (null, 0);
    }
}

/// <summary>A cave room template: the generator carves each of its points as a rounded box.</summary>
public class DiggingPattern : MonoBehaviour
{
    public string Id;
    public List<DiggingPoint> DiggingPoints = new List<DiggingPoint>();
}

public class DiggingPoint : MonoBehaviour
{
    // Full size of the box carved around the point.
    public Vector3 size = Vector3.one;

    public Vector3 GetDiggerCenter() => transform.position;
}
