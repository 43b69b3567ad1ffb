using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace FenraFen
{
    /// <summary>
    /// Memory text scene. The lines appear one after another and the player clicks the marked
    /// words to strike them out. When all are erased a closing line plays and a fading Next button
    /// completes the scene. The scene layout is used when textRoot and linesRoot are set;
    /// otherwise the panel is built at runtime.
    /// </summary>
    public class TextEraseMinigame : MemoryMiniGameBase
    {
        public TextEraseVariant variant;

        [Header("Manual Text layout - optional scene references")]
        public RectTransform textRoot;
        public RectTransform linesRoot;
        public Button nextButton;

        [Header("Text layout")]
        [Range(12, 72)]
        public int fontSize = 34;
        public float lineHeight = 64f;
        public float lineAppearDelay = 0.45f;
        public float nextButtonFadeDuration = 0.22f;

        private static readonly Color HighlightClear = new Color(0.97f, 0.72f, 0.48f, 0f);

        private readonly List<GameObject> _lineObjects = new List<GameObject>();
        private int _tokenCount;
        private int _erasedCount;
        private bool _completionStarted;

        protected override void OnSetup()
        {
            EnsureBackground(
                Flow.textBackgroundSprite != null ? Flow.textBackgroundSprite : Flow.GetDefaultBackgroundSprite(),
                new Color(0.014f, 0.013f, 0.017f)
            );
        }

        protected override void OnBegin()
        {
            // Stops erase animations and routines of an earlier run before the words are rebuilt.
            StopAllCoroutines();
            _completionStarted = false;
            _tokenCount = 0;
            _erasedCount = 0;
            foreach (GameObject line in _lineObjects)
            {
                // Deactivated first, since Destroy only takes effect at the end of the frame.
                line.SetActive(false);
                Destroy(line);
            }
            _lineObjects.Clear();
            StartCoroutine(Run());
        }

        private IEnumerator Run()
        {
            // The opening line is said by GameFlowController before Begin.
            BuildPanel();
            string[] lines = variant == TextEraseVariant.Self
                ? new[] { "Я обещал вернуться.", "Она ждала меня каждый вечер.", "Мне казалось, что я не забуду." }
                : new[] { "Лиза смеялась громче всех.", "Лиза ждала меня у окна.", "Я до сих пор слышу: Лиза." };
            for (int i = 0; i < lines.Length; i++)
            {
                BuildLine(i, Flow.ApplyLovedName(lines[i]));
            }

            // All lines are built first, so the token count is final before any click.
            foreach (GameObject line in _lineObjects)
            {
                line.SetActive(true);
                Flow.PlaySfx(GardatixSfx.Type, 0.3f);
                yield return new WaitForSeconds(lineAppearDelay);
            }
        }

        private void BuildPanel()
        {
            if (textRoot == null || linesRoot == null)
            {
                Image panel = UiFactory.CreateSpriteSlotImage(
                    "TextPanel",
                    transform,
                    Flow.textMemoryBorderSprite,
                    new Color(0.03f, 0.03f, 0.035f, 0.6f),
                    false
                );
                UiFactory.SetAnchored(
                    panel.rectTransform,
                    new Vector2(0.5f, 0.5f),
                    new Vector2(0.5f, 0.5f),
                    Vector2.zero,
                    new Vector2(1200, 520)
                );
                panel.raycastTarget = false;
                textRoot = panel.rectTransform;

                // The star divider sits under the text, only where its art is assigned.
                if (Flow.textDividerStarSprite != null)
                {
                    Image divider = UiFactory.CreateSpriteSlotImage(
                        "Divider",
                        textRoot,
                        Flow.textDividerStarSprite,
                        Color.clear,
                        true
                    );
                    UiFactory.SetAnchored(
                        divider.rectTransform,
                        new Vector2(0.5f, 0.3f),
                        new Vector2(0.5f, 0.3f),
                        Vector2.zero,
                        new Vector2(240, 40)
                    );
                    divider.raycastTarget = false;
                }

                linesRoot = UiFactory.CreateUIObject("Lines", textRoot).GetComponent<RectTransform>();
                UiFactory.Stretch(linesRoot.gameObject, 40, 40, 40, 0);
            }

            textRoot.gameObject.SetActive(true);
            if (nextButton == null) CreateRuntimeNextButton(textRoot);
            PrepareNextButtonAppearance();
            nextButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Lays a line out as plain words and erase tokens, each placed by its character index at
        /// the estimated width of half the font size per character.
        /// </summary>
        private void BuildLine(int lineIndex, string line)
        {
            GameObject lineObject = UiFactory.CreateUIObject("Line_" + (lineIndex + 1), linesRoot);
            UiFactory.SetAnchored(
                lineObject.GetComponent<RectTransform>(),
                new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f),
                new Vector2(0, -70f - lineIndex * lineHeight),
                new Vector2(line.Length * fontSize * 0.5f, lineHeight)
            );
            lineObject.SetActive(false);
            _lineObjects.Add(lineObject);

            // Whole words only, case-sensitive: the chosen name, or the narrator's own words.
            string erasable = variant == TextEraseVariant.Self
                ? "Я|меня|Мне|я"
                : Regex.Escape(Flow.GetLovedPersonName());
            string prefix = "_" + (lineIndex + 1) + "_";
            int piece = 0;
            int start = 0;
            foreach (Match match in Regex.Matches(line, @"(?<!\w)(?:" + erasable + @")(?!\w)"))
            {
                AddPlainWords(
                    lineObject.transform,
                    prefix,
                    ref piece,
                    line.Substring(start, match.Index - start),
                    start
                );
                AddToken(lineObject.transform, "Word" + prefix + ++piece, match.Value, match.Index);
                start = match.Index + match.Length;
            }
            AddPlainWords(lineObject.transform, prefix, ref piece, line.Substring(start), start);
        }

        private void AddPlainWords(Transform parent, string prefix, ref int piece, string segment, int offset)
        {
            foreach (Match word in Regex.Matches(segment, @"\S+"))
            {
                Text text = CreateWordText("Plain" + prefix + ++piece, parent, word.Value);
                PlaceAt(text.rectTransform, offset + word.Index, word.Length, 0f);
            }
        }

        private void AddToken(Transform parent, string name, string word, int charIndex)
        {
            // The nearly transparent background takes the raycasts for the whole word.
            Image background = UiFactory.CreateImage(name, parent, new Color(0, 0, 0, 0.001f));
            PlaceAt(background.rectTransform, charIndex, word.Length, 6f);
            Transform token = background.transform;

            // Without hover art the token lights its outline instead.
            Image hover = null;
            if (Flow.textHoverOutlineSprite != null)
            {
                hover = UiFactory.CreateSpriteSlotImage(
                    "Hover",
                    token,
                    Flow.textHoverOutlineSprite,
                    Color.clear,
                    false
                );
                UiFactory.Stretch(hover.gameObject, -8, -8, -4, -4);
                hover.raycastTarget = false;
                hover.enabled = false;
            }

            Image underline = UiFactory.CreateSpriteSlotImage(
                "Underline",
                token,
                Flow.textUnderlineSprite,
                new Color(0.97f, 0.72f, 0.48f, 0.7f),
                false
            );
            UiFactory.SetAnchored(
                underline.rectTransform,
                new Vector2(0, 0.12f),
                new Vector2(1, 0.12f),
                Vector2.zero,
                new Vector2(0, 4)
            );
            underline.raycastTarget = false;
            underline.enabled = false;

            Text label = CreateWordText("Text", token, word);
            UiFactory.Stretch(label.gameObject, 6f, 6f, 0, 0);
            label.raycastTarget = false;
            Outline outline = label.gameObject.AddComponent<Outline>();
            outline.effectColor = HighlightClear;
            outline.effectDistance = new Vector2(2, -2);

            // Left pivot, so the strike grows from the word's left edge; it stays after the erase.
            Image smear = UiFactory.CreateImage("Smear", token, Color.clear);
            smear.sprite = Flow.GetRandomTextSmearSprite();
            UiFactory.SetAnchored(
                smear.rectTransform,
                new Vector2(0, 0.5f),
                new Vector2(1, 0.5f),
                Vector2.zero,
                new Vector2(0, smear.sprite != null ? lineHeight * 0.8f : fontSize * 0.22f)
            );
            smear.rectTransform.pivot = new Vector2(0, 0.5f);
            smear.raycastTarget = false;

            WordEraseTokenView view = token.gameObject.AddComponent<WordEraseTokenView>();
            view.flow = Flow;
            view.tokenId = name;
            view.displayText = word;
            view.background = background;
            view.outline = outline;
            view.hoverImage = hover;
            view.underlineImage = underline;
            view.smear = smear;
            view.onClicked = OnTokenClicked;
            _tokenCount++;
        }

        private Text CreateWordText(string name, Transform parent, string word)
        {
            Text text = UiFactory.CreateText(
                name,
                parent,
                word,
                fontSize,
                TextAnchor.MiddleCenter,
                new Color(0.88f, 0.86f, 0.8f)
            );
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            return text;
        }

        private void PlaceAt(RectTransform rt, int charIndex, int length, float padding)
        {
            float charWidth = fontSize * 0.5f;
            UiFactory.SetAnchored(
                rt,
                new Vector2(0, 0.5f),
                new Vector2(0, 0.5f),
                new Vector2((charIndex + length * 0.5f) * charWidth, 0),
                new Vector2(length * charWidth + padding * 2f, lineHeight - 8f)
            );
        }

        private void OnTokenClicked(WordEraseTokenView token)
        {
            // The token leaves its outline lit on click; an erased word keeps only the smear.
            token.outline.effectColor = HighlightClear;
            Flow.PlaySfx(GardatixSfx.Smear, 0.3f);
            StartCoroutine(EraseToken(token));
        }

        private IEnumerator EraseToken(WordEraseTokenView token)
        {
            yield return token.PlayEraseAnimation();
            // Only the animation that finishes last starts the closing.
            if (++_erasedCount == _tokenCount) StartCoroutine(Finish());
        }

        private IEnumerator Finish()
        {
            Flow.PlaySfx(GardatixSfx.LineComplete, 0.28f);
            yield return new WaitForSeconds(0.4f);
            // The full text, which GameFlowController resolves to text1_end / text2_end.
            yield return Flow.Say(variant == TextEraseVariant.Self
                ? "Осталось меньше слов.\nИ меньше того, кто их помнил."
                : "Имя стало слабее.\nПамять ещё держится.\n\nПока держится.", 2.2f);

            nextButton.interactable = true;
            yield return FadeInButton(nextButton, nextButtonFadeDuration);
        }

        private void CreateRuntimeNextButton(Transform parent)
        {
            nextButton = UiFactory.CreateButton(
                "NextButton",
                parent,
                "",
                new Vector2(150, 50),
                new Color(0, 0, 0, 0),
                new Color(0.84f, 0.74f, 0.58f, 0.92f)
            );
            UiFactory.SetAnchored(
                nextButton.GetComponent<RectTransform>(),
                new Vector2(0.85f, 0.1f),
                new Vector2(0.85f, 0.1f),
                Vector2.zero,
                new Vector2(150, 50)
            );
        }

        /// <summary>
        /// Blank label on the dedicated art, else the text label. Listeners are cleared first so
        /// repeated runs do not stack finish handlers.
        /// </summary>
        private void PrepareNextButtonAppearance()
        {
            nextButton.transition = Selectable.Transition.None;
            bool hasNextArt = Flow.textNextButtonSprite != null;
            Flow.ApplyButtonArt(nextButton, Flow.textNextButtonSprite);
            Text label = nextButton.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.text = hasNextArt ? string.Empty : "Далее  →";
                label.color = new Color(0.84f, 0.74f, 0.58f, 0.92f);
                label.raycastTarget = false;
            }
            nextButton.onClick.RemoveAllListeners();
            nextButton.onClick.AddListener(() => StartCoroutine(FinishAfterNext()));
        }

        private IEnumerator FinishAfterNext()
        {
            // Repeated clicks complete the step once.
            if (_completionStarted) yield break;
            _completionStarted = true;
            nextButton.interactable = false;
            Flow.PlaySfx(GardatixSfx.ButtonClick, 0.35f);
            // Lets the click sound start before Complete tears the scene down.
            yield return new WaitForSeconds(0.12f);
            Complete();
        }
    }
}
