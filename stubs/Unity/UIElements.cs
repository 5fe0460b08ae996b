// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): a real element tree with styles that
// are kept but not laid out or rendered, buttons, labels, fields, value-change callbacks and
// scheduled items that the host's frame loop runs. The host's `screen` lists the tree.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Position { Relative, Absolute }
    public enum DisplayStyle { Flex, None }
    public enum PickingMode { Position, Ignore }
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }

    /// <summary>
    /// Holds only a float here, with no unit or keyword, unlike Unity, where a StyleLength carries
    /// a Length that may be in percent, or a keyword such as auto.
    /// </summary>
    public struct StyleLength
    {
        public float value;
        public static implicit operator StyleLength(float v) => new StyleLength { value = v };
    }

    public struct StyleFloat
    {
        public float value;
        public static implicit operator StyleFloat(float v) => new StyleFloat { value = v };
    }

    public struct StyleColor
    {
        public Color value;
        public static implicit operator StyleColor(Color v) => new StyleColor { value = v };
    }

    public struct StyleEnum<T> where T : struct
    {
        public T value;
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T> { value = v };
    }

    /// The inline style of one element; kept as set.
    public class IStyle
    {
        public StyleLength width, height, minWidth, maxWidth, minHeight, maxHeight;
        public StyleLength marginLeft, marginRight, marginTop, marginBottom;
        public StyleLength paddingLeft, paddingRight, paddingTop, paddingBottom;
        public StyleLength left, right, top, bottom, fontSize;
        public StyleLength borderTopLeftRadius, borderTopRightRadius, borderBottomLeftRadius, borderBottomRightRadius;
        public StyleFloat flexGrow, flexShrink, borderBottomWidth, borderTopWidth, borderLeftWidth, borderRightWidth;
        public StyleColor color, backgroundColor, borderBottomColor, borderTopColor, borderLeftColor, borderRightColor;
        public StyleEnum<FlexDirection> flexDirection;
        public StyleEnum<Align> alignItems;
        public StyleEnum<Justify> justifyContent;
        public StyleEnum<Wrap> flexWrap;
        public StyleEnum<Position> position;
        public StyleEnum<DisplayStyle> display;
        public StyleEnum<FontStyle> unityFontStyleAndWeight;
        public StyleEnum<TextAnchor> unityTextAlign;
    }

    public interface IPanel { }

    internal sealed class Panel : IPanel
    {
        public readonly PanelSettings Settings;
        public Panel(PanelSettings settings) { Settings = settings; }
    }

    public delegate void EventCallback<in TEvent>(TEvent evt);

    public class ChangeEvent<T>
    {
        public T previousValue { get; internal set; }
        public T newValue { get; internal set; }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            // Only a BaseField takes the callback here, and any other INotifyValueChanged gives
            // false, unlike Unity, which registers the callback on any element that can receive
            // events.
            if (!(control is BaseField<T> field)) return false;
            field.Callbacks.Add(callback);
            return true;
        }
    }

    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem ExecuteLater(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        void Pause();
        void Resume();
        bool isActive { get; }
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    /// A scheduled item; the host's frame loop runs it while its element is on a panel.
    public sealed class ScheduledItem : IVisualElementScheduledItem
    {
        internal static readonly List<ScheduledItem> All = new List<ScheduledItem>();
        internal readonly VisualElement Element;
        internal readonly Action Work;
        internal long Due, Interval;

        internal ScheduledItem(VisualElement element, Action work)
        {
            Element = element;
            Work = work;
            Due = Now;
            isActive = true;
            All.Add(this);
        }

        internal static long Now => (long)Math.Round(Time.time * 1000.0);

        public bool isActive { get; private set; }
        public IVisualElementScheduledItem ExecuteLater(long delayMs) { Due = Now + delayMs; Resume(); return this; }
        public IVisualElementScheduledItem Every(long intervalMs) { Interval = intervalMs; return this; }
        public void Pause() => isActive = false;
        public void Resume() => isActive = true;

        /// Runs every due item whose element is on a panel.
        internal static void Tick()
        {
            foreach (var item in All.ToList())
            {
                if (!item.isActive || item.Element.panel == null || Now < item.Due) continue;
                if (item.Interval > 0) item.Due = Now + item.Interval;
                else item.isActive = false;
                item.Work();
            }
            All.RemoveAll(i => !i.isActive && i.Interval == 0 && i.Due < Now);
        }
    }

    public class VisualElement
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        internal IPanel OwnPanel;
        private bool _enabledSelf = true;

        public IStyle style { get; } = new IStyle();
        public string name { get; set; }
        public VisualElement parent { get; private set; }
        public IEnumerable<VisualElement> Children() => _children;
        public int childCount => _children.Count;
        public PickingMode pickingMode { get; set; }
        public bool enabledSelf => _enabledSelf;
        public bool enabledInHierarchy => _enabledSelf && (parent == null || parent.enabledInHierarchy);
        public IPanel panel => parent != null ? parent.panel : OwnPanel;
        public IVisualElementScheduler schedule => new Scheduler(this);

        /// Shown unless it or a parent has display None.
        public bool Displayed => style.display.value != DisplayStyle.None && (parent == null || parent.Displayed);

        public void Add(VisualElement child)
        {
            child.RemoveFromHierarchy();
            child.parent = this;
            _children.Add(child);
        }

        public void Clear()
        {
            foreach (var c in _children) c.parent = null;
            _children.Clear();
        }

        public void RemoveFromHierarchy()
        {
            parent?._children.Remove(this);
            parent = null;
        }

        public void SetEnabled(bool value) => _enabledSelf = value;

        public List<T> Query<T>() where T : VisualElement
        {
            var found = new List<T>();
            if (this is T self) found.Add(self);
            foreach (var c in _children) found.AddRange(c.Query<T>());
            return found;
        }

        private sealed class Scheduler : IVisualElementScheduler
        {
            private readonly VisualElement _element;
            public Scheduler(VisualElement element) { _element = element; }
            public IVisualElementScheduledItem Execute(Action timerUpdateEvent) => new ScheduledItem(_element, timerUpdateEvent);
        }
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public event Action clicked;

        public Button() { }
        public Button(Action clickEvent) { clicked += clickEvent; }

        /// A click, as the host's `click` delivers it.
        public void Click()
        {
            if (enabledInHierarchy) clicked?.Invoke();
        }
    }

    /// <summary>
    /// Children are added straight to the ScrollView here, so their parent is the ScrollView
    /// itself, unlike Unity, where Add puts them into the scroll view's content container.
    /// </summary>
    public class ScrollView : VisualElement { }

    public abstract class BaseField<T> : VisualElement, INotifyValueChanged<T>
    {
        internal readonly List<EventCallback<ChangeEvent<T>>> Callbacks = new List<EventCallback<ChangeEvent<T>>>();
        private T _value;

        public string label { get; set; }

        public T value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                var evt = new ChangeEvent<T> { previousValue = _value, newValue = value };
                _value = value;
                // Callbacks run here at once whether or not the field is on a panel, unlike Unity,
                // which sends the change event only while the field is on a panel and otherwise
                // just stores the value.
                foreach (var callback in Callbacks.ToList()) callback(evt);
            }
        }

        public void SetValueWithoutNotify(T newValue) => _value = newValue;
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle() { }
        public Toggle(string label) { this.label = label; }
    }

    public class TextField : BaseField<string>
    {
        public TextField() { SetValueWithoutNotify(""); }
    }

    public class ThemeStyleSheet : ScriptableObject { }

    public class PanelTextSettings : ScriptableObject { }

    public class PanelSettings : ScriptableObject
    {
        public ThemeStyleSheet themeStyleSheet;
        public PanelTextSettings textSettings;
        public RenderTexture targetTexture;
        public PanelScaleMode scaleMode;
        public Vector2Int referenceResolution;
        public PanelScreenMatchMode screenMatchMode;
        public float match;
        public float scale = 1f;
        public float referenceDpi = 96f;
        public float fallbackDpi = 96f;
        public bool clearColor;
        public bool clearDepthStencil = true;
        public float sortingOrder;
    }

    /// Shows its root on a panel of its settings while it is enabled and has settings.
    public class UIDocument : MonoBehaviour
    {
        private readonly VisualElement _root = new VisualElement();

        public PanelSettings panelSettings;
        public VisualElement rootVisualElement => _root;

        /// <summary>
        /// The same root and the children added to it stay across disable and enable here, unlike
        /// Unity, where re-enabling a UIDocument rebuilds its tree from its asset, so elements
        /// added from code are lost.
        /// </summary>
        private void OnEnable() => _root.OwnPanel = panelSettings != null ? new Panel(panelSettings) : null;

        private void OnDisable() => _root.OwnPanel = null;
    }
}
