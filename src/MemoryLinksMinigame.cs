using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace FenraFen
{
    /// <summary>
    /// Links scene. A centre node «Я» is joined by arrows to five memories; dragging along an
    /// arrow cuts it and its memory fades. The arrow to the loved person's name resists while any
    /// other arrow holds. When all five are cut the step completes. Scene labels are used where
    /// set (anchored at linksRoot's centre); otherwise the layout is built at runtime.
    /// </summary>
    public class MemoryLinksMinigame : MemoryMiniGameBase
    {
        [Header("Manual Links layout - optional scene references")]
        public RectTransform linksRoot;
        public Text centerLabel;
        // In order: name, photo, messages, voice, mug.
        public Text[] nodeLabels = new Text[0];

        [Header("Links")]
        public float nodeRadius = 340f;
        public float arrowClearance = 80f;
        public Color arrowColor = new Color(0.84f, 0.74f, 0.58f, 0.9f);
        public Color labelColor = new Color(0.92f, 0.9f, 0.86f, 1f);
        public float nodeFadeDuration = 0.35f;
        public float errorFlashDuration = 0.35f;

        private static readonly string[] NodeKeys = { "Name", "Photo", "Messages", "Voice", "Mug" };

        private readonly MemoryArrowView[] _arrows = new MemoryArrowView[NodeKeys.Length];
        private bool _completionStarted;
        private Coroutine _flashRoutine;

        protected override void OnSetup()
        {
            EnsureBackground(Flow == null ? null
                : Flow.memoryLinksBackgroundSprite != null ? Flow.memoryLinksBackgroundSprite
                : Flow.GetDefaultBackgroundSprite(), new Color(0.014f, 0.014f, 0.017f));
        }

        protected override void OnBegin()
        {
            // Stops fades and flashes left over from an earlier run before the state is reset.
            StopAllCoroutines();
            ResetLinksState();
            StartCoroutine(Run());
        }

        private void ResetLinksState()
        {
            _completionStarted = false;
            _flashRoutine = null;
            foreach (MemoryArrowView arrow in _arrows)
            {
                if (arrow != null) arrow.ResetToNormal();
            }
            // Hidden until the opening line has finished, so nothing can be cut during it.
            if (linksRoot != null) linksRoot.gameObject.SetActive(false);
        }

        private IEnumerator Run()
        {
            yield return Flow.Say("links_start", 1f);
            BuildLinks();
        }

        private void BuildLinks()
        {
            if (linksRoot == null)
            {
                GameObject root = UiFactory.CreateUIObject("LinksRoot", transform);
                UiFactory.Stretch(root, 0, 0, 0, 0);
                linksRoot = root.GetComponent<RectTransform>();
            }
            linksRoot.gameObject.SetActive(true);

            if (nodeLabels == null || nodeLabels.Length != NodeKeys.Length)
            {
                nodeLabels = new Text[NodeKeys.Length];
            }
            string[] texts = { Flow.GetLovedPersonName(), "Фото", "Сообщения", "Голос", "Кружка" };

            // Arrows are made before the labels so the labels draw on top of them.
            for (int i = 0; i < NodeKeys.Length; i++)
            {
                if (_arrows[i] != null) continue;
                GameObject go = UiFactory.CreateUIObject("Arrow_" + NodeKeys[i], linksRoot);
                go.AddComponent<Image>();
                _arrows[i] = go.AddComponent<MemoryArrowView>();
            }

            if (centerLabel == null) centerLabel = CreateLabel("CenterNode", Vector2.zero, 42);
            centerLabel.text = "Я";
            ShowLabel(centerLabel);

            for (int i = 0; i < NodeKeys.Length; i++)
            {
                if (nodeLabels[i] == null)
                {
                    // Evenly round a circle, the name at the top.
                    float angle = (90f + 72f * i) * Mathf.Deg2Rad;
                    Vector2 position = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * nodeRadius;
                    nodeLabels[i] = CreateLabel("Node_" + NodeKeys[i], position, 34);
                }
                nodeLabels[i].text = texts[i];
                ShowLabel(nodeLabels[i]);

                MemoryArrowView arrow = _arrows[i];
                arrow.flow = Flow;
                arrow.onCut = OnArrowCut;
                arrow.Setup(
                    centerLabel.rectTransform.anchoredPosition,
                    nodeLabels[i].rectTransform.anchoredPosition,
                    arrowColor,
                    arrowClearance
                );
            }
        }

        private Text CreateLabel(string name, Vector2 position, int size)
        {
            Text label = UiFactory.CreateText(name, linksRoot, string.Empty, size, TextAnchor.MiddleCenter, labelColor);
            UiFactory.SetAnchored(
                label.rectTransform,
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                position,
                new Vector2(260, 60)
            );
            label.raycastTarget = false;
            return label;
        }

        private void ShowLabel(Text label)
        {
            label.gameObject.SetActive(true);
            label.color = labelColor;
        }

        private void OnArrowCut(MemoryArrowView arrow)
        {
            if (_completionStarted || arrow.IsBroken) return;
            int index = System.Array.IndexOf(_arrows, arrow);
            if (index < 0) return;

            // The name holds while any other memory still does.
            if (index == 0 && CountBroken() < _arrows.Length - 1)
            {
                Flow.PlaySfx(GardatixSfx.MemoryResistance, 0.35f);
                _flashRoutine = StartCoroutine(arrow.FlashError(errorFlashDuration));
                return;
            }

            // A flash still running would put the base colour back over the broken look.
            if (index == 0 && _flashRoutine != null) StopCoroutine(_flashRoutine);
            Flow.PlaySfx(GardatixSfx.LinkSnap, 0.35f);
            arrow.MarkBroken();
            StartCoroutine(FadeLabel(nodeLabels[index], nodeFadeDuration));

            if (CountBroken() == _arrows.Length) StartCoroutine(FinishRoutine());
        }

        private int CountBroken()
        {
            int broken = 0;
            foreach (MemoryArrowView arrow in _arrows)
            {
                if (arrow != null && arrow.IsBroken) broken++;
            }
            return broken;
        }

        private IEnumerator FadeLabel(Text label, float duration)
        {
            Color start = label.color;
            Color end = start;
            end.a = 0.15f;
            float time = Mathf.Max(0.02f, duration);
            for (float t = 0f; t < time; t += Time.deltaTime)
            {
                label.color = Color.Lerp(start, end, Mathf.Clamp01(t / time));
                yield return null;
            }
            label.color = end;
        }

        private IEnumerator FinishRoutine()
        {
            _completionStarted = true;
            Flow.PlaySfx(GardatixSfx.MemoryGap, 0.45f);
            yield return Flow.Say("links_end", 1.2f);
            Complete();
        }
    }
}
