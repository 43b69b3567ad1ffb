/*
 * Lets the player drag a UI piece until it tears away. Pressing brings the piece to the front and
 * records its resting position if none is stored yet. Dragging moves and tilts it. Once it passes
 * the tear distance it plays a sound through the flow controller, hides itself and fires onTorn.
 * Releasing earlier snaps it back to rest, and ResetPiece re-arms and re-shows it.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace FenraFen
{
    public class TearPieceView : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        public GameFlowController flow;
        /// <summary>
        /// Distance in anchored-position units from the resting point at which the piece tears.
        /// </summary>
        public float tearDistance = 135f;
        public System.Action onTorn;

        private RectTransform _rt;
        private Vector2 _start;
        private bool _hasStart, _dragging, _done;

        void Awake()
        {
            _rt = GetComponent<RectTransform>();
            CaptureStartIfNeeded();
        }

        void CaptureStartIfNeeded()
        {
            if (_hasStart) return;
            if (_rt == null) _rt = GetComponent<RectTransform>();
            if (_rt == null) return;
            _start = _rt.anchoredPosition;
            _hasStart = true;
        }

        public void ResetPiece(bool recaptureStart)
        {
            if (_rt == null) _rt = GetComponent<RectTransform>();
            // Passing false keeps an already stored resting point, so a piece moved mid-drag
            // returns to its first position.
            if (recaptureStart || !_hasStart)
            {
                _start = _rt != null ? _rt.anchoredPosition : Vector2.zero;
                _hasStart = true;
            }
            _done = false;
            _dragging = false;
            if (_rt != null)
            {
                _rt.anchoredPosition = _start;
                _rt.localRotation = Quaternion.identity;
            }
            gameObject.SetActive(true);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (_done) return;
            CaptureStartIfNeeded();
            _dragging = true;
            transform.SetAsLastSibling();
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!_dragging || _done) return;
            // The piece follows at 0.65 of pointer motion, so a straight drag of about 208 units
            // (135 / 0.65) is needed to tear, with about 9.5 degrees of tilt at that point.
            _rt.anchoredPosition += eventData.delta * 0.65f;
            float d = Vector2.Distance(_rt.anchoredPosition, _start);
            _rt.localRotation = Quaternion.Euler(0f, 0f, d * 0.07f);
            if (d > tearDistance)
            {
                // Set before hiding, so later drag and release events are ignored until
                // ResetPiece.
                _done = true;
                flow.PlaySfx(GardatixSfx.Tear, 0.45f);
                gameObject.SetActive(false);
                onTorn?.Invoke();
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            _dragging = false;
            if (_done) return;
            _rt.anchoredPosition = _start;
            _rt.localRotation = Quaternion.identity;
        }
    }
}
