/*
 * Owns two AudioSources created in Awake: a looping one for the ambient clip and one for one-shot
 * effects, which are looked up by enum in sfxClips. Master volume is set on the global
 * AudioListener. Sfx volume scales each one-shot as it plays. Ambient volume is reapplied whenever
 * it or the narration duck state changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FenraFen
{
    /// <summary>
    /// Plays the ambient loop and one-shot sfx. Clips are assigned in the inspector; a missing clip
    /// plays nothing and has no length.
    /// </summary>
    public class SimpleAudioManager : MonoBehaviour
    {
        [Serializable]
        public class SfxClip
        {
            public GardatixSfx sfx;
            public AudioClip clip;
        }

        public AudioClip ambientClip;
        public List<SfxClip> sfxClips = new List<SfxClip>();

        [Range(0f, 1f)] public float masterVolume = 1f;
        [Range(0f, 1f)] public float sfxVolume = 1f;
        [Range(0f, 1f)] public float ambientVolume = 1f;
        [Range(0f, 1f)] public float narrationDuckVolume = 0.35f;

        private AudioSource _ambientSource;
        private AudioSource _sfxSource;
        private bool _ducked;

        private void Awake()
        {
            _ambientSource = gameObject.AddComponent<AudioSource>();
            _ambientSource.loop = true;
            _ambientSource.playOnAwake = false;
            _sfxSource = gameObject.AddComponent<AudioSource>();
            _sfxSource.playOnAwake = false;
            // Inspector values are applied once here. Later changes take effect only through the
            // setters.
            AudioListener.volume = masterVolume;
            ApplyAmbientVolume();
        }

        public void SetMasterVolume(float value)
        {
            masterVolume = Mathf.Clamp01(value);
            AudioListener.volume = masterVolume;
        }

        public void SetSfxVolume(float value)
        {
            sfxVolume = Mathf.Clamp01(value);
        }

        public void SetAmbientVolume(float value)
        {
            ambientVolume = Mathf.Clamp01(value);
            ApplyAmbientVolume();
        }

        public void Play(GardatixSfx sfx, float volume)
        {
            PlayAndGetLength(sfx, volume);
        }

        public float PlayAndGetLength(GardatixSfx sfx, float volume)
        {
            // The first entry for this sfx that has a clip wins; entries without a clip are
            // skipped.
            SfxClip entry = sfxClips.Find(s => s.sfx == sfx && s.clip != null);
            if (entry == null) return 0f;
            // Example: volume 0.35 with sfxVolume 0.5 plays at 0.175. A later SetSfxVolume affects
            // only shots played after it.
            _sfxSource.PlayOneShot(entry.clip, volume * sfxVolume);
            return entry.clip.length;
        }

        public void PlayAmbient()
        {
            _ambientSource.clip = ambientClip;
            if (!_ambientSource.isPlaying) _ambientSource.Play();
        }

        public void StopAmbient()
        {
            _ambientSource.Stop();
        }

        public void BeginNarrationDuck()
        {
            _ducked = true;
            ApplyAmbientVolume();
        }

        public void EndNarrationDuck()
        {
            _ducked = false;
            ApplyAmbientVolume();
        }

        private void ApplyAmbientVolume()
        {
            // Example: ambientVolume 0.8 ducked by 0.35 gives 0.28; unducked it stays 0.8.
            _ambientSource.volume = ambientVolume * (_ducked ? narrationDuckVolume : 1f);
        }
    }
}
