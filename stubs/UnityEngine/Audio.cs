// Stand-in for the Unity engine's audio: Unity is not rebuilt; only what the SDK and its example host
// call. No sound is made: a clip knows its real length (read from WAV data) and a source's time
// advances with the real frame time while it plays.
using System;

namespace UnityEngine
{
    public enum AudioType { MPEG = 13, OGGVORBIS = 14, WAV = 20, AUDIOQUEUE = 24 }

    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1 }

    public sealed class AudioClip : Object
    {
        private AudioClip() { }

        /// <summary>Seconds.</summary>
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }

        /// <summary>Sample frames (per channel).</summary>
        public int samples { get; private set; }

        public int frequency { get; private set; }

        /// <summary>Reads a RIFF/WAVE header (fmt and data chunks); null when the data is not WAV.</summary>
        internal static AudioClip FromWav(byte[] data, string name)
        {
            if (data == null || data.Length < 12 || Tag(data, 0) != "RIFF" || Tag(data, 8) != "WAVE") return null;
            int channels = 0, rate = 0, bits = 0;
            long pos = 12;
            while (pos + 8 <= data.Length)
            {
                string id = Tag(data, (int)pos);
                long size = BitConverter.ToUInt32(data, (int)pos + 4);
                long body = pos + 8;
                if (id == "fmt " && size >= 16 && body + 16 <= data.Length)
                {
                    channels = BitConverter.ToUInt16(data, (int)body + 2);
                    rate = BitConverter.ToInt32(data, (int)body + 4);
                    bits = BitConverter.ToUInt16(data, (int)body + 14);
                }
                else if (id == "data")
                {
                    if (channels <= 0 || rate <= 0 || bits <= 0) return null;
                    long available = Math.Min(size, data.Length - body); // a streamed header may claim more
                    int frameBytes = channels * ((bits + 7) / 8);
                    return new AudioClip { name = name, frequency = rate, samples = (int)(available / frameBytes) };
                }
                pos = body + size + (size & 1);
            }
            return null;
        }

        private static string Tag(byte[] data, int offset)
        {
            return System.Text.Encoding.ASCII.GetString(data, offset, 4);
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private float m_time;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float dopplerLevel { get; set; } = 1f;
        public bool isPlaying { get; private set; }

        /// <summary>Playback position in seconds, within the clip.</summary>
        public float time
        {
            get { return m_time; }
            set { m_time = Mathf.Clamp(value, 0f, clip != null ? clip.length : 0f); }
        }

        public void Play()
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            if (clip == null) return;
            if (m_time >= clip.length) m_time = 0f;
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
            m_time = 0f;
        }

        internal override void Message(Msg msg)
        {
            if (msg == Msg.OnDisable) Stop();
            if (msg != Msg.Update || !isPlaying) return;
            if (clip == null)
            {
                Stop();
                return;
            }
            m_time += Time.unscaledDeltaTime;
            if (m_time < clip.length) return;
            if (loop && clip.length > 0f) m_time %= clip.length;
            else Stop();
        }
    }
}
