/*
 * Downloads one audio clip and plays it once through an AudioSource added to the SDK's GameObject,
 * while BeldenixAudioAdInfo exposes read-only reward and companion-size values whose fields only
 * code inside the assembly can set. Load runs LoadRoutine on the ContentManager, which raises
 * AudioLoadedEvent or AudioErrorEvent. Play needs a loaded clip, and UpdatePlaybackState must be
 * polled to notice the end of playback and raise AudioPlayFinishedEvent. Clear destroys the source
 * and the clip so the object can be loaded again.
 */
using Beldenix.Core.Native;
using Beldenix.Network;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using Beldenix.Core.JSON;
using Beldenix.Extensions;

namespace Beldenix {
    public class BeldenixAudioAdInfo {

        internal bool isRewardedAd = false;

        /// <summary>
        /// Stays at zero width and height unless code inside the assembly sets it.
        /// </summary>
        internal Vector2 companionSize = new Vector2(0.0f, 0.0f);

        internal BeldenixAudioAdInfo() {
        }

        public bool IsRewardedAd {
            get {
                return isRewardedAd;
            }
        }

        public Vector2 CompanionSize {
            get {
                return companionSize;
            }
        }
    }

    public sealed class BeldenixAudioAd {

        internal bool isPlaying;
        internal string audioUrl;
        internal AudioType audioType;
        internal AudioClip audioClip;
        internal AudioSource audioSource;

        internal BeldenixAudioAd() {
        }

        internal event Action AudioLoadedEvent;
        internal event Action AudioErrorEvent;
        internal event Action AudioPlayFinishedEvent;

        /// <summary>
        /// Resets isPlaying without raising AudioPlayFinishedEvent, so a later UpdatePlaybackState
        /// finds nothing to finish.
        /// </summary>
        internal void Clear() {
            if (audioSource != null)
            {
                UnityEngine.Object.Destroy(audioSource);
            }

            audioSource = null;

            if (audioClip != null)
            {
                UnityEngine.Object.Destroy(audioClip);
            }
            
            audioClip = null;
            
            isPlaying = false;
        }

        /// <summary>
        /// Compares the flag set by Play with what the source reports. Example: after Play,
        /// isPlaying is true; once the clip ends, audioSource.isPlaying turns false, the flag is
        /// cleared first and the event is raised once, so later polls reach only the equality check
        /// and stay silent.
        /// </summary>
        internal void UpdatePlaybackState() {
            bool playing = false;

            if (audioSource != null)
            {
                if (audioSource.isPlaying == true)
                {
                    playing = true;
                }
            }


            if (isPlaying == true && playing == false)
            {
                isPlaying = false;
                AudioPlayFinishedEvent.SafeInvoke();
            }
            else if (isPlaying != playing)
            {
                isPlaying = playing;
            }


        }

        internal void Load(string url, AudioType type) {
            audioUrl = url;
            audioType = type;

            StartLoading();
        }

        private void StartLoading() {
            BeldenixSDK.ContentManager.StartCoroutine(LoadRoutine());
        }

        private IEnumerator LoadRoutine() {

            // A rejected URL reports the error before any request is made.
            if (BeldenixSDK.IsAssetUrlAllowed(audioUrl) == false)
            {
                BeldenixDebug.Log("Audio asset url not allowed: " + audioUrl);
                AudioErrorEvent.SafeInvoke();
                yield break;
            }

            using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(audioUrl, audioType))
            {
                yield return www.SendWebRequest();

                if (www.isHttpError || www.isNetworkError)
                {
                    BeldenixDebug.Log("Failed to load audio: " + www.error);
                    AudioErrorEvent.SafeInvoke();
                }
                else
                {
                    // A reload frees the previous clip before taking the new one.
                    if (audioClip != null)
                    {
                        UnityEngine.Object.Destroy(audioClip);
                        audioClip = null;
                    }

                    audioClip = DownloadHandlerAudioClip.GetContent(www);

                    if (audioClip != null)
                    {
                        AudioLoadedEvent.SafeInvoke();
                    }
                    else
                    {
                        BeldenixDebug.Log("Failed to load audio: invalid data");
                        AudioErrorEvent.SafeInvoke();
                    }
                }
            }
        }

        internal void Play() {

            // A second Play during playback is ignored rather than restarting the clip.
            if (isPlaying == true)
            {
                BeldenixDebug.LogWarning("Already playing audio.");
                return;
            }

            if (audioClip == null)
            {
                BeldenixDebug.LogError("Cannot play audio: no audio clip loaded!");
                return;
            }

            if (audioSource == null)
            {
                // The source is created once and kept until Clear destroys it.
                audioSource = BeldenixSDK.Instance.gameObject.AddComponent<AudioSource>();
            }

            // Every playback setting is reset, so playback starts at the beginning with neutral
            // pan, pitch and volume; loop stays off so the source stops and UpdatePlaybackState
            // can report the end.
            audioSource.clip = audioClip;
            audioSource.time = 0.0f;
            audioSource.panStereo = 0.0f;
            audioSource.pitch = 1.0f;
            audioSource.volume = 1.0f;
            audioSource.loop = false;

            audioSource.Play();
            isPlaying = true;
        }
    }
}
