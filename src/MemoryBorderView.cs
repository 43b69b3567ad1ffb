/*
 * Keeps four edge images anchored so that one stored fraction decides how far in they reach. Awake
 * creates any bar left unassigned and applies the stored value. SetVisible re-anchors all four
 * bars together, and AnimateTo calls it once per frame, starting from the last value applied.
 * SetVisible also creates missing bars itself, so it works even if called before Awake.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace FenraFen
{
    /// <summary>
    /// The frame that closes in on the memory: four dark bars on the screen's edges. At a visible
    /// percent p each bar covers (1 - p) / 2 of its side, so 1 shows everything and 0 closes the
    /// screen.
    /// </summary>
    public class MemoryBorderView : MonoBehaviour
    {
        [Header("Optional scene references")]
        public Image topBar;
        public Image bottomBar;
        public Image leftBar;
        public Image rightBar;
        public Color barColor = new Color(0.008f, 0.008f, 0.01f, 1f);

        private float _visiblePercent = 1f;

        private void Awake()
        {
            EnsureBars();
            SetVisible(_visiblePercent);
        }

        private void EnsureBars()
        {
            if (topBar == null) topBar = CreateBar("TopBar");
            if (bottomBar == null) bottomBar = CreateBar("BottomBar");
            if (leftBar == null) leftBar = CreateBar("LeftBar");
            if (rightBar == null) rightBar = CreateBar("RightBar");
        }

        private Image CreateBar(string barName)
        {
            Image bar = UiFactory.CreateImage(barName, transform, barColor);
            bar.raycastTarget = false;
            return bar;
        }

        public void SetVisible(float visiblePercent)
        {
            EnsureBars();
            _visiblePercent = Mathf.Clamp01(visiblePercent);
            // Example: at 0.4 visible, cover is 0.3, so the top bar spans anchors y 0.7 to 1 and
            // the left bar spans x 0 to 0.3, which leaves the middle 40% of each axis open.
            float cover = (1f - _visiblePercent) * 0.5f;
            UiFactory.SetAnchored(topBar.rectTransform, new Vector2(0f, 1f - cover), Vector2.one);
            UiFactory.SetAnchored(bottomBar.rectTransform, Vector2.zero, new Vector2(1f, cover));
            UiFactory.SetAnchored(leftBar.rectTransform, Vector2.zero, new Vector2(cover, 1f));
            UiFactory.SetAnchored(rightBar.rectTransform, new Vector2(1f - cover, 0f), Vector2.one);
        }

        public IEnumerator AnimateTo(float visiblePercent, float duration)
        {
            float start = _visiblePercent;
            // A duration of zero or less skips the loop and snaps straight to the target. Inside
            // the loop t / duration stays below 1, so the call after the loop is what lands
            // exactly on the target.
            for (float t = 0f; t < duration; t += Time.deltaTime)
            {
                SetVisible(Mathf.Lerp(start, visiblePercent, t / duration));
                yield return null;
            }
            SetVisible(visiblePercent);
        }
    }
}
