using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace FenraFen
{
    /// <summary>
    /// Base of every memory step. GameFlowController adds the minigame, calls Setup once it is
    /// subscribed to Completed, then Begin after the step's opening line; the minigame calls
    /// Complete when the player has finished it.
    /// </summary>
    public abstract class MemoryMiniGameBase : MonoBehaviour
    {
        public event Action Completed;

        protected GameFlowController Flow { get; private set; }

        public void Setup(GameFlowController flow)
        {
            Flow = flow;
            OnSetup();
        }

        public void Begin()
        {
            OnBegin();
        }

        protected virtual void OnSetup()
        {
        }

        protected virtual void OnBegin()
        {
        }

        /// <summary>
        /// Adds a full-size Background behind everything else, once: an existing child of that
        /// name counts. It takes no raycasts.
        /// </summary>
        protected void EnsureBackground(Sprite sprite, Color fallback)
        {
            if (transform.Find("Background") != null) return;
            Image background = UiFactory.CreateSpriteSlotImage("Background", transform, sprite, fallback, false);
            UiFactory.Stretch(background.gameObject, 0f, 0f, 0f, 0f);
            background.raycastTarget = false;
            background.transform.SetAsFirstSibling();
        }

        /// <summary>
        /// Shows the button and fades it in through its CanvasGroup; it takes clicks only once the
        /// fade has finished.
        /// </summary>
        protected static IEnumerator FadeInButton(Button button, float duration)
        {
            button.gameObject.SetActive(true);
            CanvasGroup group = button.GetComponent<CanvasGroup>();
            if (group == null) group = button.gameObject.AddComponent<CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;
            duration = Mathf.Max(0.02f, duration);
            for (float t = 0f; t < duration; t += Time.deltaTime)
            {
                group.alpha = Mathf.Clamp01(t / duration);
                yield return null;
            }
            group.alpha = 1f;
            group.interactable = true;
            group.blocksRaycasts = true;
        }

        protected void Complete()
        {
            Completed?.Invoke();
        }
    }
}
