// Stand-in for Unity's CoreModule Transform and RectTransform: the parent/children hierarchy with local
// position, rotation and scale, and the world values worked out from them. RectTransform adds the anchor
// layout (anchors, pivot, anchoredPosition, sizeDelta, offsets) and computes its rect from its parent's.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 _localPosition;

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT is null ? this : parentT.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get => parentT is null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT is null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT is null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        /// <summary>
        /// Multiplies the scales axis by axis and ignores rotation. Unity derives lossyScale from
        /// the world matrix, so under a rotated parent with unequal scale the two give different
        /// values.
        /// </summary>
        public Vector3 lossyScale => parentT is null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentT is null ? local : parentT.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = parentT is null ? p : parentT.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentT)) return;
            bool wasActive = gameObject.activeInHierarchy;
            var world = position;
            var worldRotation = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = world; rotation = worldRotation; }
            if (wasActive != gameObject.activeInHierarchy) gameObject.ActivationChanged(!wasActive);
        }

        // Drawn last: moved to the end of its parent's children.
        public void SetAsLastSibling()
        {
            // This stub leaves a root Transform where it is. In Unity, SetAsLastSibling on a root
            // object moves it to the end of the scene's root objects.
            if (parentT is null) return;
            parentT.children.Remove(this);
            parentT.children.Add(this);
        }

        /// <summary>
        /// Enumerates a copy of the children, so reparenting children inside a foreach skips none
        /// of them here. Unity's enumerator walks the live children by index, so reparenting
        /// children during the loop skips some.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        // Takes over another Transform's place: used when a GameObject's Transform becomes a RectTransform.
        internal void CopyFrom(Transform old)
        {
            parentT = old.parentT;
            if (parentT != null) parentT.children[parentT.children.IndexOf(old)] = this;
            CopyLocal(old);
            foreach (var child in old.children) { child.parentT = this; children.Add(child); }
            old.children.Clear();
        }

        internal virtual void CopyLocal(Transform from)
        {
            localPosition = from.localPosition;
            localRotation = from.localRotation;
            localScale = from.localScale;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        float _z;

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var shift = value - offsetMin;
                sizeDelta -= shift;
                anchoredPosition += Vector2.Scale(shift, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var shift = value - offsetMax;
                sizeDelta += shift;
                anchoredPosition += Vector2.Scale(shift, pivot);
            }
        }

        Rect ParentRect => parentT is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        // The rectangle in local space around the pivot: the anchors' span of the parent plus sizeDelta.
        public Rect rect
        {
            get
            {
                var pr = ParentRect;
                float w = pr.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = pr.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        // The pivot's place in the parent: the anchor point (anchors blended by the pivot) plus anchoredPosition.
        Vector2 AnchorPoint
        {
            get
            {
                var pr = ParentRect;
                return new Vector2(pr.x + pr.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                                   pr.y + pr.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }

        public override Vector3 localPosition
        {
            get { var p = AnchorPoint + anchoredPosition; return new Vector3(p.x, p.y, _z); }
            set { anchoredPosition = new Vector2(value.x, value.y) - AnchorPoint; _z = value.z; }
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        // Gives the rect this width (or height) whatever the anchors' span.
        internal void SetSize(bool vertical, float size)
        {
            var s = sizeDelta;
            var pr = ParentRect;
            if (!vertical) s.x = size - pr.width * (anchorMax.x - anchorMin.x);
            else s.y = size - pr.height * (anchorMax.y - anchorMin.y);
            sizeDelta = s;
        }

        internal override void CopyLocal(Transform from)
        {
            if (from is RectTransform r)
            {
                anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot;
                anchoredPosition = r.anchoredPosition; sizeDelta = r.sizeDelta; _z = r._z;
                localRotation = r.localRotation; localScale = r.localScale;
            }
            else base.CopyLocal(from);
        }
    }
}
