/*
 * Runs a minigame in which the player rubs a lipstick mark off an object in a few strokes, then
 * presses a next button to finish. OnBegin resets state and starts Run, which waits for the
 * "object_start" line and then builds the object either from assigned scene references or from UI
 * created at runtime. A LipstickWipeZone on the erase zone, or on the overlay itself, reports each
 * stroke to OnLipstickWipeCompleted, which counts wipes and starts a coroutine that swaps the
 * overlay sprite and alpha. Once the count reaches requiredWipes the overlay is hidden and the
 * next button fades in; clicking it plays "object_end" and calls Complete.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace FenraFen
{
    public class ObjectEraseMinigame : MemoryMiniGameBase
    {
        /// <summary>
        /// BuildObject uses these only when objectRoot, objectBaseImage and objectTraceOverlayImage
        /// are all assigned; objectEraseZoneImage and objectNextButton stay optional in that path.
        /// </summary>
        [Header("Manual Object layout - optional scene references")]
        public RectTransform objectRoot;
        public Image objectBaseImage;
        public Image objectTraceOverlayImage;
        /// <summary>
        /// When assigned, this becomes a nearly transparent hit area that receives all wipe input,
        /// and the overlay stops taking raycasts.
        /// </summary>
        public Image objectEraseZoneImage;
        public Button objectNextButton;

        [Header("Lipstick wipe states")]
        public Sprite lipstickFullSprite;
        public Sprite lipstickPartlyErasedSprite;
        public Sprite lipstickAlmostErasedSprite;
        /// <summary>
        /// Every comparison uses Mathf.Max(1, requiredWipes), so zero or negative values still need
        /// one wipe.
        /// </summary>
        public int requiredWipes = 3;
        /// <summary>
        /// Copied into the wipe zone by PrepareWipeZone, where anything below 10 is raised to 10.
        /// </summary>
        public float minWipeDistance = 85f;
        public float lipstickStateFadeDuration = 0.16f;
        public float nextButtonFadeDuration = 0.22f;

        /// <summary>
        /// Set once a background exists, whether found or created, so later OnSetup calls add
        /// nothing.
        /// </summary>
        private bool _setupCreatedBackground;
        private bool _completionStarted;
        private int _wipeCount;
        /// <summary>
        /// True while ChangeLipstickStateRoutine runs; wipes reported in that time are dropped, not
        /// queued.
        /// </summary>
        private bool _stateChanging;
        private LipstickWipeZone _wipeZone;
        private CanvasGroup _nextButtonGroup;
        private Coroutine _stateRoutine;

        protected override void OnSetup()
        {
            if (_setupCreatedBackground) return;
            // A child already named Background counts as done, so a scene-placed background is not
            // duplicated.
            if (transform.Find("Background") != null)
            {
                _setupCreatedBackground = true;
                return;
            }

            Image backgroundImage = UiFactory.CreateSpriteSlotImage(
                "Background",
                transform,
                Flow != null ? Flow.GetDefaultBackgroundSprite() : null,
                new Color(0.014f, 0.014f, 0.017f),
                false
            );
            UiFactory.Stretch(backgroundImage.gameObject, 0, 0, 0, 0);
            // It ignores raycasts so it cannot take wipes, and moving it to the first sibling
            // draws it behind the rest of this panel.
            backgroundImage.raycastTarget = false;
            backgroundImage.transform.SetAsFirstSibling();
            _setupCreatedBackground = true;
        }

        protected override void OnBegin()
        {
            // Stopping coroutines first keeps a fade or finish routine from a previous round from
            // acting on the freshly reset state.
            StopAllCoroutines();
            ResetObjectState();
            StartCoroutine(Run());
        }

        private void ResetObjectState()
        {
            _completionStarted = false;
            _wipeCount = 0;
            _stateChanging = false;

            if (objectTraceOverlayImage != null)
            {
                objectTraceOverlayImage.gameObject.SetActive(true);
                // The overlay takes pointer input only when there is no separate erase zone to do
                // it.
                objectTraceOverlayImage.raycastTarget = objectEraseZoneImage == null;
            }

            if (objectEraseZoneImage != null)
            {
                objectEraseZoneImage.gameObject.SetActive(true);
                objectEraseZoneImage.raycastTarget = true;
                // Kept practically invisible while staying active as a raycast target.
                objectEraseZoneImage.color = new Color(0, 0, 0, 0.001f);
            }

            HideNextButtonImmediate();
        }

        private IEnumerator Run()
        {
            // The object is built only after the opening line, so nothing can be wiped while it
            // plays.
            yield return Flow.Say("object_start", 0.8f);
            BuildObject();
        }

        private void BuildObject()
        {
            // The manual layout is used only when all three references are set; otherwise new UI
            // is created and replaces objectRoot, objectBaseImage and objectTraceOverlayImage.
            if (objectRoot != null && objectBaseImage != null && objectTraceOverlayImage != null)
            {
                ApplyManualLayout();
                return;
            }

            GameObject root = UiFactory.CreateUIObject("ObjectSceneRoot", transform);
            UiFactory.SetAnchored(
                root.GetComponent<RectTransform>(),
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                new Vector2(560, 360)
            );
            objectRoot = root.GetComponent<RectTransform>();

            // Prefers objectBaseSprite, then objectNoteSprite; with no Flow the result is null,
            // which triggers the text fallback below.
            Sprite baseSprite = Flow != null && Flow.objectBaseSprite != null
                ? Flow.objectBaseSprite
                : Flow != null ? Flow.objectNoteSprite : null;
            objectBaseImage = UiFactory.CreateSpriteSlotImage(
                "MugImage",
                root.transform,
                baseSprite,
                new Color(0.72f, 0.7f, 0.61f),
                true
            );
            UiFactory.Stretch(objectBaseImage.gameObject, 0, 0, 0, 0);
            objectBaseImage.raycastTarget = false;

            if (baseSprite == null)
            {
                Text mugText = UiFactory.CreateText(
                    "FallbackMugText",
                    objectBaseImage.transform,
                    "Кружка",
                    34,
                    TextAnchor.MiddleCenter,
                    new Color(0.12f, 0.1f, 0.09f)
                );
                UiFactory.Stretch(mugText.gameObject, 0, 0, 0, 0);
            }

            objectTraceOverlayImage = UiFactory.CreateSpriteSlotImage(
                "LipstickImage",
                root.transform,
                GetStageSprite(0),
                new Color(0.55f, 0.04f, 0.08f, 0.92f),
                true
            );
            // With a sprite the overlay covers the whole root; without one it is a 150x70 block
            // shifted right and down from the centre.
            if (objectTraceOverlayImage.sprite != null)
            {
                UiFactory.Stretch(objectTraceOverlayImage.gameObject, 0, 0, 0, 0);
            }
            else
            {
                objectTraceOverlayImage.rectTransform.sizeDelta = new Vector2(150, 70);
                objectTraceOverlayImage.rectTransform.anchoredPosition = new Vector2(96, -42);
            }
            objectTraceOverlayImage.raycastTarget = true;

            if (objectTraceOverlayImage.sprite == null)
            {
                Text lipstickText = UiFactory.CreateText(
                    "FallbackLipstickText",
                    objectTraceOverlayImage.transform,
                    "помада",
                    24,
                    TextAnchor.MiddleCenter,
                    new Color(0.95f, 0.86f, 0.84f)
                );
                UiFactory.Stretch(lipstickText.gameObject, 0, 0, 0, 0);
            }

            // Does nothing when a button is already assigned.
            CreateRuntimeNextButton(root.transform);

            PrepareWipeZone();
            // Stage 0 is always shown here, since 0 is below Mathf.Max(1, requiredWipes), and its
            // alpha 0.92 is set at once without a fade.
            ApplyLipstickStage(0, true);
            HideNextButtonImmediate();
        }

        private void ApplyManualLayout()
        {
            objectRoot.gameObject.SetActive(true);
            // The base image uses only Flow.objectBaseSprite here, tinted as a fallback block when
            // that is null, and never takes raycasts.
            AssignSpritePreserveTransform(
                objectBaseImage,
                Flow != null ? Flow.objectBaseSprite : null,
                new Color(0.72f, 0.7f, 0.61f),
                false
            );

            // Empty stage slots are filled from the three Flow overlay sprites; the fields keep
            // these values into later rounds.
            lipstickFullSprite = lipstickFullSprite != null
                ? lipstickFullSprite
                : Flow != null ? Flow.objectTraceOverlaySprite : null;
            lipstickPartlyErasedSprite = lipstickPartlyErasedSprite != null
                ? lipstickPartlyErasedSprite
                : Flow != null ? Flow.objectTraceOverlaySprite2 : null;
            lipstickAlmostErasedSprite = lipstickAlmostErasedSprite != null
                ? lipstickAlmostErasedSprite
                : Flow != null ? Flow.objectTraceOverlaySprite3 : null;
            // The overlay receives raycasts only when there is no separate erase zone.
            AssignSpritePreserveTransform(
                objectTraceOverlayImage,
                GetStageSprite(0),
                new Color(0.55f, 0.04f, 0.08f, 0.92f),
                objectEraseZoneImage == null
            );

            if (objectNextButton == null)
            {
                CreateRuntimeNextButton(objectRoot.transform);
            }
            else
            {
                PrepareNextButtonAppearance();
            }

            PrepareWipeZone();
            ApplyLipstickStage(0, true);
            HideNextButtonImmediate();
        }

        /// <summary>
        /// Sets sprite, tint and raycast flag without touching the RectTransform, so a
        /// scene-authored size and position stay; the tint is white with a sprite and fallbackColor
        /// without one.
        /// </summary>
        private void AssignSpritePreserveTransform(Image image, Sprite sprite, Color fallbackColor, bool raycast)
        {
            if (image == null) return;
            image.sprite = sprite;
            image.preserveAspect = true;
            image.color = sprite != null ? Color.white : fallbackColor;
            image.raycastTarget = raycast;
            image.gameObject.SetActive(true);
        }

        /// <summary>
        /// Counts of 0 or below map to the full mark, 1 to partly erased and 2 to almost erased,
        /// each falling back to the Flow sprite and then the previous stage; 3 or more gives null.
        /// With only lipstickFullSprite set and no Flow sprites, count 2 falls to GetStageSprite(1)
        /// and then to the full sprite.
        /// </summary>
        private Sprite GetStageSprite(int wipeCount)
        {
            if (wipeCount <= 0)
            {
                if (lipstickFullSprite != null) return lipstickFullSprite;
                return Flow != null ? Flow.objectTraceOverlaySprite : null;
            }
            if (wipeCount == 1)
            {
                if (lipstickPartlyErasedSprite != null) return lipstickPartlyErasedSprite;
                return Flow != null && Flow.objectTraceOverlaySprite2 != null
                    ? Flow.objectTraceOverlaySprite2
                    : GetStageSprite(0);
            }
            if (wipeCount == 2)
            {
                if (lipstickAlmostErasedSprite != null) return lipstickAlmostErasedSprite;
                return Flow != null && Flow.objectTraceOverlaySprite3 != null
                    ? Flow.objectTraceOverlaySprite3
                    : GetStageSprite(1);
            }
            return null;
        }

        /// <summary>
        /// Disables any ErasableOverlayView on either image, picks the hit area, and attaches or
        /// reuses one LipstickWipeZone, rewiring its callback, flow and distance on every call so a
        /// reused zone reports to this instance.
        /// </summary>
        private void PrepareWipeZone()
        {
            DisableLegacyPixelErase(objectTraceOverlayImage);
            DisableLegacyPixelErase(objectEraseZoneImage);

            // The erase zone wins when assigned; otherwise the overlay itself tracks wipes.
            Image zoneImage = objectEraseZoneImage != null ? objectEraseZoneImage : objectTraceOverlayImage;
            if (zoneImage == null) return;
            if (objectEraseZoneImage != null)
            {
                objectEraseZoneImage.color = new Color(0, 0, 0, 0.001f);
                objectEraseZoneImage.raycastTarget = true;
                objectEraseZoneImage.gameObject.SetActive(true);
                if (objectTraceOverlayImage != null)
                {
                    objectTraceOverlayImage.raycastTarget = false;
                }
            }
            else if (objectTraceOverlayImage != null)
            {
                objectTraceOverlayImage.raycastTarget = true;
            }

            _wipeZone = zoneImage.GetComponent<LipstickWipeZone>();
            if (_wipeZone == null) _wipeZone = zoneImage.gameObject.AddComponent<LipstickWipeZone>();
            _wipeZone.flow = Flow;
            _wipeZone.minWipeDistance = minWipeDistance;
            _wipeZone.onWipeCompleted = OnLipstickWipeCompleted;
            _wipeZone.ResetZone();
            _wipeZone.enabled = true;
        }

        /// <summary>
        /// Only disables the component; it stays attached.
        /// </summary>
        private static void DisableLegacyPixelErase(Image image)
        {
            if (image == null) return;
            ErasableOverlayView legacy = image.GetComponent<ErasableOverlayView>();
            if (legacy != null) legacy.enabled = false;
        }

        /// <summary>
        /// Ignored after completion and during a stage change, so a long drag that crosses several
        /// thresholds in one event still advances only one stage.
        /// </summary>
        private void OnLipstickWipeCompleted()
        {
            if (_completionStarted || _stateChanging) return;
            // Caps the count at Mathf.Max(1, requiredWipes); with requiredWipes 0 the first wipe
            // reaches the cap of 1 and finishes.
            _wipeCount = Mathf.Clamp(_wipeCount + 1, 0, Mathf.Max(1, requiredWipes));
            Flow.PlaySfx(GardatixSfx.Rub, 0.22f);

            if (_stateRoutine != null) StopCoroutine(_stateRoutine);
            // StartCoroutine runs the routine up to its first yield immediately, so _stateChanging
            // is already true when this returns and further wipes from the same drag event are
            // dropped.
            _stateRoutine = StartCoroutine(ChangeLipstickStateRoutine(_wipeCount));
        }

        private IEnumerator ChangeLipstickStateRoutine(int wipeCount)
        {
            _stateChanging = true;
            if (wipeCount >= Mathf.Max(1, requiredWipes))
            {
                // A disabled zone receives no pointer events, so no wipes arrive during the final
                // fade.
                if (_wipeZone != null) _wipeZone.enabled = false;
                yield return FadeTraceToAlpha(0f, lipstickStateFadeDuration);
                if (objectTraceOverlayImage != null) objectTraceOverlayImage.gameObject.SetActive(false);
                if (objectEraseZoneImage != null) objectEraseZoneImage.gameObject.SetActive(false);
                Flow.PlaySfx(GardatixSfx.LineComplete, 0.28f);
                // The routine keeps _stateChanging set until the button has fully faded in.
                yield return ShowNextButtonRoutine();
            }
            else
            {
                // Because the stage is applied immediately at its final alpha, the fade that
                // follows starts and ends at the same alpha and acts as a pause of
                // lipstickStateFadeDuration before the zone re-arms.
                ApplyLipstickStage(wipeCount, true);
                yield return FadeTraceToAlpha(GetStageAlpha(wipeCount), lipstickStateFadeDuration);
                if (_wipeZone != null)
                {
                    // ResetZone also clears the zone's dragging flag, so the player has to release
                    // and press again to begin the next wipe.
                    _wipeZone.ResetZone();
                    _wipeZone.enabled = true;
                }
            }
            _stateChanging = false;
            _stateRoutine = null;
        }

        private void ApplyLipstickStage(int wipeCount, bool immediate)
        {
            if (objectTraceOverlayImage == null) return;

            Sprite stageSprite = GetStageSprite(wipeCount);
            if (stageSprite != null)
            {
                objectTraceOverlayImage.sprite = stageSprite;
                objectTraceOverlayImage.color = Color.white;
            }
            else
            {
                // Without a stage sprite the mark is a plain red tint whose alpha steps down with
                // each wipe.
                objectTraceOverlayImage.color = new Color(0.55f, 0.04f, 0.08f,
                    wipeCount <= 0 ? 0.92f : wipeCount == 1 ? 0.58f : 0.30f);
            }

            // The overlay stays active only below the cap; with requiredWipes 3, counts 0 to 2
            // show it.
            objectTraceOverlayImage.gameObject.SetActive(wipeCount < Mathf.Max(1, requiredWipes));
            // In immediate mode the alpha always comes from GetStageAlpha, replacing both the
            // white sprite alpha and the tint alpha set above.
            if (immediate)
            {
                Color c = objectTraceOverlayImage.color;
                c.a = GetStageAlpha(wipeCount);
                objectTraceOverlayImage.color = c;
            }
        }

        /// <summary>
        /// Alpha per wipe count: 0.92, 0.58, 0.28, then 0 from three wipes on.
        /// </summary>
        private float GetStageAlpha(int wipeCount)
        {
            if (wipeCount <= 0) return 0.92f;
            if (wipeCount == 1) return 0.58f;
            if (wipeCount == 2) return 0.28f;
            return 0f;
        }

        /// <summary>
        /// Lerps only the alpha of the current color; the 0.02 floor avoids dividing by zero for a
        /// zero or negative duration, and the final assignment lands exactly on the target. At 60
        /// fps a 0.16 fade takes about ten frames.
        /// </summary>
        private IEnumerator FadeTraceToAlpha(float targetAlpha, float duration)
        {
            if (objectTraceOverlayImage == null) yield break;
            Color start = objectTraceOverlayImage.color;
            Color end = start;
            end.a = targetAlpha;
            float time = Mathf.Max(0.02f, duration);
            for (float t = 0f; t < time; t += Time.deltaTime)
            {
                objectTraceOverlayImage.color = Color.Lerp(start, end, Mathf.Clamp01(t / time));
                yield return null;
            }
            objectTraceOverlayImage.color = end;
        }

        /// <summary>
        /// Creates an 80x50 button anchored at 82% across and 10% up its parent with an empty
        /// label, then lets PrepareNextButtonAppearance set its art, text and click handler.
        /// </summary>
        private void CreateRuntimeNextButton(Transform parent)
        {
            if (objectNextButton != null) return;

            objectNextButton = UiFactory.CreateButton(
                "NextButton",
                parent,
                "",
                new Vector2(80, 50),
                new Color(0, 0, 0, 0),
                new Color(0.84f, 0.74f, 0.58f, 0.92f)
            );
            UiFactory.SetAnchored(
                objectNextButton.GetComponent<RectTransform>(),
                new Vector2(0.82f, 0.10f),
                new Vector2(0.82f, 0.10f),
                Vector2.zero,
                new Vector2(80, 50)
            );
            PrepareNextButtonAppearance();
        }

        /// <summary>
        /// Applies dedicated next-button art when Flow has it, else the general button sprite, else
        /// leaves a transparent image with a text label. The label is cleared only for the
        /// dedicated art, so the general sprite still shows text.
        /// </summary>
        private void PrepareNextButtonAppearance()
        {
            if (objectNextButton == null) return;
            RectTransform rect = objectNextButton.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(80, 50);
            // No color tint or sprite swap on hover or press.
            objectNextButton.transition = Selectable.Transition.None;

            Sprite nextSprite = Flow != null && Flow.textNextButtonSprite != null
                ? Flow.textNextButtonSprite
                : Flow != null ? Flow.buttonSprite : null;
            bool hasNextArt = Flow != null && Flow.textNextButtonSprite != null;
            if (Flow != null && nextSprite != null)
            {
                Flow.ApplyButtonArt(objectNextButton, nextSprite);
            }
            Image buttonImage = objectNextButton.GetComponent<Image>();
            if (buttonImage != null && nextSprite == null)
            {
                buttonImage.color = new Color(0, 0, 0, 0);
            }
            Text buttonText = objectNextButton.GetComponentInChildren<Text>();
            if (buttonText != null)
            {
                buttonText.text = hasNextArt ? string.Empty : "Далее  →";
                buttonText.color = new Color(0.84f, 0.74f, 0.58f, 0.92f);
            }

            // Clearing first leaves exactly one click handler, however many times this runs across
            // rounds.
            objectNextButton.onClick.RemoveAllListeners();
            objectNextButton.onClick.AddListener(() => StartCoroutine(FinishAfterNext()));
        }

        /// <summary>
        /// The button starts transparent and unclickable and accepts clicks only after the fade
        /// finishes, so it cannot be pressed while it appears.
        /// </summary>
        private IEnumerator ShowNextButtonRoutine()
        {
            if (objectNextButton == null) yield break;
            objectNextButton.gameObject.SetActive(true);
            _nextButtonGroup = objectNextButton.GetComponent<CanvasGroup>();
            if (_nextButtonGroup == null) _nextButtonGroup = objectNextButton.gameObject.AddComponent<CanvasGroup>();
            _nextButtonGroup.alpha = 0f;
            _nextButtonGroup.interactable = false;
            _nextButtonGroup.blocksRaycasts = false;

            float duration = Mathf.Max(0.02f, nextButtonFadeDuration);
            for (float t = 0f; t < duration; t += Time.deltaTime)
            {
                _nextButtonGroup.alpha = Mathf.Clamp01(t / duration);
                yield return null;
            }
            _nextButtonGroup.alpha = 1f;
            _nextButtonGroup.interactable = true;
            _nextButtonGroup.blocksRaycasts = true;
        }

        /// <summary>
        /// Reuses or adds one CanvasGroup. The Button's own interactable is set back to true
        /// because FinishAfterNext turns it off, and the CanvasGroup alone keeps clicks blocked
        /// until ShowNextButtonRoutine ends.
        /// </summary>
        private void HideNextButtonImmediate()
        {
            if (objectNextButton == null) return;
            objectNextButton.gameObject.SetActive(false);
            objectNextButton.interactable = true;
            _nextButtonGroup = objectNextButton.GetComponent<CanvasGroup>();
            if (_nextButtonGroup == null) _nextButtonGroup = objectNextButton.gameObject.AddComponent<CanvasGroup>();
            _nextButtonGroup.alpha = 0f;
            _nextButtonGroup.interactable = false;
            _nextButtonGroup.blocksRaycasts = false;
        }

        /// <summary>
        /// _completionStarted turns repeated clicks into no-ops and also blocks late wipe
        /// callbacks; only ResetObjectState clears it on the next OnBegin.
        /// </summary>
        private IEnumerator FinishAfterNext()
        {
            if (_completionStarted) yield break;
            _completionStarted = true;
            if (objectNextButton != null) objectNextButton.interactable = false;
            Flow.PlaySfx(GardatixSfx.ButtonClick, 0.35f);
            yield return Flow.Say("object_end", 1f);
            Complete();
        }
    }
}
