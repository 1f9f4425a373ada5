using System;
using System.Collections.Generic;
using Catedral;
using Gnomes.Net;
using Mirror;
using UnityEngine;

namespace Gnomes.World;

/// <summary>Chapéu de gnomo caído no mundo: gira devagar, flutua de leve, brilha, e pode
/// ser pego (E) para o gnomo correspondente voltar para a floresta.</summary>
internal class HatEntity : MonoBehaviour, IInteractable, ICrosshairTarget
{
    /// <summary>Escala do modelo do chapéu.</summary>
    public const float ModelScale = 1.3f;

    /// <summary>Altura da bainha do chapéu acima do chão.</summary>
    public const float HoverHeight = 0.07f;

    /// <summary>
    /// Holds only enabled hats, kept up to date by OnEnable and OnDisable.
    /// </summary>
    public static readonly List<HatEntity> All = new List<HatEntity>();

    private const float SpinDegreesPerSecond = 30f;
    private const float BobHeight = 0.03f;
    private const float BobSpeed = 1.6f;
    private const float PickupDistance = 3.5f;
    private const float AimRadius = 0.35f;
    /// <summary>Tempo mínimo entre reenvios do pedido de pegar (anti-spam/recusa de rede).</summary>
    private const float ResendSeconds = 0.5f;
    private static readonly Color HighlightColor = new Color(1.25f, 1.2f, 0.95f, 1f);
    private const float GlowBase = 0.22f;
    private const float GlowPulse = 0.16f;
    private const float GlowAimed = 0.35f;
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

    /// <summary>
    /// Pickup text is cached per kind and cleared when Lang.Version changes.
    /// </summary>
    private static readonly string[] PickupTexts = new string[3];
    private static int _pickupVersion = -1;

    public GnomeKind Kind { get; private set; }

    /// <summary>netId do chapéu (0 antes da rede iniciar).</summary>
    public uint NetId => _identity != null ? _identity.netId : 0;

    /// <summary>Ponto de mira do raio: centro aproximado do chapéu em pé.</summary>
    public Vector3 Center =>
        (_spin != null ? _spin.position : transform.position) +
        Vector3.up * (VoxelLibrary.HatHeight * ModelScale * 0.42f);

    private Transform _spin;
    private MeshRenderer[] _renderers = Array.Empty<MeshRenderer>();
    private Mirror.NetworkIdentity _identity;
    private MaterialPropertyBlock _block;
    private float _phase;
    private float _yaw;
    private bool _highlighted;
    private float _nextSend;

    /// <summary>Chamado pelo builder logo após instanciar (antes do Awake).</summary>
    public void Init(GnomeKind kind, Transform spin, MeshRenderer[] renderers)
    {
        Kind = kind;
        _spin = spin;
        _renderers = renderers ?? Array.Empty<MeshRenderer>();
        // Spinning continues from the model's starting yaw.
        _yaw = _spin != null ? _spin.localEulerAngles.y : 0f;
    }

    private void Awake()
    {
        _identity = GetComponent<Mirror.NetworkIdentity>();
        // The random phase of 0..10 keeps nearby hats from bobbing in step.
        _phase = UnityEngine.Random.value * 10f; // cada chapéu numa fase do flutuar
    }

    private void OnEnable() => All.Add(this);

    private void OnDisable()
    {
        All.Remove(this);
        _highlighted = false;
    }

    private void LateUpdate()
    {
        if (_spin == null) return;

        float dt = Time.deltaTime;
        _phase += dt;
        // Repeat keeps the yaw within 0..360 so it does not grow without bound.
        _yaw = Mathf.Repeat(_yaw + SpinDegreesPerSecond * dt, 360f);
        // The brim rides between 0.07 and 0.10 above the ground.
        _spin.localPosition = new Vector3(0f,
            HoverHeight + BobHeight * (0.5f + 0.5f * Mathf.Sin(_phase * BobSpeed)), 0f);
        _spin.localRotation = Quaternion.Euler(0f, _yaw, 0f);

        if (_renderers.Length == 0) return;

        // brilho base (respira devagar) + traço mais forte quando está mirando nele;
        // o primeiro renderer usa o brilho base, os demais um brilho mais forte
        float pulse = 0.5f + 0.5f * Mathf.Sin(_phase * 2.4f);
        // Glow ranges 0.22..0.38, or 0.57..0.73 while aimed. Trim ranges 1.275..1.725, plus 0.375
        // while aimed.
        float glow = GlowBase + GlowPulse * pulse + (_highlighted ? GlowAimed : 0f);
        float trim = 1.5f * (0.85f + 0.3f * pulse + (_highlighted ? 0.25f : 0f));
        _block ??= new MaterialPropertyBlock();
        Color tint = _highlighted ? HighlightColor : Color.white;
        _block.SetColor(BaseColorId, tint);
        _block.SetColor(ColorId, tint);
        for (int i = 0; i < _renderers.Length; i++)
        {
            MeshRenderer r = _renderers[i];
            if (r == null) continue;
            if (!r.enabled) r.enabled = true; // por segurança, o chapéu compõe o gnomo
            float g = i == 0 ? glow : trim;
            // The block is shared by all renderers, so emission is set again for each one before
            // applying.
            _block.SetColor(EmissionId, new Color(g, g, g, 1f));
            r.SetPropertyBlock(_block);
        }
    }

    /// <summary>Teste por raio e distância até a esfera de mira em volta do centro do chapéu.</summary>
    public bool AimHit(Ray ray, float reach, out float distance)
    {
        distance = 0f;
        Vector3 oc = ray.origin - Center;
        float c = oc.sqrMagnitude - AimRadius * AimRadius;
        // A ray starting inside the sphere never counts as a hit.
        if (c <= 0f) return false; // já está dentro do chapéu
        float b = Vector3.Dot(oc, ray.direction);
        float disc = b * b - c;
        if (disc < 0f) return false;
        // The nearer intersection is used. A negative t means the sphere is behind the ray origin.
        float t = -b - Mathf.Sqrt(disc);
        if (t < 0f || t > reach) return false;
        distance = t;
        return true;
    }

    // ------------------------------ Interação -----------------------------

    public void Interact(FirstPersonController owner)
    {
        uint id = NetId;
        // Nothing is sent before the hat has a network id or while no client is active.
        if (id == 0 || !NetworkClient.active) return;
        if (Time.unscaledTime < _nextSend) return; // mantém o prompt, mas não spamma a rede
        _nextSend = Time.unscaledTime + ResendSeconds;
        GnomeNet.SendToServer(new GnomeHatPickupMsg { NetId = id });
    }

    public void OnCrosshairEnter() => _highlighted = true;

    public void OnCrosshairExit() => _highlighted = false;

    public string GetInteractionText()
    {
        if (_pickupVersion != Lang.Version)
        {
            Array.Clear(PickupTexts, 0, PickupTexts.Length);
            _pickupVersion = Lang.Version;
        }
        // Clamping keeps the index inside the three cached slots.
        int i = Mathf.Clamp((byte)Kind, 0, 2);
        return PickupTexts[i] ??= Lang.T("Pegar ", "Pick up ") + GnomeNet.HatName(Kind);
    }

    public string GetInteractionInput() => "<style=Player/Interact> ";

    public string GetInteractionStatInfo() => string.Empty;

    public float GetInteractionDistance() => PickupDistance;
}
