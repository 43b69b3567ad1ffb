using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;

namespace FenraFen
{
    /// <summary>
    /// A chat bubble that is swiped sideways. While canDelete, a drag moves it along x; released
    /// farther than deleteDistance from its cached start it slides out, hides and reports itself
    /// once through onDeleted. Released short of that, it returns to the start.
    /// </summary>
    public class ChatBubbleView : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        public GameFlowController flow;
        public bool canDelete;
        public float deleteDistance = 180f;
        public Action<ChatBubbleView> onDeleted;

        private const float SlideOutDistance = 480f;
        private const float SlideOutDuration = 0.18f;

        private RectTransform _rect;
        private Vector2 _startPosition;
        private bool _dragging;
        private bool _deleted;

        private RectTransform Rect
        {
            get
            {
                if (_rect == null) _rect = GetComponent<RectTransform>();
                return _rect;
            }
        }

        public void CacheStartPosition()
        {
            _startPosition = Rect.anchoredPosition;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            _dragging = canDelete && !_deleted;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!_dragging) return;
            Rect.anchoredPosition += new Vector2(eventData.delta.x, 0f);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (!_dragging) return;
            _dragging = false;

            float offset = Rect.anchoredPosition.x - _startPosition.x;
            if (Mathf.Abs(offset) <= deleteDistance)
            {
                Rect.anchoredPosition = _startPosition;
                return;
            }

            _deleted = true;
            if (flow != null) flow.PlaySfx(GardatixSfx.Swipe, 0.35f);
            StartCoroutine(SlideOut(offset > 0f ? 1f : -1f));
        }

        private IEnumerator SlideOut(float direction)
        {
            Vector2 from = Rect.anchoredPosition;
            Vector2 to = from + new Vector2(direction * SlideOutDistance, 0f);
            for (float t = 0f; t < SlideOutDuration; t += Time.deltaTime)
            {
                Rect.anchoredPosition = Vector2.Lerp(from, to, t / SlideOutDuration);
                yield return null;
            }

            Rect.anchoredPosition = to;
            // Hiding stops this coroutine at its next yield, so the callback below still runs.
            gameObject.SetActive(false);
            onDeleted?.Invoke(this);
        }
    }
}
