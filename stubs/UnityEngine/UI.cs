// Stand-in for UnityEngine.UI: graphics (Text with a word-wrapping TextGenerator, Image), Button, Toggle, Slider, Dropdown, ScrollRect.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public struct UILineInfo
    {
        public int startCharIdx;
    }

    public struct TextGenerationSettings
    {
        public Vector2 generationExtents;
        public int fontSize;
    }

    /// <summary>Lays text out in lines: every character is half the font size wide, and lines wrap at word boundaries.</summary>
    public class TextGenerator
    {
        private readonly List<UILineInfo> m_lines = new List<UILineInfo>();

        public IList<UILineInfo> lines { get { return m_lines; } }

        public bool Populate(string str, TextGenerationSettings settings)
        {
            m_lines.Clear();
            float charWidth = settings.fontSize * 0.5f, width = settings.generationExtents.x;
            int start = 0;
            while (true)
            {
                m_lines.Add(new UILineInfo { startCharIdx = start });
                int end = start, lastSpace = -1;
                while (end < str.Length && str[end] != '\n')
                {
                    if (str[end] == ' ') lastSpace = end;
                    else if ((end - start + 1) * charWidth > width && end > start) break;
                    end++;
                }
                if (end >= str.Length) return true;
                if (str[end] == '\n') start = end + 1;
                else start = lastSpace >= 0 ? lastSpace + 1 : end;
            }
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : UIBehaviour
    {
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = string.Empty;
        public bool supportRichText { get; set; } = true;
        public int fontSize { get; set; } = 14;

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings { generationExtents = extents, fontSize = fontSize };
        }
    }

    public class Image : Graphic
    {
        public Sprite overrideSprite { get; set; }
    }

    public class Selectable : UIBehaviour { }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; private set; } = new ButtonClickedEvent();

        /// <summary>
        /// This fires for any pointer button and in any state. Unity's Button reacts only to the
        /// left button, and only while it is active and interactable.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) { onClick.Invoke(); }

        public void OnSubmit(BaseEventData eventData) { onClick.Invoke(); }
    }

    /// <summary>A control that holds a value and reports each change to onValueChanged.</summary>
    public class ValueControl<T> : Selectable
    {
        private T m_value;

        public UnityEvent<T> onValueChanged { get; private set; } = new UnityEvent<T>();

        protected T Value
        {
            get { return m_value; }
            set
            {
                if (Equals(m_value, value)) return;
                m_value = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class Toggle : ValueControl<bool>, IPointerClickHandler
    {
        public bool isOn { get { return Value; } set { Value = value; } }

        /// <summary>
        /// This flips for any pointer button. Unity's Toggle needs the left button and an active,
        /// interactable toggle.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) { isOn = !isOn; }
    }

    public class Slider : ValueControl<float>
    {
        /// <summary>
        /// There is no clamping or rounding here. Unity's Slider clamps to minValue..maxValue,
        /// which is 0 to 1 by default, and can round to whole numbers.
        /// </summary>
        public float value { get { return Value; } set { Value = value; } }
    }

    public class Dropdown : ValueControl<int>
    {
        /// <summary>
        /// Any int is kept here. Unity's Dropdown clamps the index to its option list.
        /// </summary>
        public int value { get { return Value; } set { Value = value; } }
    }

    /// <summary>Dragging moves the content (its top-left at the view's) along the enabled axes, clamped so it covers the
    /// view, and reports the normalized position (x 0 at the left, y 1 at the top).</summary>
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        public RectTransform content;
        public bool vertical { get; set; } = true;
        public bool horizontal { get; set; } = true;
        public ScrollRectEvent onValueChanged { get; private set; } = new ScrollRectEvent();

        public void OnBeginDrag(PointerEventData eventData) { }

        public void OnDrag(PointerEventData eventData)
        {
            if (content == null) return;
            var view = ((RectTransform)transform).rect.size;
            float rangeX = Mathf.Max(0, content.rect.width - view.x), rangeY = Mathf.Max(0, content.rect.height - view.y);
            var p = content.anchoredPosition + eventData.delta;
            var x = horizontal ? Mathf.Clamp(p.x, -rangeX, 0) : content.anchoredPosition.x;
            var y = vertical ? Mathf.Clamp(p.y, 0, rangeY) : content.anchoredPosition.y;
            if (new Vector2(x, y) == content.anchoredPosition) return;
            content.anchoredPosition = new Vector2(x, y);
            onValueChanged.Invoke(new Vector2(rangeX > 0 ? -x / rangeX : 0, rangeY > 0 ? 1 - y / rangeY : 1));
        }

        public void OnEndDrag(PointerEventData eventData) { }
    }
}
