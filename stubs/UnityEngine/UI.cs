// Stand-in for the Unity engine (not available here): UI rectangles, canvases, uGUI components, TextMeshPro texts,
// UI events and the immediate-mode GUI. They hold what is set on them; nothing is drawn. Rect transforms compute
// their rectangles from anchors, pivot and size as Unity does, and the immediate-mode GUI records the labels drawn
// during the current frame (stand-in only: GUI.DrawnLabels) so that the host can print them.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// A Transform with a rectangle. The anchored position is the local position measured from the anchor
    /// reference point in the parent's rectangle; changing anchors, pivot or size keeps the anchored positions of
    /// this rectangle and of the rectangles below it, as Unity does.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);
        private Vector2 _sizeDelta = new Vector2(100f, 100f);

        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        public Vector2 anchorMin
        {
            get { return _anchorMin; }
            set { Keep(() => _anchorMin = value); }
        }

        public Vector2 anchorMax
        {
            get { return _anchorMax; }
            set { Keep(() => _anchorMax = value); }
        }

        public Vector2 pivot
        {
            get { return _pivot; }
            set { Keep(() => _pivot = value); }
        }

        public Vector2 sizeDelta
        {
            get { return _sizeDelta; }
            set { Keep(() => _sizeDelta = value); }
        }

        public Vector2 anchoredPosition
        {
            get
            {
                Vector3 local = localPosition;
                return new Vector2(local.x, local.y) - AnchorReference();
            }
            set
            {
                Vector2 reference = AnchorReference();
                localPosition = new Vector3(reference.x + value.x, reference.y + value.y, localPosition.z);
            }
        }

        /// <summary>The rectangle in local space, its origin at the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = ParentRect().size;
                Vector2 size = new Vector2(parentSize.x * (_anchorMax.x - _anchorMin.x) + _sizeDelta.x, parentSize.y * (_anchorMax.y - _anchorMin.y) + _sizeDelta.y);
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(_sizeDelta, _pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                Vector2 position = anchoredPosition + Vector2.Scale(offset, Vector2.one - _pivot);
                sizeDelta = _sizeDelta - offset;
                anchoredPosition = position;
            }
        }

        /// <summary>Upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                Vector2 position = anchoredPosition + Vector2.Scale(offset, _pivot);
                sizeDelta = _sizeDelta + offset;
                anchoredPosition = position;
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 delta = _sizeDelta;
            delta[i] = size - ParentRect().size[i] * (_anchorMax[i] - _anchorMin[i]);
            sizeDelta = delta;
        }

        /// <summary>World positions of the corners: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        private Rect ParentRect()
        {
            RectTransform parentRect = parent as RectTransform;
            return parentRect != null ? parentRect.rect : new Rect(0f, 0f, 0f, 0f);
        }

        private Vector2 AnchorReference()
        {
            Rect p = ParentRect();
            Vector2 anchor = new Vector2(Mathf.Lerp(_anchorMin.x, _anchorMax.x, _pivot.x), Mathf.Lerp(_anchorMin.y, _anchorMax.y, _pivot.y));
            return new Vector2(p.x + p.width * anchor.x, p.y + p.height * anchor.y);
        }

        /// <summary>Applies a change to this rectangle keeping the anchored positions of it and of every rectangle below it.</summary>
        private void Keep(Action change)
        {
            List<KeyValuePair<RectTransform, Vector2>> kept = new List<KeyValuePair<RectTransform, Vector2>>();
            Collect(this, kept);
            change();
            foreach (KeyValuePair<RectTransform, Vector2> k in kept)
            {
                k.Key.anchoredPosition = k.Value;
            }
        }

        private static void Collect(Transform t, List<KeyValuePair<RectTransform, Vector2>> kept)
        {
            RectTransform r = t as RectTransform;
            if (r != null)
            {
                kept.Add(new KeyValuePair<RectTransform, Vector2>(r, r.anchoredPosition));
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Collect(t.GetChild(i), kept);
            }
        }
    }

    public sealed class Canvas : Behaviour
    {
        /// <summary>Rectangles are computed when read, so there is nothing pending to bring up to date.</summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public int fontSize { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState { textColor = Color.black };
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { normal = new GUIStyleState { textColor = Color.white } };
    }

    public static class GUI
    {
        private static readonly List<string> s_labels = new List<string>();
        private static int s_labelFrame = -1;

        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>Stand-in only: the texts of the labels drawn during the current frame, in drawing order.</summary>
        public static List<string> DrawnLabels
        {
            get
            {
                StartFrame();
                return s_labels;
            }
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            StartFrame();
            s_labels.Add(text);
        }

        private static void StartFrame()
        {
            if (s_labelFrame != Time.frameCount)
            {
                s_labels.Clear();
                s_labelFrame = Time.frameCount;
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    /// <summary>
    /// Listeners added at run time, and persistent listeners (those Unity keeps with the scene or prefab; stand-in
    /// only: added with AddPersistentListener). Invoke calls the persistent ones first, as Unity does.
    /// </summary>
    public class UnityEvent
    {
        private List<UnityAction> _persistent = new List<UnityAction>();
        private List<UnityAction> _runtime = new List<UnityAction>();

        public int GetPersistentEventCount()
        {
            return _persistent.Count;
        }

        public string GetPersistentMethodName(int index)
        {
            return _persistent[index].Method.Name;
        }

        public void AddListener(UnityAction call)
        {
            _runtime.Add(call);
        }

        /// <summary>Stand-in only: a listener as the editor would store it with the object.</summary>
        public void AddPersistentListener(UnityAction call)
        {
            _persistent.Add(call);
        }

        public void Invoke()
        {
            foreach (UnityAction call in _persistent.ToArray())
            {
                call();
            }
            foreach (UnityAction call in _runtime.ToArray())
            {
                call();
            }
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public struct Navigation
    {
        [Flags]
        public enum Mode
        {
            None = 0,
            Automatic = 3,
            Explicit = 4
        }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
    }

    public class Button : Selectable
    {
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public class ButtonClickedEvent : UnityEvent
        {
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
    }

    public class LayoutElement : UIBehaviour
    {
        public virtual bool ignoreLayout { get; set; }
    }

    public class ContentSizeFitter : UIBehaviour
    {
    }

    public static class LayoutRebuilder
    {
        /// <summary>Rectangles are computed when read and no layout group arranges anything, so there is nothing to rebuild.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Center = 514,
        MidlineRight = 4100
    }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public virtual string text { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
