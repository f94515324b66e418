// Stand-in for the Unity engine's video player: Unity is not rebuilt; only what the SDK and its
// example host call. No frames are decoded: Prepare reads the real duration from the MP4 header
// (moov/mvhd) of the file or URL, and playback time advances with the real frame time.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip = 0, Url = 1 }

    public enum VideoRenderMode { CameraFarPlane = 0, RenderTexture = 2 }

    public enum VideoAspectRatio { FitHorizontally = 2, FitInside = 3 }

    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2 }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;

        private string m_url;
        private int m_generation;
        private bool m_preparing;
        private bool m_playWhenPrepared;
        private AudioSource[] m_audioTargets = new AudioSource[1];

        /// <summary>A file path, a file:// URL or an http(s) URL. Changing it stops the player.</summary>
        public string url
        {
            get { return m_url; }
            set
            {
                if (value == m_url) return;
                Stop();
                m_url = value;
            }
        }

        public VideoSource source { get; set; } = VideoSource.VideoClip;
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.CameraFarPlane;
        /// <summary>
        /// Only stored: the stub draws nothing into this texture, whereas Unity renders the video
        /// frames into it in RenderTexture mode.
        /// </summary>
        public RenderTexture targetTexture { get; set; }
        public VideoAspectRatio aspectRatio { get; set; } = VideoAspectRatio.FitHorizontally;
        /// <summary>
        /// Only stored: the stub outputs no sound in any mode, whereas Unity sends the audio
        /// directly or through the target AudioSource, as this mode selects.
        /// </summary>
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public double time { get; set; }

        /// <summary>Seconds, from the MP4 header once prepared; 0 before.</summary>
        public double length { get; private set; }

        /// <summary>
        /// The source is only kept in the array and never played, whereas Unity routes the track's
        /// audio to it when audioOutputMode is AudioSource.
        /// </summary>
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source)
        {
            if (trackIndex >= m_audioTargets.Length) Array.Resize(ref m_audioTargets, trackIndex + 1);
            m_audioTargets[trackIndex] = source;
        }

        /// <summary>Reads the duration in the background; isPrepared (or errorReceived) on a later frame.</summary>
        public void Prepare()
        {
            if (isPrepared || m_preparing || string.IsNullOrEmpty(m_url)) return;
            m_preparing = true;
            int generation = ++m_generation;
            string target = m_url;
            Task.Run(async () =>
            {
                double seconds;
                try
                {
                    seconds = await ReadDurationAsync(target).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    seconds = -1;
                }
                Engine.Post(() => Prepared(generation, target, seconds));
            });
        }

        /// <summary>Prepares first when needed, then plays from the current time.</summary>
        public void Play()
        {
            if (string.IsNullOrEmpty(m_url)) return;
            if (!isPrepared)
            {
                m_playWhenPrepared = true;
                Prepare();
                return;
            }
            isPlaying = true;
        }

        public void Pause()
        {
            m_playWhenPrepared = false;
            isPlaying = false;
        }

        /// <summary>Stops, rewinds and releases the prepared content.</summary>
        public void Stop()
        {
            m_generation++;
            m_preparing = false;
            m_playWhenPrepared = false;
            isPlaying = false;
            isPrepared = false;
            time = 0;
        }

        private void Prepared(int generation, string target, double seconds)
        {
            if (generation != m_generation || m_destroyed) return;
            m_preparing = false;
            if (seconds < 0)
            {
                m_playWhenPrepared = false;
                errorReceived?.Invoke(this, "Player failed to load movie: " + target);
                return;
            }
            length = seconds;
            isPrepared = true;
            if (m_playWhenPrepared)
            {
                m_playWhenPrepared = false;
                isPlaying = true;
            }
        }

        internal override void Message(Msg msg)
        {
            if (msg == Msg.OnEnable && playOnAwake) Play();
            else if (msg == Msg.OnDisable) Stop();
            else if (msg == Msg.Update && isPlaying)
            {
                time += Time.unscaledDeltaTime;
                if (time < length) return;
                if (isLooping)
                {
                    time = 0;
                    loopPointReached?.Invoke(this);
                }
                else
                {
                    time = length;
                    isPlaying = false;
                    loopPointReached?.Invoke(this);
                }
            }
        }

        private static async Task<double> ReadDurationAsync(string target)
        {
            if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                byte[] bytes = await UnityWebRequest.Http.GetByteArrayAsync(target).ConfigureAwait(false);
                return ReadMp4Duration(new MemoryStream(bytes, false));
            }
            using (FileStream file = File.OpenRead(UnityWebRequest.LocalPath(target)))
            {
                return ReadMp4Duration(file);
            }
        }

        /// <summary>Walks the top-level boxes to moov/mvhd: duration / timescale, or -1.</summary>
        internal static double ReadMp4Duration(Stream s)
        {
            var reader = new BinaryReader(s);
            long moov = FindBox(s, reader, 0, s.Length, "moov", out long moovEnd);
            if (moov < 0) return -1;
            long mvhd = FindBox(s, reader, moov, moovEnd, "mvhd", out long mvhdEnd);
            if (mvhd < 0 || mvhdEnd - mvhd < 20) return -1;
            s.Position = mvhd;
            int version = reader.ReadByte();
            s.Position = mvhd + 4 + (version == 1 ? 16 : 8);
            uint timescale = ReadUInt32(reader);
            ulong duration = version == 1 ? ((ulong)ReadUInt32(reader) << 32) | ReadUInt32(reader) : ReadUInt32(reader);
            return timescale == 0 ? -1 : (double)duration / timescale;
        }

        /// <summary>The body offset of the first box of that type in [start, end), or -1.</summary>
        private static long FindBox(Stream s, BinaryReader reader, long start, long end, string type, out long boxEnd)
        {
            long pos = start;
            while (pos + 8 <= end)
            {
                s.Position = pos;
                long size = ReadUInt32(reader);
                string name = Encoding.ASCII.GetString(reader.ReadBytes(4));
                long header = 8;
                if (size == 1)
                {
                    if (pos + 16 > end) break;
                    size = (long)(((ulong)ReadUInt32(reader) << 32) | ReadUInt32(reader));
                    header = 16;
                }
                else if (size == 0)
                {
                    size = end - pos;
                }
                if (size < header || pos + size > end) break;
                if (name == type)
                {
                    boxEnd = pos + size;
                    return pos + header;
                }
                pos += size;
            }
            boxEnd = -1;
            return -1;
        }

        private static uint ReadUInt32(BinaryReader reader)
        {
            byte[] b = reader.ReadBytes(4);
            if (b.Length < 4) throw new EndOfStreamException();
            return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        }
    }
}
