using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace FenraFen
{
    /// <summary>
    /// Full-screen black layer between scenes. It never takes raycasts, so it cannot block input.
    /// </summary>
    public class FadeView : MonoBehaviour
    {
        [Header("Optional scene reference")]
        public Image fadeImage;

        private void Awake()
        {
            EnsureImage();
        }

        private void EnsureImage()
        {
            if (fadeImage != null) return;
            fadeImage = UiFactory.CreateImage("FadeImage", transform, new Color(0f, 0f, 0f, 0f));
            UiFactory.Stretch(fadeImage.gameObject, 0f, 0f, 0f, 0f);
            fadeImage.raycastTarget = false;
        }

        public void SetAlpha(float alpha)
        {
            EnsureImage();
            Color c = fadeImage.color;
            c.a = Mathf.Clamp01(alpha);
            fadeImage.color = c;
        }

        public IEnumerator FadeTo(float alpha, float duration)
        {
            EnsureImage();
            float start = fadeImage.color.a;
            for (float t = 0f; t < duration; t += Time.deltaTime)
            {
                SetAlpha(Mathf.Lerp(start, alpha, t / duration));
                yield return null;
            }
            // Ends exactly on the target, since the last frame can stop short of it.
            SetAlpha(alpha);
        }
    }
}
