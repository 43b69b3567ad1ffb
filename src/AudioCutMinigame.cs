/*
 * Runs a voice-message minigame. OnBegin stops leftover coroutines and resets state; Run then
 * waits for the "audio_start" line before BuildVoiceMessage builds any panel, Play button, segment
 * row, progress line or Next button not assigned in the scene, and wires their handlers. Play
 * sweeps the progress line across the row once. Each even-index segment is a button that hides
 * itself when clicked, while _voiceLeft counts those still showing. When it reaches zero,
 * EndRoutine shows "audio_end" and fades in the Next button, whose handler completes the game
 * once.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace FenraFen
{
    /// <summary>
    /// Voice message scene. A panel holds a Play button, a row of eight waveform segments and a
    /// progress line; Play runs the line across the row once. Every other segment is her voice,
    /// tinted warmer, and clicking it cuts it out. Once the last one is cut, a Next button fades in
    /// and pressing it completes the game. Scene references are used where set; the rest is built
    /// at runtime.
    /// </summary>
    public class AudioCutMinigame : MemoryMiniGameBase
    {
        /// <summary>
        /// Any field left null here is built by BuildVoiceMessage, and the built object is kept in
        /// the field.
        /// </summary>
        [Header("Voice message layout - optional scene references")]
        public RectTransform panelRoot;
        public Button playButton;
        public Image[] segments;
        // Its parent is taken to span the segment row.
        public RectTransform progressLine;
        public Button nextButton;

        /// <summary>
        /// playDuration is in seconds and is floored to 0.02 in PlayRoutine.
        /// </summary>
        public float playDuration = 3f;
        public float nextButtonFadeDuration = 0.22f;

        private const int SegmentCount = 8;
        /// <summary>
        /// These are fractions of the row height, one per built segment. Example: 0.45 gives
        /// vertical anchors 0.275 to 0.725. Segments assigned in the scene keep their own shapes.
        /// </summary>
        private static readonly float[] SegmentHeights = { 0.45f, 0.8f, 0.6f, 1f, 0.5f, 0.9f, 0.4f, 0.7f };
        private static readonly Color VoiceTint = new Color(0.93f, 0.62f, 0.45f);
        private static readonly Color PlainBarColor = new Color(0.5f, 0.52f, 0.56f);

        private bool _completionStarted;
        private int _voiceLeft;
        private Coroutine _playRoutine;

        protected override void OnSetup()
        {
            // Uses the audio background sprite if set, then the flow's default, and null when
            // there is no Flow.
            EnsureBackground(Flow == null ? null
                : Flow.audioPanelBackgroundSprite != null ? Flow.audioPanelBackgroundSprite
                : Flow.GetDefaultBackgroundSprite(), new Color(0.014f, 0.014f, 0.017f));
        }

        protected override void OnBegin()
        {
            // A reused object may still run an earlier playback or fade.
            StopAllCoroutines();
            // Coroutines are stopped before the reset so a stale PlayRoutine cannot move the line
            // afterwards or leave _playRoutine pointing at a dead routine.
            ResetAudioState();
            StartCoroutine(Run());
        }

        private void ResetAudioState()
        {
            _completionStarted = false;
            _playRoutine = null;
            _voiceLeft = 0;

            // Hidden until the opening line has finished.
            if (panelRoot != null) panelRoot.gameObject.SetActive(false);
            if (segments != null)
            {
                foreach (Image segment in segments)
                {
                    // Re-shows segments cut in an earlier run. _voiceLeft is recounted from the
                    // active ones in PrepareSegment.
                    if (segment != null) segment.gameObject.SetActive(true);
                }
            }
            // These calls do nothing on a first run, when the line and button do not exist yet.
            SetProgress(0f);
            HideNextButtonImmediate();
        }

        private IEnumerator Run()
        {
            yield return Flow.Say("audio_start", 0.8f);
            BuildVoiceMessage();
        }

        private void BuildVoiceMessage()
        {
            if (panelRoot == null)
            {
                Image panel = UiFactory.CreateSpriteSlotImage(
                    "VoiceMessagePanel",
                    transform,
                    Flow != null ? Flow.audioPanelSprite : null,
                    new Color(0.07f, 0.075f, 0.085f),
                    false
                );
                UiFactory.SetAnchored(
                    panel.rectTransform,
                    new Vector2(0.5f, 0.5f),
                    new Vector2(0.5f, 0.5f),
                    Vector2.zero,
                    new Vector2(960, 240)
                );
                // The panel itself takes no clicks; only the buttons and voice segments on it do.
                panel.raycastTarget = false;
                panelRoot = panel.rectTransform;
            }
            panelRoot.gameObject.SetActive(true);

            if (playButton == null) CreatePlayButton();
            // Listeners are cleared first so rebuilding on a later run does not add OnPlayClicked
            // twice.
            playButton.onClick.RemoveAllListeners();
            playButton.onClick.AddListener(OnPlayClicked);

            if (segments == null || segments.Length == 0) CreateSegments();
            // Zeroed before PrepareSegment counts each active voice segment. The loop runs over
            // segments.Length, so scene arrays of any size are handled.
            _voiceLeft = 0;
            for (int i = 0; i < segments.Length; i++)
            {
                PrepareSegment(i);
            }

            if (progressLine == null)
            {
                Image line = UiFactory.CreateSpriteSlotImage(
                    "ProgressLine",
                    segments[0].transform.parent,
                    Flow != null ? Flow.audioProgressLineSprite : null,
                    new Color(0.92f, 0.9f, 0.86f, 0.9f),
                    false
                );
                line.raycastTarget = false;
                progressLine = line.rectTransform;
                // SetProgress stretches the anchors from 0 to 1 vertically, so the 24 here is
                // added to the row height. The line therefore reaches 12 units past the row at the
                // top and at the bottom.
                progressLine.sizeDelta = new Vector2(4, 24);
            }
            // Last sibling means it is drawn over the segments. Since it takes no raycasts, it
            // does not block clicks on them.
            progressLine.SetAsLastSibling();
            SetProgress(0f);

            if (nextButton == null) CreateRuntimeNextButton();
            HideNextButtonImmediate();
        }

        private void CreatePlayButton()
        {
            Sprite sprite = Flow != null ? Flow.audioPlayButtonSprite : null;
            // The ▶ glyph is used only when no sprite is given.
            playButton = UiFactory.CreateButton(
                "PlayButton",
                panelRoot,
                sprite != null ? string.Empty : "▶",
                new Vector2(90, 90),
                new Color(0.16f, 0.16f, 0.18f),
                new Color(0.92f, 0.9f, 0.86f)
            );
            UiFactory.SetAnchored(
                playButton.GetComponent<RectTransform>(),
                new Vector2(0.08f, 0.5f),
                new Vector2(0.08f, 0.5f),
                Vector2.zero,
                new Vector2(90, 90)
            );
            // The label takes no raycasts, so clicks land on the button itself.
            playButton.GetComponentInChildren<Text>().raycastTarget = false;
            if (Flow != null) Flow.ApplyButtonArt(playButton, sprite);
        }

        private void CreateSegments()
        {
            GameObject row = UiFactory.CreateUIObject("WaveformRow", panelRoot);
            // The row spans 16 to 96 percent of the panel's width, leaving the left side for the
            // Play button at 8 percent.
            UiFactory.SetAnchored(
                row.GetComponent<RectTransform>(),
                new Vector2(0.16f, 0.2f),
                new Vector2(0.96f, 0.8f)
            );

            Sprite sprite = Flow != null ? Flow.audioSegmentSprite : null;
            segments = new Image[SegmentCount];
            for (int i = 0; i < SegmentCount; i++)
            {
                Image segment = UiFactory.CreateSpriteSlotImage(
                    "Segment" + (i + 1),
                    row.transform,
                    sprite,
                    PlainBarColor,
                    false
                );
                // Each segment fills the middle 80 percent of its eighth of the row and is centred
                // vertically. Example: i = 3, h = 1 gives x from 3.1/8 = 0.3875 to 3.9/8 = 0.4875
                // and y from 0 to 1.
                float h = SegmentHeights[i];
                UiFactory.SetAnchored(
                    segment.rectTransform,
                    new Vector2((i + 0.1f) / SegmentCount, (1f - h) / 2f),
                    new Vector2((i + 0.9f) / SegmentCount, (1f + h) / 2f)
                );
                segments[i] = segment;
            }
        }

        /// <summary>
        /// Every other segment, starting with the first, is her voice: tinted warmer and cut on a
        /// click. The others take no clicks.
        /// </summary>
        private void PrepareSegment(int index)
        {
            Image segment = segments[index];
            bool voice = index % 2 == 0;
            // Non-voice segments with a sprite are tinted white so the sprite shows its own
            // colours; without a sprite they use the plain grey.
            segment.color = voice ? VoiceTint : segment.sprite != null ? Color.white : PlainBarColor;
            segment.raycastTarget = voice;
            if (!voice) return;

            // Only active voice segments are counted, so one left inactive in the scene is not
            // required for the end.
            if (segment.gameObject.activeSelf) _voiceLeft++;
            Button button = segment.GetComponent<Button>();
            if (button == null) button = segment.gameObject.AddComponent<Button>();
            // With no transition, the button never recolours the segment away from VoiceTint.
            button.transition = Selectable.Transition.None;
            button.targetGraphic = segment;
            button.onClick.RemoveAllListeners();
            // The lambda captures this call's own index parameter, so each button reports its own
            // segment.
            button.onClick.AddListener(() => OnSegmentClicked(index));
        }

        private void OnPlayClicked()
        {
            // A press while the message plays is ignored.
            if (_playRoutine != null) return;
            // PlayRoutine clears _playRoutine when it ends, so Play can run again after a full
            // sweep.
            _playRoutine = StartCoroutine(PlayRoutine());
        }

        private IEnumerator PlayRoutine()
        {
            float duration = Mathf.Max(0.02f, playDuration);
            // t grows by one frame's time after each step; for example, 3 seconds at 60 fps takes
            // about 180 frames. The loop exits before t reaches 1, so progress is set to 1
            // afterwards.
            for (float t = 0f; t < duration; t += Time.deltaTime)
            {
                SetProgress(t / duration);
                yield return null;
            }
            SetProgress(1f);
            _playRoutine = null;
        }

        private void SetProgress(float t)
        {
            if (progressLine == null) return;
            // Both anchors share x = t, putting the line at fraction t of its parent's width with
            // no offset.
            progressLine.anchorMin = new Vector2(t, 0f);
            progressLine.anchorMax = new Vector2(t, 1f);
            progressLine.anchoredPosition = Vector2.zero;
        }

        private void OnSegmentClicked(int index)
        {
            Flow.PlaySfx(GardatixSfx.Cut, 0.4f);
            segments[index].gameObject.SetActive(false);
            _voiceLeft--;
            // Reaching zero is the only thing that starts EndRoutine.
            if (_voiceLeft == 0) StartCoroutine(EndRoutine());
        }

        private IEnumerator EndRoutine()
        {
            yield return Flow.Say("audio_end", 1f);
            yield return FadeInButton(nextButton, nextButtonFadeDuration);
        }

        private void CreateRuntimeNextButton()
        {
            Sprite sprite = Flow != null ? Flow.audioNextButtonSprite : null;
            // The button is parented to the minigame, not the panel, and its background colour is
            // fully transparent.
            nextButton = UiFactory.CreateButton(
                "NextButton",
                transform,
                sprite != null ? string.Empty : "Далее  →",
                new Vector2(160, 50),
                new Color(0, 0, 0, 0),
                new Color(0.84f, 0.74f, 0.58f, 0.92f)
            );
            UiFactory.SetAnchored(
                nextButton.GetComponent<RectTransform>(),
                new Vector2(0.5f, 0.3f),
                new Vector2(0.5f, 0.3f),
                Vector2.zero,
                new Vector2(160, 50)
            );
            nextButton.transition = Selectable.Transition.None;
            nextButton.GetComponentInChildren<Text>().raycastTarget = false;
            if (Flow != null) Flow.ApplyButtonArt(nextButton, sprite);
        }

        private void HideNextButtonImmediate()
        {
            if (nextButton == null) return;
            nextButton.gameObject.SetActive(false);
            // Re-enabled here because FinishAfterNext turns it off on the previous run.
            nextButton.interactable = true;
            // Cleared first so repeated runs do not stack finish handlers.
            nextButton.onClick.RemoveAllListeners();
            nextButton.onClick.AddListener(FinishAfterNext);
            CanvasGroup group = nextButton.GetComponent<CanvasGroup>();
            if (group == null) group = nextButton.gameObject.AddComponent<CanvasGroup>();
            // The CanvasGroup hides the button and keeps it from taking input until it is faded
            // in.
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;
        }

        private void FinishAfterNext()
        {
            // Guards against a second press in the same run calling Complete twice.
            if (_completionStarted) return;
            _completionStarted = true;
            nextButton.interactable = false;
            Flow.PlaySfx(GardatixSfx.ButtonClick, 0.35f);
            Complete();
        }
    }
}
