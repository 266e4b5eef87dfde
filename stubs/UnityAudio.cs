// Stand-in du son d'Unity (AudioSource, AudioClip, UnityEngine.Audio, UnityEngine.Networking) : rien
// n'est entendu. Un fichier chargé est vraiment décodé (.wav par son en-tête RIFF, .ogg avec NVorbis,
// .mp3 avec NLayer) pour que son clip ait la vraie durée du fichier ; une source « joue » de son Play
// jusqu'à la fin de cette durée.
using System;
using System.IO;
using System.Text;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioType { MPEG, OGGVORBIS, WAV }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        /// <summary>
        /// Channels, frequency and the stream flag are ignored and only the length is kept, whereas
        /// a Unity clip also reports its channels, frequency and samples.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, length = (float)lengthSamples / frequency };
    }

    public class AudioSource : Behaviour
    {
        private float _volume = 1f;
        private float? _fin;

        public AudioClip clip;
        public float pitch = 1f, spatialBlend, dopplerLevel = 1f, maxDistance = 500f;
        public bool loop, playOnAwake = true, ignoreListenerPause;
        public AudioMixerGroup outputAudioMixerGroup;

        public float volume
        {
            get => _volume;
            set => _volume = Math.Clamp(value, 0f, 1f);
        }

        public bool isPlaying => !detruit && _fin is float fin && (loop || Time.time < fin);

        public void Play() => _fin = clip == null ? null : Time.time + clip.length / Math.Abs(pitch);
        public void Stop() => _fin = null;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, DataProcessingError }

        internal string uri;
        internal AudioType type;
        internal AudioClip clip;

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        // La requête est faite tout de suite : lire le fichier, puis le décoder.
        public AsyncOperation SendWebRequest()
        {
            try
            {
                // Only the local path of the URI is read from disk, so an http address fails here
                // with DataProcessingError, where Unity would download it.
                string chemin = new Uri(uri).LocalPath;
                clip = type switch
                {
                    AudioType.WAV => Decodeur.Wav(File.ReadAllBytes(chemin)),
                    AudioType.OGGVORBIS => Decodeur.Ogg(chemin),
                    _ => Decodeur.Mp3(chemin)
                };
                result = Result.Success;
            }
            catch (Exception e)
            {
                result = Result.DataProcessingError;
                error = e.Message;
            }
            return new AsyncOperation();
        }

        /// <summary>
        /// Empty in this stub, while Unity's Dispose releases the request's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new() { uri = uri, type = audioType };
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }

    internal static class Decodeur
    {
        public static AudioClip Wav(byte[] o)
        {
            if (o.Length < 12 || Encoding.ASCII.GetString(o, 0, 4) != "RIFF" || Encoding.ASCII.GetString(o, 8, 4) != "WAVE")
                throw new InvalidDataException("pas un fichier RIFF/WAVE");
            int canaux = 0, frequence = 0, bits = 0;
            for (int i = 12; i + 8 <= o.Length; )
            {
                string bloc = Encoding.ASCII.GetString(o, i, 4);
                int taille = BitConverter.ToInt32(o, i + 4);
                if (bloc == "fmt " && i + 24 <= o.Length)
                {
                    canaux = BitConverter.ToInt16(o, i + 10);
                    frequence = BitConverter.ToInt32(o, i + 12);
                    bits = BitConverter.ToInt16(o, i + 22);
                }
                else if (bloc == "data" && canaux > 0 && bits >= 8 && frequence > 0)
                    return AudioClip.Create("", Math.Min(taille, o.Length - i - 8) / (canaux * (bits / 8)), canaux, frequence, false);
                if (taille < 0) break;
                i += 8 + taille + (taille & 1);
            }
            throw new InvalidDataException("bloc fmt ou data manquant");
        }

        public static AudioClip Ogg(string chemin)
        {
            using var lecteur = new NVorbis.VorbisReader(chemin);
            return AudioClip.Create("", (int)lecteur.TotalSamples, lecteur.Channels, lecteur.SampleRate, false);
        }

        // Le mp3 est décodé en entier : seul le nombre d'échantillons lus donne sa vraie durée.
        public static AudioClip Mp3(string chemin)
        {
            using var mpeg = new NLayer.MpegFile(chemin);
            var tampon = new float[8192];
            long total = 0;
            for (int n; (n = mpeg.ReadSamples(tampon, 0, tampon.Length)) > 0; ) total += n;
            if (total == 0 || mpeg.Channels == 0) throw new InvalidDataException("aucune trame MPEG lisible");
            return AudioClip.Create("", (int)(total / mpeg.Channels), mpeg.Channels, mpeg.SampleRate, false);
        }
    }
}
