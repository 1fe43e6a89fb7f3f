// Stand-in for Unity's audio types (UnityEngine, UnityEngine.Audio): sources and clips hold their settings, Play marks a source playing for its clip's length; no sound.
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic }
    public enum AudioDataLoadState { Unloaded, Loaded }

    public sealed class AudioClip : Object
    {
        public int samples { get; internal set; }
        public int channels { get; internal set; } = 1;
        public int frequency { get; internal set; } = 44100;
        public float length => samples / (float)frequency;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
    }

    public sealed class AudioSource : Behaviour
    {
        private bool playing;
        private float startedAt;
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool mute;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float dopplerLevel = 1f;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;

        // Playing from Play until Stop, or until the clip's length has passed unless looping.
        public bool isPlaying => playing && clip && (loop || Time.time - startedAt < clip.length / Mathf.Max(pitch, 0.01f));

        public void Play()
        {
            playing = true;
            startedAt = Time.time;
        }

        public void Stop() => playing = false;

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = volume;
            source.spatialBlend = 1f;
            source.Play();
            Destroy(go, clip.length);
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume = 1f;
        public static bool pause;
    }

    // Looked up by reflection (unityAudioDisabled); the stand-in has no such member, so Unity audio counts as on.
    public static class AudioSettings
    {
    }
}
