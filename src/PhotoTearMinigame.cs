/*
 * Runs one of two photo steps, chosen by variant. After the opening line it builds the photo, five
 * pieces, a darkening filter and an erasable shadow if the scene lacks them, then shows either the
 * pieces or the shadow. Each torn piece raises an alpha stored on the flow controller. The photo
 * swaps to a neutral sprite after the first tear and a sad one after the last, where those sprites
 * exist. The last tear, or clearing the shadow, says the closing line and calls Complete, and a
 * completion flag stops further callbacks from starting a second finish.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace FenraFen
{
    /// <summary>
    /// Photo scenes under a memory filter. First: five pieces are torn off the photo, each one
    /// deepening the filter. Second: the shadow over the photo is rubbed away. The scene layout is
    /// used when photoRoot, photoImage, memoryFilterImage and the variant's parts are set;
    /// otherwise the objects are built at runtime.
    /// </summary>
    public class PhotoTearMinigame : MemoryMiniGameBase
    {
        /// <summary>
        /// First gives the tearing step; any other value gives the shadow step. Both Run and
        /// PreparePhoto read it.
        /// </summary>
        public PhotoTearVariant variant;

        [Header("Manual Photo layout - optional scene references")]
        public RectTransform photoRoot;
        public Image photoImage;
        public Image memoryFilterImage;
        public TearPieceView[] tearPieces;
        public ErasableOverlayView shadowOverlay;

        /// <summary>
        /// The total alpha added across all pieces. With five pieces and 0.5, each tear adds 0.1.
        /// </summary>
        [Header("Photo tear")]
        public float maxMemoryFilterAlpha = 0.5f;

        private static readonly Color PhotoFallbackColor = new Color(0.62f, 0.57f, 0.48f);
        private static readonly Color PieceFallbackColor = new Color(0.8f, 0.75f, 0.64f);
        private static readonly Color ShadowFallbackColor = new Color(0.02f, 0.02f, 0.025f, 0.94f);

        private bool _completionStarted;
        private int _tornCount;
        /// <summary>
        /// Set only when BuildPhoto made the photo; otherwise it stays null and SetPhotoSprite
        /// skips it.
        /// </summary>
        private GameObject _photoFallbackLabel;

        protected override void OnSetup()
        {
            EnsureBackground(
                Flow != null ? Flow.GetDefaultBackgroundSprite() : null,
                new Color(0.014f, 0.014f, 0.017f)
            );
        }

        protected override void OnBegin()
        {
            // A reused object may hold an earlier run's routines, torn pieces or cleared shadow;
            // the photo stays hidden until the opening line ends and PreparePhoto resets it.
            StopAllCoroutines();
            _completionStarted = false;
            _tornCount = 0;
            if (photoRoot != null) photoRoot.gameObject.SetActive(false);
            StartCoroutine(Run());
        }

        private IEnumerator Run()
        {
            bool first = variant == PhotoTearVariant.First;
            yield return Flow.Say(first ? "photo1_start" : "photo2_start", 0.8f);
            // The first step needs pieces and the second needs the overlay. If any of the
            // references is missing, the whole layout is rebuilt and every field is replaced.
            bool hasParts = first ? tearPieces != null && tearPieces.Length > 0 : shadowOverlay != null;
            if (photoRoot == null || photoImage == null || memoryFilterImage == null || !hasParts)
            {
                BuildPhoto();
            }
            PreparePhoto();
        }

        private void BuildPhoto()
        {
            // Each call makes a new root under this object and points every layout field at the
            // new objects.
            GameObject root = UiFactory.CreateUIObject("PhotoRoot", transform);
            photoRoot = root.GetComponent<RectTransform>();
            UiFactory.SetAnchored(
                photoRoot,
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                new Vector2(600, 420)
            );

            photoImage = UiFactory.CreateSpriteSlotImage(
                "PhotoImage",
                root.transform,
                null,
                PhotoFallbackColor,
                true
            );
            UiFactory.Stretch(photoImage.gameObject, 0, 0, 0, 0);
            photoImage.raycastTarget = false;
            Text label = UiFactory.CreateText(
                "FallbackPhotoText",
                photoImage.transform,
                "Фото",
                34,
                TextAnchor.MiddleCenter,
                new Color(0.12f, 0.1f, 0.09f)
            );
            UiFactory.Stretch(label.gameObject, 0, 0, 0, 0);
            label.raycastTarget = false;
            _photoFallbackLabel = label.gameObject;

            // The pieces share a container, so a grabbed piece moving to the top stays under the filter.
            GameObject pieces = UiFactory.CreateUIObject("Pieces", root.transform);
            UiFactory.Stretch(pieces, 0, 0, 0, 0);
            Vector2[] positions =
            {
                new Vector2(-190, 100), new Vector2(0, 110), new Vector2(190, 100),
                new Vector2(-100, -100), new Vector2(100, -100)
            };
            Sprite[] sprites =
            {
                Flow.photo1Piece1Sprite, Flow.photo1Piece2Sprite, Flow.photo1Piece3Sprite,
                Flow.photo1Piece4Sprite, Flow.photo1Piece5Sprite
            };
            // Five pieces, each matched by index to a position and a sprite.
            tearPieces = new TearPieceView[positions.Length];
            for (int i = 0; i < positions.Length; i++)
            {
                Image piece = UiFactory.CreateSpriteSlotImage(
                    "Piece" + (i + 1),
                    pieces.transform,
                    sprites[i],
                    PieceFallbackColor,
                    true
                );
                UiFactory.SetAnchored(
                    piece.rectTransform,
                    new Vector2(0.5f, 0.5f),
                    new Vector2(0.5f, 0.5f),
                    positions[i],
                    new Vector2(170, 130)
                );
                tearPieces[i] = piece.gameObject.AddComponent<TearPieceView>();
            }

            // Created after the pieces so it draws over them. It stays clear until
            // ApplyMemoryFilter sets its alpha.
            memoryFilterImage = UiFactory.CreateImage("MemoryFilter", root.transform, Color.clear);
            UiFactory.Stretch(memoryFilterImage.gameObject, 0, 0, 0, 0);
            memoryFilterImage.raycastTarget = false;

            // The cover is set before the view is added, so its Awake captures it as the source.
            Image shadow = UiFactory.CreateSpriteSlotImage(
                "ShadowOverlay",
                root.transform,
                Flow.photo2ShadowOverlaySprite,
                ShadowFallbackColor,
                false
            );
            // Created after the filter, so the shadow draws above both the photo and the filter.
            UiFactory.Stretch(shadow.gameObject, 0, 0, 0, 0);
            shadowOverlay = shadow.gameObject.AddComponent<ErasableOverlayView>();
        }

        private void PreparePhoto()
        {
            bool first = variant == PhotoTearVariant.First;
            photoRoot.gameObject.SetActive(true);
            // Prefers the happy art for the first step and the base art for the second, falling
            // back to each variant's plain photo sprite.
            SetPhotoSprite(first
                ? Flow.photo1HappySprite != null ? Flow.photo1HappySprite : Flow.photo1Sprite
                : Flow.photo2BaseSprite != null ? Flow.photo2BaseSprite : Flow.photo2Sprite);
            // Applies whatever alpha the flow controller holds, including any raised before this
            // run.
            ApplyMemoryFilter();

            if (tearPieces != null)
            {
                foreach (TearPieceView piece in tearPieces)
                {
                    if (piece == null) continue;
                    piece.flow = Flow;
                    piece.onTorn = OnPieceTorn;
                    // Every run resets and rewires the pieces. Only the first variant shows them;
                    // the second keeps them hidden.
                    piece.ResetPiece(false);
                    piece.gameObject.SetActive(first);
                }
            }

            if (shadowOverlay != null)
            {
                shadowOverlay.flow = Flow;
                shadowOverlay.onCompleted = OnShadowCleared;
                // The overlay is reset on every run too, and it is shown only for the second
                // variant.
                shadowOverlay.ResetOverlay();
                shadowOverlay.gameObject.SetActive(!first);
            }
        }

        private void SetPhotoSprite(Sprite sprite)
        {
            UiFactory.ApplySprite(photoImage, sprite, PhotoFallbackColor, true);
            // The placeholder word shows only while the photo has no sprite.
            if (_photoFallbackLabel != null) _photoFallbackLabel.SetActive(sprite == null);
        }

        private void ApplyMemoryFilter()
        {
            memoryFilterImage.color = new Color(0.02f, 0.02f, 0.03f, Flow.GetPhotoMemoryFilterAlpha());
        }

        private void OnPieceTorn()
        {
            if (_completionStarted) return;
            _tornCount++;
            // The pieces together raise the filter by maxMemoryFilterAlpha.
            Flow.SetPhotoMemoryFilterAlpha(Flow.GetPhotoMemoryFilterAlpha() + maxMemoryFilterAlpha / tearPieces.Length);
            ApplyMemoryFilter();

            // Turns neutral after the first tear and sad after the last, each swap only if its
            // sprite is assigned.
            if (_tornCount == 1 && Flow.photo1NeutralSprite != null) SetPhotoSprite(Flow.photo1NeutralSprite);
            // Example: with five pieces, tears one to four return here and the fifth goes on to
            // finish.
            if (_tornCount < tearPieces.Length) return;
            if (Flow.photo1SadSprite != null) SetPhotoSprite(Flow.photo1SadSprite);
            StartCoroutine(Finish("photo1_end"));
        }

        private void OnShadowCleared()
        {
            if (_completionStarted) return;
            StartCoroutine(Finish("photo2_end"));
        }

        private IEnumerator Finish(string lineId)
        {
            // Set before the line plays, so a tear or clear that arrives during it is ignored.
            _completionStarted = true;
            yield return Flow.Say(lineId, 1f);
            Complete();
        }
    }
}
