/*
 * Runs a chat-screen minigame: after an opening line from the flow, it builds a phone showing a
 * scripted message thread and lets the player swipe away the incoming bubbles. BuildPhone uses the
 * scene's phone references when all four are set. Otherwise it creates the frame, masked viewport,
 * message root and Next button itself, stores them in those same fields, and so a later run reuses
 * them through the manual path. Each message becomes a bubble owned by _runtimeMessageObjects,
 * stacked top-down and then refitted into the viewport, while incoming bubbles are also tracked
 * until deleted. Deleting the last one plays a closing line and fades in the Next button, whose
 * click ends the game through Complete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace FenraFen
{
    public class PhoneSwipeMinigame : MemoryMiniGameBase
    {
        /// <summary>
        /// One scripted message. isIncoming decides alignment, swipe deletion, and which bubble art
        /// and metadata colour are used.
        /// </summary>
        [Serializable]
        private struct ChatMessageData
        {
            public string author;
            public string text;
            public bool isIncoming;

            public ChatMessageData(string author, string text, bool isIncoming)
            {
                this.author = author;
                this.text = text;
                this.isIncoming = isIncoming;
            }
        }

        /// <summary>
        /// Selects the script, closing line and timestamps. First gets one set; any other value
        /// gets the second.
        /// </summary>
        public PhoneSwipeVariant variant;

        /// <summary>
        /// These are used as-is only when phoneRoot, phoneFrameImage, messagesViewport and
        /// messagesRoot are all assigned. The bubble samples then serve as templates for size, art
        /// and horizontal offset.
        /// </summary>
        [Header("Manual Phone layout - optional scene references")]
        public RectTransform phoneRoot;
        public Image phoneFrameImage;
        public RectTransform messagesViewport;
        public RectTransform messagesRoot;
        public Image incomingBubbleSampleImage;
        public Image outgoingBubbleSampleImage;
        public Button nextButton;

        [Header("Phone message typography")]
        public Font messageFont;
        public Font metadataFont;

        [Header("Phone layout")]
        public Vector2 runtimeBubbleSize = new Vector2(248f, 72f);
        public float messagesTopPadding = 18f;
        public float messagesSidePadding = 12f;
        public float messageSpacing = 22f;
        public float minBubbleWidth = 132f;
        public float maxBubbleWidth = 248f;
        public float messageTextSidePadding = 18f;
        public float messageTextTopPadding = 12f;
        public float messageTextBottomPadding = 28f;
        public float messageMetadataBottomPadding = 8f;
        /// <summary>
        /// Passed to each deletable bubble as its deleteDistance.
        /// </summary>
        public float swipeDeleteDistance = 180f;
        public float nextButtonFadeDuration = 0.22f;
        [Range(8, 64)]
        public int messageFontSize = 18;
        public Color messageTextColor = new Color(0.88f, 0.86f, 0.80f, 1f);
        [Range(8, 40)]
        public int metadataFontSize = 12;
        public Color metadataTextColor = new Color(0.66f, 0.64f, 0.60f, 0.92f);
        public Color incomingMetadataTextColor = new Color(0.25f, 0.22f, 0.20f, 0.95f);

        /// <summary>
        /// Incoming bubbles not yet deleted. Emptying this list through a deletion starts the
        /// closing sequence.
        /// </summary>
        private readonly List<ChatBubbleView> _gardatixBubbles = new List<ChatBubbleView>();
        /// <summary>
        /// Every bubble GameObject created here, in message order. It drives fitting and is
        /// destroyed on reset.
        /// </summary>
        private readonly List<GameObject> _runtimeMessageObjects = new List<GameObject>();
        /// <summary>
        /// Set only when BuildRuntimeLayout created the phone, so that ResetPhoneState can
        /// reactivate it.
        /// </summary>
        private RectTransform _runtimePhoneRoot;
        private RectTransform _runtimeMessagesViewport;
        private CanvasGroup _nextButtonGroup;
        /// <summary>
        /// Guards OnSetup so the background is found or created only once per component.
        /// </summary>
        private bool _setupCreatedBackground;
        /// <summary>
        /// Set by the first Next click, so repeated clicks complete only once.
        /// </summary>
        private bool _completionStarted;

        /// <summary>
        /// Reuses a child named Background when present, or else creates a stretched one. Either
        /// way it moves to the first sibling so it draws behind the phone, and its raycasts are off
        /// so it never blocks pointer input.
        /// </summary>
        protected override void OnSetup()
        {
            if (_setupCreatedBackground)
            {
                return;
            }

            Transform existingBackground = transform.Find("Background");
            if (existingBackground != null)
            {
                existingBackground.SetAsFirstSibling();
                Image existingImage = existingBackground.GetComponent<Image>();
                if (existingImage != null)
                {
                    existingImage.raycastTarget = false;
                }
                _setupCreatedBackground = true;
                return;
            }

            Image background = UiFactory.CreateSpriteSlotImage(
                "Background",
                transform,
                Flow != null ? Flow.GetDefaultBackgroundSprite() : null,
                new Color(0.012f, 0.013f, 0.016f),
                false);

            UiFactory.Stretch(background.gameObject, 0f, 0f, 0f, 0f);
            background.raycastTarget = false;
            background.transform.SetAsFirstSibling();
            _setupCreatedBackground = true;
        }

        protected override void OnBegin()
        {
            // Stopping coroutines first cancels any closing sequence or button fade left from a
            // previous run before state is reset.
            StopAllCoroutines();
            ResetPhoneState();
            StartCoroutine(Run());
        }

        private void ResetPhoneState()
        {
            _completionStarted = false;
            _gardatixBubbles.Clear();
            // Old bubbles go before the phone parts are reactivated, and the Next button is hidden
            // and re-enabled at the end.
            ClearRuntimeMessages();

            if (phoneRoot != null)
            {
                phoneRoot.gameObject.SetActive(true);
                // Last sibling, so the phone draws above the background.
                phoneRoot.SetAsLastSibling();
            }

            if (_runtimePhoneRoot != null)
            {
                _runtimePhoneRoot.gameObject.SetActive(true);
            }

            if (phoneFrameImage != null)
            {
                ApplyPhoneFrameImage(phoneFrameImage);
                phoneFrameImage.raycastTarget = false;
            }

            if (messagesViewport != null)
            {
                messagesViewport.gameObject.SetActive(true);
                EnsureViewportMask(messagesViewport);
            }

            if (messagesRoot != null)
            {
                messagesRoot.gameObject.SetActive(true);
            }

            HideNextButtonImmediate();
        }

        private IEnumerator Run()
        {
            // The phone is built only after the opening line finishes.
            yield return Flow.Say(variant == PhoneSwipeVariant.First ? "phone1_start" : "phone2_start", 0.7f);
            BuildPhone();
        }

        private void BuildPhone()
        {
            RectTransform contentRoot;

            if (HasManualLayout())
            {
                ApplyManualLayout();
                contentRoot = messagesRoot;
            }
            else
            {
                contentRoot = BuildRuntimeLayout();
            }

            if (contentRoot == null)
            {
                return;
            }

            ChatMessageData[] messages = GetMessages();
            // Running y, measured down from the top; each bubble starts messageSpacing below the
            // previous one. FitMessageStackToViewport repositions everything afterwards.
            float y = messagesTopPadding;

            for (int i = 0; i < messages.Length; i++)
            {
                ChatBubbleView bubble = CreateBubble(messages[i], i, y, contentRoot);

                if (messages[i].isIncoming)
                {
                    _gardatixBubbles.Add(bubble);
                }

                RectTransform rt = bubble.GetComponent<RectTransform>();
                // Adds the bubble's final height, which ApplyBubbleLayout set from the wrapped
                // text, so a tall message pushes the next one further down.
                y += (rt != null ? rt.sizeDelta.y : runtimeBubbleSize.y) + messageSpacing;
            }

            FitMessageStackToViewport(contentRoot);
        }

        /// <summary>
        /// All four references are required. If any is missing, the runtime layout is built
        /// instead, creating a fresh frame.
        /// </summary>
        private bool HasManualLayout()
        {
            return phoneRoot != null &&
                   phoneFrameImage != null &&
                   messagesViewport != null &&
                   messagesRoot != null;
        }

        private void ApplyManualLayout()
        {
            if (phoneRoot != null)
            {
                phoneRoot.gameObject.SetActive(true);
                phoneRoot.SetAsLastSibling();
            }

            ApplyPhoneFrameImage(phoneFrameImage);
            phoneFrameImage.raycastTarget = false;

            if (messagesViewport != null)
            {
                messagesViewport.gameObject.SetActive(true);
                EnsureViewportMask(messagesViewport);
            }

            if (messagesRoot != null)
            {
                messagesRoot.gameObject.SetActive(true);
            }

            if (incomingBubbleSampleImage != null)
            {
                ApplyBubbleImage(incomingBubbleSampleImage,
                    Flow != null ? Flow.phoneIncomingBubbleSprite : null,
                    new Color(0.18f, 0.11f, 0.12f));
                incomingBubbleSampleImage.raycastTarget = false;
                incomingBubbleSampleImage.gameObject.SetActive(false);
            }

            if (outgoingBubbleSampleImage != null)
            {
                ApplyBubbleImage(outgoingBubbleSampleImage,
                    Flow != null ? Flow.phoneOutgoingBubbleSprite : null,
                    new Color(0.08f, 0.085f, 0.09f));
                outgoingBubbleSampleImage.raycastTarget = false;
                outgoingBubbleSampleImage.gameObject.SetActive(false);
            }

            // An assigned scene button is restyled and rewired. Without one, a runtime button is
            // created inside phoneRoot.
            if (nextButton == null)
            {
                CreateRuntimeNextButton(phoneRoot);
            }
            else
            {
                PrepareNextButtonAppearance();
            }

            HideNextButtonImmediate();
        }

        private RectTransform BuildRuntimeLayout()
        {
            Image phoneFrame = UiFactory.CreateSpriteSlotImage(
                "PhoneFrameImage",
                transform,
                Flow != null ? Flow.phoneFrameSprite : null,
                new Color(0.04f, 0.045f, 0.05f),
                true);

            // The frame is centred and sized by the flow, or 390 by 640 when there is no flow.
            UiFactory.SetAnchored(phoneFrame.rectTransform,
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                Flow != null ? Flow.phoneRootSize : new Vector2(390f, 640f));

            phoneFrame.raycastTarget = false;
            // Writing the created objects into the public fields makes HasManualLayout true on the
            // next run, so the same phone is reused instead of built again.
            phoneRoot = phoneFrame.rectTransform;
            phoneFrameImage = phoneFrame;
            _runtimePhoneRoot = phoneRoot;

            messagesViewport = UiFactory.CreateUIObject("MessagesViewport", phoneFrame.transform).GetComponent<RectTransform>();
            _runtimeMessagesViewport = messagesViewport;
            UiFactory.Stretch(messagesViewport.gameObject, 0f, 0f, 0f, 0f);
            // Insets keep messages inside the frame's screen area. Without a flow they are 35
            // units from each side and 95 from the top and bottom.
            messagesViewport.offsetMin = Flow != null ? Flow.phoneMessagesViewportOffsetMin : new Vector2(35f, 95f);
            messagesViewport.offsetMax = Flow != null ? Flow.phoneMessagesViewportOffsetMax : new Vector2(-35f, -95f);
            EnsureViewportMask(messagesViewport);

            messagesRoot = UiFactory.CreateUIObject("MessagesRoot", messagesViewport.transform).GetComponent<RectTransform>();
            UiFactory.Stretch(messagesRoot.gameObject, 0f, 0f, 0f, 0f);

            CreateRuntimeNextButton(phoneFrame.transform);
            HideNextButtonImmediate();

            return messagesRoot;
        }

        /// <summary>
        /// Adds a RectMask2D so bubbles dragged past the viewport edges are clipped. Any existing
        /// Image is reused, made almost invisible and kept from catching raycasts.
        /// </summary>
        private static void EnsureViewportMask(RectTransform viewport)
        {
            if (viewport == null)
            {
                return;
            }

            Image image = viewport.GetComponent<Image>();
            if (image == null)
            {
                image = viewport.gameObject.AddComponent<Image>();
            }

            image.color = new Color(0f, 0f, 0f, 0.001f);
            image.raycastTarget = false;

            if (viewport.GetComponent<RectMask2D>() == null)
            {
                viewport.gameObject.AddComponent<RectMask2D>();
            }
        }

        private void ApplyPhoneFrameImage(Image image)
        {
            if (image == null)
            {
                return;
            }

            // Prefers the flow's phone frame sprite and otherwise keeps the image's current one.
            Sprite sprite = Flow != null && Flow.phoneFrameSprite != null ? Flow.phoneFrameSprite : image.sprite;
            UiFactory.ApplySprite(image, sprite, new Color(0.04f, 0.045f, 0.05f), true);
            image.gameObject.SetActive(true);

            // When the frame is a child of phoneRoot, it moves first among its siblings so it
            // draws behind the messages.
            if (phoneRoot != null && image.rectTransform != phoneRoot && image.transform.parent == phoneRoot)
            {
                image.transform.SetAsFirstSibling();
            }

            image.raycastTarget = false;
        }

        private ChatMessageData[] GetMessages()
        {
            // The incoming author name comes from the flow; outgoing messages use a fixed label.
            string gardatixName = Flow != null ? Flow.GetLovedPersonName() : "Лиза";

            // Any variant other than First gets the five-message script; First gets six.
            if (variant != PhoneSwipeVariant.First)
            {
                return new ChatMessageData[]
                {
                    new ChatMessageData(gardatixName, "Ты меня слышишь?", true),
                    new ChatMessageData(gardatixName, "Не исчезай.", true),
                    new ChatMessageData("Я", "Я не исчезну.", false),
                    new ChatMessageData(gardatixName, "Обещаешь?", true),
                    new ChatMessageData("Я", "Обещаю.", false)
                };
            }

            return new ChatMessageData[]
            {
                new ChatMessageData(gardatixName, "Ты дома?", true),
                new ChatMessageData("Я", "Почти.", false),
                new ChatMessageData(gardatixName, "Я жду тебя.", true),
                new ChatMessageData("Я", "Прости.", false),
                new ChatMessageData(gardatixName, "Купи хлеб.", true),
                new ChatMessageData("Я", "Хорошо.", false)
            };
        }

        private ChatBubbleView CreateBubble(ChatMessageData message, int index, float y, RectTransform parent)
        {
            string speaker = message.isIncoming ? "Incoming" : "Outgoing";
            // The name ends in _Incoming or _Outgoing. FitMessageStackToViewport reads that suffix
            // back to choose alignment, so it must keep this form.
            GameObject bubbleObject = UiFactory.CreateUIObject("Message_" + (index + 1).ToString("00") + "_" + speaker, parent);
            _runtimeMessageObjects.Add(bubbleObject);
            RectTransform rt = bubbleObject.GetComponent<RectTransform>();
            ApplyMessageRect(rt, message.isIncoming, y);

            // A nearly invisible image on the root is the hit area. Only incoming bubbles catch
            // raycasts, so outgoing ones cannot be dragged.
            Image bubbleImage = bubbleObject.AddComponent<Image>();
            bubbleImage.color = new Color(0f, 0f, 0f, 0.001f);
            bubbleImage.raycastTarget = message.isIncoming;

            // Visible art sits in a stretched child with raycasts off, so clicks land on the root
            // hit area.
            Image bubbleArt = UiFactory.CreateSpriteSlotImage(
                "BubbleImage",
                bubbleObject.transform,
                null,
                Color.white,
                false);
            UiFactory.Stretch(bubbleArt.gameObject, 0f, 0f, 0f, 0f);
            ApplyBubbleFromTemplateOrFlow(bubbleArt, message.isIncoming);
            bubbleArt.raycastTarget = false;

            Text messageText = UiFactory.CreateText(
                "MessageText",
                bubbleObject.transform,
                message.text,
                messageFontSize,
                message.isIncoming ? TextAnchor.UpperLeft : TextAnchor.UpperRight,
                messageTextColor);

            if (messageFont != null)
            {
                messageText.font = messageFont;
            }

            messageText.raycastTarget = false;

            string time = GetMessageTime(index);

            Text timeText = UiFactory.CreateText(
                "TimeText",
                bubbleObject.transform,
                time,
                metadataFontSize,
                TextAnchor.MiddleRight,
                metadataTextColor);

            if (metadataFont != null)
            {
                timeText.font = metadataFont;
            }

            timeText.raycastTarget = false;

            // Outgoing bubbles get checkmarks here. Incoming ones get them in the second block
            // below, and both are recoloured afterwards.
            Text checkmarks = null;

            if (!message.isIncoming)
            {
                checkmarks = UiFactory.CreateText(
                    "CheckmarksText",
                    bubbleObject.transform,
                    "✓✓",
                    metadataFontSize,
                    TextAnchor.MiddleRight,
                    metadataTextColor);

                if (metadataFont != null)
                {
                    checkmarks.font = metadataFont;
                }

                checkmarks.raycastTarget = false;
            }

            // Incoming bubbles use their own metadata colour for both the time and the checkmarks.
            Color metadataActiveColor = message.isIncoming ? incomingMetadataTextColor : metadataTextColor;
            timeText.color = metadataActiveColor;

            if (checkmarks == null)
            {
                checkmarks = UiFactory.CreateText(
                    "CheckmarksText",
                    bubbleObject.transform,
                    "✓✓",
                    metadataFontSize,
                    TextAnchor.MiddleRight,
                    metadataActiveColor);

                if (metadataFont != null)
                {
                    checkmarks.font = metadataFont;
                }

                checkmarks.raycastTarget = false;
            }

            checkmarks.text = "✓✓";
            checkmarks.color = metadataActiveColor;

            // Layout runs after all children exist, because it sizes the root from the message
            // text's wrapped height.
            ApplyBubbleLayout(
                bubbleObject.GetComponent<RectTransform>(),
                messageText,
                timeText,
                checkmarks,
                message.isIncoming,
                y);

            ChatBubbleView view = bubbleObject.AddComponent<ChatBubbleView>();
            view.flow = Flow;
            // Only incoming bubbles can be deleted, and each deletion reports back to
            // OnGardatixDeleted.
            view.canDelete = message.isIncoming;
            view.deleteDistance = swipeDeleteDistance;
            view.onDeleted = OnGardatixDeleted;
            // Called again in FitMessageStackToViewport once the bubble has been moved.
            view.CacheStartPosition();

            return view;
        }

        /// <summary>
        /// Incoming bubbles hang from the top-left corner and outgoing ones from the top-right. y
        /// counts down from the top, hence the negated value. Side padding points inward from each
        /// edge, and the sample's x offset is added in both cases.
        /// </summary>
        private void ApplyMessageRect(RectTransform rt, bool isIncoming, float y)
        {
            if (isIncoming)
            {
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(messagesSidePadding + GetBubbleX(isIncoming), -y);
                return;
            }

            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(-messagesSidePadding + GetBubbleX(isIncoming), -y);
        }

        /// <summary>
        /// The offset comes only from a sample that is itself active. ApplyManualLayout deactivates
        /// both samples, so after it this returns 0.
        /// </summary>
        private float GetBubbleX(bool isIncoming)
        {
            Image sample = isIncoming ? incomingBubbleSampleImage : outgoingBubbleSampleImage;
            if (sample == null)
            {
                return 0f;
            }

            if (!sample.gameObject.activeSelf)
            {
                return 0f;
            }

            return sample.rectTransform.anchoredPosition.x;
        }

        private void ApplyBubbleLayout(
            RectTransform root,
            Text messageText,
            Text timeText,
            Text checkmarksText,
            bool isIncoming,
            float y)
        {
            if (root == null || messageText == null || timeText == null)
            {
                return;
            }

            float sidePadding = Mathf.Max(0f, messageTextSidePadding);
            float topPadding = Mathf.Max(0f, messageTextTopPadding);
            float bottomPadding = Mathf.Max(0f, messageTextBottomPadding);
            float metadataBottom = Mathf.Max(0f, messageMetadataBottomPadding);
            // Width comes from the sample image, or else runtimeBubbleSize.x. maxBubbleWidth is
            // used only when that result is 1 or less.
            float templateWidth = GetTemplateWidth(isIncoming);
            float fixedBubbleWidth = templateWidth > 1f ? templateWidth : maxBubbleWidth;

            // Text must wrap instead of expanding the phone horizontally.
            messageText.horizontalOverflow = HorizontalWrapMode.Wrap;
            messageText.verticalOverflow = VerticalWrapMode.Overflow;
            messageText.resizeTextForBestFit = false;

            float bubbleWidth = fixedBubbleWidth;
            // Text column is the bubble width minus both side paddings, at least 40. A width of
            // 248 with padding 18 gives 212.
            float textWidth = Mathf.Max(40f, bubbleWidth - (sidePadding * 2f));

            RectTransform msgRect = messageText.rectTransform;
            msgRect.anchorMin = isIncoming ? new Vector2(0f, 1f) : new Vector2(1f, 1f);
            msgRect.anchorMax = isIncoming ? new Vector2(0f, 1f) : new Vector2(1f, 1f);
            msgRect.pivot = isIncoming ? new Vector2(0f, 1f) : new Vector2(1f, 1f);
            msgRect.anchoredPosition = isIncoming ? new Vector2(sidePadding, -topPadding) : new Vector2(-sidePadding, -topPadding);
            msgRect.sizeDelta = new Vector2(textWidth, 32f);

            // Forces layout so preferredHeight reflects the text wrapped at this width before the
            // bubble height is derived.
            LayoutRebuilder.ForceRebuildLayoutImmediate(msgRect);

            float textHeight = Mathf.Max(20f, messageText.preferredHeight);
            // Height grows with the text but never drops below the sample height. Text 22 high
            // with paddings 12 and 28 needs 62, so a 72-high template wins; text 60 high gives
            // 100.
            float bubbleHeight = Mathf.Max(GetTemplateHeight(isIncoming), textHeight + topPadding + bottomPadding);

            root.sizeDelta = new Vector2(bubbleWidth, bubbleHeight);
            // Re-applied after the resize; anchors and pivot keep the bubble at the same corner.
            ApplyMessageRect(root, isIncoming, y);

            msgRect.sizeDelta = new Vector2(textWidth, textHeight + 2f);
            msgRect.anchoredPosition = isIncoming ? new Vector2(sidePadding, -topPadding) : new Vector2(-sidePadding, -topPadding);

            RectTransform timeRect = timeText.rectTransform;
            timeRect.anchorMin = new Vector2(1f, 0f);
            timeRect.anchorMax = new Vector2(1f, 0f);
            timeRect.pivot = new Vector2(1f, 0f);
            // Time and checkmarks sit along the bottom-right edge. The checkmarks span from 34 to
            // 8 units in from the right, and the time ends where they begin.
            timeRect.anchoredPosition = new Vector2(-34f, metadataBottom);
            timeRect.sizeDelta = new Vector2(46f, 16f);

            if (checkmarksText != null)
            {
                RectTransform checkRect = checkmarksText.rectTransform;
                checkRect.anchorMin = new Vector2(1f, 0f);
                checkRect.anchorMax = new Vector2(1f, 0f);
                checkRect.pivot = new Vector2(1f, 0f);
                checkRect.anchoredPosition = new Vector2(-8f, metadataBottom);
                checkRect.sizeDelta = new Vector2(26f, 16f);
            }
        }

        /// <summary>
        /// Shrinks bubble heights when the stack is taller than the space below messagesTopPadding,
        /// then restacks with spacing reduced to fit. With 450 available and padding 18, the area
        /// is 432: six 80-high bubbles total 480, so each scales by 0.9 to 72 and spacing becomes
        /// 0. Five 72-high bubbles total 360, giving spacing min(22, 72/4) = 18.
        /// </summary>
        private void FitMessageStackToViewport(RectTransform contentRoot)
        {
            if (contentRoot == null || _runtimeMessageObjects.Count == 0)
            {
                return;
            }

            // Layout must be current before rect heights are read. A root with no height falls
            // back to the viewport's, and if neither has height nothing changes.
            Canvas.ForceUpdateCanvases();

            float availableHeight = contentRoot.rect.height;
            if (availableHeight <= 1f && messagesViewport != null)
            {
                availableHeight = messagesViewport.rect.height;
            }

            if (availableHeight <= 1f)
            {
                return;
            }

            int messageCount = _runtimeMessageObjects.Count;
            float topPadding = Mathf.Max(0f, messagesTopPadding);
            float availableBubbleArea = Mathf.Max(1f, availableHeight - topPadding);
            float totalBubbleHeight = GetTotalBubbleHeight();

            if (totalBubbleHeight > availableBubbleArea)
            {
                float fitScale = availableBubbleArea / totalBubbleHeight;

                for (int i = 0; i < messageCount; i++)
                {
                    RectTransform rt = _runtimeMessageObjects[i] != null
                        ? _runtimeMessageObjects[i].GetComponent<RectTransform>()
                        : null;

                    if (rt == null)
                    {
                        continue;
                    }

                    // Scaled heights stay at least 44, so the total can still exceed the area.
                    // Spacing then clamps to 0.
                    rt.sizeDelta = new Vector2(rt.sizeDelta.x, Mathf.Max(44f, rt.sizeDelta.y * fitScale));
                }

                totalBubbleHeight = GetTotalBubbleHeight();
            }

            float spacing = messageCount > 1
                ? Mathf.Max(0f, Mathf.Min(messageSpacing, (availableBubbleArea - totalBubbleHeight) / (messageCount - 1)))
                : 0f;

            float currentY = Mathf.Max(0f, messagesTopPadding);

            for (int i = 0; i < messageCount; i++)
            {
                GameObject messageObject = _runtimeMessageObjects[i];
                if (messageObject == null)
                {
                    continue;
                }

                RectTransform rt = messageObject.GetComponent<RectTransform>();
                if (rt == null)
                {
                    continue;
                }

                // Alignment is recovered from the object name that CreateBubble set.
                bool isIncoming = messageObject.name.EndsWith("_Incoming", StringComparison.Ordinal);
                ApplyMessageRect(rt, isIncoming, currentY);
                // Re-caching after the move keeps the bubble's start position in step with its new
                // place. Every bubble here received a ChatBubbleView in CreateBubble.
                messageObject.GetComponent<ChatBubbleView>().CacheStartPosition();
                currentY += rt.sizeDelta.y + spacing;
            }
        }

        private float GetTotalBubbleHeight()
        {
            float total = 0f;

            for (int i = 0; i < _runtimeMessageObjects.Count; i++)
            {
                RectTransform rt = _runtimeMessageObjects[i] != null
                    ? _runtimeMessageObjects[i].GetComponent<RectTransform>()
                    : null;

                if (rt != null)
                {
                    total += rt.sizeDelta.y;
                }
            }

            return total;
        }

        private float GetTemplateWidth(bool isIncoming)
        {
            Image template = isIncoming ? incomingBubbleSampleImage : outgoingBubbleSampleImage;

            if (template == null || template.rectTransform.sizeDelta.x <= 1f)
            {
                return runtimeBubbleSize.x;
            }

            return template.rectTransform.sizeDelta.x;
        }

        private float GetTemplateHeight(bool isIncoming)
        {
            Image template = isIncoming ? incomingBubbleSampleImage : outgoingBubbleSampleImage;

            if (template == null || template.rectTransform.sizeDelta.y <= 1f)
            {
                return runtimeBubbleSize.y;
            }

            return template.rectTransform.sizeDelta.y;
        }

        private string GetMessageTime(int index)
        {
            string[] gardatix1Times = { "19:12", "19:13", "19:14", "19:14", "19:17", "19:17" };
            string[] gardatix2Times = { "19:20", "19:20", "19:21", "19:21", "19:22", "19:22" };

            // Timestamps are looked up by message index in the variant's table, with a fixed value
            // for indices outside it.
            string[] times = variant == PhoneSwipeVariant.First ? gardatix1Times : gardatix2Times;

            if (index < 0 || index >= times.Length)
            {
                return "19:20";
            }

            return times[index];
        }

        /// <summary>
        /// A sample image, even an inactive one, supplies the bubble art directly. The flow's
        /// sprites or fallback colours are used only when there is no sample.
        /// </summary>
        private void ApplyBubbleFromTemplateOrFlow(Image target, bool isIncoming)
        {
            Image template = isIncoming ? incomingBubbleSampleImage : outgoingBubbleSampleImage;

            if (template != null)
            {
                CopyTemplateVisuals(template, target);
                return;
            }

            ApplyBubbleImage(
                target,
                Flow != null
                    ? (isIncoming ? Flow.phoneIncomingBubbleSprite : Flow.phoneOutgoingBubbleSprite)
                    : null,
                isIncoming ? new Color(0.18f, 0.11f, 0.12f) : new Color(0.08f, 0.085f, 0.09f));
        }

        private static void CopyTemplateVisuals(Image source, Image target)
        {
            if (source == null || target == null)
            {
                return;
            }

            target.sprite = source.sprite;
            target.type = source.type;
            target.color = source.color;
            target.material = source.material;
            target.preserveAspect = source.preserveAspect;
        }

        private static void ApplyBubbleImage(Image image, Sprite sprite, Color fallbackColor)
        {
            if (image == null)
            {
                return;
            }

            UiFactory.ApplySprite(image, sprite, fallbackColor, false);
            // Sprites with nine-slice borders are drawn sliced so their corners keep shape when
            // the bubble is resized; all others are drawn simple.
            image.type = sprite != null && sprite.border.sqrMagnitude > 0f
                ? Image.Type.Sliced
                : Image.Type.Simple;
            image.raycastTarget = false;
        }

        private void OnGardatixDeleted(ChatBubbleView bubble)
        {
            // Remove does nothing for a bubble not in the list, so only deleting the last
            // remaining incoming bubble starts Collapse.
            _gardatixBubbles.Remove(bubble);

            if (_gardatixBubbles.Count == 0)
            {
                StartCoroutine(Collapse());
            }
        }

        /// <summary>
        /// Waits 0.7 s, plays the variant's closing line, then fades in the Next button. The game
        /// ends on the button's click, not here.
        /// </summary>
        private IEnumerator Collapse()
        {
            yield return new WaitForSeconds(0.7f);

            if (variant == PhoneSwipeVariant.First)
            {
                yield return Flow.Say("phone1_end", 1f);
            }
            else
            {
                yield return Flow.Say("phone2_end", 1f);
            }

            yield return ShowNextButtonRoutine();
        }

        private void CreateRuntimeNextButton(Transform parent)
        {
            // Does nothing when a button already exists, so a scene button or an earlier runtime
            // one is kept.
            if (nextButton != null || parent == null)
            {
                return;
            }

            nextButton = UiFactory.CreateButton(
                "NextButton",
                parent,
                "",
                new Vector2(80f, 50f),
                new Color(0f, 0f, 0f, 0f),
                new Color(0.84f, 0.74f, 0.58f, 0.92f)
            );

            // Anchored 82% across and 10% up the parent, at 80 by 50.
            UiFactory.SetAnchored(
                nextButton.GetComponent<RectTransform>(),
                new Vector2(0.82f, 0.10f),
                new Vector2(0.82f, 0.10f),
                Vector2.zero,
                new Vector2(80f, 50f)
            );

            PrepareNextButtonAppearance();
        }

        private void PrepareNextButtonAppearance()
        {
            if (nextButton == null)
            {
                return;
            }

            RectTransform rt = nextButton.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(80f, 50f);
            nextButton.transition = Selectable.Transition.None;

            // Prefers the flow's dedicated next-button sprite, then its generic button sprite.
            // With the dedicated sprite the label is left empty; otherwise it shows the fallback
            // caption.
            Sprite buttonArt = Flow != null && Flow.textNextButtonSprite != null
                ? Flow.textNextButtonSprite
                : Flow != null ? Flow.buttonSprite : null;
            bool usingTextButtonArt = Flow != null && Flow.textNextButtonSprite != null;

            if (Flow != null && buttonArt != null)
            {
                Flow.ApplyButtonArt(nextButton, buttonArt);
            }

            Image image = nextButton.GetComponent<Image>();
            // With no art at all, the button image becomes fully transparent and only its label
            // remains visible.
            if (image != null && buttonArt == null)
            {
                image.color = new Color(0f, 0f, 0f, 0f);
            }

            Text text = nextButton.GetComponentInChildren<Text>();
            if (text != null)
            {
                text.text = usingTextButtonArt ? string.Empty : "Далее  →";
                text.color = new Color(0.84f, 0.74f, 0.58f, 0.92f);
                text.raycastTarget = false;
            }

            // Listeners are cleared first because this runs on every reset and layout, which would
            // otherwise stack duplicate click handlers.
            nextButton.onClick.RemoveAllListeners();
            nextButton.onClick.AddListener(delegate
            {
                StartCoroutine(FinishAfterNext());
            });
        }

        /// <summary>
        /// Fades in over nextButtonFadeDuration, at least 0.02 s. The CanvasGroup refuses clicks
        /// until alpha reaches 1, so the button cannot be pressed mid-fade.
        /// </summary>
        private IEnumerator ShowNextButtonRoutine()
        {
            if (nextButton == null)
            {
                yield break;
            }

            nextButton.gameObject.SetActive(true);
            _nextButtonGroup = nextButton.GetComponent<CanvasGroup>();
            if (_nextButtonGroup == null)
            {
                _nextButtonGroup = nextButton.gameObject.AddComponent<CanvasGroup>();
            }

            _nextButtonGroup.alpha = 0f;
            _nextButtonGroup.interactable = false;
            _nextButtonGroup.blocksRaycasts = false;

            float duration = Mathf.Max(0.02f, nextButtonFadeDuration);
            float time = 0f;

            while (time < duration)
            {
                _nextButtonGroup.alpha = Mathf.Clamp01(time / duration);
                yield return null;
                time += Time.deltaTime;
            }

            _nextButtonGroup.alpha = 1f;
            _nextButtonGroup.interactable = true;
            _nextButtonGroup.blocksRaycasts = true;
        }

        /// <summary>
        /// Hides and resets the button, re-enabling the Button.interactable that FinishAfterNext
        /// turned off. It leaves a transparent, non-blocking CanvasGroup ready for the next fade.
        /// </summary>
        private void HideNextButtonImmediate()
        {
            if (nextButton == null)
            {
                return;
            }

            PrepareNextButtonAppearance();
            nextButton.gameObject.SetActive(false);
            nextButton.interactable = true;
            _nextButtonGroup = nextButton.GetComponent<CanvasGroup>();
            if (_nextButtonGroup == null)
            {
                _nextButtonGroup = nextButton.gameObject.AddComponent<CanvasGroup>();
            }

            _nextButtonGroup.alpha = 0f;
            _nextButtonGroup.interactable = false;
            _nextButtonGroup.blocksRaycasts = false;
        }

        /// <summary>
        /// The flag and the disabled button stop double clicks. After the click sound, a short wait
        /// runs before Complete.
        /// </summary>
        private IEnumerator FinishAfterNext()
        {
            if (_completionStarted)
            {
                yield break;
            }

            _completionStarted = true;

            if (nextButton != null)
            {
                nextButton.interactable = false;
            }

            Flow.PlaySfx(GardatixSfx.ButtonClick, 0.35f);
            yield return new WaitForSeconds(0.12f);
            Complete();
        }

        private void ClearRuntimeMessages()
        {
            // Walks backwards and deactivates each object before Destroy, because Destroy takes
            // effect at frame end; this makes old bubbles vanish at once.
            for (int i = _runtimeMessageObjects.Count - 1; i >= 0; i--)
            {
                if (_runtimeMessageObjects[i] != null)
                {
                    _runtimeMessageObjects[i].SetActive(false);
                    Destroy(_runtimeMessageObjects[i]);
                }
            }

            _runtimeMessageObjects.Clear();
        }
    }
}
