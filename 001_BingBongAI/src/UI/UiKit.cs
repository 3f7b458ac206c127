/*
 * Builds Unity UI screens entirely in code: a scaled overlay canvas, rounded paper panels,
 * buttons, chips, text, input fields, grids, scroll strips and a pop-up dropdown list, with the
 * shapes taken from small sprites drawn pixel by pixel on first use. Each builder takes a parent
 * transform, adds a GameObject with its layout components and returns it, so a screen is built by
 * nesting calls and letting layout groups and LayoutElement sizes decide placement. The one open
 * dropdown list is held in a static field, and opening another list, picking a chip, clicking away
 * or scrolling a ScrollArea all go through CloseDropdown to remove it. After a ScrollArea is
 * filled, the caller must run FitScrollArea to decide whether it scrolls. Text gets the game's own
 * font when one can be found, either when it is created or through ApplyGameFont over a finished
 * tree.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BingBongAI.UI
{
    // The building blocks behind every screen we draw: a rounded panel, a soft button, a dropdown list, a scroll strip. Everything is code, no asset bundles
    // Sizes are design units at the canvas's reference resolution, not screen pixels
    internal static class UiKit
    {
        // Cream palette, the window reads as a paper tag
        public static readonly Color Paper = new Color(0.96f, 0.91f, 0.80f, 0.97f);
        public static readonly Color PaperDark = new Color(0.87f, 0.78f, 0.62f, 1f);
        /// <summary>
        /// Background of dropdown fields, their open lists and text input fields.
        /// </summary>
        public static readonly Color Field = new Color(1f, 0.98f, 0.93f, 1f);
        /// <summary>
        /// Main text colour for labels, buttons, unselected chips and typed input.
        /// </summary>
        public static readonly Color Ink = new Color(0.24f, 0.16f, 0.1f, 1f);
        public static readonly Color InkSoft = new Color(0.45f, 0.35f, 0.25f, 1f);
        /// <summary>
        /// Highlight colour for selected chips, the dropdown arrow, the input caret and scrollbar
        /// handles.
        /// </summary>
        public static readonly Color Accent = new Color(0.85f, 0.48f, 0.2f, 1f);
        public static readonly Color Good = new Color(0.2f, 0.5f, 0.2f, 1f);
        public static readonly Color Bad = new Color(0.7f, 0.15f, 0.1f, 1f);

        // Sprites generated in code and cached, so these screens don't mean shipping new assets; the rounded one is sliced as 9 so the corners stay crisp at any size
        private static Sprite s_rounded;
        /// <summary>
        /// Each cache is filled the first time its property is read and is reused from then on.
        /// </summary>
        private static Sprite s_triangle;
        private static Sprite s_heart;
        private static Sprite s_bubble;
        /// <summary>
        /// Takes the font from the game's interact prompt text, and is null while GUIManager or
        /// that text doesn't exist. It is looked up on every read, so a font that shows up later is
        /// picked up by later builders or by ApplyGameFont.
        /// </summary>
        public static TMP_FontAsset GameFont => GUIManager.instance != null && GUIManager.instance.interactPromptText != null ? GUIManager.instance.interactPromptText.font : null;

        // ---- root + panels
        public static Canvas CreateCanvas(string name, int sortingOrder)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // The canvas survives scene loads, so it lasts until it is destroyed explicitly.
            UnityEngine.Object.DontDestroyOnLoad(go);
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Among overlay canvases, a higher order draws on top.
            canvas.sortingOrder = sortingOrder;
            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            // Scaling matches height only: at 3840x2160 the scale factor is 2, and on a 2560x1080
            // screen it stays 1, so the extra width is free space.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;
            // Without a raycaster on the canvas, no button, field or scroll view under it would
            // get pointer events.
            go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        /// <summary>
        /// Every builder starts here: a bare RectTransform object under the parent.
        /// </summary>
        public static RectTransform Rect(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the default local position and scale, so the parent's canvas
            // scale doesn't change the new rect.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        public static Image Panel(Transform parent, string name, Color color)
        {
            RectTransform rt = UiKit.Rect(parent, name);
            Image image = rt.gameObject.AddComponent<Image>();
            // The sliced drawing uses RoundedSprite's 22-unit border, so the corners keep their
            // radius at any panel size.
            image.sprite = RoundedSprite;
            image.type = Image.Type.Sliced;
            image.color = color;
            return image;
        }

        // The cream window: centred, padded, grows to fit whatever the caller adds as VerticalLayoutGroup children, with the given preferred width.
        public static RectTransform CentredPanel(Transform parent, float width)
        {
            Image image = UiKit.Panel(parent, "Panel", UiKit.Paper);
            RectTransform rect = image.rectTransform;
            // Anchors and pivot at the centre, so a zero anchoredPosition puts the window in the
            // middle of its parent.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            VerticalLayoutGroup layout = image.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(32, 32, 24, 24);
            layout.spacing = 9f;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = false;
            ContentSizeFitter fitter = image.gameObject.AddComponent<ContentSizeFitter>();
            // The LayoutElement has a higher layout priority than the VerticalLayoutGroup, so
            // horizontal fitting uses its preferred width. Height is not set on it, so vertical
            // fitting falls back to the group, which adds up the children plus padding and
            // spacing.
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            LayoutElement sized = image.gameObject.AddComponent<LayoutElement>();
            sized.preferredWidth = width;
            return rect;
        }

        // A single-line strip; a given width becomes its preferred width.
        public static RectTransform Row(Transform parent, string name, float spacing, TextAnchor alignment, float width = -1f)
        {
            RectTransform rt = UiKit.Rect(parent, name);
            HorizontalLayoutGroup layout = rt.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = spacing;
            layout.childAlignment = alignment;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            // With a width of zero or less no LayoutElement is added, so the row is as wide as its
            // children need.
            if (width > 0f)
            {
                LayoutElement sized = rt.gameObject.AddComponent<LayoutElement>();
                sized.preferredWidth = width;
            }
            return rt;
        }

        // ---- text
        public static TextMeshProUGUI Text(Transform parent, string text, float size, Color color, TextAlignmentOptions alignment)
        {
            RectTransform rt = UiKit.Rect(parent, "Text");
            TextMeshProUGUI tmp = rt.gameObject.AddComponent<TextMeshProUGUI>();
            // When no game font is found, TextMeshPro keeps its default font asset.
            TMP_FontAsset font = UiKit.GameFont;
            if (font != null)
            {
                tmp.font = font;
            }
            tmp.text = text;
            tmp.fontSize = size;
            tmp.color = color;
            tmp.alignment = alignment;
            // Without wrapping, the preferred width is the whole line. Paragraph switches wrapping
            // back on for multi-line text.
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            // Text never catches clicks, so a label drawn over a button or field lets the click
            // reach it.
            tmp.raycastTarget = false;
            return tmp;
        }

        // Wrapping text with a fixed preferred width.
        public static TextMeshProUGUI Paragraph(Transform parent, string text, float size, Color color, float width)
        {
            TextMeshProUGUI tmp = UiKit.Text(parent, text, size, color, TextAlignmentOptions.TopLeft);
            tmp.textWrappingMode = TextWrappingModes.Normal;
            // The fixed preferred width makes the text wrap at that width, and its preferred
            // height grows with the number of lines.
            LayoutElement sized = tmp.gameObject.AddComponent<LayoutElement>();
            sized.preferredWidth = width;
            return tmp;
        }

        // Label for a row's name column, a fixed-width box, overlong names shrink to fit.
        public static TextMeshProUGUI Label(Transform row, string text, float width)
        {
            TextMeshProUGUI tmp = UiKit.Text(row, text, 26f, UiKit.Ink, TextAlignmentOptions.MidlineLeft);
            LayoutElement box = tmp.gameObject.AddComponent<LayoutElement>();
            // Setting minimum and preferred to the same width keeps the name column the same in
            // every row, whatever the text.
            box.minWidth = box.preferredWidth = width;
            Vector2 natural = tmp.GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);
            if (natural.x > width)
            {
                // Scales the font once, in proportion: a 250-unit name in a 200-unit box goes from
                // 26 to floor(26 × 200 / 250) = 20.
                tmp.fontSize = Mathf.Floor(tmp.fontSize * width / natural.x);
            }
            return tmp;
        }

        // ---- widgets
        // Paper-toned rounded button so it reads as part of the window, not a system button.
        public static Button Button(Transform parent, string label, float width, UnityAction onClick, out TextMeshProUGUI text)
        {
            Image frame = UiKit.Panel(parent, "Button", UiKit.PaperDark);
            LayoutElement sized = frame.gameObject.AddComponent<LayoutElement>();
            // Minimum equal to preferred and no flexible width fix the button at the given width
            // inside a row.
            sized.minWidth = sized.preferredWidth = width;
            sized.flexibleWidth = 0f;
            sized.preferredHeight = 52f;
            // The Button finds the frame Image as its target graphic on Awake, so the colours
            // below tint the frame.
            Button button = frame.gameObject.AddComponent<Button>();
            ColorBlock colors = button.colors;
            // The state colours multiply with the image colour, so white leaves the PaperDark
            // frame unchanged, and the other states warm or darken it.
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 0.93f, 0.8f);
            colors.selectedColor = new Color(1f, 0.93f, 0.8f);
            colors.pressedColor = new Color(0.85f, 0.75f, 0.6f);
            colors.disabledColor = new Color(1f, 1f, 1f, 0.5f);
            button.colors = colors;
            button.onClick.AddListener(onClick);
            text = UiKit.Text(frame.transform, label, 26f, UiKit.Ink, TextAlignmentOptions.Center);
            // The label covers the whole frame and is centred, so it stays centred at any button
            // size.
            UiKit.Stretch(text.rectTransform);
            return button;
        }

        // Selectable chip, a smaller rounded Button: accent when selected, paper otherwise
        public static Button Chip(Transform parent, string label, float width, bool selected, UnityAction onClick)
        {
            Button button = Button(parent, label, width, onClick, out TextMeshProUGUI text);
            Image frame = button.GetComponent<Image>();
            // Colours are fixed when the chip is built, so a change of selection means building
            // the chips again.
            frame.color = selected ? UiKit.Accent : UiKit.PaperDark;
            text.color = selected ? Color.white : UiKit.Ink;
            text.fontSize = 22f;
            button.GetComponent<LayoutElement>().preferredHeight = 44f;
            return button;
        }

        // Field showing the current choice; clicking it opens a scrolling list of chips with the selected one highlighted
        public static Button Dropdown(Transform parent, RectTransform overlay, float width, string current, IReadOnlyList<(string Text, string Value)> options, string selected, Action<string> pick, float listWidth = 0f)
        {
            Image background = UiKit.Panel(parent, "Dropdown", UiKit.Field);
            LayoutElement sized = background.gameObject.AddComponent<LayoutElement>();
            sized.minWidth = sized.preferredWidth = width;
            // Flexible width lets the field take spare room in its row beyond the minimum.
            sized.flexibleWidth = 1f;
            sized.minHeight = sized.preferredHeight = 52f;
            TextMeshProUGUI text = UiKit.Text(background.transform, current, 24f, UiKit.Ink, TextAlignmentOptions.MidlineLeft);
            UiKit.Stretch(text.rectTransform);
            text.rectTransform.offsetMin = new Vector2(16f, 0f);
            // The right inset keeps text clear of the arrow drawn 26 units in from the right edge,
            // and long choices end in an ellipsis.
            text.rectTransform.offsetMax = new Vector2(-48f, 0f);
            text.overflowMode = TextOverflowModes.Ellipsis;
            RectTransform arrowRect = UiKit.Rect(background.transform, "Arrow");
            arrowRect.anchorMin = arrowRect.anchorMax = new Vector2(1f, 0.5f);
            arrowRect.sizeDelta = new Vector2(22f, 22f);
            arrowRect.anchoredPosition = new Vector2(-26f, 0f);
            // TriangleSprite points right, so turning it -90° around Z makes it point down.
            arrowRect.localRotation = Quaternion.Euler(0f, 0f, -90f); // points down
            Image arrow = arrowRect.gameObject.AddComponent<Image>();
            arrow.sprite = TriangleSprite;
            arrow.color = UiKit.Accent;
            arrow.raycastTarget = false;
            Button button = background.gameObject.AddComponent<Button>();
            ColorBlock colors = button.colors;
            colors.highlightedColor = new Color(1f, 0.95f, 0.85f);
            colors.disabledColor = new Color(1f, 1f, 1f, 0.5f);
            button.colors = colors;
            // With no options the field is shown disabled, at half alpha.
            button.interactable = options.Count > 0;
            // The closure keeps options, selected and pick, so the list always shows the values
            // given when this dropdown was built.
            button.onClick.AddListener(() => OpenList(overlay, (RectTransform)background.transform, options, selected, pick, listWidth));
            return button;
        }

        /// <summary>
        /// The catcher of the list now on screen, or null. There is only one at a time, shared by
        /// every dropdown.
        /// </summary>
        private static GameObject s_openList;

        /// <summary>
        /// Safe to call at any time, even with no list open.
        /// </summary>
        public static void CloseDropdown()
        {
            if (s_openList != null)
            {
                // Destroy happens at the end of the frame, but the field is cleared at once, so a
                // list opened in the same frame isn't removed.
                UnityEngine.Object.Destroy(s_openList);
            }
            s_openList = null;
        }

        private static void OpenList(RectTransform overlay, RectTransform box, IReadOnlyList<(string Text, string Value)> options, string selected, Action<string> pick, float listWidth)
        {
            // Only one list is ever open: a list already showing goes before the new one is built.
            CloseDropdown();
            // Click-away catcher: invisible, it just lives until any click closes the list
            RectTransform catcherRect = UiKit.Rect(overlay, "DropdownOverlay");
            UiKit.Stretch(catcherRect);
            // The list is built as a child of the catcher, so destroying this one object removes
            // the whole list.
            s_openList = catcherRect.gameObject;
            Image catcher = catcherRect.gameObject.AddComponent<Image>();
            catcher.color = new Color(0f, 0f, 0f, 0.001f); // invisible but raycast-hittable
            // The list is drawn over the catcher, so clicks on chips reach the chips, and clicks
            // anywhere else hit this full-screen button.
            catcherRect.gameObject.AddComponent<Button>().onClick.AddListener(CloseDropdown);

            // At most 440 tall, at least as wide as the box, aligned to the box's left edge and opened upward when it would run off the bottom
            float visible = Mathf.Min(options.Count * 48f + 12f, 440f);
            float viewportHeight = visible - 12f;
            // Content height: n chips of 44 and n-1 gaps of 4, which is n × 48 - 4.
            float scrollable = options.Count * 48f - 4f;
            bool scrolls = scrollable > viewportHeight + 0.5f;
            Vector3[] corners = new Vector3[4];
            box.GetWorldCorners(corners); // bottom-left, top-left, top-right, bottom-right
            // Corners are in screen pixels, but visible is in design units, so the list height is
            // multiplied by the overlay's scale before comparing.
            float scale = overlay.lossyScale.y;
            // Opens upward when a downward list would end less than 8 pixels above the bottom of
            // the screen.
            bool upward = corners[0].y - visible * scale < 8f;
            Image listFrame = UiKit.Panel(catcherRect, "List", UiKit.Field);
            RectTransform rect = listFrame.rectTransform;
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            // Pivot at the bottom-left when opening upward, placed on the box's top-left corner.
            // Otherwise the pivot is at the top-left, placed on the box's bottom-left, so the list
            // hangs under the field.
            rect.pivot = new Vector2(0f, upward ? 0f : 1f);
            rect.sizeDelta = new Vector2(Mathf.Max(box.rect.width, listWidth), visible);
            rect.position = upward ? corners[1] : corners[0];

            ScrollRect scroller = listFrame.gameObject.AddComponent<ScrollRect>();
            scroller.horizontal = false;
            scroller.movementType = ScrollRect.MovementType.Clamped;
            scroller.scrollSensitivity = 40f;
            RectTransform viewport = UiKit.Rect(rect, "Viewport");
            UiKit.Stretch(viewport);
            viewport.offsetMin = new Vector2(6f, 6f);
            // 24 = 6 of inset, 12 of scrollbar and 6 of gap, matching the scrollbar built with
            // padding 6 and width 12.
            viewport.offsetMax = new Vector2(scrolls ? -24f : -6f, -6f); // room for the scrollbar only when there's something to scroll
            viewport.gameObject.AddComponent<RectMask2D>();
            viewport.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0.001f); // invisible raycast target so dragging works anywhere on the list
            RectTransform content = UiKit.Rect(viewport, "Content");
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            // Top-anchored content with a top pivot: a positive y moves it up, which scrolls down
            // the list.
            content.offsetMin = content.offsetMax = Vector2.zero;
            VerticalLayoutGroup layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 4f;
            layout.childControlWidth = layout.childControlHeight = true;
            // Chips are built with width 0, and forced expansion stretches each one across the
            // list.
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroller.viewport = viewport;
            scroller.content = content;
            if (scrolls)
            {
                scroller.verticalScrollbar = ScrollBar(rect, 6f, 12f);
                scroller.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            }

            int anchor = -1;
            for (int i = 0; i < options.Count; i++)
            {
                (string label, string value) = options[i];
                // Values are matched to the selected value ignoring case. If several match, the
                // last one sets the scroll anchor, and each match is highlighted.
                bool chosen = string.Equals(value, selected, StringComparison.OrdinalIgnoreCase);
                if (chosen)
                {
                    anchor = i;
                }
                string picked = value;
                Button chip = UiKit.Chip(content, label, 0f, chosen, () =>
                {
                    // The list is closed before the callback runs, so pick can rebuild the screen
                    // or open another dropdown.
                    CloseDropdown();
                    pick(picked);
                });
                LayoutElement chipSize = chip.GetComponent<LayoutElement>();
                // Removes the fixed width Button gave the chip, so the layout sets the width.
                chipSize.minWidth = 0f;
                chipSize.preferredHeight = 44f;
                TextMeshProUGUI chipText = chip.GetComponentInChildren<TextMeshProUGUI>();
                chipText.alignment = TextAlignmentOptions.MidlineLeft;
                chipText.overflowMode = TextOverflowModes.Ellipsis;
                chipText.rectTransform.offsetMin = new Vector2(14f, 0f);
                chipText.rectTransform.offsetMax = new Vector2(-14f, 0f);
            }
            // Chips are built after the font is read, so the whole list gets the font again here
            // in case it has appeared since.
            UiKit.ApplyGameFont(s_openList);
            // Opens with the current choice in view rather than the top of the list
            if (scrolls && anchor > 0)
            {
                // Content must be laid out before its position is set, or the ScrollRect would
                // clamp against an unsized content.
                LayoutRebuilder.ForceRebuildLayoutImmediate(content);
                // Centres the chosen chip in the viewport. With 20 options and index 10: 10 × 48 -
                // (428 - 44) / 2 = 288, inside the allowed 0 to 956 - 428 = 528.
                float target = anchor * 48f - (viewportHeight - 44f) / 2f;
                // The clamp keeps a chip near either end from scrolling past the ends of the list.
                content.anchoredPosition = new Vector2(0f, Mathf.Clamp(target, 0f, scrollable - viewportHeight));
            }
        }

        // Scrolling strip: it only scrolls once FitScrollArea finds its content no longer fits
        public static RectTransform ScrollArea(Transform parent, float width, float spacing, out ScrollRect scroll)
        {
            // Returns the content rect for the caller to fill, and gives back the ScrollRect that
            // FitScrollArea needs.
            RectTransform area = UiKit.Rect(parent, "ScrollArea");
            LayoutElement sized = area.gameObject.AddComponent<LayoutElement>();
            sized.minWidth = sized.preferredWidth = width;
            // A nearly transparent image makes the whole strip a raycast target, so wheel and drag
            // work in the gaps between children.
            area.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0.001f);
            scroll = area.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;
            RectTransform viewport = UiKit.Rect(area, "Viewport");
            UiKit.Stretch(viewport);
            viewport.gameObject.AddComponent<RectMask2D>();
            RectTransform content = UiKit.Rect(viewport, "Content");
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = content.offsetMax = Vector2.zero;
            VerticalLayoutGroup layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = spacing;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.viewport = viewport;
            scroll.content = content;
            // Padding 0 with an offset of 20 puts the bar beside the strip, not over its children.
            // It stays hidden until FitScrollArea finds overflow.
            Scrollbar bar = ScrollBar(area, 0f, 12f);
            ((RectTransform)bar.transform).anchoredPosition = new Vector2(20f, 0f); // outside the viewport
            bar.gameObject.SetActive(false);
            scroll.verticalScrollbar = bar;
            // The bar is visible only through its active state, which FitScrollArea sets.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            scroll.onValueChanged.AddListener(_ => CloseDropdown()); // scrolling would move a dropdown out from under its open list
            return content;
        }

        // Sizes a ScrollArea strip to its content; when that makes the window taller than maxHeight the strip shrinks (not below 160) and scrolls instead. Returns the unconstrained height, for logging.
        public static float FitScrollArea(RectTransform window, ScrollRect scroll, float maxHeight)
        {
            // Needs a ScrollRect from ScrollArea: it relies on that strip's LayoutElement and
            // scrollbar.
            LayoutElement strip = scroll.GetComponent<LayoutElement>();
            RectTransform content = scroll.content;
            // The window is laid out first so the content gets its final width, which wrapped text
            // needs before its height can be measured.
            LayoutRebuilder.ForceRebuildLayoutImmediate(window);
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            float wanted = LayoutUtility.GetPreferredHeight(content);
            // First tries the strip at full content height, then measures how far the whole window
            // goes past the limit.
            strip.preferredHeight = wanted;
            LayoutRebuilder.ForceRebuildLayoutImmediate(window);
            float overflow = window.rect.height - maxHeight;
            // The 0.5 margin keeps rounding in the layout from turning scrolling on.
            bool scrolls = overflow > 0.5f;
            if (scrolls)
            {
                // Shrinks the strip by the overflow: content 900, window 1100, limit 800 gives
                // 600. With content 200 it would be -100, so it stays at 160 and the window stays
                // over the limit.
                strip.preferredHeight = Mathf.Max(160f, wanted - overflow);
                LayoutRebuilder.ForceRebuildLayoutImmediate(window);
            }
            else
            {
                // When the content fits, an old scroll offset is reset so the top isn't cut off.
                content.anchoredPosition = Vector2.zero;
            }
            scroll.vertical = scrolls;
            // The scrollbar appears only when the strip scrolls.
            scroll.verticalScrollbar.gameObject.SetActive(scrolls);
            return wanted;
        }

        // The scrollbar sits at the right edge of the given rect, inset by `padding`: a paper track with an accent handle, navigation off and a custom ColorBlock to keep it subtle.
        private static Scrollbar ScrollBar(RectTransform list, float padding, float width)
        {
            Image track = UiKit.Panel(list, "ScrollBar", UiKit.PaperDark);
            RectTransform trackRect = track.rectTransform;
            trackRect.anchorMin = new Vector2(1f, 0f);
            trackRect.anchorMax = new Vector2(1f, 1f);
            trackRect.pivot = new Vector2(1f, 0.5f);
            // Full height of the rect less padding at top and bottom, 'width' wide, moved left by
            // padding from the right edge.
            trackRect.sizeDelta = new Vector2(width, -2f * padding);
            trackRect.anchoredPosition = new Vector2(-padding, 0f);
            RectTransform slideArea = UiKit.Rect(trackRect, "SlidingArea");
            UiKit.Stretch(slideArea);
            Image handle = UiKit.Panel(slideArea, "Handle", UiKit.Accent);
            UiKit.Stretch(handle.rectTransform);
            Scrollbar bar = track.gameObject.AddComponent<Scrollbar>();
            // The Scrollbar sizes and moves the handle by changing its anchors inside the sliding
            // area, which is why both are stretched.
            bar.handleRect = handle.rectTransform;
            bar.targetGraphic = handle;
            bar.direction = Scrollbar.Direction.BottomToTop;
            // With navigation off, keyboard or gamepad focus never lands on the bar.
            bar.navigation = new Navigation { mode = Navigation.Mode.None };
            ColorBlock colors = bar.colors;
            colors.highlightedColor = new Color(1f, 0.85f, 0.7f);
            colors.pressedColor = new Color(0.85f, 0.7f, 0.55f);
            // A white selected colour stops the handle from staying tinted after it was dragged.
            colors.selectedColor = Color.white;
            bar.colors = colors;
            return bar;
        }

        // Fixed-column grid of equal cells
        public static RectTransform Grid(Transform parent, string name, int columns, Vector2 cell, float width)
        {
            RectTransform rt = UiKit.Rect(parent, name);
            GridLayoutGroup grid = rt.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = cell;
            grid.spacing = new Vector2(8f, 8f);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            // Cell count fixes the columns, and the rows grow with the children. The grid reports
            // its own preferred height for the parent layout.
            grid.constraintCount = columns;
            LayoutElement sized = rt.gameObject.AddComponent<LayoutElement>();
            sized.minWidth = sized.preferredWidth = width;
            return rt;
        }

        // Single-line text field on a light rounded field, optionally masked for passwords
        public static TMP_InputField InputField(Transform parent, string placeholder, float width, bool password = false)
        {
            Image frame = UiKit.Panel(parent, "InputField", UiKit.Field);
            GameObject go = frame.gameObject;
            // Built while inactive, so the input field starts up only once the text component,
            // viewport and placeholder below are all assigned.
            go.SetActive(false);
            LayoutElement sized = go.AddComponent<LayoutElement>();
            sized.minWidth = sized.preferredWidth = width;
            sized.flexibleWidth = 1f;
            sized.minHeight = sized.preferredHeight = 52f;
            RectTransform area = UiKit.Rect(go.transform, "TextArea");
            UiKit.Stretch(area);
            area.offsetMin = new Vector2(12f, 6f);
            area.offsetMax = new Vector2(-12f, -6f);
            // Clips the text to the padded area when a long entry scrolls sideways.
            area.gameObject.AddComponent<RectMask2D>();
            Vector4 margin = new Vector4(4f, 0f, 4f, 0f);
            TextMeshProUGUI hint = UiKit.Text(area, placeholder, 24f, new Color(0.5f, 0.42f, 0.34f, 0.8f), TextAlignmentOptions.MidlineLeft);
            UiKit.Stretch(hint.rectTransform);
            hint.margin = margin;
            TextMeshProUGUI text = UiKit.Text(area, "", 24f, UiKit.Ink, TextAlignmentOptions.MidlineLeft);
            UiKit.Stretch(text.rectTransform);
            text.margin = margin;
            TMP_InputField input = go.AddComponent<TMP_InputField>();
            input.textViewport = area;
            input.textComponent = text;
            input.placeholder = hint;
            input.targetGraphic = frame;
            input.lineType = TMP_InputField.LineType.SingleLine;
            // Rich text is off, so typed tag characters stay as plain text.
            input.richText = false;
            input.caretColor = UiKit.Accent;
            input.customCaretColor = true;
            input.caretWidth = 2;
            input.selectionColor = new Color(0.85f, 0.48f, 0.2f, 0.35f);
            // Setting fontAsset on the input field applies the font to both its text and its
            // placeholder.
            if (UiKit.GameFont != null)
            {
                input.fontAsset = UiKit.GameFont;
            }
            if (password)
            {
                input.contentType = TMP_InputField.ContentType.Password;
                input.asteriskChar = '*';
            }
            // Switching it back on starts the input field with everything wired.
            go.SetActive(true);
            return input;
        }

        // Fits a chip's label into its width: shrinks the font down to minSize, then cuts the middle out of the text. Returns false when the full text fits.
        public static bool FitChipText(TextMeshProUGUI text, string full, float width, float minSize = 15f)
        {
            // Leaves 8 units of padding on each side of the chip.
            float room = width - 16f;
            text.text = full;
            // Shrinks one point at a time from the current size, so a second call starts from the
            // size left by the first.
            while (text.fontSize > minSize && text.GetPreferredValues(full).x > room)
            {
                text.fontSize -= 1f;
            }
            // Also returns false when the text fits only after the font was shrunk.
            if (text.GetPreferredValues(full).x <= room)
            {
                return false;
            }
            // Tries shorter versions, keeping between length-2 and 6 of the original characters.
            // Text shorter than 8 characters skips the loop and falls back to TextMeshPro's own
            // ellipsis.
            for (int keep = full.Length - 2; keep >= 6; keep--)
            {
                // Rounds up 11/20 of the kept characters to the front. For keep = 18 that is (198
                // + 19) / 20 = 10 at the front and 8 at the end, joined by "…".
                int head = (keep * 11 + 19) / 20;
                string shortened = full.Substring(0, head) + "…" + full.Substring(full.Length - (keep - head));
                if (text.GetPreferredValues(shortened).x <= room)
                {
                    text.text = shortened;
                    return true;
                }
            }
            // Even the shortest cut was too wide, so the full text stays and TextMeshPro clips it
            // with an ellipsis at the end.
            text.overflowMode = TextOverflowModes.Ellipsis;
            return true;
        }

        // ---- tooltip on hover
        // Attaches a tip with the given text to the target, drawn on the overlay while the target is hovered
        public static void Hint(GameObject target, RectTransform overlay, string text)
        {
            // Adds a new HoverHint each call, so calling twice on the same target gives it two.
            HoverHint hint = target.AddComponent<HoverHint>();
            hint.Overlay = overlay;
            hint.Text = text;
        }

        // ---- layout helpers
        public static void Stretch(RectTransform rect)
        {
            // Fills the parent exactly. Callers that want an inset set the offsets again
            // afterwards.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        // Applied after anything is built so builders themselves stay about layout: every text below root gets the game's own font (the interact prompt's).
        public static void ApplyGameFont(GameObject root)
        {
            // Does nothing while no game font can be found.
            TMP_FontAsset font = UiKit.GameFont;
            if (font == null)
            {
                return;
            }
            // Includes inactive children, so parts shown later get the font too.
            foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
            {
                // Skips text that already has the font, so it isn't marked for rebuild again.
                if (text.font != font)
                {
                    text.font = font;
                }
            }
        }

        // White rounded rectangle with a large corner radius, aa edge from a 1-px ramp
        public static Sprite RoundedSprite
        {
            get
            {
                // Each pixel's alpha comes from its signed distance to a rounded square with
                // radius 18. Pixel (0,31) lies on the edge (distance 0, alpha 0.5), and pixel
                // (0,0) is about 7.5 outside, so it is transparent.
                return s_rounded ?? (s_rounded = UiKit.MakeSprite(64, (x, y) =>
                {
                    const float radius = 18f;
                    // Distance past the straight inner part of the edge along each axis, zero
                    // while the pixel is level with it.
                    float dx = Mathf.Max(Mathf.Abs(x - 31.5f) - (31.5f - radius), 0f);
                    float dy = Mathf.Max(Mathf.Abs(y - 31.5f) - (31.5f - radius), 0f);
                    float distance = Mathf.Sqrt(dx * dx + dy * dy) - radius;
                    return new Color(1f, 1f, 1f, Mathf.Clamp01(0.5f - distance));
                }, new Vector4(22f, 22f, 22f, 22f)));
            }
        }

        // The standard heart curve, filled in rose with a soft edge.
        public static Sprite HeartSprite
        {
            get
            {
                // Inside the curve, (u²+v²-1)³ - u²v³ is at most zero and the pixel is opaque.
                // Outside, alpha falls to zero once that value reaches 0.025.
                return s_heart ?? (s_heart = UiKit.MakeSprite(64, (x, y) =>
                {
                    // Centred at (31.5, 28) with a scale of 26 pixels per unit, which leaves room
                    // for the heart's top lobes.
                    float u = (x - 31.5f) / 26f;
                    float v = (y - 28f) / 26f;
                    float heart = Mathf.Pow(u * u + v * v - 1f, 3f) - u * u * v * v * v;
                    return new Color(0.93f, 0.3f, 0.38f, heart <= 0f ? 1f : Mathf.Clamp01(1f - heart * 40f));
                }));
            }
        }

        // Speech bubble: a rounded box joined with a triangular tail, white so it can be tinted.
        public static Sprite BubbleSprite
        {
            get
            {
                return s_bubble ?? (s_bubble = UiKit.MakeSprite(64, (x, y) =>
                {
                    float px = x + 0.5f, py = y + 0.5f;
                    // Signed distance to a box with half-sizes 14 by 7 and corner radius 12,
                    // centred at (32, 38). It covers roughly x 6 to 58 and y 19 to 57.
                    float dx = Mathf.Abs(px - 32f) - 14f, dy = Mathf.Abs(py - 38f) - 7f; // rounded box
                    // Negated, so the value is positive inside the box, the same sign the tail
                    // distances use.
                    float bubble = -(Mathf.Sqrt(Mathf.Max(dx, 0f) * Mathf.Max(dx, 0f) + Mathf.Max(dy, 0f) * Mathf.Max(dy, 0f)) + Mathf.Min(Mathf.Max(dx, dy), 0f) - 12f);
                    float tailTop = 24f - py;
                    // Together with tailTop and tailLeft, these bound the tail triangle with
                    // corners (12,6), (18,24) and (32,24). Its tip is at the lower left, and its
                    // top overlaps the box's lower edge.
                    float tailRight = (18f * (px - 32f) - 20f * (py - 24f)) / -Mathf.Sqrt(18f * 18f + 20f * 20f);
                    float tailLeft = (-18f * (px - 12f) - -6f * (py - 6f)) / -Mathf.Sqrt(18f * 18f + 6f * 6f);
                    float distance = Mathf.Min(tailTop, Mathf.Min(tailRight, tailLeft)); // the tail, inside all three half-planes
                    // The larger of the two distances joins box and tail into one shape, with a
                    // one-pixel soft edge.
                    return new Color(1f, 1f, 1f, Mathf.Clamp01(Mathf.Max(bubble, distance) + 0.5f));
                }));
            }
        }

        // Right-pointing triangle (base on the left), rotate it for the other directions.
        public static Sprite TriangleSprite
        {
            get
            {
                return s_triangle ?? (s_triangle = UiKit.MakeSprite(48, (x, y) =>
                {
                    // A=(10,42) B=(10,6) C=(40,24), inside the three half-planes, aa width one pixel
                    float px = x + 0.5f, py = y + 0.5f;
                    // Length of the slanted edges, used so both slant values are true pixel
                    // distances.
                    float slant = Mathf.Sqrt(30f * 30f + 18f * 18f);
                    float left = px - 10f;
                    float topward = -(18f * (px - 10f) + 30f * (py - 42f)) / slant;
                    float botward = (30f * (py - 6f) - 18f * (px - 10f)) / slant;
                    // The smallest distance to the three edges: positive only inside the triangle.
                    float distance = Mathf.Min(left, Mathf.Min(topward, botward));
                    return new Color(1f, 1f, 1f, Mathf.Clamp01(distance + 0.5f));
                }));
            }
        }

        private static Sprite MakeSprite(int size, Func<int, int, Color> pixel, Vector4 border = default)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // Clamping stops bilinear filtering from blending opposite edges, which would smear
            // the transparent corners.
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            Color[] colors = new Color[size * size];
            // Rows run from the bottom of the texture, so the pixel functions' y grows upward.
            for (int row = 0; row < size; row++)
            {
                for (int column = 0; column < size; column++)
                {
                    colors[row * size + column] = pixel(column, row);
                }
            }
            texture.SetPixels(colors);
            texture.Apply();
            // 100 pixels per unit with a centred pivot. A full-rect mesh keeps the whole square
            // for sliced drawing, and the default zero border leaves the other sprites unsliced.
            return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, border);
        }
    }
}
