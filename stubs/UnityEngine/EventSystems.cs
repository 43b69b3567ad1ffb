// Stand-in for the Unity engine's event system: pointer events and the way they reach handlers.
using System;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position;
        public Vector2 delta;
        public Camera pressEventCamera => null;
    }

    /// <summary>
    /// Sends pointer events as the engine does: to the nearest handler on the target or its
    /// parents, on enabled behaviours of active objects only.
    /// </summary>
    public static class EventSystem
    {
        /// <summary>True where the target has a graphic that takes raycasts and no group above blocks them.</summary>
        public static bool TakesRaycasts(GameObject target)
        {
            if (target == null || !target.activeInHierarchy) return false;
            if (!target.GetComponents<UI.Graphic>().Any(g => g.enabled && g.raycastTarget)) return false;
            for (Transform t = target.transform; t != null; t = t.parent)
            {
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (!group.enabled) continue;
                    if (!group.blocksRaycasts) return false;
                }
            }
            return true;
        }

        /// <summary>Calls every handler of type T on the nearest object that has one; false where none does.</summary>
        public static bool Send<T>(GameObject target, PointerEventData data, Action<T, PointerEventData> call) where T : class, IEventSystemHandler
        {
            for (Transform t = target.transform; t != null; t = t.parent)
            {
                var handlers = t.GetComponents<T>().Where(h => h is Behaviour b && b.isActiveAndEnabled).ToList();
                if (handlers.Count == 0) continue;
                foreach (T handler in handlers) call(handler, data);
                return true;
            }
            return false;
        }
    }
}
