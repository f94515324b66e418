/*
 * Parses a VAST XML string and picks the media file, duration, companion creative and tracking
 * URLs that best fit a target size. The constructor strips namespace declarations, loads the
 * document, chooses a media file by type, then scopes the companion click and tracking lookups to
 * the Companion node that LookForCompanionAds selected. Because of that, LookForCompanionAds must
 * run before those lookups. MergeWith appends another instance's impression, error, click and
 * tracking lists onto this one. The static ParseUrl fills bracketed or percent-encoded macros in a
 * tracking URL before it is requested.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using UnityEngine;
using UnityEngine.Networking;

namespace Beldenix
{
    public class BeldenixVast
    {
        /// <summary>
        /// These lists are read from the whole document, so with several ads in one response they
        /// gather every Impression and Error element. Values that are empty after trimming are left
        /// out.
        /// </summary>
        public List<string> Impressions;
        public List<string> Errors;
        public List<string> ClickTrackings;
        /// <summary>
        /// Keyed by each Tracking element's event attribute value; a URL list can hold empty
        /// strings, since ParseTracking does not filter them.
        /// </summary>
        public Dictionary<string, List<string>> Trackings;

        /// <summary>
        /// PickSuitableMediaFile uses MEDIA_MIN_BITRATE as the lower bound and MEDIA_MAX_BITRATE as
        /// the upper bound, so the default bitrate window is 320..960.
        /// </summary>
        private const int MEDIA_MAX_BITRATE = 960;
        private const int MEDIA_MIN_BITRATE = 320;
        /// <summary>
        /// A candidate "matches" when its width/height ratio is within 0.025 of the target. It
        /// counts as "closer" only when it beats the current pick by more than 0.001, so
        /// near-identical ratios do not keep replacing each other.
        /// </summary>
        private const float ASPECT_RATIO_MATCH_THRESHOLD = 0.025f;
        private const float ASPECT_RATIO_IMPROVEMENT_THRESHOLD = 0.001f;
        /// <summary>
        /// Static and shared by every instance, filled by the first constructor call. The list
        /// order is the preference rank used by PickSuitableAudioMediaFile (lower index wins), and
        /// the same entries build the audio XPath filter.
        /// </summary>
        private static List<string> AUDIO_MIME_TYPES = null;

        private XmlDocument mDoc;
        private float mTargetAspectRatio;
        private float mTargetWidth;
        private float mTargetHeight;

        public string MediaClickThrough;
        /// <summary>
        /// -1 means no parsable duration was found on the chosen media file or its enclosing Linear
        /// element.
        /// </summary>
        public double Duration = -1;
        public string MediaUrl;
        public CreativeType MediaType;

        public CreativeType CreativeType;
        public string CreativeMimeType;
        public string CreativeUrl;
        public string CreativeHtmlContents;
        public int CreativeWidth;
        public int CreativeHeight;
        /// <summary>
        /// The Companion element whose image or HTML resource was chosen; it stays null when no
        /// companion was found.
        /// </summary>
        public XmlNode CreativeNode;
        public string CreativeClickThrough;
        public List<string> CreativeClickTrackings;
        public Dictionary<string, List<string>> CreativeTrackings;

        /// <summary>
        /// Set only when an audio file is chosen and its mime type is one of the mapped kinds;
        /// otherwise it keeps its previous value.
        /// </summary>
        public UnityEngine.AudioType AudioType;

        public bool IsWrapper;
        public bool IsInline;
        public string VastAdTagUri;

        /// <summary>
        /// LoadXml throws on malformed XML, so construction fails rather than yielding a
        /// half-filled object. The target size must be stored before ParseMediaUrl runs, because
        /// the video and companion pickers compare against it.
        /// </summary>
        public BeldenixVast(string assetContent, float targetWidth, float targetHeight, CreativeType mediaType)
        {
            // Namespaces are stripped first so the unprefixed XPath queries below can match
            // elements.
            assetContent = RemoveNamespaces(assetContent);

            // Load audio mime types only on first run
            if (AUDIO_MIME_TYPES == null)
            {
                AUDIO_MIME_TYPES = new List<string>();
                AUDIO_MIME_TYPES.Add("audio/mp3");
                AUDIO_MIME_TYPES.Add("audio/mpeg");
                AUDIO_MIME_TYPES.Add("audio/mpeg3");
                // "audio/aac" is added only on the iPhone player, so on other platforms AAC files
                // are not matched by the audio XPath at all.
                if (Application.platform == RuntimePlatform.IPhonePlayer) {
                    AUDIO_MIME_TYPES.Add("audio/aac");            
                }
                AUDIO_MIME_TYPES.Add("audio/ogg");
                AUDIO_MIME_TYPES.Add("audio/vorbis");
                AUDIO_MIME_TYPES.Add("audio/wave");
                AUDIO_MIME_TYPES.Add("audio/wav");
            }

            this.mDoc = new XmlDocument();
            this.mDoc.LoadXml(assetContent);

            this.mTargetWidth = targetWidth;
            this.mTargetHeight = targetHeight;
            // For example, 1280 x 720 gives 1.778. A targetHeight of 0 makes this float division
            // yield infinity or NaN.
            this.mTargetAspectRatio = targetWidth * 1.0f / targetHeight;
            this.MediaType = mediaType;
            this.IsWrapper = mDoc.SelectSingleNode("//Wrapper") != null;
            this.IsInline = mDoc.SelectSingleNode("//InLine") != null;
            // Empty string when the response has no VASTAdTagURI element.
            this.VastAdTagUri = ParseString("//VASTAdTagURI");
            this.MediaUrl = ParseMediaUrl(mediaType);

            // Only video reads VideoClicks; every other media type gets no click-through and an
            // empty click-tracking list.
            if (mediaType == CreativeType.VIDEO)
            {
                this.MediaClickThrough = ParseString("//Linear[1]/VideoClicks/ClickThrough");
                this.ClickTrackings = ParseStringArray("//Linear[1]/VideoClicks/ClickTracking");
            }
            else
            {
                this.MediaClickThrough = null;
                this.ClickTrackings = new List<string>();
            }

            this.Impressions = ParseStringArray("//Impression");
            this.Errors = ParseStringArray("//Error");
            // Only Tracking elements that have an event attribute are selected, which
            // ParseTracking relies on when it reads that attribute.
            this.Trackings = ParseTracking("//Linear[1]/TrackingEvents/Tracking[@event]", "event");

            // Must run before the next three lines, which read the CreativeNode it sets.
            LookForCompanionAds();
            // With CreativeNode set, only matches inside that Companion are kept. When no
            // companion was found CreativeNode is null, and these three lookups read from the
            // whole document.
            this.CreativeClickThrough = ParseString("//CompanionAds[1]/Companion/CompanionClickThrough", CreativeNode);
            this.CreativeClickTrackings = ParseStringArray("//CompanionAds[1]/Companion/CompanionClickTracking", CreativeNode);
            this.CreativeTrackings = ParseTracking("//CompanionAds[1]/Companion/TrackingEvents/Tracking[@event]", "event", CreativeNode);
        }

        private string RemoveNamespaces(string xml)
        {
            // Removes every xmlns or xmlns:prefix attribute in the document, whether it is quoted
            // with double or single quotes.
            xml = System.Text.RegularExpressions.Regex.Replace(xml, @"xmlns(:\w+)?=((?:""[^""]*"")|(?:'[^']*'))", string.Empty, System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Remove namespaces from the VAST tag, like <VAST xmlns:xsi="http://www.w3.org/2001/XMLSchema" xmlns:xsd="http://www.w3.org/2001/XMLSchema">
            int startIndex = xml.IndexOf("<VAST");
            // Uses whichever of "<VAST" or "<vast" appears first, so either casing of the root tag
            // is handled.
            int startIndexLowercase = xml.IndexOf("<vast");
            if (startIndex == -1 || (startIndexLowercase != -1 && startIndexLowercase < startIndex))
                startIndex = startIndexLowercase;

            if (startIndex != -1) {
                int endIndex = xml.IndexOf(">", startIndex);
                // The offset 5 is the length of "<VAST". This slice is the attribute text between
                // the tag name and its closing '>'.
                string originalVastNode = xml.Substring(startIndex + 5, endIndex - startIndex - 5);
                // Replaces every attribute on the root tag, prefixed or not, with a space. A
                // prefixed attribute such as xsi:something would otherwise reference a prefix
                // whose declaration was just removed, and LoadXml would reject it.
                string newVastNode = System.Text.RegularExpressions.Regex.Replace(originalVastNode, @"\s+([a-zA-Z0-9-]+)(?:\:[a-zA-Z0-9]+)?=((?:""[^""]*"")|(?:'[^']*'))", " ");
                xml = xml.Substring(0, startIndex + 5) + newVastNode + xml.Substring(endIndex);
            }

            return xml;
        }

        /// <summary>
        /// Appends the other instance's impression, error, click and linear tracking URLs. Media,
        /// duration and companion fields are left untouched.
        /// </summary>
        public void MergeWith(BeldenixVast vast) {
            ClickTrackings.AddRange(vast.ClickTrackings);
            Impressions.AddRange(vast.Impressions);
            Errors.AddRange(vast.Errors);

            // Event keys missing here get a new list first, so both sides' URLs end up under the
            // same key.
            foreach (string trackingEvent in vast.Trackings.Keys) {
                List<string> list = Trackings.ContainsKey(trackingEvent) ? Trackings[trackingEvent] : null;
                if (list == null) {
                    list = new List<string>();
                    Trackings[trackingEvent] = list;
                }
                list.AddRange(vast.Trackings[trackingEvent]);
            }
        }

        /// <summary>
        /// Returns the trimmed URL of the chosen MediaFile, or null when the type is neither audio
        /// nor video or no file of an accepted mime type exists. Duration is set as a side effect.
        /// </summary>
        private string ParseMediaUrl(CreativeType mediaType)
        {
            if (mediaType == CreativeType.AUDIO)
            {
                // Builds a filter such as MediaFile[@type="audio/mp3" or @type="audio/mpeg" ...].
                // In XPath, //Linear[1] selects every Linear element that is the first Linear
                // child of its parent.
                XmlNodeList urlList = this.mDoc.SelectNodes(@"//Linear[1]/MediaFiles/MediaFile[@type=""" + string.Join(@""" or @type=""", AUDIO_MIME_TYPES) + @"""]");
                if (urlList == null || urlList.Count <= 0) return null;

                XmlNode finalMediaFile = PickSuitableAudioMediaFile(urlList);
                ParseAudioDuration(finalMediaFile);

                return finalMediaFile.InnerText.Trim();
            }
            else if (mediaType == CreativeType.VIDEO)
            {
                XmlNodeList urlList = this.mDoc.SelectNodes(@"//Linear[1]/MediaFiles/MediaFile[@type=""video/mp4""]");
                if (urlList == null || urlList.Count <= 0) return null;

                XmlNode finalMediaFile = PickSuitableMediaFile(urlList);
                // Video uses the same duration lookup as audio.
                ParseAudioDuration(finalMediaFile);

                return finalMediaFile.InnerText.Trim();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Looks for a duration in order: the media file's own duration attribute, then the
        /// enclosing Linear's duration attribute, then that Linear's Duration child element.
        /// Unparsable values fall through to the next source, and the last fallback is -1.
        /// </summary>
        private void ParseAudioDuration(XmlNode mediaFile)
        {
            if (mediaFile == null)
            {
                Duration = -1;
                return;
            }

            double outDuration;
            if (mediaFile.Attributes["duration"] != null && ParseTime(mediaFile.Attributes["duration"].InnerText, out outDuration))
            {
                Duration = outDuration;
                return;
            }

            XmlNode parentNode = FindLinearNode(mediaFile);
            if (parentNode != null)
            {
                if (parentNode.Attributes["duration"] != null && ParseTime(parentNode.Attributes["duration"].InnerText, out outDuration))
                {
                    Duration = outDuration;
                    return;
                }

                XmlNode parentNodeDuration = parentNode.SelectSingleNode(@"Duration");
                if (parentNodeDuration != null && ParseTime(parentNodeDuration.InnerText, out outDuration))
                {
                    Duration = outDuration;
                    return;
                }
            }

            Duration = -1;
        }

        /// <summary>
        /// Walks up the ancestors and returns the first one named Linear, compared
        /// case-insensitively, or null when there is none.
        /// </summary>
        private XmlNode FindLinearNode(XmlNode mediaFile)
        {
            for (XmlNode it = mediaFile.ParentNode; it != null; it = it.ParentNode)
            {
                if (it.Name.Equals("Linear", StringComparison.OrdinalIgnoreCase))
                {
                    return it;
                }
            }

            return null;
        }

        /// Returns whether it could be parsed or not
        private bool ParseTime(string source, out double outDuration)
        {
            // Callers only use outDuration when true is returned.
            outDuration = -1;
            if (string.IsNullOrEmpty(source)) return false;

            // Time in format of 00:00:10.011 for example
            if (source.Contains(":"))
            {
                try
                {
                    // "00:00:10.011" parses to 10.011 seconds. TimeSpan.Parse throws on bad input,
                    // and the catch turns that into false.
                    TimeSpan span = TimeSpan.Parse(source);
                    outDuration = span.TotalSeconds;
                    return true;
                }
                catch
                {
                    return false;
                }
            } 
            // Or time in seconds
            else
            {
                // "10.5" gives 10.5. The invariant culture keeps a dot decimal separator on any
                // device locale. On failure TryParse sets the out value to 0 and returns false.
                return double.TryParse(source, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out outDuration);
            }
        }

        /// <summary>
        /// Image companions win over HTML ones: HTML resources are only searched when no JPEG, PNG
        /// or GIF static resource exists. The image filter accepts the mime type in either the
        /// creativeType or the type attribute.
        /// </summary>
        private void LookForCompanionAds()
        {
            // Look for images in creative
            XmlNodeList imgList = this.mDoc.SelectNodes(@"//CompanionAds[1]/Companion/StaticResource[@creativeType=""image/jpeg"" or @creativeType=""image/png"" or @creativeType=""image/gif"" or @type=""image/jpeg"" or @type=""image/png"" or @type=""image/gif""]");
            if (imgList != null && imgList.Count > 0)
            {
                XmlNode finalCreative = PickSuitableCreativeImage(imgList);
                CreativeType = CreativeType.IMAGE;
                // Takes creativeType when it is present and non-empty, otherwise type. One of them
                // must exist because the XPath filter required a match.
                CreativeMimeType = (finalCreative.Attributes["creativeType"] != null && !string.IsNullOrEmpty(finalCreative.Attributes["creativeType"].InnerText)) ? finalCreative.Attributes["creativeType"].InnerText : finalCreative.Attributes["type"].InnerText;
                CreativeUrl = finalCreative.InnerText.Trim();
                CreativeHtmlContents = null;
                CreativeNode = finalCreative.ParentNode;
                // Width and height come from the Companion element, not from the resource.
                // int.Parse throws when either attribute is missing or not an integer.
                CreativeWidth = int.Parse(CreativeNode.Attributes["width"].InnerText);
                CreativeHeight = int.Parse(CreativeNode.Attributes["height"].InnerText);
                return;
            }

            // Look for HTML creative
            XmlNodeList htmlList = this.mDoc.SelectNodes(@"//CompanionAds[1]/Companion/HTMLResource");
            if (htmlList != null && htmlList.Count > 0)
            {
                XmlNode finalCreative = PickSuitableCreativeHtml(htmlList);
                CreativeType = CreativeType.HTML;
                CreativeMimeType = "text/html";
                CreativeUrl = null;
                CreativeHtmlContents = finalCreative.InnerText.Trim();
                CreativeNode = finalCreative.ParentNode;
                CreativeWidth = int.Parse(CreativeNode.Attributes["width"].InnerText);
                CreativeHeight = int.Parse(CreativeNode.Attributes["height"].InnerText);
                return;
            }

            // No companion is found
            CreativeUrl = null;
        }

        /// <summary>
        /// Chooses the file whose mime type ranks earliest in AUDIO_MIME_TYPES. Unknown types get
        /// weight 9999. For example, with mp3 and ogg candidates, mp3 (index 0) wins over ogg. Ties
        /// on rank go to the higher bitrate.
        /// </summary>
        private XmlNode PickSuitableAudioMediaFile(XmlNodeList nodeList)
        {
            XmlNode finalMedia = null;
            int finalMimeWeight = 9999;
            string finalMimeType = null;
    
            foreach (XmlNode creative in nodeList) 
            {
                string mimeType = creative.Attributes["type"].InnerText.Trim().ToLower();
                int mimeWeight = AUDIO_MIME_TYPES.IndexOf(mimeType);
                if (mimeWeight == -1) mimeWeight = 9999;
    
                if (finalMedia == null) 
                {
                    finalMedia = creative;
                    finalMimeWeight = mimeWeight;
                    finalMimeType = mimeType;
                } 
                else if (mimeWeight < finalMimeWeight) 
                {
                    finalMimeWeight = mimeWeight;
                    finalMedia = creative;
                    finalMimeType = mimeType;
                } 
                else if (mimeWeight == finalMimeWeight) 
                {
                    // A missing bitrate reads as 99999, so on a tie it beats any declared bitrate
                    // below that.
                    int bitrate = creative.Attributes["bitrate"] != null ? int.Parse(creative.Attributes["bitrate"].InnerText) : 99999;
                    int finalCreativeBitRate = finalMedia.Attributes["bitrate"] != null ? int.Parse(finalMedia.Attributes["bitrate"].InnerText) : 99999;
    
                    if (bitrate > finalCreativeBitRate) 
                    {
                        finalMedia = creative;
                        finalMimeType = mimeType;
                    }
                }
            }

            // Maps the chosen mime type onto Unity's AudioType. AAC maps to AUDIOQUEUE, which
            // matches it being listed only on the iPhone player.
            if (finalMimeType != null) {
                if (finalMimeType == "audio/mpeg" || finalMimeType == "audio/mpeg3" || finalMimeType == "audio/mp3") {
                    this.AudioType = UnityEngine.AudioType.MPEG;
                } else if (finalMimeType == "audio/ogg" || finalMimeType == "audio/vorbis") {
                    this.AudioType = UnityEngine.AudioType.OGGVORBIS;
                } else if (finalMimeType == "audio/wav" || finalMimeType == "audio/wave") {
                    this.AudioType = UnityEngine.AudioType.WAV;
                } else if (finalMimeType == "audio/aac") {
                    this.AudioType = UnityEngine.AudioType.AUDIOQUEUE;
                }
            }
    
            return finalMedia;
        }

        /// <summary>
        /// Searches within a bitrate window and widens it when nothing fits: 320..960, then
        /// 1..1960, 1..2960, up to 1..10960. A last pass covers 0..99999999 with fallback off. A
        /// missing bitrate reads as 99999, so such files can only be chosen in that last pass.
        /// </summary>
        private XmlNode PickSuitableMediaFile(XmlNodeList nodeList, int targetAssetBitRateMin = -1, int targetAssetBitRateMax = -1, bool fallback = true)
        {
            // -1 is the sentinel for "use the default window", so the first call searches
            // 320..960.
            if (targetAssetBitRateMin == -1) targetAssetBitRateMin = MEDIA_MIN_BITRATE;
            if (targetAssetBitRateMax == -1) targetAssetBitRateMax = MEDIA_MAX_BITRATE;
            int finalAssetBitRateWeight = -1;
            // Starting at 99999 makes the first in-window asset always count as closer, so it is
            // always taken.
            float finalAssetAspectRatioWeight = 99999;
            XmlNode finalAsset = null;

            foreach (XmlNode asset in nodeList)
            {
                int bitrate = asset.Attributes["bitrate"] != null ? int.Parse(asset.Attributes["bitrate"].InnerText) : 99999;
                float width = int.Parse(asset.Attributes["width"].InnerText) * 1.0f;
                float height = int.Parse(asset.Attributes["height"].InnerText) * 1.0f;
                float mediaAspectRatio = width * 1.0f / height;

                if (bitrate <= targetAssetBitRateMax && bitrate >= targetAssetBitRateMin) 
                {
                    var aspectRatioMatchesThreshold = Math.Abs(mediaAspectRatio - mTargetAspectRatio) <= ASPECT_RATIO_MATCH_THRESHOLD;
                    // Compares against the aspect ratio of the current pick, not against the best
                    // ratio seen overall.
                    var aspectRatioIsCloserThanOthers = Math.Abs(mediaAspectRatio - mTargetAspectRatio) < Math.Abs(finalAssetAspectRatioWeight - mTargetAspectRatio) - ASPECT_RATIO_IMPROVEMENT_THRESHOLD;

                    if (aspectRatioMatchesThreshold || aspectRatioIsCloserThanOthers) 
                    {
                        // A matching asset replaces the pick when it has a higher bitrate or a
                        // clearly closer ratio. For example, with a 1.778 target, a 1280x720 file
                        // at 800 kbps beats a 640x360 file at 500 kbps, because both match and 800
                        // > 500. With fallback off, any candidate that passes the aspect test
                        // replaces the previous one, so the last one wins.
                        if (bitrate > finalAssetBitRateWeight || aspectRatioIsCloserThanOthers || !fallback) 
                        {
                            finalAssetBitRateWeight = bitrate;
                            finalAssetAspectRatioWeight = mediaAspectRatio;
                            finalAsset = asset;
                        }
                    }
                }
            }

            if (finalAsset == null) 
            {
                // The window stops widening once its upper bound passes 10000 (after 10960). The
                // final wide pass runs only while fallback is still on, and it returns null when
                // even that pass finds nothing.
                if (targetAssetBitRateMax <= 10000) // Avoid very huge loops and ensure max iterations
                {
                    finalAsset = PickSuitableMediaFile(nodeList, 1, targetAssetBitRateMax + 1000, fallback);
                } 
                else if (fallback) 
                {
                    finalAsset = PickSuitableMediaFile(nodeList, 0, 99999999, false);
                }
            }

            return finalAsset;
        }

        /// <summary>
        /// Chooses the image resource whose Companion ratio matches the target, preferring the
        /// width closest to the target width. The fallback pass drops that preference, so the last
        /// candidate passing the aspect test wins.
        /// </summary>
        private XmlNode PickSuitableCreativeImage(XmlNodeList nodeList, bool fallback = true)
        {
            // For target sizes of 24 or less in either dimension, every widthWeight is 99999. Then
            // "width is closer" is never true, and among matching candidates the first one is
            // kept.
            bool shouldCompareWidth = mTargetWidth > 24 && mTargetHeight > 24;
            XmlNode finalAsset = null;
            float finalAssetAspectRatioWeight = 99999;
            float finalAssetWidthWeight = 99999;

            foreach (XmlNode imgNode in nodeList) 
            {
                float width = int.Parse(imgNode.ParentNode.Attributes["width"].InnerText) * 1.0f;
                float height = int.Parse(imgNode.ParentNode.Attributes["height"].InnerText) * 1.0f;
                // For example, with a target width of 300, a 320-wide companion weighs 20 and a
                // 728-wide companion weighs 428, so the 320-wide one is preferred.
                float widthWeight = shouldCompareWidth ? Math.Abs(width - mTargetWidth) : 99999;
                float aspectRatioWeight = width * 1.0f / height;

                var aspectRatioMatchesThreshold = Math.Abs(aspectRatioWeight - mTargetAspectRatio) <= ASPECT_RATIO_MATCH_THRESHOLD;
                var aspectRatioIsCloserThanOthers = Math.Abs(aspectRatioWeight - mTargetAspectRatio) < Math.Abs(finalAssetAspectRatioWeight - mTargetAspectRatio) - ASPECT_RATIO_IMPROVEMENT_THRESHOLD;
                var widthIsCloserThanOthers = widthWeight < finalAssetWidthWeight;

                if (aspectRatioMatchesThreshold || aspectRatioIsCloserThanOthers) 
                {
                    if (aspectRatioIsCloserThanOthers || widthIsCloserThanOthers || !fallback) 
                    {
                        finalAssetAspectRatioWeight = aspectRatioWeight;
                        finalAssetWidthWeight = widthWeight;
                        finalAsset = imgNode;
                    }
                }
            }

            // Retries once with fallback off. The retry passes false, so the recursion cannot go
            // deeper.
            if (finalAsset == null && fallback) 
            {
                finalAsset = PickSuitableCreativeImage(nodeList, false);
            }

            return finalAsset;
        }

        /// <summary>
        /// Uses the same selection as PickSuitableCreativeImage, applied to HTMLResource elements
        /// and their Companion sizes.
        /// </summary>
        private XmlNode PickSuitableCreativeHtml(XmlNodeList nodeList, bool fallback = true)
        {
            bool shouldCompareWidth = mTargetWidth > 24 && mTargetHeight > 24;
            XmlNode finalAsset = null;
            float finalAssetAspectRatioWeight = 99999;
            float finalAssetWidthWeight = 99999;

            foreach (XmlNode imgNode in nodeList) 
            {
                float width = int.Parse(imgNode.ParentNode.Attributes["width"].InnerText) * 1.0f;
                float height = int.Parse(imgNode.ParentNode.Attributes["height"].InnerText) * 1.0f;
                float aspectRatioWeight = width * 1.0f / height;
                float widthWeight = shouldCompareWidth ? Math.Abs(width - mTargetWidth) : 99999;

                var aspectRatioMatchesThreshold = Math.Abs(aspectRatioWeight - mTargetAspectRatio) <= ASPECT_RATIO_MATCH_THRESHOLD;
                var aspectRatioIsCloserThanOthers = Math.Abs(aspectRatioWeight - mTargetAspectRatio) < Math.Abs(finalAssetAspectRatioWeight - mTargetAspectRatio) - ASPECT_RATIO_IMPROVEMENT_THRESHOLD;
                var widthIsCloserThanOthers = widthWeight < finalAssetWidthWeight;

                if (aspectRatioMatchesThreshold || aspectRatioIsCloserThanOthers) 
                {
                    if (aspectRatioIsCloserThanOthers || widthIsCloserThanOthers || !fallback) 
                    {
                        finalAssetAspectRatioWeight = aspectRatioWeight;
                        finalAssetWidthWeight = widthWeight;
                        finalAsset = imgNode;
                    }
                }
            }

            if (finalAsset == null && fallback) 
            {
                finalAsset = PickSuitableCreativeHtml(nodeList, false);
            }

            return finalAsset;
        }

        /// <summary>
        /// True when potentialParent is the direct parent or one of roughly the next ten ancestors
        /// of child. Deeper ancestors are not found.
        /// </summary>
        private bool IsChild(XmlNode child, XmlNode potentialParent)
        {
            if (child == null) return false;
            if (potentialParent == null) return false;

            int it = 10; // Max iterations
            XmlNode node = child;
            if (node.ParentNode == potentialParent) return true;
            while (it-- > 0 && node.ParentNode != null)
            {
                if (node.ParentNode == potentialParent) return true;
                node = node.ParentNode;
            }

            return false;
        }

        /// <summary>
        /// Returns the trimmed text of the first match, or of the first match inside
        /// potentialParent when one is given. Returns an empty string, never null, when nothing
        /// matches.
        /// </summary>
        private string ParseString(string xpath, XmlNode potentialParent = null)
        {
            if (potentialParent == null) {
                XmlNode node = this.mDoc.SelectSingleNode(xpath);
                if (node == null)
                    return string.Empty;
                return node.InnerText.Trim();
            } else {
                foreach (XmlNode node in this.mDoc.SelectNodes(xpath)) {
                    if (IsChild(node, potentialParent)) {
                        return node.InnerText.Trim();
                    }
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Returns matches in document order, keeping only non-empty trimmed texts and, when
        /// potentialParent is given, only nodes inside it.
        /// </summary>
        private List<string> ParseStringArray(string xpath, XmlNode potentialParent = null)
        {
            List<string> values = new List<string>();

            foreach (XmlNode node in this.mDoc.SelectNodes(xpath)) {
                if (potentialParent == null || IsChild(node, potentialParent)) {
                    string value = node.InnerText.Trim();
                    if (!string.IsNullOrEmpty(value)) {
                        values.Add(value);
                    }
                }
            }

            return values;
        }

        private Dictionary<string, List<string>> ParseTracking(string xpath, string eventName, XmlNode potentialParent = null)
        {
            Dictionary<string, List<string>> values = new Dictionary<string, List<string>>();
            XmlNodeList nodeList = mDoc.SelectNodes(xpath);

            if (nodeList != null && nodeList.Count > 0) {
                foreach (XmlNode node in nodeList) 
                {
                    if (potentialParent == null || IsChild(node, potentialParent)) {
                        string trackingEvent = node.Attributes[eventName].Value;
                        string value = node.InnerText.Trim();
                        if (!values.ContainsKey(trackingEvent)) {
                            values.Add(trackingEvent, new List<string>());
                        }
                        values[trackingEvent].Add(value);
                    }
                }
            }

            return values;
        }

        /// <summary>
        /// Replaces VAST macros in a tracking URL, in both their bracketed and percent-encoded
        /// forms (e.g. [ERRORCODE] and %5BERRORCODE%5D). Macros whose argument is not supplied are
        /// left in place.
        /// </summary>
        public static string ParseUrl(string url, string assetUrl = null, double timeOffset = -1, string errorCode = null)
        {
            System.Random random = new System.Random();
            // An 8-digit number from 10000000 to 99999998, because the upper bound of Next is
            // exclusive. A new Random is created on each call.
            string cacheBusting = random.Next(10000000, 99999999).ToString();

            url = url.Replace("[CACHEBUSTING]", cacheBusting);
            url = url.Replace("%5BCACHEBUSTING%5D", cacheBusting);

            if (assetUrl != null)
            {
                string escapedUri = UnityEngine.Networking.UnityWebRequest.EscapeURL(assetUrl);
                url = url.Replace("[ASSETURI]", escapedUri);
                url = url.Replace("%5BASSETURI%5D", escapedUri);
            }

            if (errorCode != null) {
                url = url.Replace("[ERRORCODE]", errorCode);
                url = url.Replace("%5BERRORCODE%5D", errorCode);
            }

            DateTime now = System.DateTime.Now;
            // Local time with its UTC offset (the K specifier). Colons are then percent-encoded so
            // the value can sit in a query string.
            string timeStamp = now.ToString("yyyy-MM-ddTHH:mm:ss.fffK");
            string escapedTimeStamp = timeStamp.Replace(":", "%3A");
            url = url.Replace("[TIMESTAMP]", escapedTimeStamp);
            url = url.Replace("%5BTIMESTAMP%5D", escapedTimeStamp);

            // Video playing time stuff
            if (timeOffset >= 0)
            {
                TimeSpan duration;
                try 
                {
                    // FromSeconds throws for NaN or values too large for a TimeSpan; in those
                    // cases the playhead falls back to 0.
                    duration = TimeSpan.FromSeconds(timeOffset);
                } 
                catch (Exception) 
                {
                    BeldenixDebug.LogWarning("Invalid time offset: " + timeOffset + ". Using 0 instead.");
                    duration = TimeSpan.FromSeconds(0);
                }

                // For example, 75.5 seconds gives "00:01:15.500", which becomes
                // "00%3A01%3A15.500". Hours drops whole days, so offsets of 24 hours or more wrap
                // around.
                string durationString = String.Format("{0:D2}:{1:D2}:{2:D2}.{3:D3}",
                    duration.Hours,
                    duration.Minutes,
                    duration.Seconds,
                    duration.Milliseconds
                );
                string escapedDuration = durationString.Replace(":", "%3A");

                url = url.Replace("[CONTENTPLAYHEAD]", escapedDuration);
                url = url.Replace("%5BCONTENTPLAYHEAD%5D", escapedDuration);
                url = url.Replace("[ADPLAYHEAD]", escapedDuration);
                url = url.Replace("%5BADPLAYHEAD%5D", escapedDuration);
                url = url.Replace("[MEDIAPLAYHEAD]", escapedDuration);
                url = url.Replace("%5BMEDIAPLAYHEAD%5D", escapedDuration);
            }

            // The application identifier is URL-escaped before it replaces APPBUNDLE.
            string escapedIdentifier = UnityEngine.Networking.UnityWebRequest.EscapeURL(Application.identifier);
            url = url.Replace("[APPBUNDLE]", escapedIdentifier);
            url = url.Replace("%5BAPPBUNDLE%5D", escapedIdentifier);

            return url;
        }
    }
}
