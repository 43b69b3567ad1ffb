/*
 * Runs a whole game session on one Unity UI canvas: a main menu, a name prompt, a settings panel
 * and an exit confirmation, then a fixed sequence of nine minigames, a scripted ending and an end
 * menu. BeginGame starts a single coroutine, GameRoutine, which passes each step to RunStep and
 * then shrinks the memory border to that step's entry in _visiblePercents. RunStep builds or
 * reuses the minigame under the host, fades it in, plays any narrator line and waits for the
 * minigame's Completed event. Overlay panels are created at runtime under the canvas and held in
 * nullable fields, so a null field means that panel is closed. The flags _isGameplayRunning and
 * _isTransitioning decide when Escape may open the exit prompt, and the persisted player-entered
 * name is normalized and substituted into text by ApplyLovedName.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace FenraFen
{
    /// <summary>
    /// A MonoBehaviour that owns the game flow. Its inspector fields are scene references, which
    /// Awake and BeginGame fill in by searching the scene when they are left empty, followed by
    /// sprite slots and timing values.
    /// </summary>
    public class GameFlowController : MonoBehaviour
    {
        /// <summary>
        /// Any of these may stay unassigned. ResolveReferences finds or creates them, and every use
        /// below checks the optional views for null.
        /// </summary>
        [Header("Scene References")]
        public Canvas canvas;
        public RectTransform minigameHost;
        public RectTransform safeGameArea;
        public NarratorView narrator;
        public MemoryBorderView border;
        public FadeView fade;
        public SimpleAudioManager audioManager;

        [Header("Global art slots - assign your PNG/Sprite assets here")]
        public Sprite sharedBackgroundSprite;
        /// <summary>
        /// Used in place of sharedBackgroundSprite on the main menu when it is assigned.
        /// </summary>
        public Sprite mainMenuBackgroundSprite;
        /// <summary>
        /// The default sprite that ApplyButtonArt puts on every button built here. If it is left
        /// null, buttons keep the flat colours passed to CreateButton.
        /// </summary>
        public Sprite buttonSprite;

        [Header("Text minigame art slots")]
        public Sprite textBackgroundSprite;
        public Sprite textMemoryBorderSprite;
        public Sprite textHoverOutlineSprite;
        public Sprite textUnderlineSprite;
        public Sprite textDividerStarSprite;
        public Sprite textNextButtonSprite;
        /// <summary>
        /// textSmearSprite, textSmearSprite2 and textSmearSprite3 make up the pool for
        /// GetRandomTextSmearSprite. Any of them may be null.
        /// </summary>
        public Sprite textSmearSprite;
        public Sprite textSmearSprite2;
        public Sprite textSmearSprite3;

        [Header("Other minigame art slots")]
        public Sprite photo1Sprite;
        public Sprite photo2Sprite;
        public Sprite audioPanelSprite;
        public Sprite objectNoteSprite;
        public Sprite memoryLinksBackgroundSprite;
        [Header("Phone art slots")]
        public Sprite phoneFrameSprite;
        public Sprite phoneIncomingBubbleSprite;
        public Sprite phoneOutgoingBubbleSprite;
        [Header("Audio minigame art")]
        public Sprite audioPanelBackgroundSprite;
        public Sprite audioPlayButtonSprite;
        public Sprite audioSegmentSprite;
        public Sprite audioProgressLineSprite;
        public Sprite audioNextButtonSprite;
        [Header("Photo 1 slots")]
        public Sprite photo1HappySprite;
        public Sprite photo1NeutralSprite;
        public Sprite photo1SadSprite;
        public Sprite photo1Piece1Sprite;
        public Sprite photo1Piece2Sprite;
        public Sprite photo1Piece3Sprite;
        public Sprite photo1Piece4Sprite;
        public Sprite photo1Piece5Sprite;

        [Header("Photo 2 / Object erase overlay slots")]
        public Sprite photo2BaseSprite;
        public Sprite photo2ShadowOverlaySprite;
        public Sprite objectBaseSprite;
        public Sprite objectTraceOverlaySprite;
        public Sprite objectTraceOverlaySprite2;
        public Sprite objectTraceOverlaySprite3;

        [Header("Flow")]
        public bool showMenuOnStart = true;
        /// <summary>
        /// Near-black colour passed to the menu background image together with the menu sprite.
        /// </summary>
        public Color backgroundColor = new Color(0.015f, 0.014f, 0.018f, 1f);

        [Header("Personalized name")]
        [SerializeField] private string defaultLovedPersonName = "Лиза";

        [Header("Phone layout")]
        public Vector2 phoneRootSize = new Vector2(390f, 640f);
        public Vector2 phoneMessagesViewportOffsetMin = new Vector2(35f, 95f);
        public Vector2 phoneMessagesViewportOffsetMax = new Vector2(-35f, -95f);

        [Header("Safe game area")]
        public Vector4 safeAreaPadding = new Vector4(170f, 110f, 170f, 110f);
        public float safeAreaTransitionDuration = 0.5f;

        [Header("Four border closing")]
        [SerializeField] private float borderStepDuration = 0.75f;
        /// <summary>
        /// Seconds the border takes to collapse from the last step's value to 0 at the start of the
        /// ending.
        /// </summary>
        [SerializeField] private float finalBorderCollapseDuration = 1.35f;
        /// <summary>
        /// Extra pause after the final narrator line and before the window sound.
        /// </summary>
        [SerializeField] private float finalAfterFinalLineWait = 3f;
        /// <summary>
        /// Pause after the window-jump sound and before the end menu appears. Negative values are
        /// treated as 0.
        /// </summary>
        [SerializeField] private float finalAfterWindowJumpWait = 5f;

        /// <summary>
        /// The order in which GameRoutine plays the steps. Index i pairs with _visiblePercents[i],
        /// so both arrays must keep the same length (nine each).
        /// </summary>
        private readonly GameStepKind[] _steps =
        {
            GameStepKind.Text1,
            GameStepKind.Photo1,
            GameStepKind.Phone1,
            GameStepKind.Audio,
            GameStepKind.Text2,
            GameStepKind.Object,
            GameStepKind.Photo2,
            GameStepKind.Phone2,
            GameStepKind.Links
        };

        /// <summary>
        /// The border's visible fraction after each step, falling step by step. After Text1 it
        /// animates to 0.92 and after Links to 0.35, and then FinalRoutine takes it to 0.
        /// </summary>
        private readonly float[] _visiblePercents = { 0.92f, 0.88f, 0.84f, 0.8f, 0.74f, 0.68f, 0.6f, 0.5f, 0.35f };

        /// <summary>
        /// The minigame of the running step, set by CreateMinigame. ShowMainMenu resets it to null.
        /// </summary>
        private MemoryMiniGameBase _current;
        /// <summary>
        /// Set by the Completed handler that RunStep attaches and cleared before each step starts.
        /// RunStep polls it every frame.
        /// </summary>
        private bool _currentCompleted;
        private GameObject _menu;
        private GameObject _settingsPanel;
        private GameObject _exitConfirmPanel;
        private GameObject _namePromptPanel;
        private GameObject _endPanel;
        /// <summary>
        /// The running GameRoutine, kept so BeginGame can stop a previous run before starting a new
        /// one.
        /// </summary>
        private Coroutine _gameRoutine;
        /// <summary>
        /// True from BeginGame until the end menu appears or the player returns to the menu. Escape
        /// can open the exit prompt only while this is true.
        /// </summary>
        private bool _isGameplayRunning;
        /// <summary>
        /// True during fades, border animations and the pause after a step. It blocks the Escape
        /// exit prompt so a session cannot be left in the middle of a transition.
        /// </summary>
        private bool _isTransitioning;
        /// <summary>
        /// Shared alpha value that outside callers set and read through the two accessors below. It
        /// is reset to 0 whenever the menu opens or a new run begins.
        /// </summary>
        private float _photoMemoryFilterAlpha;
        /// <summary>
        /// Held in the normalized form. Awake replaces it with the persisted value.
        /// </summary>
        private string _lovedPersonName = "Лиза";

        /// <summary>
        /// PlayerPrefs key for the narrator text mode, stored as 1 (on) or 0 (off).
        /// </summary>
        private const string NarratorTextModePref = "Gardatix.NarratorTextMode";
        /// <summary>
        /// PlayerPrefs key for the normalized name string.
        /// </summary>
        private const string LovedPersonNamePref = "Gardatix.LovedPersonName";

        /// <summary>
        /// Finds references and loads the stored name before any Start runs, so the menu title and
        /// prompt already show the saved name.
        /// </summary>
        private void Awake()
        {
            ResolveReferences();
            LoadLovedPersonName();

            if (narrator != null)
            {
                // A missing pref counts as 1, so text mode is on until the player turns it off.
                narrator.SetTextMode(PlayerPrefs.GetInt(NarratorTextModePref, 1) != 0);
            }
        }

        /// <summary>
        /// Resets the fade to transparent and the border to fully visible, then either shows the
        /// menu or starts play straight away.
        /// </summary>
        private void Start()
        {
            if (fade != null)
            {
                fade.SetAlpha(0f);
            }

            if (border != null)
            {
                border.SetVisible(1f);
            }

            if (showMenuOnStart)
            {
                ShowMainMenu();
            }
            else
            {
                BeginGame();
            }
        }

        /// <summary>
        /// Each frame, only a fresh Escape press has any effect.
        /// </summary>
        private void Update()
        {
            if (!WasEscapePressed())
            {
                return;
            }

            HandleEscapePressed();
        }

        /// <summary>
        /// Reads the keyboard through the Input System package. When no keyboard is present,
        /// current is null and the method returns false.
        /// </summary>
        private static bool WasEscapePressed()
        {
            return UnityEngine.InputSystem.Keyboard.current != null &&
                   UnityEngine.InputSystem.Keyboard.current.escapeKey.wasPressedThisFrame;
        }

        /// <summary>
        /// Escape works in a fixed order. An open settings panel closes first, then an open name
        /// prompt, and only after that can it toggle the exit prompt, and only during play outside
        /// transitions. Only one action happens per press.
        /// </summary>
        private void HandleEscapePressed()
        {
            if (_settingsPanel != null)
            {
                CloseSettingsPanel();
                return;
            }

            if (_namePromptPanel != null)
            {
                CloseNamePromptPanel();
                return;
            }

            if (_isGameplayRunning && !_isTransitioning)
            {
                ToggleExitConfirmPanel();
            }
        }

        /// <summary>
        /// The canvas must be resolved first, because EnsureSafeGameArea needs it in order to find
        /// or build the safe area and the minigame host.
        /// </summary>
        private void ResolveReferences()
        {
            if (canvas == null)
            {
                canvas = FindFirstObjectByType<Canvas>();
            }

            // Also lays out the safe area again and reparents the host, so the host is in place
            // before any menu or step is built under it.
            EnsureSafeGameArea();

            if (narrator == null)
            {
                narrator = FindFirstObjectByType<NarratorView>();
            }

            if (border == null)
            {
                border = FindFirstObjectByType<MemoryBorderView>();
            }

            if (fade == null)
            {
                fade = FindFirstObjectByType<FadeView>();
            }

            if (audioManager == null)
            {
                audioManager = FindFirstObjectByType<SimpleAudioManager>();
            }
        }

        /// <summary>
        /// Resets the flow state, removes every overlay and all host content, restores the fade,
        /// border and scale, then builds the menu under minigameHost. It does not stop running
        /// coroutines, so callers that leave a session call StopAllCoroutines first.
        /// </summary>
        public void ShowMainMenu()
        {
            _isGameplayRunning = false;
            _isTransitioning = false;
            // Clearing _current lets nothing from the old session still count as the active
            // minigame.
            _current = null;
            _currentCompleted = false;
            _photoMemoryFilterAlpha = 0f;

            CloseSettingsPanel();
            CloseExitConfirmPanel();
            CloseNamePromptPanel();
            ClearEndPanel();
            // Prepared minigames under the host are only hidden here, so they can be used again by
            // the next run.
            ClearHost();

            if (fade != null)
            {
                fade.SetAlpha(0f);
            }

            if (border != null)
            {
                border.SetVisible(1f);
            }

            // Goes through EnsureSafeGameArea, which also recreates the host if it was missing.
            SetSafeAreaScale(1f);

            if (audioManager != null)
            {
                audioManager.PlayAmbient();
            }

            // The menu goes under the host and not straight under the canvas, so ClearHost inside
            // GameRoutine removes it even though BeginGame already destroys it through _menu.
            _menu = UiFactory.CreateUIObject("MainMenu", minigameHost);
            UiFactory.Stretch(_menu, 0f, 0f, 0f, 0f);

            // Falls back to the shared background when no menu-specific sprite is assigned.
            Sprite activeMenuBg = mainMenuBackgroundSprite != null ? mainMenuBackgroundSprite : sharedBackgroundSprite;
            Image bg = UiFactory.CreateSpriteSlotImage(
                "MenuBackground",
                _menu.transform,
                activeMenuBg,
                backgroundColor,
                false
            );
            UiFactory.Stretch(bg.gameObject, 0f, 0f, 0f, 0f);

            Text title = UiFactory.CreateText(
                "Title",
                _menu.transform,
                GetMainMenuTitle(),
                48,
                TextAnchor.MiddleCenter,
                new Color(0.9f, 0.9f, 0.86f, 1f)
            );
            UiFactory.SetAnchored(
                title.rectTransform,
                new Vector2(0.1f, 0.58f),
                new Vector2(0.9f, 0.82f)
            );

            Button start = UiFactory.CreateButton(
                "StartButton",
                _menu.transform,
                "Начать играть",
                new Vector2(300f, 64f),
                new Color(0.12f, 0.12f, 0.13f),
                Color.white
            );
            ApplyButtonArt(start);

            UiFactory.SetAnchored(
                start.GetComponent<RectTransform>(),
                new Vector2(0.5f, 0.40f),
                new Vector2(0.5f, 0.40f),
                Vector2.zero,
                new Vector2(300f, 64f)
            );

            // Start does not begin play directly. It opens the name prompt, and play begins from
            // its Continue button through ConfirmLovedPersonName.
            start.onClick.AddListener(ShowNamePromptPanel);

            Button settings = UiFactory.CreateButton(
                "SettingsButton",
                _menu.transform,
                "Настройки",
                new Vector2(300f, 58f),
                new Color(0.09f, 0.09f, 0.1f),
                new Color(0.86f, 0.86f, 0.82f)
            );
            ApplyButtonArt(settings);

            UiFactory.SetAnchored(
                settings.GetComponent<RectTransform>(),
                new Vector2(0.5f, 0.30f),
                new Vector2(0.5f, 0.30f),
                Vector2.zero,
                new Vector2(300f, 58f)
            );

            settings.onClick.AddListener(ShowSettingsPanel);

            Button quit = UiFactory.CreateButton(
                "ExitButton",
                _menu.transform,
                "Выход",
                new Vector2(300f, 54f),
                new Color(0.07f, 0.07f, 0.08f),
                new Color(0.8f, 0.8f, 0.78f)
            );
            ApplyButtonArt(quit);

            UiFactory.SetAnchored(
                quit.GetComponent<RectTransform>(),
                new Vector2(0.5f, 0.21f),
                new Vector2(0.5f, 0.21f),
                Vector2.zero,
                new Vector2(300f, 54f)
            );

            quit.onClick.AddListener(QuitGame);
        }

        /// <summary>
        /// The single entry point for a new run, reached from Start, the name prompt and the end
        /// menu's replay button. It resolves references again in case scene objects changed since
        /// Awake.
        /// </summary>
        public void BeginGame()
        {
            ResolveReferences();
            _photoMemoryFilterAlpha = 0f;

            // Stops a previous run so two GameRoutines never drive the same host and fade
            // together.
            if (_gameRoutine != null)
            {
                StopCoroutine(_gameRoutine);
                _gameRoutine = null;
            }

            CloseSettingsPanel();
            CloseExitConfirmPanel();
            CloseNamePromptPanel();
            ClearEndPanel();

            if (_menu != null)
            {
                Destroy(_menu);
                _menu = null;
            }

            // Set before the coroutine starts, so Escape handling treats the session as live from
            // its first frame. Escape still cannot open the prompt until the opening fades end,
            // because of _isTransitioning.
            _isGameplayRunning = true;
            _gameRoutine = StartCoroutine(GameRoutine());
        }

        /// <summary>
        /// The session timeline. It fades to black, resets the border and scale, fades in for the
        /// intro line, fades to black again, and then runs each step. Every step begins from black
        /// and is revealed by RunStep's own fade-in.
        /// </summary>
        private IEnumerator GameRoutine()
        {
            ClearHost();

            // The transition flag brackets each fade, so Escape cannot open the exit prompt while
            // the screen is partly faded.
            _isTransitioning = true;

            // The 0.2-second fade to black hides the reset of the border and scale just below it.
            yield return FadeTo(1f, 0.2f);

            if (border != null)
            {
                border.SetVisible(1f);
            }

            SetSafeAreaScale(1f);

            yield return FadeTo(0f, 0.5f);
            _isTransitioning = false;

            // The intro line plays with the screen visible. The 1.6 seconds is the wait used when
            // the narrator cannot time the line itself.
            yield return Say("intro_start", 1.6f);

            _isTransitioning = true;
            yield return FadeTo(1f, 0.6f);
            _isTransitioning = false;

            // Each pass runs one step to completion and then shrinks the border. For i = 3 (Audio)
            // the border animates to 0.8 over borderStepDuration.
            for (int i = 0; i < _steps.Length; i++)
            {
                yield return RunStep(_steps[i]);

                _isTransitioning = true;
                yield return AnimateBorderTo(_visiblePercents[i], borderStepDuration);

                // Every step except the last fades to black so the next RunStep can fade in from
                // black. The last one skips this because FinalRoutine clears the fade at once.
                if (i < _steps.Length - 1)
                {
                    yield return FadeTo(1f, 0.35f);
                }

                _isTransitioning = false;
            }

            yield return FinalRoutine();
        }

        /// <summary>
        /// Builds the step's minigame, wires its completion flag, fades in, plays any opening line,
        /// starts the minigame and waits until it reports completion. If no minigame could be made,
        /// it logs and ends at once, so GameRoutine moves on to the border animation as if the step
        /// had finished.
        /// </summary>
        private IEnumerator RunStep(GameStepKind kind)
        {
            _isTransitioning = true;
            ClearHost();

            // Clearing the completion flag after creation means that any state left from the
            // previous step cannot end this one early.
            CreateMinigame(kind);
            _currentCompleted = false;

            if (_current == null)
            {
                Debug.LogError("[Gardatix Flow] Could not create minigame for step: " + kind);
                _isTransitioning = false;
                yield break;
            }

            // Subscribes before Begin is called, so a minigame that completes on its first frame
            // is still seen.
            _current.Completed += () => _currentCompleted = true;
            // Setup receives this controller and runs while the screen is still black, so the
            // minigame's UI is built before the fade-in reveals it.
            _current.Setup(this);

            // The flag is cleared only after this 0.45-second fade-in, so Escape can open the exit
            // prompt while the minigame is being played.
            yield return FadeTo(0f, 0.45f);
            _isTransitioning = false;

            // Only the two text steps have an opening narrator line. The other steps start right
            // after the fade.
            if (kind == GameStepKind.Text1)
            {
                yield return Say("text1_start", 1.1f);
            }
            else if (kind == GameStepKind.Text2)
            {
                yield return Say("text2_start", 1.1f);
            }

            _current.Begin();
            // WaitUntil checks the flag every frame. A minigame that never raises Completed keeps
            // the session on this step for good.
            yield return new WaitUntil(() => _currentCompleted);

            // Marked as a transition again right after completion, so the 0.25-second pause and
            // the border animation that follows cannot be interrupted by the exit prompt.
            _isTransitioning = true;
            yield return new WaitForSeconds(0.25f);
        }

        /// <summary>
        /// Prefers a reusable object already placed under the host. Otherwise it makes a new child
        /// stretched over the host and named after the step, adds the matching component and sets
        /// its variant before Setup runs.
        /// </summary>
        private void CreateMinigame(GameStepKind kind)
        {
            // Text1 and Text2 have no prepared object name, so they always take the path below and
            // are built fresh.
            if (TryUsePreparedMinigame(kind))
            {
                return;
            }

            // Children made here have no __Prepared_ prefix, so ClearHost destroys them at the
            // start of the next step.
            GameObject go = UiFactory.CreateUIObject(kind.ToString(), minigameHost);
            UiFactory.Stretch(go, 0f, 0f, 0f, 0f);

            switch (kind)
            {
                case GameStepKind.Text1:
                    _current = go.AddComponent<TextEraseMinigame>();
                    ((TextEraseMinigame)_current).variant = TextEraseVariant.Name;
                    break;

                case GameStepKind.Photo1:
                    _current = go.AddComponent<PhotoTearMinigame>();
                    ((PhotoTearMinigame)_current).variant = PhotoTearVariant.First;
                    break;

                case GameStepKind.Phone1:
                    _current = go.AddComponent<PhoneSwipeMinigame>();
                    ((PhoneSwipeMinigame)_current).variant = PhoneSwipeVariant.First;
                    break;

                case GameStepKind.Audio:
                    _current = go.AddComponent<AudioCutMinigame>();
                    break;

                case GameStepKind.Text2:
                    _current = go.AddComponent<TextEraseMinigame>();
                    ((TextEraseMinigame)_current).variant = TextEraseVariant.Self;
                    break;

                case GameStepKind.Object:
                    _current = go.AddComponent<ObjectEraseMinigame>();
                    break;

                case GameStepKind.Photo2:
                    _current = go.AddComponent<PhotoTearMinigame>();
                    ((PhotoTearMinigame)_current).variant = PhotoTearVariant.Second;
                    break;

                case GameStepKind.Phone2:
                    _current = go.AddComponent<PhoneSwipeMinigame>();
                    ((PhoneSwipeMinigame)_current).variant = PhoneSwipeVariant.Second;
                    break;

                case GameStepKind.Links:
                    _current = go.AddComponent<MemoryLinksMinigame>();
                    break;
            }
        }

        /// <summary>
        /// Looks for a child of the host named for this step, turns it on, moves it to the front
        /// and makes sure it has the right minigame component. It returns false when the kind has
        /// no prepared name or no such child exists, and CreateMinigame then builds one from
        /// scratch.
        /// </summary>
        private bool TryUsePreparedMinigame(GameStepKind kind)
        {
            if (minigameHost == null)
            {
                return false;
            }

            // Stays null for Text1 and Text2, which ends the method below.
            string preparedName = null;

            if (kind == GameStepKind.Photo1)
            {
                preparedName = "__Prepared_Photo1";
            }
            else if (kind == GameStepKind.Photo2)
            {
                preparedName = "__Prepared_Photo2";
            }
            else if (kind == GameStepKind.Object)
            {
                preparedName = "__Prepared_Object";
            }
            else if (kind == GameStepKind.Phone1)
            {
                preparedName = "__Prepared_Phone1";
            }
            else if (kind == GameStepKind.Phone2)
            {
                preparedName = "__Prepared_Phone2";
            }
            else if (kind == GameStepKind.Audio)
            {
                preparedName = "__Prepared_Audio";
            }
            else if (kind == GameStepKind.Links)
            {
                preparedName = "__Prepared_MemoryLinks";
            }

            if (string.IsNullOrEmpty(preparedName))
            {
                return false;
            }

            // Transform.Find with a plain name searches only direct children of the host. An
            // object nested deeper is not found.
            Transform prepared = minigameHost.Find(preparedName);

            if (prepared == null)
            {
                return false;
            }

            GameObject go = prepared.gameObject;
            go.SetActive(true);
            // Making it the last sibling draws it over anything else under the host.
            prepared.SetAsLastSibling();
            UiFactory.Stretch(go, 0f, 0f, 0f, 0f);

            // The component is fetched or added, so a prepared object can hold only layout and
            // still work. The variant is set again each time, so one phone or photo object can be
            // shared by both of its steps.
            if (kind == GameStepKind.Object)
            {
                _current = go.GetComponent<ObjectEraseMinigame>();

                if (_current == null)
                {
                    _current = go.AddComponent<ObjectEraseMinigame>();
                }
            }
            else if (kind == GameStepKind.Audio)
            {
                _current = go.GetComponent<AudioCutMinigame>();

                if (_current == null)
                {
                    _current = go.AddComponent<AudioCutMinigame>();
                }
            }
            else if (kind == GameStepKind.Links)
            {
                _current = go.GetComponent<MemoryLinksMinigame>();

                if (_current == null)
                {
                    _current = go.AddComponent<MemoryLinksMinigame>();
                }
            }
            else if (kind == GameStepKind.Phone1 || kind == GameStepKind.Phone2)
            {
                PhoneSwipeMinigame phoneSwipe = go.GetComponent<PhoneSwipeMinigame>();

                if (phoneSwipe == null)
                {
                    phoneSwipe = go.AddComponent<PhoneSwipeMinigame>();
                }

                phoneSwipe.variant = kind == GameStepKind.Phone1 ? PhoneSwipeVariant.First : PhoneSwipeVariant.Second;
                _current = phoneSwipe;
            }
            else
            {
                // Only Photo1 and Photo2 reach this branch, because every other kind either
                // returned earlier or matched a branch above.
                PhotoTearMinigame photoTear = go.GetComponent<PhotoTearMinigame>();

                if (photoTear == null)
                {
                    photoTear = go.AddComponent<PhotoTearMinigame>();
                }

                photoTear.variant = kind == GameStepKind.Photo1
                    ? PhotoTearVariant.First
                    : PhotoTearVariant.Second;

                _current = photoTear;
            }

            // The same true/false result CreateMinigame relies on to skip its own build.
            return _current != null;
        }

        /// <summary>
        /// The ending runs in order: clear the fade, stop the music, collapse the border, empty the
        /// host, then play the collapse sound, the final line, the window sound and the jump sound
        /// with pauses between them. After that it restores the ambient music and shows the end
        /// menu. Each sound wait uses the clip length reported by the audio manager.
        /// </summary>
        private IEnumerator FinalRoutine()
        {
            // The last step did not fade to black, and this makes sure the collapse that follows
            // is seen.
            if (fade != null)
            {
                fade.SetAlpha(0f);
            }

            // Music stops before the collapse so the ending sounds play over silence until
            // PlayAmbient near the end.
            StopAmbientMusic();

            yield return AnimateBorderTo(0f, finalBorderCollapseDuration);

            // The border has already collapsed to 0 at this point, so the last minigame is removed
            // only after the collapse finishes.
            ClearHost();

            // A length of 0, which is returned when there is no audio manager, skips the wait
            // entirely.
            float screenCollapseLength = PlaySfxAndGetLength(GardatixSfx.ScreenCollapse, 0.9f);

            if (screenCollapseLength > 0f)
            {
                yield return new WaitForSeconds(screenCollapseLength);
            }

            // Moved to the front so the narrator draws over anything else under its parent during
            // the final line.
            if (narrator != null)
            {
                narrator.transform.SetAsLastSibling();
            }

            yield return Say("final_1", 2.2f);

            if (finalAfterFinalLineWait > 0f)
            {
                yield return new WaitForSeconds(finalAfterFinalLineWait);
            }

            float windowLength = PlaySfxAndGetLength(GardatixSfx.Window, 0.9f);

            if (windowLength > 0f)
            {
                yield return new WaitForSeconds(windowLength);
            }

            // Unlike the two sounds before it, this clip's length is not awaited. The fixed
            // finalAfterWindowJumpWait takes its place.
            PlaySfxAndGetLength(GardatixSfx.WindowJump, 1f);

            yield return new WaitForSeconds(Mathf.Max(0f, finalAfterWindowJumpWait));

            if (audioManager != null)
            {
                audioManager.PlayAmbient();
            }

            // Cleared before the end menu appears, so Escape no longer offers the exit prompt
            // there.
            _isGameplayRunning = false;

            // Parented to the canvas when one exists, so ClearHost does not remove it.
            // ClearEndPanel does that instead. Without a canvas it falls back to the host.
            _endPanel = UiFactory.CreateUIObject(
                "EndMenu",
                canvas != null ? canvas.transform : minigameHost
            );
            UiFactory.Stretch(_endPanel, 0f, 0f, 0f, 0f);
            _endPanel.transform.SetAsLastSibling();

            Button replay = UiFactory.CreateButton(
                "PlayAgainButton",
                _endPanel.transform,
                "Ещё раз",
                new Vector2(260f, 58f),
                new Color(0.08f, 0.08f, 0.09f),
                Color.white
            );
            ApplyButtonArt(replay);

            UiFactory.SetAnchored(
                replay.GetComponent<RectTransform>(),
                new Vector2(0.5f, 0.46f),
                new Vector2(0.5f, 0.46f),
                Vector2.zero,
                new Vector2(260f, 58f)
            );

            // Stops every coroutine on this controller, including a narrator line still running
            // inside the ending, before BeginGame starts a fresh run and destroys this panel.
            replay.onClick.AddListener(() =>
            {
                StopAllCoroutines();
                BeginGame();
            });

            Button toMenu = UiFactory.CreateButton(
                "MainMenuButton",
                _endPanel.transform,
                "Главное меню",
                new Vector2(260f, 54f),
                new Color(0.06f, 0.06f, 0.07f),
                new Color(0.8f, 0.8f, 0.78f)
            );
            ApplyButtonArt(toMenu);

            UiFactory.SetAnchored(
                toMenu.GetComponent<RectTransform>(),
                new Vector2(0.5f, 0.36f),
                new Vector2(0.5f, 0.36f),
                Vector2.zero,
                new Vector2(260f, 54f)
            );

            toMenu.onClick.AddListener(() =>
            {
                StopAllCoroutines();
                ShowMainMenu();
            });
        }

        /// <summary>
        /// Rebuilds the settings overlay from scratch each time it opens. Its sliders and toggle
        /// read their starting values from the audio manager and the narrator, so values shown
        /// always match the current state.
        /// </summary>
        private void ShowSettingsPanel()
        {
            // Closes any existing panel first, so repeated opens never stack two copies.
            CloseSettingsPanel();

            if (canvas == null)
            {
                Debug.LogWarning("[Gardatix Flow] Settings panel requires a Canvas.");
                return;
            }

            // Parented to the canvas and moved to the front, so it covers the menu or a running
            // minigame.
            _settingsPanel = UiFactory.CreateUIObject("SettingsPanel", canvas.transform);
            UiFactory.Stretch(_settingsPanel, 0f, 0f, 0f, 0f);
            _settingsPanel.transform.SetAsLastSibling();

            // A full-screen dimmer behind the window.
            Image blocker = UiFactory.CreateImage(
                "Blocker",
                _settingsPanel.transform,
                new Color(0f, 0f, 0f, 0.68f)
            );
            UiFactory.Stretch(blocker.gameObject, 0f, 0f, 0f, 0f);

            GameObject window = UiFactory.CreateUIObject("SettingsWindow", _settingsPanel.transform);
            UiFactory.SetAnchored(
                window.GetComponent<RectTransform>(),
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                new Vector2(540f, 480f)
            );

            Image panel = window.AddComponent<Image>();
            panel.color = new Color(0.06f, 0.06f, 0.07f, 0.96f);

            Text title = UiFactory.CreateText(
                "Title",
                window.transform,
                "Настройки",
                36,
                TextAnchor.MiddleCenter,
                Color.white
            );
            UiFactory.SetAnchored(
                title.rectTransform,
                new Vector2(0.05f, 0.80f),
                new Vector2(0.95f, 0.95f)
            );

            // Master volume goes to the audio manager when there is one, and to
            // AudioListener.volume otherwise, so it works in a scene without a manager.
            CreateVolumeSlider(
                window.transform,
                "Общий звук",
                0.65f,
                audioManager != null ? audioManager.masterVolume : AudioListener.volume,
                val =>
                {
                    if (audioManager != null)
                    {
                        audioManager.SetMasterVolume(val);
                    }
                    else
                    {
                        AudioListener.volume = val;
                    }
                });

            // The SFX and ambient sliders start at 1 and change nothing when there is no audio
            // manager.
            CreateVolumeSlider(
                window.transform,
                "SFX",
                0.47f,
                audioManager != null ? audioManager.sfxVolume : 1f,
                val =>
                {
                    if (audioManager != null)
                    {
                        audioManager.SetSfxVolume(val);
                    }
                });

            CreateVolumeSlider(
                window.transform,
                "Фон/эмбиент",
                0.29f,
                audioManager != null ? audioManager.ambientVolume : 1f,
                val =>
                {
                    if (audioManager != null)
                    {
                        audioManager.SetAmbientVolume(val);
                    }
                });

            // Rows are placed as fractions of the window's height, from top to bottom: 0.65, 0.47
            // and 0.29 for the sliders, 0.19 for the toggle and 0.07 for the close button.
            CreateNarratorModeToggle(window.transform, 0.19f);

            Button close = UiFactory.CreateButton(
                "CloseButton",
                window.transform,
                "Закрыть",
                new Vector2(220f, 54f),
                new Color(0.12f, 0.12f, 0.13f),
                Color.white
            );
            ApplyButtonArt(close);

            UiFactory.SetAnchored(
                close.GetComponent<RectTransform>(),
                new Vector2(0.5f, 0.07f),
                new Vector2(0.5f, 0.07f),
                Vector2.zero,
                new Vector2(220f, 54f)
            );

            close.onClick.AddListener(CloseSettingsPanel);
        }

        /// <summary>
        /// Adds a label and a slider laid out in two bands above y. For y = 0.65 the slider fills
        /// 0.65 to 0.695 of the window's height and the label fills 0.705 to 0.76, leaving a small
        /// gap between them.
        /// </summary>
        private void CreateVolumeSlider(Transform parent, string label, float y, float initialValue, UnityEngine.Events.UnityAction<float> onChanged)
        {
            Text name = UiFactory.CreateText(
                label + "Label",
                parent,
                label,
                22,
                TextAnchor.MiddleLeft,
                new Color(0.86f, 0.86f, 0.82f, 1f)
            );
            UiFactory.SetAnchored(
                name.rectTransform,
                new Vector2(0.12f, y + 0.055f),
                new Vector2(0.88f, y + 0.11f)
            );

            // The initial value is clamped into 0 to 1 to match the slider's range.
            Slider slider = UiFactory.CreateSlider(label + "Slider", parent, Mathf.Clamp01(initialValue));
            UiFactory.SetAnchored(
                slider.GetComponent<RectTransform>(),
                new Vector2(0.12f, y),
                new Vector2(0.88f, y + 0.045f)
            );

            // The listener is attached after the slider is created and given its value, so setting
            // the initial value never calls the handler.
            slider.onValueChanged.AddListener(onChanged);
        }

        /// <summary>
        /// Builds a checkbox from an Image background and a checkmark Image, with a label to its
        /// right. The checkmark sits centred on the box at y + 0.035.
        /// </summary>
        private void CreateNarratorModeToggle(Transform parent, float y)
        {
            Text label = UiFactory.CreateText(
                "NarratorTextModeLabel",
                parent,
                "Текстовый нарратор (без голоса)",
                20,
                TextAnchor.MiddleLeft,
                new Color(0.86f, 0.86f, 0.82f, 1f)
            );
            UiFactory.SetAnchored(
                label.rectTransform,
                new Vector2(0.22f, y),
                new Vector2(0.88f, y + 0.07f)
            );

            GameObject toggleObject = UiFactory.CreateUIObject("NarratorTextModeToggle", parent);
            UiFactory.SetAnchored(
                toggleObject.GetComponent<RectTransform>(),
                new Vector2(0.15f, y + 0.035f),
                new Vector2(0.15f, y + 0.035f),
                Vector2.zero,
                new Vector2(32f, 32f)
            );

            Image background = toggleObject.AddComponent<Image>();
            background.color = new Color(0.16f, 0.16f, 0.18f, 1f);

            Image checkmark = UiFactory.CreateImage(
                "Checkmark",
                toggleObject.transform,
                new Color(0.84f, 0.74f, 0.58f, 1f)
            );
            UiFactory.SetAnchored(
                checkmark.rectTransform,
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                new Vector2(18f, 18f)
            );
            // The checkmark does not catch clicks, so clicks on it reach the Toggle on the
            // background.
            checkmark.raycastTarget = false;

            Toggle toggle = toggleObject.AddComponent<Toggle>();
            toggle.targetGraphic = background;
            toggle.graphic = checkmark;
            // Set before the listener is attached, so the initial value neither calls
            // SetNarratorTextMode nor writes the pref. With no narrator the box starts unchecked.
            toggle.isOn = narrator != null && narrator.TextMode;
            toggle.onValueChanged.AddListener(SetNarratorTextMode);
        }

        /// <summary>
        /// Applies the mode to the narrator and saves it right away, so the choice survives a
        /// restart. Awake reads it back.
        /// </summary>
        private void SetNarratorTextMode(bool enabled)
        {
            if (narrator != null)
            {
                narrator.SetTextMode(enabled);
            }

            PlayerPrefs.SetInt(NarratorTextModePref, enabled ? 1 : 0);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// A null field means no panel is open, which makes repeated calls harmless. Escape and the
        /// Close button both come here.
        /// </summary>
        private void CloseSettingsPanel()
        {
            if (_settingsPanel == null)
            {
                return;
            }

            Destroy(_settingsPanel);
            _settingsPanel = null;
        }

        /// <summary>
        /// Shows a modal that asks for the name, prefilled with the current name. Continue saves
        /// the name and starts play, and Back only closes the modal so the menu underneath is
        /// usable again.
        /// </summary>
        private void ShowNamePromptPanel()
        {
            CloseNamePromptPanel();

            // Without a canvas the prompt cannot be shown, so play starts at once with the stored
            // name.
            if (canvas == null)
            {
                Debug.LogWarning("[Gardatix Flow] Name prompt requires a Canvas.");
                BeginGame();
                return;
            }

            _namePromptPanel = UiFactory.CreateUIObject("NamePromptPanel", canvas.transform);
            UiFactory.Stretch(_namePromptPanel, 0f, 0f, 0f, 0f);
            _namePromptPanel.transform.SetAsLastSibling();

            Image blocker = UiFactory.CreateImage(
                "Blocker",
                _namePromptPanel.transform,
                new Color(0f, 0f, 0f, 0.72f)
            );
            UiFactory.Stretch(blocker.gameObject, 0f, 0f, 0f, 0f);

            GameObject window = UiFactory.CreateUIObject("NamePromptWindow", _namePromptPanel.transform);
            UiFactory.SetAnchored(
                window.GetComponent<RectTransform>(),
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                new Vector2(700f, 360f)
            );

            Image panel = window.AddComponent<Image>();
            panel.color = new Color(0.055f, 0.055f, 0.065f, 0.98f);

            Text title = UiFactory.CreateText(
                "Title",
                window.transform,
                "Введите имя близкой девушки или парня.",
                30,
                TextAnchor.MiddleCenter,
                Color.white
            );
            UiFactory.SetAnchored(
                title.rectTransform,
                new Vector2(0.08f, 0.62f),
                new Vector2(0.92f, 0.9f)
            );

            Text hint = UiFactory.CreateText(
                "Hint",
                window.transform,
                "Можно оставить пусто — тогда останется имя по умолчанию.",
                18,
                TextAnchor.MiddleCenter,
                new Color(0.82f, 0.82f, 0.78f, 0.92f)
            );
            UiFactory.SetAnchored(
                hint.rectTransform,
                new Vector2(0.1f, 0.52f),
                new Vector2(0.9f, 0.62f)
            );

            GameObject inputObject = UiFactory.CreateUIObject("NameInput", window.transform);
            UiFactory.SetAnchored(
                inputObject.GetComponent<RectTransform>(),
                new Vector2(0.1f, 0.34f),
                new Vector2(0.9f, 0.48f)
            );

            Image inputBg = inputObject.AddComponent<Image>();
            inputBg.color = new Color(0.12f, 0.12f, 0.14f, 1f);

            // Shows the current name. The InputField below takes over this Text as its text
            // component.
            Text inputText = UiFactory.CreateText(
                "Text",
                inputObject.transform,
                GetLovedPersonName(),
                28,
                TextAnchor.MiddleLeft,
                new Color(0.92f, 0.9f, 0.86f, 1f)
            );
            RectTransform inputTextRect = inputText.rectTransform;
            inputTextRect.anchorMin = Vector2.zero;
            inputTextRect.anchorMax = Vector2.one;
            inputTextRect.offsetMin = new Vector2(18f, 8f);
            inputTextRect.offsetMax = new Vector2(-18f, -8f);
            inputText.horizontalOverflow = HorizontalWrapMode.Overflow;
            inputText.verticalOverflow = VerticalWrapMode.Overflow;

            Text placeholder = UiFactory.CreateText(
                "Placeholder",
                inputObject.transform,
                "Например: Лиза",
                28,
                TextAnchor.MiddleLeft,
                new Color(0.66f, 0.66f, 0.66f, 0.72f)
            );
            RectTransform placeholderRect = placeholder.rectTransform;
            placeholderRect.anchorMin = Vector2.zero;
            placeholderRect.anchorMax = Vector2.one;
            placeholderRect.offsetMin = new Vector2(18f, 8f);
            placeholderRect.offsetMax = new Vector2(-18f, -8f);
            placeholder.horizontalOverflow = HorizontalWrapMode.Overflow;
            placeholder.verticalOverflow = VerticalWrapMode.Overflow;

            // A single-line field limited to 24 characters. Its text is set after textComponent
            // and placeholder are assigned, so the prefilled name appears in the field.
            InputField inputField = inputObject.AddComponent<InputField>();
            inputField.textComponent = inputText;
            inputField.placeholder = placeholder;
            inputField.targetGraphic = inputBg;
            inputField.lineType = InputField.LineType.SingleLine;
            inputField.characterLimit = 24;
            inputField.text = GetLovedPersonName();

            Button confirm = UiFactory.CreateButton(
                "ContinueButton",
                window.transform,
                "Продолжить",
                new Vector2(240f, 56f),
                new Color(0.12f, 0.12f, 0.13f),
                Color.white
            );
            ApplyButtonArt(confirm);
            UiFactory.SetAnchored(
                confirm.GetComponent<RectTransform>(),
                new Vector2(0.34f, 0.12f),
                new Vector2(0.34f, 0.12f),
                Vector2.zero,
                new Vector2(240f, 56f)
            );
            // The field's current text goes to the name setter, where an empty or whitespace entry
            // falls back to the default name.
            confirm.onClick.AddListener(() => ConfirmLovedPersonName(inputField != null ? inputField.text : string.Empty));

            Button back = UiFactory.CreateButton(
                "BackButton",
                window.transform,
                "Назад",
                new Vector2(200f, 54f),
                new Color(0.08f, 0.08f, 0.09f),
                new Color(0.84f, 0.84f, 0.8f, 1f)
            );
            ApplyButtonArt(back);
            UiFactory.SetAnchored(
                back.GetComponent<RectTransform>(),
                new Vector2(0.68f, 0.12f),
                new Vector2(0.68f, 0.12f),
                Vector2.zero,
                new Vector2(200f, 54f)
            );
            // Closes the prompt without starting the game, leaving the menu in place.
            back.onClick.AddListener(CloseNamePromptPanel);
        }

        /// <summary>
        /// Saves the name before BeginGame, so every step already sees it through ApplyLovedName.
        /// </summary>
        private void ConfirmLovedPersonName(string rawValue)
        {
            SetLovedPersonName(rawValue);
            CloseNamePromptPanel();
            BeginGame();
        }

        /// <summary>
        /// Closing is a no-op when the prompt is not open.
        /// </summary>
        private void CloseNamePromptPanel()
        {
            if (_namePromptPanel == null)
            {
                return;
            }

            Destroy(_namePromptPanel);
            _namePromptPanel = null;
        }

        /// <summary>
        /// Escape opens the exit prompt when it is closed and closes it when it is open.
        /// </summary>
        private void ToggleExitConfirmPanel()
        {
            if (_exitConfirmPanel != null)
            {
                CloseExitConfirmPanel();
                return;
            }

            ShowExitConfirmPanel();
        }

        /// <summary>
        /// A yes/no modal over the running game. Yes leaves the session through
        /// ReturnToMainMenuFromGame, and No only closes the modal.
        /// </summary>
        private void ShowExitConfirmPanel()
        {
            CloseExitConfirmPanel();

            if (canvas == null)
            {
                Debug.LogWarning("[Gardatix Flow] Exit confirmation requires a Canvas.");
                return;
            }

            _exitConfirmPanel = UiFactory.CreateUIObject("ExitConfirmPanel", canvas.transform);
            UiFactory.Stretch(_exitConfirmPanel, 0f, 0f, 0f, 0f);
            _exitConfirmPanel.transform.SetAsLastSibling();

            Image blocker = UiFactory.CreateImage(
                "Blocker",
                _exitConfirmPanel.transform,
                new Color(0f, 0f, 0f, 0.72f)
            );
            UiFactory.Stretch(blocker.gameObject, 0f, 0f, 0f, 0f);

            GameObject window = UiFactory.CreateUIObject("ConfirmWindow", _exitConfirmPanel.transform);
            UiFactory.SetAnchored(
                window.GetComponent<RectTransform>(),
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                new Vector2(620f, 300f)
            );

            Image panel = window.AddComponent<Image>();
            panel.color = new Color(0.055f, 0.055f, 0.065f, 0.98f);

            Text text = UiFactory.CreateText(
                "ConfirmText",
                window.transform,
                "Ты точно хочешь выйти\nв главное меню?",
                32,
                TextAnchor.MiddleCenter,
                Color.white
            );
            UiFactory.SetAnchored(
                text.rectTransform,
                new Vector2(0.08f, 0.48f),
                new Vector2(0.92f, 0.88f)
            );

            Button yes = UiFactory.CreateButton(
                "YesButton",
                window.transform,
                "Да",
                new Vector2(200f, 58f),
                new Color(0.12f, 0.08f, 0.08f),
                Color.white
            );
            ApplyButtonArt(yes);

            UiFactory.SetAnchored(
                yes.GetComponent<RectTransform>(),
                new Vector2(0.32f, 0.23f),
                new Vector2(0.32f, 0.23f),
                Vector2.zero,
                new Vector2(200f, 58f)
            );
            // Yes must end the running coroutines, which ReturnToMainMenuFromGame does before it
            // rebuilds the menu.
            yes.onClick.AddListener(ReturnToMainMenuFromGame);

            Button no = UiFactory.CreateButton(
                "NoButton",
                window.transform,
                "Нет",
                new Vector2(200f, 58f),
                new Color(0.10f, 0.10f, 0.11f),
                Color.white
            );
            ApplyButtonArt(no);

            UiFactory.SetAnchored(
                no.GetComponent<RectTransform>(),
                new Vector2(0.68f, 0.23f),
                new Vector2(0.68f, 0.23f),
                Vector2.zero,
                new Vector2(200f, 58f)
            );
            no.onClick.AddListener(CloseExitConfirmPanel);
        }

        private void CloseExitConfirmPanel()
        {
            if (_exitConfirmPanel == null)
            {
                return;
            }

            Destroy(_exitConfirmPanel);
            _exitConfirmPanel = null;
        }

        /// <summary>
        /// Ends a session on demand. It stops every coroutine on this controller, resets the flags
        /// and all overlays, restores the fade, border and scale, hides the narrator and shows the
        /// menu.
        /// </summary>
        private void ReturnToMainMenuFromGame()
        {
            // Coroutines are stopped first, so no step or fade keeps running against the UI that
            // the next lines remove.
            StopAllCoroutines();
            _gameRoutine = null;
            _isGameplayRunning = false;
            _isTransitioning = false;

            CloseExitConfirmPanel();
            CloseSettingsPanel();
            CloseNamePromptPanel();
            ClearEndPanel();
            ClearHost();

            if (fade != null)
            {
                fade.SetAlpha(0f);
            }

            if (border != null)
            {
                border.SetVisible(1f);
            }

            SetSafeAreaScale(1f);

            // The narrator's own coroutine was cut short, so any line still showing is hidden
            // here.
            if (narrator != null)
            {
                narrator.HideImmediate();
            }

            // ShowMainMenu repeats some of these resets, and calling it twice has no further
            // effect.
            ShowMainMenu();
        }

        /// <summary>
        /// A null field means no end panel exists. BeginGame and ShowMainMenu both call this so the
        /// end menu never stays over a new screen.
        /// </summary>
        private void ClearEndPanel()
        {
            if (_endPanel == null)
            {
                return;
            }

            Destroy(_endPanel);
            _endPanel = null;
        }

        /// <summary>
        /// Bound to the menu's exit button.
        /// </summary>
        public void QuitGame()
        {
            Application.Quit();
        }

        /// <summary>
        /// A volume of 0.4 is the default. Without an audio manager nothing plays.
        /// </summary>
        public void PlaySfx(GardatixSfx sfx, float volume = 0.4f)
        {
            if (audioManager != null)
            {
                audioManager.Play(sfx, volume);
            }
        }

        /// <summary>
        /// Returns 0 when there is no audio manager, and callers use that to skip waits tied to
        /// clip length.
        /// </summary>
        public float PlaySfxAndGetLength(GardatixSfx sfx, float volume = 0.4f)
        {
            if (audioManager == null)
            {
                return 0f;
            }

            return audioManager.PlayAndGetLength(sfx, volume);
        }

        public void StopAmbientMusic()
        {
            if (audioManager != null)
            {
                audioManager.StopAmbient();
            }
        }

        /// <summary>
        /// Plays one narrator line and finishes when the line does. Ambient audio is ducked for the
        /// duration of the line and restored afterwards. Legacy full-text ids are first mapped to
        /// their current ids.
        /// </summary>
        public IEnumerator Say(string id, float fallbackWait = 1.1f)
        {
            string narratorId = ResolveNarratorId(id);

            // The duck begins before the line and ends after it, so music stays lowered for the
            // whole line.
            if (audioManager != null)
            {
                audioManager.BeginNarrationDuck();
            }

            // The narrator is given fallbackWait along with the resolved id.
            if (narrator != null)
            {
                yield return narrator.Play(narratorId, fallbackWait);
            }
            else
            {
                Debug.Log("[Narrator] Missing NarratorView for id: " + narratorId);

                // Without a narrator the line is only logged, and the fallback wait keeps the
                // timing close to normal.
                if (fallbackWait > 0f)
                {
                    yield return new WaitForSeconds(fallbackWait);
                }
            }

            if (audioManager != null)
            {
                audioManager.EndNarrationDuck();
            }
        }

        /// <summary>
        /// Maps two exact legacy line texts to their ids and passes every other value through
        /// unchanged. A match must be exact, including line breaks.
        /// </summary>
        private static string ResolveNarratorId(string idOrLegacyText)
        {
            switch (idOrLegacyText)
            {
                case "Имя стало слабее.\nПамять ещё держится.\n\nПока держится.":
                    return "text1_end";

                case "Осталось меньше слов.\nИ меньше того, кто их помнил.":
                    return "text2_end";

                default:
                    return idOrLegacyText;
            }
        }

        /// <summary>
        /// Ends immediately when there is no fade view, so the flow keeps moving without a visible
        /// fade.
        /// </summary>
        private IEnumerator FadeTo(float alpha, float duration)
        {
            if (fade != null)
            {
                yield return fade.FadeTo(alpha, duration);
            }
        }

        /// <summary>
        /// Ends immediately when there is no border view.
        /// </summary>
        private IEnumerator AnimateBorderTo(float visiblePercent, float duration)
        {
            if (border != null)
            {
                yield return border.AnimateTo(visiblePercent, duration);
            }
        }

        /// <summary>
        /// Applies the shared buttonSprite. Public, so other code with a controller reference can
        /// style its buttons the same way.
        /// </summary>
        public void ApplyButtonArt(Button button)
        {
            ApplyButtonArt(button, buttonSprite);
        }

        /// <summary>
        /// Does nothing when the button or sprite is null, or when the button has no Image. The
        /// button then keeps the colour it was created with.
        /// </summary>
        public void ApplyButtonArt(Button button, Sprite sprite)
        {
            if (button == null || sprite == null)
            {
                return;
            }

            Image image = button.GetComponent<Image>();

            if (image == null)
            {
                return;
            }

            // The colour is set to white so the sprite is not tinted by the base colour from
            // CreateButton, and preserveAspect is false so the sprite stretches to the button's
            // rect.
            image.sprite = sprite;
            image.color = Color.white;
            image.preserveAspect = false;
        }

        /// <summary>
        /// Clamped into 0 to 1 on the way in. For example, 1.4 is stored as 1 and -0.2 as 0.
        /// </summary>
        public void SetPhotoMemoryFilterAlpha(float alpha)
        {
            _photoMemoryFilterAlpha = Mathf.Clamp01(alpha);
        }

        /// <summary>
        /// Clamped on the way out as well.
        /// </summary>
        public float GetPhotoMemoryFilterAlpha()
        {
            return Mathf.Clamp01(_photoMemoryFilterAlpha);
        }

        /// <summary>
        /// Returns one of the assigned smear sprites picked at random with equal odds, or null when
        /// none is assigned. Unassigned slots are skipped.
        /// </summary>
        public Sprite GetRandomTextSmearSprite()
        {
            Sprite[] assigned =
            {
                textSmearSprite,
                textSmearSprite2,
                textSmearSprite3
            };

            // First pass: count the non-null slots.
            int count = 0;

            for (int i = 0; i < assigned.Length; i++)
            {
                if (assigned[i] != null)
                {
                    count++;
                }
            }

            if (count <= 0)
            {
                return null;
            }

            // Random.Range with int arguments excludes the upper bound, so pick falls in 0 to
            // count - 1.
            int pick = Random.Range(0, count);

            // Second pass: walk the non-null slots, counting pick down, and return the one where
            // pick reaches 0. If only slots 1 and 3 are set, count = 2. A pick of 1 passes slot 1
            // (pick becomes 0), skips the empty slot 2 and returns slot 3.
            for (int i = 0; i < assigned.Length; i++)
            {
                if (assigned[i] == null)
                {
                    continue;
                }

                if (pick == 0)
                {
                    return assigned[i];
                }

                pick--;
            }

            return textSmearSprite;
        }

        /// <summary>
        /// The shared background sprite. It can be null when no sprite is assigned.
        /// </summary>
        public Sprite GetDefaultBackgroundSprite()
        {
            return sharedBackgroundSprite;
        }

        /// <summary>
        /// Never returns an empty name. A blank stored value falls back to the normalized default.
        /// </summary>
        public string GetLovedPersonName()
        {
            if (string.IsNullOrWhiteSpace(_lovedPersonName))
            {
                return NormalizeLovedPersonName(defaultLovedPersonName);
            }

            return _lovedPersonName;
        }

        /// <summary>
        /// Normalizes the value, keeps it and writes it to PlayerPrefs immediately, so the name
        /// persists across restarts. Awake reads it back through LoadLovedPersonName.
        /// </summary>
        public void SetLovedPersonName(string value)
        {
            _lovedPersonName = NormalizeLovedPersonName(value);
            PlayerPrefs.SetString(LovedPersonNamePref, _lovedPersonName);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Replaces every case variant of the listed default-name spellings in the text with the
        /// current name in the matching case. Null or empty input is returned as it came.
        /// </summary>
        public string ApplyLovedName(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // The upper and lower forms use Russian culture rules, so Cyrillic names change case
            // correctly.
            string replacement = GetLovedPersonName();
            string replacementLower = replacement.ToLower(new System.Globalization.CultureInfo("ru-RU"));
            string replacementUpper = replacement.ToUpper(new System.Globalization.CultureInfo("ru-RU"));

            // Uppercase, capitalized and lowercase forms each take the name in the same case. Each
            // pattern matches case-sensitively, all in one pass, so an inserted name is never
            // matched again. Every occurrence in the string is replaced, including inside longer
            // words.
            return System.Text.RegularExpressions.Regex.Replace(
                value,
                "ЛИЗА|Лиза|лиза|GARDATIX|Gardatix|gardatix|LISA|Lisa|lisa",
                match => match.Value == match.Value.ToUpperInvariant()
                    ? replacementUpper
                    : char.IsUpper(match.Value[0]) ? replacement : replacementLower
            );
        }

        /// <summary>
        /// A missing pref yields the inspector default. Both values go through normalization.
        /// </summary>
        private void LoadLovedPersonName()
        {
            _lovedPersonName = NormalizeLovedPersonName(
                PlayerPrefs.GetString(LovedPersonNamePref, defaultLovedPersonName)
            );
        }

        /// <summary>
        /// The menu title is built from the current name, so a name saved in the prompt appears the
        /// next time the menu is built.
        /// </summary>
        private string GetMainMenuTitle()
        {
            return "Кто такая " + GetLovedPersonName() + "?";
        }

        /// <summary>
        /// Produces the stored form of a name: trimmed, with each word capitalized and the rest
        /// lowercase under Russian culture rules. Blank input becomes the inspector default. For
        /// example, "  rIVER  " is trimmed to "rIVER", lowered to "river" and returned as "River".
        /// </summary>
        private string NormalizeLovedPersonName(string value)
        {
            // Whitespace-only input counts as blank and takes the default. Any other value is
            // trimmed.
            string normalized = string.IsNullOrWhiteSpace(value) ? defaultLovedPersonName : value.Trim();

            // This is reached only when the inspector default is itself blank. The built-in name
            // then takes its place, so the result is never empty.
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return "Лиза";
            }

            // The text is lowered first because ToTitleCase leaves all-uppercase words unchanged.
            // Without that step, "RIVER" would stay "RIVER".
            System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo("ru-RU");
            return cultureInfo.TextInfo.ToTitleCase(normalized.ToLower(cultureInfo));
        }

        /// <summary>
        /// Makes sure a SafeGameArea RectTransform exists under the canvas and is padded by
        /// safeAreaPadding, and that minigameHost exists and is stretched inside it. Each missing
        /// object is searched for by name before a new one is created. Nothing happens without a
        /// canvas.
        /// </summary>
        private void EnsureSafeGameArea()
        {
            if (canvas == null)
            {
                return;
            }

            if (safeGameArea == null)
            {
                // GameObject.Find matches only active objects, so an inactive SafeGameArea in the
                // scene is not found and a new one is created instead.
                GameObject existing = GameObject.Find("SafeGameArea");

                if (existing != null)
                {
                    safeGameArea = existing.GetComponent<RectTransform>();
                }
            }

            if (safeGameArea == null)
            {
                GameObject area = UiFactory.CreateUIObject("SafeGameArea", canvas.transform);
                safeGameArea = area.GetComponent<RectTransform>();
            }

            // Applied on every call, not only when the area is created, so the padding is
            // re-applied each time this runs.
            UiFactory.Stretch(
                safeGameArea.gameObject,
                safeAreaPadding.x,
                safeAreaPadding.z,
                safeAreaPadding.y,
                safeAreaPadding.w
            );

            // Like the safe area, the host is searched for by name before a new one is made.
            if (minigameHost == null)
            {
                GameObject existingHost = GameObject.Find("MinigameHost");

                if (existingHost != null)
                {
                    minigameHost = existingHost.GetComponent<RectTransform>();
                }
            }

            // A newly created host is already parented and stretched inside the safe area, so the
            // reparent check below is skipped.
            if (minigameHost == null)
            {
                GameObject host = UiFactory.CreateUIObject("MinigameHost", safeGameArea);
                minigameHost = host.GetComponent<RectTransform>();
                UiFactory.Stretch(minigameHost.gameObject, 0f, 0f, 0f, 0f);
                return;
            }

            // A host found elsewhere, or assigned in the inspector, is moved under the safe area
            // with its local layout kept and then stretched to fill it. Scaling the safe area then
            // also scales every minigame.
            if (minigameHost.parent != safeGameArea)
            {
                minigameHost.SetParent(safeGameArea, false);
                UiFactory.Stretch(minigameHost.gameObject, 0f, 0f, 0f, 0f);
            }
        }

        /// <summary>
        /// Sets a uniform X/Y scale on the safe area, and with it the host and minigames. Z stays
        /// 1.
        /// </summary>
        private void SetSafeAreaScale(float scale)
        {
            EnsureSafeGameArea();

            if (safeGameArea == null)
            {
                return;
            }

            // Values are clamped into 0 to 1, so this can shrink the area but never enlarge it.
            scale = Mathf.Clamp01(scale);
            safeGameArea.localScale = new Vector3(scale, scale, 1f);
        }

        /// <summary>
        /// Tweens the safe area's scale from its current X value to the target in a straight line,
        /// one step per frame, then snaps to the exact target. If duration is 0 or less, the loop
        /// is skipped and the scale jumps to the target at once.
        /// </summary>
        private IEnumerator AnimateSafeAreaTo(float target, float duration)
        {
            EnsureSafeGameArea();

            if (safeGameArea == null)
            {
                yield break;
            }

            target = Mathf.Clamp01(target);

            // Only X is read as the start value, since SetSafeAreaScale and this method always
            // keep X and Y equal.
            float start = safeGameArea.localScale.x;
            float t = 0f;

            // Halfway through, with start 1 and target 0.5, p = 0.5 and the scale is 0.75.
            while (t < duration)
            {
                t += Time.deltaTime;
                float p = Mathf.Clamp01(t / duration);
                float v = Mathf.Lerp(start, target, p);

                safeGameArea.localScale = new Vector3(v, v, 1f);
                yield return null;
            }

            // Sets the target exactly, because the last frame's value can stop slightly short of
            // it.
            safeGameArea.localScale = new Vector3(target, target, 1f);
        }

        /// <summary>
        /// Removes everything under the host except prepared minigames, which are only turned off.
        /// Called at each step change, on the ending and on return to the menu.
        /// </summary>
        private void ClearHost()
        {
            if (minigameHost == null)
            {
                return;
            }

            // Walks backwards from the last child, so each index stays valid as children are
            // handled.
            for (int i = minigameHost.childCount - 1; i >= 0; i--)
            {
                Transform child = minigameHost.GetChild(i);

                // Reusable prepared minigames live under MinigameHost as child
                // objects with __Prepared_* names; they are hidden, not destroyed.
                if (child.name.StartsWith("__Prepared_"))
                {
                    child.gameObject.SetActive(false);
                    continue;
                }

                Destroy(child.gameObject);
            }
        }
    }
}
