// Stand-in for the game's shared services: input states and menus, crafting, audio and VFX pools, camera, compass, crack overlays.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class InputManager : MonoBehaviour
{
    public enum InputState
    {
        Gameplay,
        GeneralMenu,
        PlayerDead,
        GamePaused,
        PauseMenu,
        CursorMenu
    }

    public static InputManager Instance { get; private set; }

    public InputState CurrentInputState { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>Switches the input state; with _UpdateCursor the cursor hides in gameplay and shows in menus.</summary>
    public void SetState(InputState _State, bool _UpdateCursor)
    {
        CurrentInputState = _State;
        if (_UpdateCursor) Cursor.visible = _State != InputState.Gameplay;
    }
}

/// <summary>A game menu: opening saves the input state and switches to the menu's; closing restores it.</summary>
public class BaseMenu : MonoBehaviour
{
    public InputManager.InputState InputState = InputManager.InputState.GeneralMenu;
    public InputManager.InputState previousState;
    public KeyCode toggleKey = KeyCode.None;
    public bool IsOpen;

    private void Update()
    {
        if (toggleKey != KeyCode.None && Input.GetKeyDown(toggleKey)) HandleInput(!IsOpen);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleInput(bool _Show)
    {
        InputManager input = InputManager.Instance;
        if (_Show == IsOpen || input == null) return;
        if (_Show)
        {
            previousState = input.CurrentInputState;
            input.SetState(InputState, true);
        }
        else
        {
            input.SetState(previousState, true);
        }
        IsOpen = _Show;
    }
}

public class CraftManager : MonoBehaviour
{
    public static CraftManager Instance { get; private set; }

    public BaseMenu craftMenu;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

[System.Serializable]
public class SoundData
{
    public string soundID;
    public AudioClip[] clips = new AudioClip[0];
    public float volume = 1f;
    public bool useCustomRolloff;
    public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
    public float minDistance = 1f;
    public float maxDistance = 30f;
    public AnimationCurve customRolloff;
}

public class NetworkedAudioDataSo : ScriptableObject
{
    public SoundData[] sounds = new SoundData[0];
}

/// <summary>UI sounds and a pool of audio sources others borrow.</summary>
public class AudioManager : MonoBehaviour
{
    public static AudioManager Instance { get; private set; }

    public NetworkedAudioDataSo uiAudioDataSo;
    public AudioMixerGroup uiMixerGroup;
    private readonly Stack<AudioSource> _free = new Stack<AudioSource>();

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public AudioSource GetFreeSource()
    {
        AudioSource source = null;
        while (source == null && _free.Count > 0) source = _free.Pop();
        if (source == null)
        {
            var go = new GameObject("PooledAudioSource");
            go.transform.SetParent(transform, false);
            source = go.AddComponent<AudioSource>();
        }
        source.enabled = true;
        return source;
    }

    public void ReturnToPool(AudioSource _Source)
    {
        if (_Source == null) return;
        _Source.clip = null;
        _Source.enabled = false;
        _Source.transform.SetParent(transform, false);
        _free.Push(_Source);
    }
}

/// <summary>Pools of particle systems by id.</summary>
public class VFXPoolManager : MonoBehaviour
{
    public class VFXPool
    {
        public ParticleSystem prefab;
        public readonly Stack<ParticleSystem> idle = new Stack<ParticleSystem>();
    }

    public static VFXPoolManager Instance { get; private set; }

    public Dictionary<string, VFXPool> vfxPools = new Dictionary<string, VFXPool>();

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public ParticleSystem GetPooledParticle(string _ID)
    {
        if (!vfxPools.TryGetValue(_ID, out VFXPool pool) || pool.prefab == null) return null;
        ParticleSystem particle = null;
        while (particle == null && pool.idle.Count > 0) particle = pool.idle.Pop();
        if (particle == null) particle = Instantiate(pool.prefab, transform);
        particle.gameObject.SetActive(true);
        return particle;
    }

    public void ReturnParticleToPool(string _ID, ParticleSystem _Particle)
    {
        if (_Particle == null || !vfxPools.TryGetValue(_ID, out VFXPool pool)) return;
        _Particle.gameObject.SetActive(false);
        _Particle.transform.SetParent(transform, false);
        pool.idle.Push(_Particle);
    }
}

public class CameraManager : MonoBehaviour
{
    public static CameraManager Instance { get; private set; }

    public Camera MainCamera;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

/// <summary>Compass entries of places not yet discovered; a player coming near discovers (removes) them.</summary>
public class CompassManager : MonoBehaviour
{
    public static CompassManager Instance { get; private set; }

    public Dictionary<string, Vector3> syncCompassEntriesPool = new Dictionary<string, Vector3>();
    public float discoverDistance = 10f;
    private readonly List<string> _found = new List<string>();

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void Update()
    {
        _found.Clear();
        foreach (KeyValuePair<string, Vector3> entry in syncCompassEntriesPool)
            foreach (FirstPersonController p in FirstPersonController.LocalPlayers)
                if (p != null && (p.transform.position - entry.Value).sqrMagnitude <= discoverDistance * discoverDistance)
                {
                    _found.Add(entry.Key);
                    break;
                }
        foreach (string key in _found) syncCompassEntriesPool.Remove(key);
    }
}

/// <summary>Crack decals on dug surfaces: one per hit surface, grown with the dig progress.</summary>
public class CrackOverlayManager : MonoBehaviour
{
    public static CrackOverlayManager Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public MeshRenderer GenerateCrackOverlay(RaycastHit _Hit)
    {
        var go = new GameObject("CrackOverlay");
        go.transform.SetPositionAndRotation(_Hit.point + _Hit.normal * 0.01f, Quaternion.LookRotation(-_Hit.normal));
        go.AddComponent<MeshFilter>();
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        UpdateCrackVisual(renderer, 0f);
        return renderer;
    }

    public void UpdateCrackVisual(MeshRenderer _Renderer, float _Progress)
    {
        if (_Renderer == null) return;
        _Progress = Mathf.Clamp01(_Progress);
        _Renderer.enabled = _Progress > 0f;
        _Renderer.transform.localScale = Vector3.one * _Progress;
    }
}
