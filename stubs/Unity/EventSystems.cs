// Stand-in for Unity's UnityEngine.EventSystems (UI module): UIBehaviour (base of the UI components, which sit
// on a RectTransform) and the pointer handler interfaces. Nothing points here: no pointer hovers an element, so
// OnPointerEnter/OnPointerExit are not called.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        internal override bool NeedsRectTransform => true;
    }

    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }

    public class PointerEventData { }
}
