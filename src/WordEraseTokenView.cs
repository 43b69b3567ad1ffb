/*
 * Implements a clickable word token that highlights on hover, latches after one click, and plays a
 * shake-then-smear erase animation, alongside enums naming game steps, sound cues and puzzle
 * variants. The pointer handlers change the token's visuals and ask the flow controller for
 * sounds. The click handler passes the token to onClicked at most once. PlayEraseAnimation is an
 * IEnumerator that the caller must run as a coroutine, and it does not touch _done.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FenraFen
{
    public enum GameStepKind
    {
        Text1,
        Photo1,
        Phone1,
        Audio,
        Text2,
        Object,
        Photo2,
        Phone2,
        Links
    }

    public class WordEraseTokenView : MonoBehaviour,
        IPointerEnterHandler,
        IPointerExitHandler,
        IPointerClickHandler
    {
        /// <summary>
        /// Fires at most once per token, because OnPointerClick sets _done before invoking it.
        /// </summary>
        public Action<WordEraseTokenView> onClicked;
        public GameFlowController flow;
        public string tokenId;
        public string displayText;
        public Image background;
        public Outline outline;
        public Image hoverImage;
        public Image underlineImage;
        public Image smear;
        /// <summary>
        /// Set on the first click and never cleared in this class, so every pointer handler becomes
        /// a no-op afterwards.
        /// </summary>
        bool _done;
        /// <summary>
        /// Captured in Awake and used as the shake's start position only when no RectTransform is
        /// found at animation time.
        /// </summary>
        Vector2 _basePos;

        public float eraseShakeDuration = 0.14f;
        public float eraseLineRevealDuration = 0.2f;
        public float eraseLineHoldDuration = 0.04f;

        void Awake()
        {
            _basePos = GetComponent<RectTransform>().anchoredPosition;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_done) return;
            if (background != null) background.color = new Color(0, 0, 0, 0.001f);
            if (hoverImage != null) hoverImage.enabled = true;
            if (underlineImage != null) underlineImage.enabled = true;
            // The warm outline is visible only when there is no hoverImage; otherwise its alpha is
            // 0.
            if (outline != null)
                outline.effectColor = hoverImage != null ? new Color(0.97f, 0.72f, 0.48f, 0f) : new Color(0.97f, 0.72f, 0.48f, 0.78f);
            if (flow != null) flow.PlaySfx(GardatixSfx.WordHover, 0.12f);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (_done) return;
            if (background != null) background.color = new Color(0, 0, 0, 0.001f);
            if (hoverImage != null) hoverImage.enabled = false;
            if (underlineImage != null) underlineImage.enabled = false;
            if (outline != null) outline.effectColor = new Color(0.97f, 0.72f, 0.48f, 0f);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (_done) return;
            _done = true;
            if (hoverImage != null) hoverImage.enabled = false;
            if (underlineImage != null) underlineImage.enabled = false;
            if (flow != null) flow.PlaySfx(GardatixSfx.WordClick, 0.28f);
            onClicked?.Invoke(this);
        }

        public IEnumerator PlayEraseAnimation()
        {
            var rt = GetComponent<RectTransform>();
            var startPos = rt != null ? rt.anchoredPosition : _basePos;

            float t = 0f;
            // Horizontal shake of sin(t·90)·3 units, with a period of 2π/90 ≈ 0.07 s, so the
            // default 0.14 s gives about two full swings.
            while (t < eraseShakeDuration)
            {
                if (rt != null)
                {
                    float offset = Mathf.Sin(t * 90f) * 3f;
                    rt.anchoredPosition = startPos + new Vector2(offset, 0);
                }
                yield return null;
                t += Time.deltaTime;
            }
            // Snaps back exactly, since the last frame of the loop usually leaves a nonzero
            // offset.
            if (rt != null) rt.anchoredPosition = startPos;

            if (smear != null)
            {
                var smearRt = smear.rectTransform;
                bool hasSprite = smear.sprite != null;
                // The lower bound keeps a/lineDur from dividing by zero when the reveal duration
                // is set to 0 or less.
                float lineDur = Mathf.Max(0.02f, eraseLineRevealDuration);
                // The smear starts collapsed along x with a small random tilt, then grows left to
                // right.
                smearRt.localScale = new Vector3(0f, 1f, 1f);
                smearRt.localRotation = Quaternion.Euler(0, 0, UnityEngine.Random.Range(-2.5f, 2.5f));
                for (float a = 0f; a < lineDur; a += Time.deltaTime)
                {
                    float p = Mathf.Clamp01(a / lineDur);
                    // A sprite fades in as white tint to full alpha, while a spriteless image
                    // becomes a black bar reaching 0.94 alpha.
                    smear.color = hasSprite
                        ? new Color(1f, 1f, 1f, Mathf.Lerp(0f, 1f, p))
                        : new Color(0f, 0f, 0f, Mathf.Lerp(0f, 0.94f, p));
                    // Width starts at 0.05, not 0, so the first frame already shows a sliver.
                    smearRt.localScale = new Vector3(Mathf.Lerp(0.05f, 1f, p), 1f, 1f);
                    yield return null;
                }
                // The loop exits before p reaches 1, so the final colour and scale are set
                // explicitly.
                smear.color = hasSprite ? Color.white : new Color(0f, 0f, 0f, 0.94f);
                smearRt.localScale = Vector3.one;
            }
            // A negative hold is clamped to no wait.
            yield return new WaitForSeconds(Mathf.Max(0f, eraseLineHoldDuration));
        }

    }

    public enum GardatixSfx
    {
        Type,
        WordHover,
        WordClick,
        Smear,
        MemoryGap,
        MemoryRewrite,
        MemoryResistance,
        LineComplete,
        ButtonClick,
        TextErrorSoft,
        Tear,
        Swipe,
        Cut,
        Rub,
        LinkSnap,
        Glitch,
        Step,
        Window,
        Wind,
        ScreenCollapse,
        WindowJump
    }

    public enum TextEraseVariant
    {
        Name,
        Self
    }

    public enum PhotoTearVariant
    {
        First,
        Second
    }

    public enum PhoneSwipeVariant
    {
        First,
        Second
    }
}
