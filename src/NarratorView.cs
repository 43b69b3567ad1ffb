/*
 * Looks up a line by id in an editable list and, in the Play coroutine, either shows it as a
 * subtitle or plays its clip, then waits. A subtitle and an AudioSource are created when they are
 * not assigned, both in Awake and again at the start of every Play. Each Play first hides whatever
 * an earlier call left showing. A counter stops an older, overlapping call from hiding a newer
 * line's subtitle when its own wait ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace FenraFen
{
    /// <summary>
    /// Plays narrator lines by id. In text mode a line's text shows as a subtitle; in voice mode
    /// its clip plays. A line with neither for the current mode only waits.
    /// </summary>
    public class NarratorView : MonoBehaviour
    {
        [Serializable]
        public class NarratorLine
        {
            public string id;
            [TextArea] public string text;
            public AudioClip clip;

            public NarratorLine(string id, string text)
            {
                this.id = id;
                this.text = text;
            }
        }

        /// <summary>
        /// Default entries, which the inspector list can replace. Find returns the first entry with
        /// a matching id, so any later entry with the same id is never used.
        /// </summary>
        public List<NarratorLine> lines = new List<NarratorLine>
        {
            new NarratorLine("text1_end", "Имя стало слабее.\nПамять ещё держится.\n\nПока держится."),
            new NarratorLine("text2_end", "Осталось меньше слов.\nИ меньше того, кто их помнил.")
        };

        [Header("Optional scene references")]
        public Text subtitle;
        public AudioSource voiceSource;

        private bool _textMode = true;
        private int _playCount;

        public bool TextMode => _textMode;

        private void Awake()
        {
            EnsureReferences();
            HideImmediate();
        }

        private void EnsureReferences()
        {
            if (voiceSource == null)
            {
                voiceSource = gameObject.AddComponent<AudioSource>();
                voiceSource.playOnAwake = false;
            }

            if (subtitle != null) return;
            subtitle = UiFactory.CreateText("Subtitle", transform, string.Empty, 30, TextAnchor.MiddleCenter, new Color(0.92f, 0.9f, 0.86f, 1f));
            UiFactory.SetAnchored(subtitle.rectTransform, new Vector2(0.1f, 0.04f), new Vector2(0.9f, 0.22f));
            subtitle.raycastTarget = false;
        }

        public void SetTextMode(bool enabled)
        {
            _textMode = enabled;
        }

        public IEnumerator Play(string id, float fallbackWait)
        {
            EnsureReferences();
            HideImmediate();
            // A later line replaces this one; only the latest may hide the subtitle.
            int play = ++_playCount;
            NarratorLine line = lines.Find(l => l.id == id);

            if (_textMode && line != null && !string.IsNullOrEmpty(line.text))
            {
                subtitle.text = line.text;
                subtitle.gameObject.SetActive(true);
                // In text mode the subtitle stays up for fallbackWait seconds. In voice mode the
                // wait below follows the clip's length and ignores fallbackWait.
                yield return new WaitForSeconds(fallbackWait);
                if (play == _playCount) HideImmediate();
            }
            else if (!_textMode && line != null && line.clip != null)
            {
                voiceSource.clip = line.clip;
                voiceSource.Play();
                yield return new WaitForSeconds(line.clip.length);
            }
            else if (fallbackWait > 0f)
            {
                // This branch handles a missing id, an empty text in text mode, or a missing clip
                // in voice mode. A fallbackWait of zero or less returns at once.
                yield return new WaitForSeconds(fallbackWait);
            }
        }

        public void HideImmediate()
        {
            // Also stops any clip, so a new Play cuts off the previous voice line.
            if (voiceSource != null) voiceSource.Stop();
            if (subtitle == null) return;
            subtitle.text = string.Empty;
            subtitle.gameObject.SetActive(false);
        }
    }
}
