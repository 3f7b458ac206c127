/*
 * Shows a hint bubble on the Overlay while the pointer is over this element, building a fresh
 * bubble on each enter and destroying it on exit or disable. Show sizes the label to its text,
 * capped at MaxWidth, and places the bubble above the element when it fits, otherwise below. At
 * most one bubble per hint exists, tracked in _shown.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BingBongAI.UI;

/// <summary>
/// A hint shown as a bubble above or below the element while the pointer is over it.
/// Created only when there is text, and gone the moment the pointer leaves.
/// </summary>
internal sealed class HoverHint : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
  public RectTransform Overlay;
  public string Text = "";

  private GameObject _shown;
  private const float MaxWidth = 470f;

  public void OnPointerEnter(PointerEventData eventData) => Show();
  public void OnPointerExit(PointerEventData eventData) => Hide();

  private void OnDisable() => Hide();

  private void Show()
  {
    // Hiding first means repeated enters never leave an older bubble behind.
    Hide();
    if (Overlay == null || Text.Length == 0) return;
    var bubble = UiKit.Panel(Overlay, "Hint", UiKit.Ink);
    bubble.raycastTarget = false;
    var rect = bubble.rectTransform;
    rect.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
    var firstLine = Text.IndexOf('\n');
    // A newline after the first character tints the first line as a heading; firstLine of 0 or -1
    // leaves the text plain.
    var shown = firstLine > 0 ? "<color=#F2C46D>" + Text[..firstLine] + "</color>" + Text[firstLine..] : Text;
    var label = UiKit.Text(rect, shown, 20, Color.white,
        firstLine > 0 ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.Center);
    label.textWrappingMode = TextWrappingModes.Normal;
    var wanted = label.GetPreferredValues(shown);
    // Text wider than 470 is capped and its height recomputed with wrapping, so a 600-wide line
    // becomes 470 wide and two lines tall.
    if (wanted.x > MaxWidth) wanted = new Vector2(MaxWidth, label.GetPreferredValues(shown, MaxWidth, 0f).y);
    if (firstLine > 0 || wanted.x >= MaxWidth) label.alignment = TextAlignmentOptions.TopLeft;
    UiKit.Stretch(label.rectTransform);
    label.rectTransform.offsetMin = new Vector2(14f, 7f);
    label.rectTransform.offsetMax = new Vector2(-14f, -7f);
    // The 28 and 14 cover the 14 horizontal and 7 vertical insets on both sides.
    var size = new Vector2(wanted.x + 28f, wanted.y + 14f);
    rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
    rect.sizeDelta = size;
    // Prefer directly above the element when the overlay has room there, otherwise directly below.
    var corners = new Vector3[4];
    ((RectTransform)transform).GetWorldCorners(corners);
    var top = Overlay.InverseTransformPoint((corners[1] + corners[2]) / 2f);
    var bottom = Overlay.InverseTransformPoint((corners[0] + corners[3]) / 2f);
    var bounds = Overlay.rect;
    // Above needs the 6 gap plus the height to stay 8 inside the overlay's top edge.
    var y = top.y + 6f + size.y <= bounds.yMax - 8f ? top.y + 6f + size.y / 2f : bottom.y - 6f - size.y / 2f;
    var x = Mathf.Clamp(top.x, bounds.xMin + 8f + size.x / 2f, bounds.xMax - 8f - size.x / 2f);
    rect.localPosition = new Vector3(x, y, 0f);
    rect.SetAsLastSibling();
    _shown = rect.gameObject;
  }

  private void Hide()
  {
    if (_shown != null) Destroy(_shown);
    _shown = null;
  }
}
