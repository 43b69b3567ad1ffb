using System;
using UnityEngine;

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

        protected void Complete()
        {
            Completed?.Invoke();
        }
    }
}
