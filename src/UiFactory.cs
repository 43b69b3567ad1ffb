/*
 * Builds the UI by hand. Every helper that creates an object goes through CreateUIObject, which
 * makes a RectTransform child of the parent, and the larger helpers are built from the smaller
 * ones: a button is an Image with a Button and a stretched Text child, and a slider is a track
 * Image holding a Fill Image. The layout helpers either stretch an object over its parent with
 * margins or pin it between anchors with a centred pivot. ApplySprite can also be called again
 * later to swap a slot's art without rebuilding it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace FenraFen
{
    /// <summary>
    /// Builds the plain runtime UI that every screen and minigame uses when the scene gives it
    /// nothing to work with.
    /// </summary>
    public static class UiFactory
    {
        public static GameObject CreateUIObject(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the new object's local position, rotation and scale at their
            // defaults instead of adjusting them to hold a world placement, so the layout helpers
            // always start from a known state.
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Fills the parent, inset by the given margins.
        /// </summary>
        public static void Stretch(GameObject go, float left, float right, float bottom, float top)
        {
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(left, bottom);
            // offsetMax is measured from the top-right corner, so the right and top margins are
            // negated to move inward; for example Stretch(go, 10, 10, 20, 0) leaves 10 units at
            // each side, 20 at the bottom and none at the top.
            rt.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>
        /// Fills the area between the two anchors exactly.
        /// </summary>
        public static void SetAnchored(RectTransform rt, Vector2 anchorMin, Vector2 anchorMax)
        {
            // A zero position and size delta make the rect exactly the anchor area; with equal
            // anchors the rect shrinks to a point.
            SetAnchored(rt, anchorMin, anchorMax, Vector2.zero, Vector2.zero);
        }

        public static void SetAnchored(RectTransform rt, Vector2 anchorMin, Vector2 anchorMax, Vector2 anchoredPosition, Vector2 sizeDelta)
        {
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = anchoredPosition;
            rt.sizeDelta = sizeDelta;
        }

        public static Image CreateImage(string name, Transform parent, Color color)
        {
            Image image = CreateUIObject(name, parent).AddComponent<Image>();
            image.color = color;
            return image;
        }

        /// <summary>
        /// An image for an art slot: the sprite where one is assigned, else the fallback colour.
        /// </summary>
        public static Image CreateSpriteSlotImage(string name, Transform parent, Sprite sprite, Color fallback, bool preserveAspect)
        {
            Image image = CreateImage(name, parent, fallback);
            ApplySprite(image, sprite, fallback, preserveAspect);
            return image;
        }

        public static void ApplySprite(Image image, Sprite sprite, Color fallback, bool preserveAspect)
        {
            image.sprite = sprite;
            // With a sprite the tint goes white, so the art shows in its own colours; without one
            // the empty image is drawn flat in the fallback colour.
            image.color = sprite != null ? Color.white : fallback;
            // Aspect is only kept for a real sprite, so a colour-only slot always fills its whole
            // rect.
            image.preserveAspect = sprite != null && preserveAspect;
        }

        public static Text CreateText(string name, Transform parent, string text, int size, TextAnchor anchor, Color color)
        {
            Text label = CreateUIObject(name, parent).AddComponent<Text>();
            label.text = text;
            label.fontSize = size;
            label.alignment = anchor;
            label.color = color;
            return label;
        }

        public static Button CreateButton(string name, Transform parent, string label, Vector2 size, Color background, Color labelColor)
        {
            Image image = CreateImage(name, parent, background);
            // With the new object's default centred anchors, sizeDelta is the button's full width
            // and height.
            image.rectTransform.sizeDelta = size;

            Button button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;

            Text text = CreateText("Text", image.transform, label, 24, TextAnchor.MiddleCenter, labelColor);
            // The label fills the whole button, so MiddleCenter puts the text in the button's
            // centre.
            Stretch(text.gameObject, 0f, 0f, 0f, 0f);
            return button;
        }

        /// <summary>
        /// A 0..1 slider: a track with a fill that follows the value.
        /// </summary>
        public static Slider CreateSlider(string name, Transform parent, float value)
        {
            Image track = CreateImage(name, parent, new Color(0.16f, 0.16f, 0.18f, 1f));
            Image fill = CreateImage("Fill", track.transform, new Color(0.84f, 0.74f, 0.58f, 1f));
            // The fill does not take raycasts, so presses land on the track, which is the slider's
            // target graphic.
            fill.raycastTarget = false;
            SetAnchored(fill.rectTransform, Vector2.zero, Vector2.one);

            Slider slider = track.gameObject.AddComponent<Slider>();
            slider.targetGraphic = track;
            slider.fillRect = fill.rectTransform;
            slider.minValue = 0f;
            slider.maxValue = 1f;
            slider.value = value;
            // The fill's width is set at once from normalizedValue, and any value outside 0..1 is
            // clamped by the slider first; for example, a value of 0.25 gives an anchorMax.x of
            // 0.25, so the fill covers the left quarter of the track.
            fill.rectTransform.anchorMax = new Vector2(slider.normalizedValue, 1f);
            return slider;
        }
    }
}
