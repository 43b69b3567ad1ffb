/*
 * Turns a UI Image into a scratch-off cover that the player rubs away with the pointer until
 * enough of it is gone. Awake and ResetOverlay restore the captured sprite and colour and build a
 * 24 by 16 coverage grid. When the sprite's texture can be read, they also swap in a private pixel
 * copy of the sprite. Each press or drag maps the pointer into 0..1 rect space and marks grid
 * cells inside an elliptical brush. It then clears texture pixels or, without a copy, fades the
 * whole image. Once the marked share reaches completionThreshold, the overlay goes transparent,
 * stops catching raycasts and fires onCompleted.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FenraFen
{
    public class ErasableOverlayView : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        /// <summary>
        /// Used only to play the rub sound on each erase step, and it is called without a null
        /// check.
        /// </summary>
        public GameFlowController flow;
        /// <summary>
        /// Brush radius is in the rect's local units, not pixels. It is divided by the rect size to
        /// get a normalized half-width, so the same value covers less of a larger rect.
        /// </summary>
        public float eraserRadius = 64f;
        /// <summary>
        /// This is the share of the 384 grid cells that must be marked to finish. At 0.8 that is
        /// 308 cells, since 0.8 × 384 = 307.2.
        /// </summary>
        [Range(0.1f, 1f)] public float completionThreshold = 0.8f;
        public System.Action onCompleted;

        private Image _image;
        private RectTransform _rect;
        private bool _dragging;
        private bool _done;
        /// <summary>
        /// Coverage grid indexed [column, row]. A cell is counted only the first time it falls
        /// inside the brush, so _erasedCellCount never exceeds _totalCells.
        /// </summary>
        private bool[,] _erasedCells;
        private int _erasedCellCount;
        private int _cellColumns;
        private int _cellRows;
        private int _totalCells;
        /// <summary>
        /// ResetOverlay restores this sprite and colour. _hasSourceState keeps automatic capture
        /// from running again after the runtime copy has replaced the sprite.
        /// </summary>
        private Color _sourceColor;
        private Sprite _sourceSprite;
        private bool _hasSourceState;
        /// <summary>
        /// This owned copy of the sprite's pixels is what EraseTexture writes into. It is destroyed
        /// and rebuilt on each reset.
        /// </summary>
        private Texture2D _runtimeTexture;
        private Sprite _runtimeSprite;
        private bool _canEditTexture;
        private int _textureWidth;
        private int _textureHeight;

        private void Awake()
        {
            _image = GetComponent<Image>();
            _rect = GetComponent<RectTransform>();
            CaptureSourceStateIfNeeded();
            ResetOverlay();
        }

        /// <summary>
        /// Records the image's sprite and colour only on the first successful call; later calls
        /// keep that first capture.
        /// </summary>
        private void CaptureSourceStateIfNeeded()
        {
            if (_hasSourceState)
            {
                return;
            }

            if (_image == null)
            {
                _image = GetComponent<Image>();
            }

            if (_image == null)
            {
                return;
            }

            _sourceSprite = _image.sprite;
            _sourceColor = _image.color;
            _hasSourceState = true;
        }

        /// <summary>
        /// Unlike CaptureSourceStateIfNeeded, this overwrites any earlier capture with whatever the
        /// image shows now. ResetOverlay must run afterwards for the new state to appear.
        /// </summary>
        public void CaptureSourceFromCurrent()
        {
            if (_image == null)
            {
                _image = GetComponent<Image>();
            }

            if (_image == null)
            {
                return;
            }

            _sourceSprite = _image.sprite;
            _sourceColor = _image.color;
            _hasSourceState = true;
        }

        public void ResetOverlay()
        {
            if (_image == null)
            {
                _image = GetComponent<Image>();
            }

            if (_rect == null)
            {
                _rect = GetComponent<RectTransform>();
            }

            CaptureSourceStateIfNeeded();
            _done = false;
            _dragging = false;
            _erasedCellCount = 0;
            InitGrid();

            if (_image != null)
            {
                if (_sourceSprite != null)
                {
                    _image.sprite = _sourceSprite;
                }

                // A fully transparent source colour falls back to black at 0.9 alpha. Any alpha is
                // then raised to at least 0.85, so a source at 0.5 alpha comes back at 0.85.
                _image.color = _sourceColor.a > 0f ? _sourceColor : new Color(0f, 0f, 0f, 0.9f);
                var restored = _image.color;
                restored.a = Mathf.Max(restored.a, 0.85f);
                _image.color = restored;
                // Re-enables the raycasts that completion turned off, so pointer events reach this
                // component again.
                _image.raycastTarget = true;
                _image.gameObject.SetActive(true);
            }

            // Runs after the sprite restore above, so it copies the source sprite rather than a
            // previous runtime copy.
            TryCreateEditableSpriteCopy();
        }

        private void InitGrid()
        {
            // Progress is measured on this fixed 384-cell grid, not on texture pixels.
            _cellColumns = 24;
            _cellRows = 16;
            _totalCells = _cellColumns * _cellRows;
            _erasedCells = new bool[_cellColumns, _cellRows];
        }

        private void TryCreateEditableSpriteCopy()
        {
            // The previous runtime sprite and texture are destroyed first, so repeated resets do
            // not pile up textures.
            _canEditTexture = false;
            if (_runtimeSprite != null)
            {
                Destroy(_runtimeSprite);
            }

            if (_runtimeTexture != null)
            {
                Destroy(_runtimeTexture);
            }

            _runtimeTexture = null;
            _runtimeSprite = null;

            if (_image == null || _image.sprite == null)
            {
                return;
            }

            try
            {
                var source = _image.sprite;
                var rect = source.rect;
                // Copies only the sprite's own rectangle, so a sprite packed in an atlas yields
                // just its region. Sizes are rounded and kept at least 1.
                _textureWidth = Mathf.Max(1, Mathf.RoundToInt(rect.width));
                _textureHeight = Mathf.Max(1, Mathf.RoundToInt(rect.height));
                // GetPixels throws when the source texture is not readable. The catch below then
                // leaves erasing to the alpha fallback.
                var pixels = source.texture.GetPixels(
                    Mathf.RoundToInt(rect.x),
                    Mathf.RoundToInt(rect.y),
                    _textureWidth,
                    _textureHeight);

                _runtimeTexture = new Texture2D(_textureWidth, _textureHeight, TextureFormat.RGBA32, false);
                _runtimeTexture.SetPixels(pixels);
                _runtimeTexture.Apply();
                // Uses a centred pivot and the source's pixelsPerUnit, so the copy shows at the
                // same scale as the original.
                _runtimeSprite = Sprite.Create(
                    _runtimeTexture,
                    new Rect(0f, 0f, _textureWidth, _textureHeight),
                    new Vector2(0.5f, 0.5f),
                    source.pixelsPerUnit);
                _image.sprite = _runtimeSprite;
                _canEditTexture = true;
            }
            catch (System.Exception)
            {
                _canEditTexture = false;
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (_done)
            {
                return;
            }

            // Only a press on this overlay arms dragging, so OnDrag ignores drags that started
            // elsewhere.
            _dragging = true;
            EraseAt(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!_dragging || _done)
            {
                return;
            }

            EraseAt(eventData);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            _dragging = false;
        }

        private void EraseAt(PointerEventData eventData)
        {
            if (_image == null || _rect == null || _done)
            {
                return;
            }

            Vector2 localPoint;
            // Converts the screen position into the rect's local space using the press camera. A
            // failed conversion, or a point outside the rect, erases nothing.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_rect, eventData.position, eventData.pressEventCamera, out localPoint))
            {
                return;
            }

            var rect = _rect.rect;
            if (!rect.Contains(localPoint))
            {
                return;
            }

            // For a rect spanning -400 to 400, local x 200 gives 0.75.
            var nx = Mathf.InverseLerp(rect.xMin, rect.xMax, localPoint.x);
            var ny = Mathf.InverseLerp(rect.yMin, rect.yMax, localPoint.y);

            // Grid marking runs in both modes, so completion depends on grid coverage even when no
            // pixels are cleared.
            MarkGrid(nx, ny, rect.size);
            if (_canEditTexture)
            {
                EraseTexture(nx, ny, rect.size);
            }
            else
            {
                UpdateFallbackAlpha();
            }
            flow.PlaySfx(GardatixSfx.Rub, 0.06f);

            var progress = _totalCells > 0 ? (float)_erasedCellCount / _totalCells : 1f;
            if (progress >= completionThreshold)
            {
                // _done blocks further erasing until ResetOverlay. Dropping alpha and
                // raycastTarget lets later clicks pass through to whatever lies behind.
                _done = true;
                if (_image != null)
                {
                    var c = _image.color;
                    c.a = 0f;
                    _image.color = c;
                    _image.raycastTarget = false;
                }
                onCompleted?.Invoke();
            }
        }

        private void MarkGrid(float normalizedX, float normalizedY, Vector2 rectSize)
        {
            // These are the brush half-extents in normalized units. With radius 64 on an 800 by
            // 600 rect they are 0.08 and about 0.107, which makes an ellipse in 0..1 space that
            // looks round on screen.
            var halfX = eraserRadius / Mathf.Max(1f, rectSize.x);
            var halfY = eraserRadius / Mathf.Max(1f, rectSize.y);

            for (var x = 0; x < _cellColumns; x++)
            {
                for (var y = 0; y < _cellRows; y++)
                {
                    if (_erasedCells[x, y])
                    {
                        continue;
                    }

                    // Cell centres in 0..1; column 0 sits at 0.5/24 ≈ 0.021.
                    var cellCenterX = (x + 0.5f) / _cellColumns;
                    var cellCenterY = (y + 0.5f) / _cellRows;

                    var dx = (cellCenterX - normalizedX) / Mathf.Max(0.0001f, halfX);
                    var dy = (cellCenterY - normalizedY) / Mathf.Max(0.0001f, halfY);
                    // A cell is hit when its scaled distance lies within the unit circle. For
                    // example, with halfX 0.08, a cell 0.04 to the side and level with the brush
                    // gives dx 0.5 and is marked.
                    if (dx * dx + dy * dy <= 1f)
                    {
                        _erasedCells[x, y] = true;
                        _erasedCellCount++;
                    }
                }
            }
        }

        private void EraseTexture(float normalizedX, float normalizedY, Vector2 rectSize)
        {
            if (_runtimeTexture == null)
            {
                return;
            }

            // Brush centre in texture pixels; normalized 0.5 on a 1024-wide texture gives
            // round(511.5) = 512.
            var centerX = Mathf.RoundToInt(normalizedX * (_textureWidth - 1));
            var centerY = Mathf.RoundToInt(normalizedY * (_textureHeight - 1));
            // Radius converted from rect units to texture pixels: 64 on an 800-wide rect over a
            // 1024-wide texture is 81.92 pixels.
            var halfX = eraserRadius / Mathf.Max(1f, rectSize.x) * _textureWidth;
            var halfY = eraserRadius / Mathf.Max(1f, rectSize.y) * _textureHeight;

            // Ellipse bounding box clamped to the texture, so strokes at the edge never index
            // outside it.
            var startX = Mathf.Clamp(Mathf.FloorToInt(centerX - halfX), 0, _textureWidth - 1);
            var endX = Mathf.Clamp(Mathf.CeilToInt(centerX + halfX), 0, _textureWidth - 1);
            var startY = Mathf.Clamp(Mathf.FloorToInt(centerY - halfY), 0, _textureHeight - 1);
            var endY = Mathf.Clamp(Mathf.CeilToInt(centerY + halfY), 0, _textureHeight - 1);

            for (var y = startY; y <= endY; y++)
            {
                for (var x = startX; x <= endX; x++)
                {
                    var dx = (x - centerX) / Mathf.Max(1f, halfX);
                    var dy = (y - centerY) / Mathf.Max(1f, halfY);
                    if (dx * dx + dy * dy > 1f)
                    {
                        continue;
                    }

                    var pixel = _runtimeTexture.GetPixel(x, y);
                    pixel.a = 0f;
                    _runtimeTexture.SetPixel(x, y, pixel);
                }
            }

            // A single Apply after the loop uploads all changed pixels at once.
            _runtimeTexture.Apply();
        }

        private void UpdateFallbackAlpha()
        {
            if (_image == null)
            {
                return;
            }

            var progress = _totalCells > 0 ? (float)_erasedCellCount / _totalCells : 1f;
            var baseColor = _sourceColor.a > 0f ? _sourceColor : new Color(0f, 0f, 0f, 0.9f);
            // Alpha fades from the base value toward 0.15 as progress approaches the threshold.
            // With base 0.9, progress 0.4 and threshold 0.8, the blend factor is 0.5 and alpha
            // becomes 0.525.
            baseColor.a = Mathf.Lerp(baseColor.a, 0.15f, Mathf.Clamp01(progress / completionThreshold));
            _image.color = baseColor;
        }
    }
}
