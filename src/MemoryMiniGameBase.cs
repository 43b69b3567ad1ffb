using System;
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

        protected void Complete()
        {
            Completed?.Invoke();
        }
    }
}
