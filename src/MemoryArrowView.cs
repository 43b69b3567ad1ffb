/*
 * Implements a bar that the player cuts by dragging across it. Setup places and rotates it between
 * two points; hovering lightens it, and dragging adds the length of each pointer move and reddens
 * the bar toward cutDistance. Reaching cutDistance calls onCut once per press. MarkBroken fades it
 * and stops its raycasts, FlashError pulses it red, and ResetToNormal restores colour, raycasts
 * and activity for reuse. Every state returns to _baseColor.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FenraFen
{
    public class MemoryArrowView : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public GameFlowController flow;
        /// <summary>
        /// Measured as total drag path length, summed whatever the direction.
        /// </summary>
        public float cutDistance = 110f;
        public System.Action<MemoryArrowView> onCut;
        private RectTransform _rect;
        private Image _image;
        private Color _baseColor;
        /// <summary>
        /// Lets ResetToNormal read the image's colour once when Setup never set it.
        /// </summary>
        private bool _baseColorCaptured;
        private bool _dragging;
        private bool _broken;
        private float _progress;

        public bool IsBroken => _broken;

        void Awake()
        {
            _rect = GetComponent<RectTransform>();
            _image = GetComponent<Image>();
        }

        public void Setup(Vector2 from, Vector2 to, Color baseColor, float endClearance = 0f)
        {
            if (_rect == null) _rect = GetComponent<RectTransform>();
            if (_image == null) _image = GetComponent<Image>();
            _baseColor = baseColor;
            _baseColorCaptured = true;

            Vector2 delta = to - from;
            float length = delta.magnitude;
            // Example: from (0,0) to (100,0) with clearance 20 gives (20,0) to (80,0): centre
            // (50,0), width 60, angle 0. The trim is capped at 42 percent per end, so at least 16
            // percent of the length remains.
            if (length > 0.001f && endClearance > 0f)
            {
                Vector2 direction = delta / length;
                float trim = Mathf.Clamp(endClearance, 0f, length * 0.42f);
                from += direction * trim;
                to -= direction * trim;
            }

            Vector2 center = (from + to) * 0.5f;
            // The floor of 1 keeps zero-length arrows visible.
            float width = Mathf.Max(1f, Vector2.Distance(from, to));
            float angle = Mathf.Atan2(to.y - from.y, to.x - from.x) * Mathf.Rad2Deg;

            _rect.anchorMin = new Vector2(0.5f, 0.5f);
            _rect.anchorMax = new Vector2(0.5f, 0.5f);
            _rect.pivot = new Vector2(0.5f, 0.5f);
            _rect.anchoredPosition = center;
            _rect.sizeDelta = new Vector2(width, 8f);
            _rect.localRotation = Quaternion.Euler(0f, 0f, angle);
            // Setup always ends by clearing any broken or in-progress state.
            ResetToNormal();
        }

        /// <summary>
        /// Приводит стрелку в исходное состояние. Используется при повторном
        /// входе в ту же мини-игру: сломанный экземпляр не может остаться
        /// неактивным или полупрозрачным.
        /// </summary>
        public void ResetToNormal()
        {
            EnsureReferences();
            if (!_baseColorCaptured && _image != null)
            {
                _baseColor = _image.color;
                _baseColorCaptured = true;
            }
            _dragging = false;
            _broken = false;
            _progress = 0f;
            if (_image != null)
            {
                _image.color = _baseColor;
                _image.raycastTarget = true;
            }
            gameObject.SetActive(true);
        }

        private void EnsureReferences()
        {
            if (_rect == null) _rect = GetComponent<RectTransform>();
            if (_image == null) _image = GetComponent<Image>();
        }

        public void MarkBroken()
        {
            _broken = true;
            _dragging = false;
            _progress = 0f;
            if (_image != null)
            {
                Color c = _baseColor;
                // The bar stays faintly visible, and with raycasts off it gets no more pointer
                // events.
                c.a = 0.18f;
                _image.color = c;
                _image.raycastTarget = false;
            }
        }

        public IEnumerator FlashError(float duration)
        {
            if (_image == null) yield break;
            Color start = _baseColor;
            Color flash = new Color(1f, 0.32f, 0.26f, 0.95f);
            float time = Mathf.Max(0.02f, duration);
            for (float t = 0f; t < time; t += Time.deltaTime)
            {
                // The sine gives base, then full red at the midpoint, then base again. Example:
                // with a duration of 0.4, t = 0.2 gives sin(π/2) = 1.
                _image.color = Color.Lerp(start, flash, Mathf.Sin(Mathf.Clamp01(t / time) * Mathf.PI));
                yield return null;
            }
            _image.color = _baseColor;
            _progress = 0f;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_broken || _image == null) return;
            _image.color = Color.Lerp(_baseColor, Color.white, 0.18f);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (_broken || _image == null) return;
            _image.color = _baseColor;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (_broken) return;
            _dragging = true;
            _progress = 0f;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!_dragging || _broken) return;
            // Back-and-forth movement counts too. Example: ten 11-unit moves reach a cutDistance
            // of 110.
            _progress += eventData.delta.magnitude;
            if (_image != null)
            {
                _image.color = Color.Lerp(_baseColor, new Color(0.95f, 0.26f, 0.24f, 0.92f), Mathf.Clamp01(_progress / cutDistance));
            }
            if (_progress >= cutDistance)
            {
                // Clearing _dragging stops further drag events from calling onCut again during
                // this press.
                _dragging = false;
                onCut?.Invoke(this);
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            _dragging = false;
            // A partial cut is forgotten on release, so the next press starts from zero.
            _progress = 0f;
            if (_broken || _image == null) return;
            _image.color = _baseColor;
        }
    }
}
