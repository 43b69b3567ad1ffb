/*
 * Accumulates how far the pointer travels while dragging over this UI element and fires
 * onWipeCompleted once for each full threshold of travel, with rub sounds played through flow
 * along the way. Pointer down starts a stroke from zero, each drag adds the distance moved since
 * the previous event, and pointer up ends the stroke; ResetZone lets the owner clear a stroke from
 * outside.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace FenraFen
{
    /// <summary>
    /// Чистый трекер протирания. Он не рисует pixels и не помнит
    /// историю; игровой контроллер управляет тремя готовыми слоями помады.
    /// </summary>
    public class LipstickWipeZone : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        public GameFlowController flow;
        public float minWipeDistance = 85f;
        public System.Action onWipeCompleted;
        private bool _dragging;
        private float _distance;
        private Vector2 _lastPosition;

        public void ResetZone()
        {
            _dragging = false;
            _distance = 0f;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            _dragging = true;
            _distance = 0f;
            _lastPosition = eventData.position;
            if (flow != null) flow.PlaySfx(GardatixSfx.Rub, 0.08f);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!_dragging) return;
            _distance += Vector2.Distance(_lastPosition, eventData.position);
            _lastPosition = eventData.position;
            if (flow != null && _distance > minWipeDistance * 0.35f)
            {
                flow.PlaySfx(GardatixSfx.Rub, 0.035f);
            }

            // The floor of 10 keeps a zero or negative minWipeDistance from making the loop below
            // run forever; a 200-unit drag with threshold 85 fires twice and keeps 30 toward the
            // next wipe.
            float threshold = Mathf.Max(10f, minWipeDistance);
            while (_distance >= threshold)
            {
                _distance -= threshold;
                onWipeCompleted?.Invoke();
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (!_dragging) return;
            _dragging = false;
            _distance = 0f;
        }
    }
}
