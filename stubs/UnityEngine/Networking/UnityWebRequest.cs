// Stand-in for Unity's UnityWebRequest (UnityEngine.UnityWebRequestModule and
// UnityWebRequestAudioModule): only file URIs, read from disk; an audio clip's length comes from
// the file's own header (WAV here), or from the served decoders NVorbis (.ogg) and NLayer (.mp3).
using System;
using System.IO;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Unity derives this from AsyncOperation, which reports progress and completion; here it
    /// carries nothing, because SendWebRequest has already finished before it returns one.
    /// </summary>
    public class UnityWebRequestAsyncOperation : YieldInstruction { }

    public class DownloadHandler { }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioType Type;
        internal AudioClip Clip;

        public static AudioClip GetContent(UnityWebRequest www) =>
            www.downloadHandler is DownloadHandlerAudioClip h ? h.Clip : null;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, DataProcessingError }

        public string url { get; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; set; }

        public UnityWebRequest(string url) { this.url = url; }

        /// <summary>Reads the file at once; an audio clip's request fails when the file is not audio of its type.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Unity starts the request and returns while it runs, with result still InProgress;
            // here the file is read and result is set before returning, and new Uri throws when
            // the URL is not absolute.
            string path = new Uri(url).LocalPath;
            var audio = downloadHandler as DownloadHandlerAudioClip;
            float? seconds = audio != null && File.Exists(path) ? AudioDecoding.Length(File.ReadAllBytes(path), audio.Type) : null;
            if (!File.Exists(path))
                (result, error) = (Result.ConnectionError, "Cannot connect to destination host");
            else if (audio != null && seconds == null)
                (result, error) = (Result.DataProcessingError, "Failed to decode audio");
            else
            {
                if (audio != null) audio.Clip = new AudioClip { name = Path.GetFileNameWithoutExtension(path), length = seconds.Value };
                result = Result.Success;
            }
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new(uri) { downloadHandler = new DownloadHandlerAudioClip { Type = audioType } };
    }

    internal static class AudioDecoding
    {
        /// <summary>Seconds of audio in the file, or null when the file cannot be read as that type.</summary>
        internal static float? Length(byte[] bytes, AudioType type)
        {
            if (type == AudioType.OGGVORBIS || type == AudioType.MPEG)
            {
                try
                {
                    using var stream = new MemoryStream(bytes);
                    double seconds;
                    if (type == AudioType.OGGVORBIS) { using var vorbis = new NVorbis.VorbisReader(stream, false); seconds = vorbis.TotalTime.TotalSeconds; }
                    else { using var mpeg = new NLayer.MpegFile(stream); seconds = mpeg.Duration.TotalSeconds; }
                    return seconds > 0 ? (float)seconds : null;
                }
                catch (Exception) { return null; }
            }
            if (type != AudioType.WAV || bytes.Length < 44) return null;
            if (System.Text.Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE") return null;
            int byteRate = 0;
            for (int pos = 12; pos + 8 <= bytes.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(bytes, pos, 4);
                int size = BitConverter.ToInt32(bytes, pos + 4);
                if (id == "fmt ") byteRate = BitConverter.ToInt32(bytes, pos + 16);
                if (id == "data") return byteRate > 0 ? Math.Min(size, bytes.Length - pos - 8) / (float)byteRate : null;
                pos += 8 + size + (size & 1);
            }
            return null;
        }
    }
}
