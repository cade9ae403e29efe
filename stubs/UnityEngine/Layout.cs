// Stand-in for uGUI's layout system: layout groups, LayoutElement, ContentSizeFitter and LayoutRebuilder, laid out plainly.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }

        internal RectTransform Rect => transform as RectTransform;

        internal List<RectTransform> Children()
        {
            var list = new List<RectTransform>();
            foreach (Transform t in transform)
            {
                if (t is RectTransform rt && t.gameObject.activeSelf && (t.GetComponent<LayoutElement>() == null || !t.GetComponent<LayoutElement>().ignoreLayout)) list.Add(rt);
            }
            return list;
        }

        internal abstract Vector2 Preferred();
        internal abstract void Arrange();

        internal static void Place(RectTransform child, float x, float y, float w, float h)
        {
            child.anchorMin = child.anchorMax = new Vector2(0f, 1f);
            child.sizeDelta = new Vector2(w, h);
            child.anchoredPosition = new Vector2(x + child.pivot.x * w, -y - (1f - child.pivot.y) * h);
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;

        internal abstract bool IsVertical { get; }

        internal override Vector2 Preferred()
        {
            List<RectTransform> children = Children();
            float along = 0f, across = 0f;
            foreach (RectTransform c in children)
            {
                Vector2 s = Size(c);
                along += IsVertical ? s.y : s.x;
                across = Math.Max(across, IsVertical ? s.x : s.y);
            }
            along += spacing * Math.Max(0, children.Count - 1);
            return IsVertical ? new Vector2(across + padding.horizontal, along + padding.vertical) : new Vector2(along + padding.horizontal, across + padding.vertical);
        }

        private Vector2 Size(RectTransform c)
        {
            Vector2 p = LayoutRebuilder.PreferredSize(c);
            return new Vector2(childControlWidth ? p.x : c.rect.width, childControlHeight ? p.y : c.rect.height);
        }

        /// <summary>
        /// Each child gets its preferred size along the layout axis. childAlignment and
        /// childForceExpand on that axis are ignored. Unity spreads leftover space over the
        /// children when force-expand is on, and it positions the block by childAlignment.
        /// </summary>
        internal override void Arrange()
        {
            Rect r = Rect.rect;
            float innerW = r.width - padding.horizontal, innerH = r.height - padding.vertical, pos = IsVertical ? padding.top : padding.left;
            foreach (RectTransform c in Children())
            {
                Vector2 s = Size(c);
                if (IsVertical && childForceExpandWidth && childControlWidth) s.x = innerW;
                if (!IsVertical && childForceExpandHeight && childControlHeight) s.y = innerH;
                if (IsVertical) Place(c, padding.left, pos, s.x, s.y);
                else Place(c, pos, padding.top, s.x, s.y);
                pos += (IsVertical ? s.y : s.x) + spacing;
            }
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical => true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical => false;
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint
        {
            Flexible,
            FixedColumnCount,
            FixedRowCount
        }

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;

        /// <summary>
        /// Cells always fill rows from the top left, and childAlignment is ignored. Unity's
        /// GridLayoutGroup also honours startCorner, startAxis and childAlignment.
        /// </summary>
        private int Columns(int count)
        {
            if (constraint == Constraint.FixedColumnCount) return Math.Max(1, constraintCount);
            if (constraint == Constraint.FixedRowCount) return Math.Max(1, (count + constraintCount - 1) / Math.Max(1, constraintCount));
            float width = Rect.rect.width - padding.horizontal + spacing.x;
            return Math.Max(1, (int)(width / Math.Max(1f, cellSize.x + spacing.x)));
        }

        internal override Vector2 Preferred()
        {
            int count = Children().Count, cols = Columns(count), rows = (count + cols - 1) / cols;
            return new Vector2(padding.horizontal + cols * cellSize.x + Math.Max(0, cols - 1) * spacing.x,
                padding.vertical + rows * cellSize.y + Math.Max(0, rows - 1) * spacing.y);
        }

        internal override void Arrange()
        {
            List<RectTransform> children = Children();
            int cols = Columns(children.Count);
            for (int i = 0; i < children.Count; i++)
            {
                Place(children[i], padding.left + i % cols * (cellSize.x + spacing.x), padding.top + i / cols * (cellSize.y + spacing.y), cellSize.x, cellSize.y);
            }
        }
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize
        }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }

        internal void Fit()
        {
            var rt = (RectTransform)transform;
            Vector2 p = LayoutRebuilder.PreferredSize(rt), size = rt.sizeDelta;
            // MinSize is handled like PreferredSize here. Unity sizes a MinSize fitter to the
            // layout's minimum size instead.
            if (horizontalFit != FitMode.Unconstrained) size.x = p.x - rt.rect.width + rt.sizeDelta.x;
            if (verticalFit != FitMode.Unconstrained) size.y = p.y - rt.rect.height + rt.sizeDelta.y;
            rt.sizeDelta = size;
        }
    }

    public static class LayoutRebuilder
    {
        internal static Vector2 PreferredSize(RectTransform rt)
        {
            LayoutElement e = rt.GetComponent<LayoutElement>();
            LayoutGroup g = rt.GetComponent<LayoutGroup>();
            Text t = rt.GetComponent<Text>();
            Image i = rt.GetComponent<Image>();
            Vector2 p = g != null ? g.Preferred() : t != null ? new Vector2(t.preferredWidth, t.preferredHeight) : i != null ? new Vector2(i.preferredWidth, i.preferredHeight) : Vector2.zero;
            // LayoutElement flexible sizes are never read here. Unity uses them to share extra
            // space among children.
            if (e != null && e.preferredWidth >= 0f) p.x = e.preferredWidth;
            if (e != null && e.preferredHeight >= 0f) p.y = e.preferredHeight;
            if (e != null) p = Vector2.Max(p, new Vector2(e.minWidth, e.minHeight));
            return p;
        }

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            foreach (ContentSizeFitter f in layoutRoot.GetComponentsInChildren<ContentSizeFitter>().Reverse()) f.Fit();
            foreach (LayoutGroup g in layoutRoot.GetComponentsInChildren<LayoutGroup>()) g.Arrange();
        }

        internal static void RebuildAll()
        {
            foreach (GameObject root in Engine.Roots)
            {
                if (root.transform is RectTransform rt && root.activeInHierarchy) ForceRebuildLayoutImmediate(rt);
            }
        }
    }
}
