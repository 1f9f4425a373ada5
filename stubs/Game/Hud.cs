// Stand-in for the game's HUD: the UI document (currency row, King health bar), compass, radial progress and speech bubbles.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Speech bubbles: whoever shows them subscribes (the HUD does).</summary>
public static class SpeechEvents
{
    public static Action<Transform, string, float, int> OnShowSpeechBubble;
    public static Action<Transform> OnHideSpeechBubble;
}

public class CompassSO : ScriptableObject
{
}

/// <summary>Markers on the compass, by key.</summary>
public class HudCompass : MonoBehaviour
{
    public struct TrackedCompassObject
    {
        public Vector3 Position;
        public Sprite Icon;
        public float Size;
    }

    public CompassSO compassSO;
    public readonly Dictionary<string, TrackedCompassObject> trackedObjects = new Dictionary<string, TrackedCompassObject>();

    public void AddTrackedCompassObject(string _Key, Vector3 _Position, Sprite _Icon, float _Size)
    {
        trackedObjects[_Key] = new TrackedCompassObject { Position = _Position, Icon = _Icon, Size = _Size };
    }

    public void RemoveTrackedCompassObject(string _Key)
    {
        trackedObjects.Remove(_Key);
    }
}

/// <summary>The hold-progress ring in the screen centre.</summary>
public class RadialProgress : MonoBehaviour
{
    public bool isShown;
    public float progress;

    public void ShowRadialProgressIndicator(bool _Show)
    {
        isShown = _Show;
    }

    public void SetProgress(float _Progress)
    {
        progress = Mathf.Clamp01(_Progress);
    }

    private void OnGUI()
    {
        if (isShown) GUI.Label(new Rect(Screen.width / 2f - 40f, Screen.height / 2f + 40f, 80f, 24f), Mathf.RoundToInt(progress * 100f) + "%");
    }
}

public class UIKingHealthBar
{
    public VisualElement Container;
}

/// <summary>
/// The HUD: a UI document whose tree holds the currency row (MetaCurrencyContainer with Icon and Count) and
/// the King health bar (KingHealthMainBar, its width the King's health); it also shows the speech bubbles.
/// </summary>
public class Hud : MonoBehaviour
{
    public static Hud Instance { get; private set; }

    public UIDocument hudDocument;
    public HudCompass HudCompass;
    public RadialProgress RadialProgress;
    public UIKingHealthBar UIKingHealthBar = new UIKingHealthBar();
    private VisualElement _kingBar;
    private readonly Dictionary<Transform, string> _bubbles = new Dictionary<Transform, string>();

    private void Awake()
    {
        Instance = this;
        if (HudCompass == null) HudCompass = gameObject.AddComponent<HudCompass>();
        if (RadialProgress == null) RadialProgress = gameObject.AddComponent<RadialProgress>();
        if (hudDocument == null) hudDocument = gameObject.AddComponent<UIDocument>();
        BuildTree(hudDocument.rootVisualElement);
    }

    private void BuildTree(VisualElement root)
    {
        var currencies = new VisualElement { name = "Currencies" };
        var coin = new VisualElement { name = "MetaCurrency" };
        var box = new VisualElement { name = "MetaCurrencyContainer" };
        box.Add(new VisualElement { name = "Icon" });
        box.Add(new Label("0") { name = "Count" });
        coin.Add(box);
        currencies.Add(coin);
        root.Add(currencies);
        // A health bar across the top of the screen; the main bar fills its height.
        UIKingHealthBar.Container = new VisualElement { name = "KingHealthBar", style = { left = Length.Percent(30f), top = 40f, width = Length.Percent(40f), height = 16f } };
        _kingBar = new VisualElement { name = "KingHealthMainBar", style = { height = Length.Percent(100f) } };
        UIKingHealthBar.Container.Add(_kingBar);
        root.Add(UIKingHealthBar.Container);
    }

    private void OnEnable()
    {
        SpeechEvents.OnShowSpeechBubble += ShowBubble;
        SpeechEvents.OnHideSpeechBubble += HideBubble;
    }

    private void OnDisable()
    {
        SpeechEvents.OnShowSpeechBubble -= ShowBubble;
        SpeechEvents.OnHideSpeechBubble -= HideBubble;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void Update()
    {
        King king = LevelManager.Instance != null ? LevelManager.Instance.King : null;
        if (_kingBar != null) _kingBar.style.width = Length.Percent(king != null ? king.GetHealthPercentage() * 100f : 0f);
    }

    private void ShowBubble(Transform _Anchor, string _Text, float _SecondsPerLetter, int _MaxWidth)
    {
        if (_Anchor != null) _bubbles[_Anchor] = _Text;
    }

    private void HideBubble(Transform _Anchor)
    {
        if (_Anchor != null) _bubbles.Remove(_Anchor);
    }

    private void OnGUI()
    {
        Camera cam = CameraManager.Instance != null && CameraManager.Instance.MainCamera != null ? CameraManager.Instance.MainCamera : Camera.main;
        if (cam == null) return;
        foreach (KeyValuePair<Transform, string> bubble in _bubbles)
        {
            if (bubble.Key == null) continue;
            Vector3 p = cam.WorldToScreenPoint(bubble.Key.position);
            if (p.z <= 0f) continue;
            GUI.Label(new Rect(p.x - 150f, Screen.height - p.y - 40f, 300f, 40f), bubble.Value);
        }
    }
}
