// Stand-in for the game's UI kit (GraveyardOrbit.UI), which can't be had here: it builds plain
// UnityEngine.UIElements trees; looks, sounds and animation are left out.
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace GraveyardOrbit.UI
{
    public static class MetaUi
    {
        public enum Face { Display, Body }

        public static readonly Color Blue = new Color(0.35f, 0.62f, 1f, 1f);
        public static readonly Color Ink = new Color(0.93f, 0.95f, 1f, 1f);

        public static Button Key(string text, Action onClick, float width, Color color) => new Button(onClick) { text = text };

        public static Label Text(string text, Face face, float size, Color color, float spacing = 0f, bool italic = false) => new Label(text);

        public static Color TextTone(Color accent) => accent;

        public static Color Fade(Color c, float alpha) => new Color(c.r, c.g, c.b, alpha);

        /// <summary>Adds a frame behind the element's content and returns it.</summary>
        public static VisualElement Slab(VisualElement host, Color accent, bool filled, float radius, float border)
        {
            var frame = new VisualElement { pickingMode = PickingMode.Ignore };
            host.Add(frame);
            return frame;
        }

        public static void PaintSlab(VisualElement frame, Color accent, bool filled, float alpha) => frame.style.backgroundColor = Fade(accent, alpha);

        public static void Lift(VisualElement element) { }

        public static void AccentScroll(ScrollView scroll, Color track, Color thumb, Color thumbHover) { }
    }

    public static class ModalKit
    {
        public sealed class Palette
        {
            public readonly Color accent;

            public Palette(Color accent) { this.accent = accent; }
        }

        /// <summary>A modal card: its title, a body and a row of keys.</summary>
        public static VisualElement DoorCard(float width, Palette pal, string title, float titleSize, out VisualElement body, out VisualElement keyrow)
        {
            var card = new VisualElement { name = "modal-card" };
            card.Add(new Label(title) { name = "modal-title" });
            card.Add(body = new VisualElement { name = "modal-body" });
            card.Add(keyrow = new VisualElement { name = "modal-keyrow" });
            keyrow.style.flexDirection = FlexDirection.Row;
            return card;
        }

        /// <summary>A modal's key: a button whose text is its "modal-key-label" label.</summary>
        public static VisualElement DoorKey(string label, Action onClick, Palette pal, bool primary = false)
        {
            var key = new Button(onClick) { name = "modal-key" };
            key.Add(new Label(label) { name = "modal-key-label" });
            return key;
        }

        public static Label Copy(string text, float size, bool bold, float alpha) => new Label(text);

        public static Color Over(Color c, float alpha) => MetaUi.Fade(c, alpha);

        /// <summary>Scales a length to the screen; this stand-in's scale is 1.</summary>
        public static float S(float px) => px;
    }

    public static class PadNav
    {
        static Action _back;

        /// <summary>Keeps the action that the controller's back button runs while the modal is open.</summary>
        public static void SetModalBack(VisualElement modal, Action back) => _back = back;

        /// <summary>The controller's back button.</summary>
        public static void Back()
        {
            var back = _back;
            _back = null;
            back?.Invoke();
        }
    }

    public static class UiSfx
    {
        /// <summary>Hooks the element's buttons to the UI sounds; there is no sound here.</summary>
        public static void Wire(VisualElement element) { }
    }
}
