// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), which can't be had here: a plain element
// tree with the members the plug-in, the game stand-in and the example host use. Nothing is drawn;
// the host prints the tree and clicks its buttons.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum Position { Relative, Absolute }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum PickingMode { Position, Ignore }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }

    public sealed class Style
    {
        public Position position;
        public float left, top, right, bottom, maxHeight;
        public float marginRight, marginBottom, paddingLeft, paddingRight, paddingTop, paddingBottom;
        public Align alignItems;
        public Justify justifyContent;
        public FlexDirection flexDirection;
        public Color backgroundColor;
    }

    public class PointerEnterEvent { }
    public class PointerLeaveEvent { }

    public class VisualElement
    {
        readonly List<VisualElement> _children = new List<VisualElement>();

        public string name;
        public PickingMode pickingMode;
        public readonly Style style = new Style();
        public readonly Scheduler schedule = new Scheduler();
        public VisualElement parent { get; private set; }

        public IEnumerable<VisualElement> Children() => _children;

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

        // No style sheets and no pointer here: classes and pointer callbacks are accepted and unused.
        public void AddToClassList(string className) { }

        public void RegisterCallback<T>(Action<T> callback) { }

        /// <summary>The first element of type T (and with the name, when one is given), this element first, then its descendants depth-first.</summary>
        public T Q<T>(string name = null) where T : VisualElement
        {
            if (this is T self && (name == null || this.name == name)) return self;
            return _children.Select(c => c.Q<T>(name)).FirstOrDefault(found => found != null);
        }
    }

    public class Label : VisualElement
    {
        public string text;

        public Label(string text = null) { this.text = text; }
    }

    public class Button : VisualElement
    {
        public string text;
        public event Action clicked;

        public Button(Action clickEvent = null) { clicked += clickEvent; }

        /// <summary>What a pointer click does: runs the click handlers.</summary>
        public void Click() => clicked?.Invoke();
    }

    public class ScrollView : VisualElement
    {
        public ScrollView(ScrollViewMode mode) { }
    }

    /// <summary>An element's scheduler. Items run once their delay has passed, on a later frame (RunDue).</summary>
    public sealed class Scheduler
    {
        static readonly List<ScheduledItem> Pending = new List<ScheduledItem>();

        public ScheduledItem Execute(Action action)
        {
            var item = new ScheduledItem(action);
            Pending.Add(item);
            return item;
        }

        /// <summary>Called by the engine each frame: runs and drops every item that is due.</summary>
        public static void RunDue()
        {
            var due = Pending.Where(i => Time.realtimeSinceStartup >= i.DueAt).ToList();
            foreach (var item in due)
            {
                Pending.Remove(item);
                item.Action();
            }
        }
    }

    public sealed class ScheduledItem
    {
        internal readonly Action Action;
        internal float DueAt;

        internal ScheduledItem(Action action)
        {
            Action = action;
            DueAt = Time.realtimeSinceStartup;
        }

        public ScheduledItem ExecuteLater(long delayMs)
        {
            DueAt = Time.realtimeSinceStartup + delayMs / 1000f;
            return this;
        }
    }
}
