// Stand-in for the Unity engine's UI: graphics hold what the game sets; buttons, toggles,
// sliders and input fields react as the engine's do. Nothing is drawn.
using System;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;

        public RectTransform rectTransform => GetComponent<RectTransform>();
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }

        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
    }

    public class Text : Graphic
    {
        string _text = "";

        public string text { get => _text; set => _text = value ?? ""; }
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public bool resizeTextForBestFit;

        // Estimated: a character is half the font size wide, a line 1.15 times its height.
        float CharWidth => fontSize * 0.5f;

        public float preferredHeight
        {
            get
            {
                float width = rectTransform != null ? rectTransform.rect.width : 0f;
                int lines = 0;
                foreach (string line in _text.Split('\n'))
                {
                    bool wraps = horizontalOverflow == HorizontalWrapMode.Wrap && width > 0f;
                    lines += wraps ? Math.Max(1, Mathf.CeilToInt(line.Length * CharWidth / width)) : 1;
                }
                return lines * fontSize * 1.15f;
            }
        }
    }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }

    public class RectMask2D : MonoBehaviour { }

    public static class LayoutRebuilder
    {
        // Rects here are always computed from their parents, so there is nothing to rebuild.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint }

        public bool interactable = true;
        public Transition transition = Transition.ColorTint;
        public Graphic targetGraphic;

        /// <summary>Interactable itself and under every canvas group above it.</summary>
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (!group.enabled) continue;
                    if (!group.interactable) return false;
                }
            }
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            // eventData is ignored, so any pointer button clicks, unlike Unity's Button, which
            // reacts only to the left button.
            if (isActiveAndEnabled && IsInteractable()) onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }

        bool _isOn = true;

        public Graphic graphic;
        public ToggleEvent onValueChanged { get; } = new ToggleEvent();

        public bool isOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value) return;
                _isOn = value;
                // The checkmark graphic is shown or hidden by enabling it, whereas Unity's Toggle
                // fades the graphic's alpha and leaves it enabled.
                if (graphic != null) graphic.enabled = value;
                onValueChanged.Invoke(value);
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled && IsInteractable()) isOn = !isOn;
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        float _value;

        public float minValue;
        public float maxValue = 1f;
        public RectTransform fillRect;
        public SliderEvent onValueChanged { get; } = new SliderEvent();

        public float normalizedValue => Mathf.InverseLerp(minValue, maxValue, _value);

        public float value
        {
            get => _value;
            set
            {
                float clamped = Mathf.Clamp(value, minValue, maxValue);
                if (_value == clamped) return;
                _value = clamped;
                if (fillRect != null) fillRect.anchorMax = new Vector2(normalizedValue, fillRect.anchorMax.y);
                onValueChanged.Invoke(clamped);
            }
        }
    }

    public class InputField : Selectable
    {
        public enum LineType { SingleLine }

        string _text = "";

        public Text textComponent;
        public Graphic placeholder;
        public int characterLimit;
        public LineType lineType;

        public string text
        {
            get => _text;
            set
            {
                _text = value ?? "";
                if (characterLimit > 0 && _text.Length > characterLimit) _text = _text.Substring(0, characterLimit);
                if (textComponent != null) textComponent.text = _text;
                if (placeholder != null) placeholder.enabled = _text.Length == 0;
            }
        }
    }
}
