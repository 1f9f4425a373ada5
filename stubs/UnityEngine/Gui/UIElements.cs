// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): element tree, inline styles, trivial layout; visible Labels are recorded.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Auto = 2 }
    public enum PickingMode { Position, Ignore }
    public enum Position { Relative, Absolute }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Overflow { Visible, Hidden }
    public enum FlexDirection { Column }
    public enum Align { Auto, Stretch = 4 }
    public enum LengthUnit { Pixel, Percent }

    public struct Length
    {
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        internal float Resolve(float parent) => unit == LengthUnit.Percent ? parent * value / 100f : value;
    }

    public struct Angle
    {
        public Angle(float value) { this.value = value; }
        public float value { get; set; }
        public static implicit operator Angle(float value) => new Angle(value);
    }

    public struct Translate
    {
        public Translate(Length x, Length y) { this.x = x; this.y = y; }
        public Length x { get; set; }
        public Length y { get; set; }
    }

    public struct Rotate
    {
        public Rotate(Angle angle) { this.angle = angle; }
        public Angle angle { get; set; }
    }

    public struct Scale
    {
        public Scale(Vector3 scale) { value = scale; }
        public Vector3 value { get; set; }
    }

    public struct TransformOrigin
    {
        public TransformOrigin(Length x, Length y) { this.x = x; this.y = y; }
        public Length x { get; set; }
        public Length y { get; set; }
    }

    public struct Background
    {
        public Background(Texture2D t) { texture = t; }
        public Texture2D texture { get; set; }
    }

    public struct FontDefinition { }

    // Inline style values: a value, or a keyword (Undefined = not set).
    public struct StyleLength
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        internal bool IsSet => set;
        private bool set;
        public static implicit operator StyleLength(float v) => new StyleLength { value = v, set = true };
        public static implicit operator StyleLength(Length v) => new StyleLength { value = v, set = true };
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength { keyword = k };
    }

    public struct StyleFloat
    {
        public float value { get; set; }
        internal bool IsSet => set;
        private bool set;
        public static implicit operator StyleFloat(float v) => new StyleFloat { value = v, set = true };
    }

    // Also used for the non-enum values (colour, background, transforms, font) to keep the set small.
    public struct StyleEnum<T>
    {
        public T value { get; set; }
        internal bool IsSet => set;
        private bool set;
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T> { value = v, set = true };
        internal T Or(T fallback) => IsSet ? value : fallback;
    }

    public class IStyle
    {
        public StyleEnum<Position> position { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength right { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleFloat borderTopWidth { get; set; }
        public StyleFloat borderBottomWidth { get; set; }
        public StyleFloat borderLeftWidth { get; set; }
        public StyleFloat borderRightWidth { get; set; }
        public StyleEnum<Color> borderTopColor { get; set; }
        public StyleEnum<Color> borderBottomColor { get; set; }
        public StyleEnum<Color> borderLeftColor { get; set; }
        public StyleEnum<Color> borderRightColor { get; set; }
        public StyleEnum<Color> backgroundColor { get; set; }
        public StyleEnum<Background> backgroundImage { get; set; }
        public StyleEnum<Color> color { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleEnum<FontDefinition> unityFontDefinition { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleEnum<Color> unityTextOutlineColor { get; set; }
        public StyleFloat unityTextOutlineWidth { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<Visibility> visibility { get; set; }
        public StyleEnum<Overflow> overflow { get; set; }
        public StyleFloat opacity { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleFloat flexShrink { get; set; }
        public StyleEnum<Align> alignItems { get; set; }
        public StyleEnum<Align> alignSelf { get; set; }
        public StyleEnum<Translate> translate { get; set; }
        public StyleEnum<Rotate> rotate { get; set; }
        public StyleEnum<Scale> scale { get; set; }
        public StyleEnum<TransformOrigin> transformOrigin { get; set; }
    }

    // The computed values: inline style, inherited text properties, then the initial values.
    public sealed class IResolvedStyle
    {
        private readonly VisualElement _e;
        internal IResolvedStyle(VisualElement e) { _e = e; }
        private IStyle S => _e.style;
        private IResolvedStyle Parent => _e.parent?.resolvedStyle;
        /// <summary>
        /// A percent margin or radius comes back here as its raw number, while Unity's resolved
        /// style turns it into pixels.
        /// </summary>
        private static float Px(StyleLength l) => l.IsSet ? l.value.value : 0f;

        public float width => _e.layout.width;
        public float height => _e.layout.height;
        public float marginLeft => Px(S.marginLeft);
        public float marginRight => Px(S.marginRight);
        public float marginTop => Px(S.marginTop);
        public float marginBottom => Px(S.marginBottom);
        public float borderTopLeftRadius => Px(S.borderTopLeftRadius);
        public float borderTopRightRadius => Px(S.borderTopRightRadius);
        public float borderBottomLeftRadius => Px(S.borderBottomLeftRadius);
        public float borderBottomRightRadius => Px(S.borderBottomRightRadius);
        public Color backgroundColor => S.backgroundColor.Or(Color.clear);
        public FlexDirection flexDirection => S.flexDirection.Or(FlexDirection.Column);
        public Align alignItems => S.alignItems.Or(Align.Stretch);
        public Align alignSelf => S.alignSelf.Or(Align.Auto);
        public DisplayStyle display => S.display.Or(DisplayStyle.Flex);
        public float opacity => S.opacity.IsSet ? S.opacity.value : 1f;
        public Color color => S.color.Or(Parent?.color ?? Color.black);
        public float fontSize => S.fontSize.IsSet ? S.fontSize.value.value : Parent?.fontSize ?? 12f;
        public FontDefinition unityFontDefinition => S.unityFontDefinition.Or(Parent?.unityFontDefinition ?? default);
        public TextAnchor unityTextAlign => S.unityTextAlign.Or(Parent?.unityTextAlign ?? TextAnchor.UpperLeft);
        public Color unityTextOutlineColor => S.unityTextOutlineColor.Or(Parent?.unityTextOutlineColor ?? Color.clear);
        public float unityTextOutlineWidth => S.unityTextOutlineWidth.IsSet ? S.unityTextOutlineWidth.value : Parent?.unityTextOutlineWidth ?? 0f;
        public Visibility visibility => S.visibility.Or(Parent?.visibility ?? Visibility.Visible);
    }

    public interface IPanel { }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public class GeometryChangedEvent { }

    public class VisualElement
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private readonly List<EventCallback<GeometryChangedEvent>> _geometry = new List<EventCallback<GeometryChangedEvent>>();
        private Rect _lastBound;
        internal UIDocument document;

        public VisualElement() { resolvedStyle = new IResolvedStyle(this); }

        public string name { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style { get; } = new IStyle();
        public IResolvedStyle resolvedStyle { get; }
        public VisualElement parent { get; private set; }
        // Non-null while the element is in the tree of a UIDocument.
        public IPanel panel
        {
            get
            {
                VisualElement e = this;
                while (e.parent != null) e = e.parent;
                return e.document != null ? e.document.Panel : null;
            }
        }

        public void Add(VisualElement child) => Insert(_children.Count, child);
        public void Insert(int index, VisualElement child)
        {
            child.RemoveFromHierarchy();
            child.parent = this;
            _children.Insert(Mathf.Clamp(index, 0, _children.Count), child);
        }
        public int IndexOf(VisualElement element) => _children.IndexOf(element);
        public void RemoveFromHierarchy()
        {
            parent?._children.Remove(this);
            parent = null;
        }

        public void AddToClassList(string className)
        {
            if (!_classes.Contains(className)) _classes.Add(className);
        }
        public IEnumerable<string> GetClasses() => _classes;

        // First element of type T named name (any when null), this element included, depth first.
        public T Q<T>(string name = null) where T : VisualElement
        {
            if (this is T t && (name == null || this.name == name)) return t;
            foreach (VisualElement c in _children)
            {
                T found = c.Q<T>(name);
                if (found != null) return found;
            }
            return null;
        }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback)
        {
            // Only GeometryChangedEvent callbacks are kept here. A callback for any other event
            // type is dropped without error and never raised, unlike Unity, which registers and
            // dispatches every event type.
            if (callback is EventCallback<GeometryChangedEvent> g && !_geometry.Contains(g)) _geometry.Add(g);
        }
        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback)
        {
            if (callback is EventCallback<GeometryChangedEvent> g) _geometry.Remove(g);
        }

        // Trivial layout: left/top (or right/bottom) and width/height inside the parent; percentages of the parent.
        public Rect layout
        {
            get
            {
                // This is worked out on each read with no layout pass. An element without left or
                // top sits at its parent's origin, fills its width and, below the root, gets
                // height 0. Unity's flex layout stacks children in a column, sizes them to their
                // content, and gives NaN until its first layout pass.
                Rect p = parent != null ? parent.layout : new Rect(0f, 0f, UnityEngine.Screen.width, UnityEngine.Screen.height);
                float w = Size(style.width, style.left, style.right, p.width);
                float h = Size(style.height, style.top, style.bottom, p.height, parent != null ? 0f : p.height);
                float x = style.left.IsSet ? style.left.value.Resolve(p.width) : style.right.IsSet ? p.width - style.right.value.Resolve(p.width) - w : 0f;
                float y = style.top.IsSet ? style.top.value.Resolve(p.height) : style.bottom.IsSet ? p.height - style.bottom.value.Resolve(p.height) - h : 0f;
                return new Rect(x, y, w, h);
            }
        }
        private static float Size(StyleLength size, StyleLength a, StyleLength b, float parent, float auto = -1f)
        {
            if (size.IsSet) return size.value.Resolve(parent);
            if (a.IsSet && b.IsSet) return parent - a.value.Resolve(parent) - b.value.Resolve(parent);
            return auto >= 0f ? auto : parent;
        }

        // The layout rect in panel space, scaled by the style scale around the transform origin and translated.
        public Rect worldBound
        {
            get
            {
                // Rotate is ignored, and only this element's own translate and scale apply. A
                // parent 100 wide at x 0 with scale 2 about its centre spans -50 to 150, but a
                // 100% wide child gets x -50 and width 100 here. Unity would carry the scale down
                // and make the child 200 wide.
                Rect r = layout;
                Vector2 origin = parent != null ? parent.worldBound.position : Vector2.zero;
                r.position += origin;
                if (style.translate.IsSet) r.position += new Vector2(style.translate.value.x.Resolve(r.width), style.translate.value.y.Resolve(r.height));
                if (style.scale.IsSet)
                {
                    Vector3 s = style.scale.value.value;
                    TransformOrigin o = style.transformOrigin.Or(new TransformOrigin(Length.Percent(50f), Length.Percent(50f)));
                    var pivot = new Vector2(r.x + o.x.Resolve(r.width), r.y + o.y.Resolve(r.height));
                    r = Rect.MinMaxRect(pivot.x + (r.xMin - pivot.x) * s.x, pivot.y + (r.yMin - pivot.y) * s.y,
                        pivot.x + (r.xMax - pivot.x) * s.x, pivot.y + (r.yMax - pivot.y) * s.y);
                }
                return r;
            }
        }
        /// <summary>
        /// Only the position is subtracted, so scale is ignored, while Unity inverts the element's
        /// whole world transform.
        /// </summary>
        public Vector2 WorldToLocal(Vector2 p) => p - worldBound.position;
        public Rect WorldToLocal(Rect r) => new Rect(WorldToLocal(r.position), r.size);

        // Geometry callbacks and the labels and named filled boxes that show, for one Repaint.
        internal void Record(List<ScreenItem> record, bool shown)
        {
            Rect bound = worldBound;
            // The geometry event is raised here, during a Repaint's recording pass, whenever
            // worldBound differs from the last recorded one. So a change of translate or scale
            // alone raises it here, while Unity raises it after layout when the layout rect
            // changes.
            if (bound != _lastBound)
            {
                var evt = new GeometryChangedEvent();
                _lastBound = bound;
                foreach (var cb in _geometry.ToArray()) cb(evt);
            }
            shown &= resolvedStyle.display != DisplayStyle.None && resolvedStyle.opacity > 0f;
            if (shown && this is Label label && resolvedStyle.visibility == Visibility.Visible && !string.IsNullOrEmpty(label.text))
                record.Add(new ScreenItem { Kind = "UILabel", Rect = bound, Text = label.text });
            else if (shown && resolvedStyle.backgroundColor.a > 0f && !string.IsNullOrEmpty(name))
                record.Add(new ScreenItem { Kind = "UIBox", Rect = bound, Texture = name }); // a filled box, by its name
            foreach (VisualElement c in _children.ToArray()) c.Record(record, shown);
        }
    }

    public class Label : VisualElement
    {
        public Label(string text) { this.text = text; }
        public string text { get; set; } = "";
    }

    public class TemplateContainer : VisualElement
    {
        public VisualTreeAsset templateSource { get; internal set; }
    }

    // A UXML asset; the stand-in builds its content with the given code on each Instantiate.
    public class VisualTreeAsset : Object
    {
        private readonly Action<VisualElement> _build;
        public VisualTreeAsset(Action<VisualElement> build) { _build = build; }
        public TemplateContainer Instantiate()
        {
            var c = new TemplateContainer { templateSource = this };
            _build(c);
            return c;
        }
    }

    public class UIDocument : MonoBehaviour
    {
        private sealed class DocumentPanel : IPanel { }
        private VisualElement _root;
        internal readonly IPanel Panel = new DocumentPanel();

        public VisualElement rootVisualElement => _root ?? (_root = new VisualElement { document = this });

        internal static void Record(List<ScreenItem> record)
        {
            // Documents are recorded in instance-id order, while Unity draws documents by their
            // sorting order.
            foreach (UIDocument d in FindObjectsByType<UIDocument>(FindObjectsSortMode.InstanceID))
                if (d.isActiveAndEnabled) d._root?.Record(record, true);
        }
    }
}
