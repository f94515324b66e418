using System;
using UnityEngine;

namespace Beldenix
{
    /// <summary>A formats which is used when requesting showing of an advertisement. Defines the advertisement content.</summary>
    [Serializable]
    public class BeldenixAdFormat
    {
        /// <summary>
        /// Only id is serialized by Unity. A deserialized instance has no name, type, media types
        /// or sizes until it is looked up by id.
        /// </summary>
        [SerializeField] internal string id;
        internal string name;
        internal AdFormat type;
        internal CreativeType[] mediaTypes;
        internal float width;
        internal float height;
        internal float ratio;
        internal float cornerRadius;

        private BeldenixAdFormat(string id, string name, AdFormat type, CreativeType[] mediaTypes, float width,
            float height, float cornerRadius = 0f)
        {
            this.id = id;
            this.name = name;
            this.type = type;
            this.mediaTypes = mediaTypes;
            this.width = width;
            this.height = height;
            // Derived once. For example, 16 / 9 = 1.778 and 300 / 250 = 1.2. A height of 0 would
            // make it infinite; the catalogue has none.
            this.ratio = width / height;
            this.cornerRadius = cornerRadius;
        }

        /// <summary>
        /// Static variable containing information about ad formats displayed by the SDK.
        /// </summary>
        public static BeldenixAdFormat[] AdFormats =
        {
            new BeldenixAdFormat("ckbqmhu0a000001jr82qeei3p", "Video 4:3", AdFormat.VIDEO,
                new[] {CreativeType.VIDEO, CreativeType.VAST}, 4f, 3f),
            new BeldenixAdFormat("ckbqmjwo5000101jrg1y2a3hf", "Video 16:9", AdFormat.VIDEO,
                new[] {CreativeType.VIDEO, CreativeType.VAST}, 16f, 9f),

            new BeldenixAdFormat("ckbqmk7h6000201jr92i1ctos", "Medium Rectangle 300:250", AdFormat.BANNER,
                new[] {CreativeType.IMAGE, CreativeType.HTML}, 300f, 250f),
            new BeldenixAdFormat("ckbqmku3l000301jr73tu1vt0", "Leaderboard 728:90", AdFormat.BANNER, new[]
            {
                CreativeType.IMAGE, CreativeType.HTML
            }, 728f, 90f),
            new BeldenixAdFormat("ckbqml4d0000501jr6dwz5jd2", "Wide Skyscraper 160:600", AdFormat.BANNER, new[]
            {
                CreativeType.IMAGE, CreativeType.HTML
            }, 160f, 600f),
            new BeldenixAdFormat("ckbqmlcmy000601jr9h1rgjdq", "Half Page 300:600", AdFormat.BANNER, new[]
            {
                CreativeType.IMAGE, CreativeType.HTML
            }, 300f, 600f),
            new BeldenixAdFormat("ckbqmljmx000701jrbmild9ld", "Billboard 970:250", AdFormat.BANNER, new[]
            {
                CreativeType.IMAGE, CreativeType.HTML
            }, 970f, 250f),
            new BeldenixAdFormat("ckbqmlskk000801jr03hv3bfq", "Mobile Leaderboard 320:50", AdFormat.BANNER, new[]
            {
                CreativeType.IMAGE, CreativeType.HTML
            }, 320f, 50f),
            new BeldenixAdFormat("ckbqmm09f000901jrhudc8dij", "Banner Square 320:320", AdFormat.BANNER, new[]
            {
                CreativeType.IMAGE, CreativeType.HTML
            }, 320f, 320f),

            new BeldenixAdFormat("cl627m8r2000009li6x793ht7", "Audio Medium Rectangle 300:250", AdFormat.AUDIO, new[]
            {
                CreativeType.VAST
            }, 300f, 250f, 24f),
            new BeldenixAdFormat("cl627mgs6000109li0o630gm6", "Audio Leaderboard 728:90", AdFormat.AUDIO, new[]
            {
                CreativeType.VAST
            }, 728f, 90f, 16f)
        };
        internal static readonly BeldenixAdFormat MediaSpot = new BeldenixAdFormat("mediaspot", "Media Spot", AdFormat.VIDEO, new CreativeType[0], 1f, 1f); // not in AdFormats

        /// <summary>
        /// Finds an ad format by its id.
        /// </summary>
        /// <param name="id">Ad format id</param>
        /// <returns>The matching ad format, or null if there is none</returns>
        public static BeldenixAdFormat GetAdFormat(string id)
        {
            // Linear scan with exact, case-sensitive matching. An unknown or null id returns null.
            foreach (var adFormat in AdFormats)
            {
                if (adFormat.id == id)
                {
                    return adFormat;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the short code of an ad format.
        /// </summary>
        /// <param name="id">Ad format id</param>
        /// <returns>The code of the ad format, or null if the id is unknown</returns>
        public static string GetAdFormatCode(string id)
        {
            if (id == null)
                return null;
            
            // These ids must match the AdFormats entries. A new format needs a case here, or its
            // code is null.
            switch (id)
            {
                case "ckbqmhu0a000001jr82qeei3p":
                    return "Video4x3";
                case "ckbqmjwo5000101jrg1y2a3hf":
                    return "Video16x9";

                case "ckbqmk7h6000201jr92i1ctos":
                    return "MediumRectangle300x250";
                case "ckbqmku3l000301jr73tu1vt0":
                    return "Leaderboard728x90";
                case "ckbqml4d0000501jr6dwz5jd2":
                    return "WideSkyscraper160x600";
                case "ckbqmlcmy000601jr9h1rgjdq":
                    return "HalfPage300x600";
                case "ckbqmljmx000701jrbmild9ld":
                    return "Billboard970x250";
                case "ckbqmlskk000801jr03hv3bfq":
                    return "MobileLeaderboard320x50";
                case "ckbqmm09f000901jrhudc8dij":
                    return "BannerSquare320x320";

                // Audio
                case "cl627m8r2000009li6x793ht7":
                    return "AudioMediumRectangle300x250";
                case "cl627mgs6000109li0o630gm6":
                    return "AudioLeaderboard728x90";
            }

            return null;
        }

        /// <summary>
        /// Gets the ad formats supporting a media type.
        /// </summary>
        /// <param name="mediaType">Media type, or null for all ad formats</param>
        /// <returns>The matching ad formats</returns>
        public static BeldenixAdFormat[] GetAdFormatsByMediaType(CreativeType? mediaType)
        {
            // With null, this returns the shared catalogue array itself, so writing into it
            // changes AdFormats. FindAll returns a new array.
            if (mediaType == null)
                return AdFormats;
            return Array.FindAll(AdFormats, adFormat => Array.Exists(adFormat.mediaTypes, m => m == mediaType.Value));
        }

        /// <summary>
        /// Gets the ad formats of a type.
        /// </summary>
        /// <param name="type">Ad format type</param>
        /// <returns>The matching ad formats</returns>
        public static BeldenixAdFormat[] GetAdFormatsByType(AdFormat type)
        {
            return Array.FindAll(AdFormats, adFormat => adFormat.type == type);
        }

        /// <summary>
        /// Finds an ad format by its ratio and media type.
        /// </summary>
        /// <param name="ratio">Width to height ratio</param>
        /// <param name="mediaType">Media type</param>
        /// <returns>The matching ad format, or null if there is none</returns>
        public static BeldenixAdFormat GetAdFormat(float ratio, CreativeType mediaType)
        {
            // Returns the first match in catalogue order, within 0.01. For example, 1.78 matches
            // Video 16:9 (1.778). Ratio 1.2 with IMAGE gives Medium Rectangle, and with VAST gives
            // Audio Medium Rectangle.
            return Array.Find(AdFormats, adFormat => Array.Exists(adFormat.mediaTypes, m => m == mediaType) &&
                                                Mathf.Abs(adFormat.ratio - ratio) < 0.01);
        }

        /// <summary>
        /// Gets the id of the ad format.
        /// </summary>
        /// <returns>The id</returns>
        public string GetId()
        {
            return this.id;
        }

        /// <summary>
        /// Gets the name of the ad format.
        /// </summary>
        /// <returns>The name</returns>
        public string GetName()
        {
            return this.name;
        }

        /// <summary>
        /// Gets the width to height ratio of the ad format.
        /// </summary>
        /// <returns>The ratio</returns>
        public float GetRatio()
        {
            return this.ratio;
        }

        /// <summary>
        /// Gets the width of the ad format.
        /// </summary>
        /// <returns>The width</returns>
        public float GetWidth()
        {
            return this.width;
        }

        /// <summary>
        /// Gets the height of the ad format.
        /// </summary>
        /// <returns>The height</returns>
        public float GetHeight()
        {
            return this.height;
        }

        /// <summary>
        /// Checks whether the ad format is a video format.
        /// </summary>
        /// <returns>true for a video format, otherwise false</returns>
        public bool IsVideo()
        {
            return this.type == AdFormat.VIDEO;
        }

        /// <summary>
        /// Checks whether the ad format is an audio format.
        /// </summary>
        /// <returns>true for an audio format, otherwise false</returns>
        public bool IsAudio()
        {
            return this.type == AdFormat.AUDIO;
        }
        
        /// <summary>
        /// Checks whether the ad format is a banner format.
        /// </summary>
        /// <returns>true for a banner format, otherwise false</returns>
        public bool IsBanner()
        {
            return this.type == AdFormat.BANNER;
        }
        
        /// <summary>
        /// Gets the corner radius of the ad format.
        /// </summary>
        /// <returns>The corner radius</returns>
        public float GetCornerRadius()
        {
            return this.cornerRadius;
        }
        
        /// <summary>
        /// Gets the size factor of the mute button.
        /// </summary>
        /// <returns>The size factor</returns>
        public float GetMuteButtonSizeFactor()
        {
            // Unknown ids fall back to 0.2. Only the audio leaderboard uses 0.4.
            switch (id)
            {
                case "cl627m8r2000009li6x793ht7":
                    return 0.2f;
                case "cl627mgs6000109li0o630gm6":
                    return 0.4f;
            }

            return 0.2f;
        }
        
        /// <summary>
        /// Gets the media types of the ad format that can be shown.
        /// </summary>
        /// <returns>The valid media types</returns>
        public CreativeType[] GetValidMediaTypes()
        {
            // IMAGE is never returned. HTML is returned only while BeldenixSDK.WebviewAvailable is set.
            // UNKNOWN, VIDEO and VAST always pass.
            return Array.FindAll(this.mediaTypes, mediaType =>
            {
                if (mediaType == CreativeType.UNKNOWN)
                    return true;

                if (mediaType == CreativeType.VIDEO)
                    return true;

                if (mediaType == CreativeType.HTML && BeldenixSDK.WebviewAvailable)
                    return true;

                if (mediaType == CreativeType.VAST)
                    return true;

                return false;
            });
        }
        
        /// <summary>
        /// Fits the ad format's ratio into a rectangle.
        /// </summary>
        /// <param name="rect">Available rectangle</param>
        /// <returns>The centered rectangle with the ad format's ratio</returns>
        public Rect GetAspectRatioRect(Rect rect)
        {
            Rect actualRect = rect;
            var actualWidth = actualRect.width;
            var actualHeight = actualRect.height;
            var actualX = actualRect.x;
            var actualY = actualRect.y;

            var actualRatio = actualWidth / actualHeight;
            var desiredRatio = this.ratio;

            // Example: a 200x100 rect (ratio 2) with a 4:3 format gives width 133.3 at an x offset
            // of 33.3. A 100x100 rect with 16:9 gives height 56.25 at a y offset of 21.875.
            if (desiredRatio < actualRatio)
            {
                // pillarbox
                float computedWidth = actualHeight * desiredRatio;
                return new Rect(actualRect.x + (actualWidth - computedWidth) / 2f, actualRect.y, computedWidth,
                    actualHeight);
            }
            else
            {
                // letterbox
                float computedHeight = actualWidth / desiredRatio;
                return new Rect(actualX, actualY + (actualHeight - computedHeight) / 2f, actualWidth, computedHeight);
            }
        }

        /// <summary>
        /// Loads the clip material of the ad format.
        /// </summary>
        /// <returns>The clip material</returns>
        public Material GetAdClipMaterial()
        {
            // "Video 16:9" loads "Materials/iab_video_16x9". A missing material gives null.
            return Resources.Load<Material>(
                "Materials/iab_" +
                name.ToLower().Replace(" ", "_").Replace(":", "x")
            );
        }

        /// <summary>
        /// Gets the name and id of the ad format.
        /// </summary>
        /// <returns>The text</returns>
        public override string ToString()
        {
            return $"{this.GetName()} ({this.GetId()})";
        }
    }
}
