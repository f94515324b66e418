using UnityEngine;
using UnityEngine.UI;

namespace Beldenix
{
    /// <summary>
    /// Placement of an audio format: shows the companion banner and carries a mute icon child that
    /// a tap toggles.
    /// </summary>
    public class BeldenixPlacementAudio : BeldenixPlacement
    {
        internal const string MuteIconName = "Beldenix Placement Mute Icon";

        internal bool muted;
        internal float skipRatio = -1f;

        /// <summary>
        /// The icon is a RawImage child sized by the format's mute button factor, in the corner of
        /// the placement's rect.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            GameObject icon = new GameObject(MuteIconName);
            icon.transform.SetParent(transform);
            if (rawImage != null && adFormat != null)
            {
                RectTransform iconRect = icon.AddComponent<RawImage>().rectTransform;
                Rect rect = rawImage.rectTransform.rect;
                float size = Mathf.Min(rect.width, rect.height) * adFormat.GetMuteButtonSizeFactor();
                iconRect.sizeDelta = new Vector2(size, size);
                iconRect.localPosition = new Vector3(rect.xMax - size / 2f, rect.yMin + size / 2f, 0f);
            }
        }

        internal void ToggleMute()
        {
            BeldenixAdContentAudio audio = currentContent as BeldenixAdContentAudio;
            if (audio != null)
            {
                audio.ToggleMute();
            }
        }

        internal void SetMuted(bool mute)
        {
            muted = mute;
        }

        /// <summary>
        /// The progress from which the ad may be skipped; -1 when it may not.
        /// </summary>
        internal void SetSkipRatio(float skipRatio)
        {
            this.skipRatio = skipRatio;
        }
    }
}
