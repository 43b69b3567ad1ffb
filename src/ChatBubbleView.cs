using System;
using UnityEngine;

namespace FenraFen
{
    public class ChatBubbleView : MonoBehaviour
    {
        public GameFlowController flow;
        public bool canDelete;
        public float deleteDistance = 180f;
        public Action<ChatBubbleView> onDeleted;

        public void CacheStartPosition()
        {
        }
    }
}
