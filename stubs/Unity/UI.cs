// Stand-in for Unity's UIModule (Canvas, CanvasGroup …) and the UnityEngine.UI package (Graphic, Image, Button,
// ScrollRect, layout groups …). Nothing is drawn: components hold their state, buttons and scroll views keep
// their listeners (the host presses a button with button.onClick.Invoke()), and LayoutRebuilder/LayoutUtility
// work out preferred sizes from LayoutElements, layout groups and text, and place the children of layout groups.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        RenderMode _renderMode;
        internal override bool NeedsRectTransform => true;
        public RenderMode renderMode { get => _renderMode; set { _renderMode = value; Fit(); } }
        public int sortingOrder { get; set; }

        // A screen-space root canvas covers the screen (taken here as 1920 x 1080).
        void Awake() => Fit();

        void Fit()
        {
            if (_renderMode == RenderMode.WorldSpace || transform.parent != null || !(transform is RectTransform r)) return;
            r.anchorMin = r.anchorMax = r.pivot = Vector2.zero;
            r.anchoredPosition = Vector2.zero;
            r.sizeDelta = new Vector2(1920f, 1080f);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }

        internal static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
        };
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        internal static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic { get; set; }
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        /// <summary>
        /// Checks only this Selectable's own flag. Unity's IsInteractable also returns false when
        /// an enclosing CanvasGroup has interactable turned off.
        /// </summary>
        public virtual bool IsInteractable() => interactable;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        internal override void AfterClone() { base.AfterClone(); onClick = new ButtonClickedEvent(); }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }

    /// <summary>
    /// The stub never moves the content and never raises onValueChanged. Unity's ScrollRect moves
    /// the content on drag and wheel input and raises onValueChanged when it does.
    /// </summary>
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
    }

    public class RectMask2D : UIBehaviour { }

    public class GraphicRaycaster : UIBehaviour { }

    /// <summary>
    /// Its settings are ignored here, and a root canvas keeps the fixed 1920 x 1080 size. In Unity
    /// the CanvasScaler resizes and scales the root canvas according to its scale mode.
    /// </summary>
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    // A component that reports preferred sizes to the layout (LayoutElement, text).
    public interface ILayoutElement
    {
        float minWidth { get; }
        float preferredWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
    }

    public class LayoutElement : UIBehaviour, ILayoutElement
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment { get; set; }
        internal override void AfterClone() { base.AfterClone(); padding = new RectOffset(padding.left, padding.right, padding.top, padding.bottom); }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        internal abstract bool IsVertical { get; }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override bool IsVertical => false; }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override bool IsVertical => true; }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutUtility
    {
        public static float GetPreferredHeight(RectTransform rect) => Layout.Preferred(rect, true);
    }

    public static class LayoutRebuilder
    {
        // Sizes the content-size fitters and places the children of the layout groups, top down.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) => Layout.Rebuild(layoutRoot);
    }

    // The plain layout rules: a LayoutElement's own values win; a group adds up (along its axis) or takes the
    // largest of (across) its laid-out children plus padding and spacing; text reports its measured size.
    internal static class Layout
    {
        static LayoutElement Element(RectTransform r) => r.GetComponents<LayoutElement>().FirstOrDefault(e => e.enabled);

        internal static RectTransform[] Children(RectTransform r) => r.children.OfType<RectTransform>()
            .Where(c => c.gameObject.activeSelf && !(Element(c)?.ignoreLayout ?? false)).ToArray();

        /// <summary>
        /// A group or text reports no minimum of its own here, so without an enabled LayoutElement
        /// this is 0. In Unity a layout group's minimum is its padding plus its children's minimums
        /// and spacing.
        /// </summary>
        internal static float Min(RectTransform r, bool vertical)
        {
            var e = Element(r);
            float v = e == null ? -1f : vertical ? e.minHeight : e.minWidth;
            return v >= 0f ? v : 0f;
        }

        internal static float Preferred(RectTransform r, bool vertical)
        {
            var e = Element(r);
            float own = e == null ? -1f : vertical ? e.preferredHeight : e.preferredWidth;
            if (own >= 0f) return Math.Max(own, Min(r, vertical));
            float found = 0f;
            var group = r.GetComponents<LayoutGroup>().FirstOrDefault(g => g.enabled);
            if (group is HorizontalOrVerticalLayoutGroup hv)
            {
                // Each child counts with its preferred size whatever childControlWidth and
                // childControlHeight say. In Unity a child whose size the group does not control
                // counts with its current rect size.
                var kids = Children(r).Select(c => Preferred(c, vertical)).ToArray();
                float pad = vertical ? hv.padding.vertical : hv.padding.horizontal;
                found = pad + (hv.IsVertical == vertical ? kids.Sum() + hv.spacing * Math.Max(0, kids.Length - 1) : kids.DefaultIfEmpty(0f).Max());
            }
            else if (group is GridLayoutGroup grid)
            {
                // The preferred width of a Flexible grid uses the columns that fit the current
                // width. Unity's grid instead takes the square root of the child count, rounded
                // up, as its preferred column count.
                int n = Children(r).Length, columns = Columns(grid, r, n), rows = columns > 0 ? (n + columns - 1) / columns : 0;
                int count = vertical ? rows : Math.Min(n, columns);
                float cell = vertical ? grid.cellSize.y : grid.cellSize.x, gap = vertical ? grid.spacing.y : grid.spacing.x;
                found = (vertical ? grid.padding.vertical : grid.padding.horizontal) + count * cell + Math.Max(0, count - 1) * gap;
            }
            else
            {
                foreach (var le in r.GetComponents<ILayoutElement>())
                    if (!(le is LayoutElement)) found = Math.Max(found, vertical ? le.preferredHeight : le.preferredWidth);
            }
            return Math.Max(found, Min(r, vertical));
        }

        static int Columns(GridLayoutGroup grid, RectTransform r, int n)
        {
            if (grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount) return Math.Max(1, grid.constraintCount);
            if (grid.constraint == GridLayoutGroup.Constraint.FixedRowCount) return Math.Max(1, (n + grid.constraintCount - 1) / Math.Max(1, grid.constraintCount));
            float width = r.rect.width - grid.padding.horizontal;
            return Math.Max(1, (int)((width + grid.spacing.x) / (grid.cellSize.x + grid.spacing.x)));
        }

        internal static void Rebuild(RectTransform r)
        {
            foreach (var fitter in r.GetComponents<ContentSizeFitter>().Where(f => f.enabled))
            {
                if (fitter.horizontalFit != ContentSizeFitter.FitMode.Unconstrained)
                    r.SetSize(false, fitter.horizontalFit == ContentSizeFitter.FitMode.MinSize ? Min(r, false) : Preferred(r, false));
                if (fitter.verticalFit != ContentSizeFitter.FitMode.Unconstrained)
                    r.SetSize(true, fitter.verticalFit == ContentSizeFitter.FitMode.MinSize ? Min(r, true) : Preferred(r, true));
            }
            var group = r.GetComponents<LayoutGroup>().FirstOrDefault(g => g.enabled);
            if (group is HorizontalOrVerticalLayoutGroup hv) Place(r, hv);
            else if (group is GridLayoutGroup grid) Place(r, grid);
            foreach (var child in r.children.OfType<RectTransform>().ToArray()) Rebuild(child);
        }

        // Children from the top left corner inwards: along the axis one after another, across stretched or at their size.
        static void Place(RectTransform r, HorizontalOrVerticalLayoutGroup g)
        {
            var rect = r.rect;
            float pos = g.IsVertical ? g.padding.top : g.padding.left;
            float across = g.IsVertical ? rect.width - g.padding.horizontal : rect.height - g.padding.vertical;
            // childAlignment, flexible sizes and childForceExpand along the group's axis are not
            // applied, so children always pack from the top left corner. In Unity these shift the
            // children and share out spare room.
            foreach (var c in Children(r))
            {
                float w = g.childControlWidth ? (g.IsVertical && g.childForceExpandWidth ? across : Preferred(c, false)) : c.rect.width;
                float h = g.childControlHeight ? (!g.IsVertical && g.childForceExpandHeight ? across : Preferred(c, true)) : c.rect.height;
                float x = g.IsVertical ? g.padding.left : pos, y = g.IsVertical ? pos : g.padding.top;
                Set(c, x, y, w, h);
                pos += (g.IsVertical ? h : w) + g.spacing;
            }
        }

        static void Place(RectTransform r, GridLayoutGroup g)
        {
            var kids = Children(r);
            int columns = Columns(g, r, kids.Length);
            for (int i = 0; i < kids.Length; i++)
                Set(kids[i], g.padding.left + i % columns * (g.cellSize.x + g.spacing.x), g.padding.top + i / columns * (g.cellSize.y + g.spacing.y), g.cellSize.x, g.cellSize.y);
        }

        // Anchors the child to the parent's top left corner, x to the right and y down from it.
        static void Set(RectTransform c, float x, float y, float w, float h)
        {
            c.anchorMin = c.anchorMax = new Vector2(0f, 1f);
            c.sizeDelta = new Vector2(w, h);
            c.anchoredPosition = new Vector2(x + w * c.pivot.x, -y - h * (1f - c.pivot.y));
        }
    }
}
