/*
 * Plays the mod's sound clips through Unity AudioSources and, alongside, through LucanaWaveOut
 * voices, with a distance-based volume worked out by hand. PlayOn, PlayAt and Launch create
 * short-lived sound objects. Launch and AttachGhost hand the clip to LucanaAttachedSound, which
 * starts it later once its object is active. Every start goes through PlaySource, which first
 * gives the active camera the only enabled AudioListener, then configures the source, starts the
 * wave voice and logs once per key. LucanaWaveVoice keeps the wave volume updated each frame with
 * the same GainAt formula.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Audio;

namespace LucanaMod.Survivors.Lucana.Components
{
    public static class LucanaAudio
    {
        /// <summary>
        /// Body sounds are mostly flat (30% spatial); projectile sounds are fully spatial and reach
        /// further.
        /// </summary>
        private const float BodyBlend = 0.3f;
        private const float BodyMinDistance = 10f;
        private const float BodyMaxDistance = 60f;
        private const float ProjectileBlend = 1f;
        private const float ProjectileMinDistance = 8f;
        private const float ProjectileMaxDistance = 80f;

        /// <summary>
        /// Keys already logged by PlaySource; HashSet.Add returns false for a repeat, which
        /// suppresses its log.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();
        private static bool loggedListener;
        private static bool chakramDebugDone;
        /// <summary>
        /// Null until the first lookup in UnityAudioDisabled, then cached for the rest of the
        /// session.
        /// </summary>
        private static bool? unityAudioDisabled;
        private static bool probedSource;

        public static void PlayOn(GameObject host, AudioClip clip, string key)
        {
            if (!host || !clip)
            {
                return;
            }

            // A child of the host, so the sound follows it; LucanaSoundLifetime receives the clip
            // length plus 0.1 s as its life.
            var source = new GameObject("LucanaSound_" + key);
            source.transform.SetParent(host.transform, false);
            PlaySource(source, clip, key, false);
            source.AddComponent<LucanaSoundLifetime>().life = clip.length + 0.1f;
        }

        public static void PlayAt(Vector3 position, AudioClip clip, string key)
        {
            if (!clip)
            {
                return;
            }

            var source = new GameObject("LucanaSound_" + key);
            source.transform.position = position;
            // A fixed point uses the projectile settings: full spatial blend and an 8 to 80 range.
            PlaySource(source, clip, key, true);
            source.AddComponent<LucanaSoundLifetime>().life = clip.length + 0.1f;
        }

        public static void Launch(Vector3 position, Vector3 direction, float speed, AudioClip clip, string key)
        {
            if (!clip)
            {
                return;
            }

            // A near-zero direction falls back to world forward so the sound still travels along
            // some axis.
            if (direction.sqrMagnitude < 0.0001f)
            {
                direction = Vector3.forward;
            }
            direction.Normalize();

            var source = new GameObject("LucanaSound_" + key);
            source.transform.position = position;
            var flying = source.AddComponent<LucanaFlyingSound>();
            flying.velocity = direction * speed;
            flying.life = clip.length + 0.1f;
            Attach(source, clip, key, false, true);
        }

        public static void AttachGhost(GameObject ghost, AudioClip clip, string key)
        {
            // waitForGhost holds the sound back while the ghost object still sits under
            // ModdedPrefabs.
            Attach(ghost, clip, key, true, true);
        }

        private static void Attach(GameObject host, AudioClip clip, string key, bool waitForGhost, bool projectile)
        {
            if (!host)
            {
                return;
            }

            // An existing LucanaAttachedSound is reused, so a second call before it starts
            // replaces its clip and key.
            var attached = host.GetComponent<LucanaAttachedSound>();
            if (!attached)
            {
                attached = host.AddComponent<LucanaAttachedSound>();
            }
            attached.clip = clip;
            attached.key = key;
            attached.waitForGhost = waitForGhost;
            attached.projectile = projectile;
        }

        internal static void PlaySource(GameObject host, AudioClip clip, string key, bool projectile)
        {
            // Listener setup runs before every play, so a camera change since the last sound is
            // picked up.
            EnsureListener();

            var source = host.GetComponent<AudioSource>();
            if (!source)
            {
                source = host.AddComponent<AudioSource>();
                source.playOnAwake = false;
            }

            source.loop = false;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.spatialBlend = projectile ? ProjectileBlend : BodyBlend;
            source.minDistance = projectile ? ProjectileMinDistance : BodyMinDistance;
            source.maxDistance = projectile ? ProjectileMaxDistance : BodyMaxDistance;
            source.pitch = 1f;
            source.mute = false;
            // With no mixer group the source goes directly to the listener.
            source.outputAudioMixerGroup = null;
            // The Unity source's volume is fixed from GainAt at the start position; only the wave
            // voice's volume is updated afterwards.
            source.volume = GainAt(host.transform.position, projectile);
            source.clip = clip;
            // When Unity audio is reported disabled, only the wave voice is started.
            if (!UnityAudioDisabled())
            {
                source.Play();
            }

            var voice = host.GetComponent<LucanaWaveVoice>();
            if (!voice)
            {
                voice = host.AddComponent<LucanaWaveVoice>();
            }
            // Begin returns false when LucanaWaveOut returns no voice for the key; the result only
            // feeds the log line.
            bool waveOk = voice.Begin(key, source.volume, projectile);

            if (Logged.Add(key))
            {
                var mixer = source.outputAudioMixerGroup ? source.outputAudioMixerGroup.name : "null";
                Log.Debug($"sound {key} blend={source.spatialBlend:0.0} min={source.minDistance:0} max={source.maxDistance:0} volume={source.volume:0.###} isPlaying={source.isPlaying} clip={(source.clip ? source.clip.name : "null")} muted={source.mute} mixer={mixer} unityAudioDisabled={UnityAudioDisabled()} wave={(waveOk ? "started" : "missing")}");
                // Only the first logged sound of the session gets a probe, which reports the
                // source's state one frame later.
                if (!probedSource)
                {
                    probedSource = true;
                    host.AddComponent<LucanaSoundProbe>().key = key;
                }
            }
        }

        public static void DebugChakramAtCamera()
        {
            if (chakramDebugDone)
            {
                return;
            }
            chakramDebugDone = true;

            var clip = LucanaAssets.chakramThrowClip;
            var camera = ActiveCamera();
            var position = camera ? camera.transform.position : Vector3.zero;
            AudioSource captured = null;
            string error = "none";
            if (clip && camera)
            {
                try
                {
                    // PlayClipAtPoint creates its own temporary object named "One shot audio"; the
                    // scan keeps the last matching one so its state can be reported.
                    AudioSource.PlayClipAtPoint(clip, position, 1f);
                    var all = Object.FindObjectsOfType<AudioSource>();
                    for (int i = 0; i < all.Length; i++)
                    {
                        if (all[i] && all[i].clip == clip && all[i].gameObject.name == "One shot audio")
                        {
                            captured = all[i];
                        }
                    }
                }
                catch (System.Exception caught)
                {
                    error = $"{caught.GetType().Name}: {caught.Message}";
                }
            }
            else if (!clip)
            {
                error = "clip null";
            }
            else
            {
                error = "no camera";
            }

            string samples = "0";
            string load = "none";
            if (clip)
            {
                // Any exception while reading the clip data is recorded as the load value instead
                // of escaping.
                try
                {
                    samples = clip.samples.ToString();
                    load = clip.loadState.ToString();
                }
                catch (System.Exception caught)
                {
                    load = caught.GetType().Name;
                }
            }
            string mixer = captured && captured.outputAudioMixerGroup ? captured.outputAudioMixerGroup.name : "null";
            Log.Debug($"PlayClipAtPoint lucana_attack_chakram camera={(camera ? camera.name : "none")} pos={position} volume=1 clip={(clip ? clip.name : "null")} length={(clip ? clip.length.ToString("0.###") : "0")} samples={samples} load={load} unityAudioDisabled={UnityAudioDisabled()} listenerVolume={AudioListener.volume:0.###} listenerPause={AudioListener.pause} source={(captured ? "yes" : "no")} isPlaying={(captured && captured.isPlaying)} sourceClip={(captured && captured.clip ? captured.clip.name : "null")} sourceVolume={(captured ? captured.volume.ToString("0.###") : "none")} muted={(captured && captured.mute)} mixer={mixer} error={error}");
        }

        /// <summary>
        /// Mirrors the source settings by hand: full gain inside minDistance, min/distance between
        /// the limits, silence at maxDistance, blended toward a flat 1 by the spatial blend.
        /// Example: a body sound 20 m away gives 10/20 = 0.5, and lerp(1, 0.5, 0.3) = 0.85 of the
        /// SFX scale; at 60 m or more it is 0.7. A projectile 16 m away gives 0.5, and past 80 m it
        /// gives 0. With no camera the SFX scale comes back unchanged.
        /// </summary>
        internal static float GainAt(Vector3 position, bool projectile)
        {
            float volume = LucanaAssets.SfxVolumeScale();
            var camera = ActiveCamera();
            if (!camera)
            {
                return volume;
            }

            float minimum = projectile ? ProjectileMinDistance : BodyMinDistance;
            float maximum = projectile ? ProjectileMaxDistance : BodyMaxDistance;
            float blend = projectile ? ProjectileBlend : BodyBlend;
            float distance = Vector3.Distance(camera.transform.position, position);
            float directional = 1f;
            if (distance >= maximum)
            {
                directional = 0f;
            }
            else if (distance > minimum)
            {
                directional = minimum / distance;
            }

            return Mathf.Lerp(1f, directional, blend) * volume;
        }

        internal static bool UnityAudioDisabled()
        {
            if (unityAudioDisabled.HasValue)
            {
                return unityAudioDisabled.Value;
            }

            try
            {
                // Looked up by reflection, first as a property and then as a field; if neither
                // exists the value is false. An exception counts as disabled, which stops
                // PlaySource from calling AudioSource.Play.
                var flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
                var property = typeof(AudioSettings).GetProperty("unityAudioDisabled", flags);
                if (property != null)
                {
                    unityAudioDisabled = (bool)property.GetValue(null, null);
                }
                else
                {
                    var field = typeof(AudioSettings).GetField("unityAudioDisabled", flags);
                    unityAudioDisabled = field != null && (bool)field.GetValue(null);
                }
            }
            catch (System.Exception caught)
            {
                Log.Warning("unityAudioDisabled unreadable. " + caught.GetType().Name);
                unityAudioDisabled = true;
            }

            return unityAudioDisabled.Value;
        }

        private static Camera ActiveCamera()
        {
            // Order of preference: the first active scene camera of a camera rig, then
            // Camera.main, then the first enabled camera that draws to the screen rather than to a
            // target texture.
            var rigs = CameraRigController.readOnlyInstancesList;
            for (int i = 0; i < rigs.Count; i++)
            {
                if (rigs[i] && rigs[i].sceneCam && rigs[i].sceneCam.isActiveAndEnabled)
                {
                    return rigs[i].sceneCam;
                }
            }

            var main = Camera.main;
            if (main && main.isActiveAndEnabled)
            {
                return main;
            }

            var cameras = Camera.allCameras;
            for (int i = 0; i < cameras.Length; i++)
            {
                if (cameras[i] && cameras[i].enabled && !cameras[i].targetTexture)
                {
                    return cameras[i];
                }
            }

            return null;
        }

        private static void EnsureListener()
        {
            bool rigCamera = false;
            Camera camera = null;
            var rigs = CameraRigController.readOnlyInstancesList;
            for (int i = 0; i < rigs.Count; i++)
            {
                if (rigs[i] && rigs[i].sceneCam && rigs[i].sceneCam.isActiveAndEnabled)
                {
                    camera = rigs[i].sceneCam;
                    // rigCamera only records whether the camera came from a rig, for the log line.
                    rigCamera = true;
                    break;
                }
            }

            if (!camera)
            {
                camera = ActiveCamera();
            }
            if (!camera)
            {
                return;
            }

            var listener = camera.GetComponent<AudioListener>();
            if (!listener)
            {
                listener = camera.gameObject.AddComponent<AudioListener>();
            }
            listener.enabled = true;

            // A global listener volume below 0.99 is raised to 1 and a paused listener is resumed;
            // the earlier values are kept for the log.
            float volumeBefore = AudioListener.volume;
            bool pauseBefore = AudioListener.pause;
            if (volumeBefore < 0.99f)
            {
                AudioListener.volume = 1f;
            }
            if (pauseBefore)
            {
                AudioListener.pause = false;
            }

            // Every other AudioListener found is disabled so the chosen one is the only one
            // enabled; enabledCount is taken after that and logged only on the first call.
            var all = Object.FindObjectsOfType<AudioListener>();
            int enabledCount = 0;
            string which = "";
            for (int i = 0; i < all.Length; i++)
            {
                if (!all[i])
                {
                    continue;
                }
                if (all[i] != listener)
                {
                    all[i].enabled = false;
                }
                if (all[i].enabled)
                {
                    enabledCount++;
                }
                which += all[i].name + (all[i].enabled ? ":on " : ":off ");
            }

            if (!loggedListener)
            {
                loggedListener = true;
                Log.Debug($"Lucana AudioListener camera={camera.name} rig={rigCamera} cameraEnabled={camera.enabled} listenerEnabled={listener.enabled} listeners={all.Length} enabledCount={enabledCount} which={which} volume={AudioListener.volume:0.###} volumeBefore={volumeBefore:0.###} pause={AudioListener.pause} pauseBefore={pauseBefore} unityAudioDisabled={UnityAudioDisabled()}");
            }
        }
    }

    public class LucanaWaveVoice : MonoBehaviour
    {
        private LucanaWaveOut.Voice voice;
        private bool projectile;

        /// <summary>
        /// Stops any voice this host already had before starting a new one, so reusing a host does
        /// not layer two wave voices.
        /// </summary>
        public bool Begin(string clipName, float volume, bool projectileSound)
        {
            projectile = projectileSound;
            LucanaWaveOut.Stop(voice);
            voice = LucanaWaveOut.Play(clipName, volume);
            return voice != null;
        }

        public void Stop()
        {
            LucanaWaveOut.Stop(voice);
            voice = null;
        }

        /// <summary>
        /// Refreshes the wave volume each frame from the host's current position, so it changes as
        /// the host or camera moves.
        /// </summary>
        private void Update()
        {
            if (voice != null)
            {
                LucanaWaveOut.SetVolume(voice, LucanaAudio.GainAt(transform.position, projectile));
            }
        }

        private void OnDestroy()
        {
            LucanaWaveOut.Stop(voice);
        }
    }

    internal class LucanaSoundProbe : MonoBehaviour
    {
        public string key;

        /// <summary>
        /// Logs the source state on the first LateUpdate after it is added, then removes only this
        /// component.
        /// </summary>
        private void LateUpdate()
        {
            var source = GetComponent<AudioSource>();
            var mixer = source && source.outputAudioMixerGroup ? source.outputAudioMixerGroup.name : "null";
            Log.Debug($"source {key} isPlaying={(source && source.isPlaying)} clip={(source && source.clip ? source.clip.name : "null")} volume={(source ? source.volume.ToString("0.###") : "none")} muted={(source && source.mute)} mixer={mixer} unityAudioDisabled={LucanaAudio.UnityAudioDisabled()}");
            Destroy(this);
        }
    }

    public class LucanaAttachedSound : MonoBehaviour
    {
        public AudioClip clip;
        public string key;
        public bool waitForGhost;
        public bool projectile;
        private bool started;

        /// <summary>
        /// OnEnable runs inside AddComponent, before Attach has set clip, so the sound usually
        /// starts from LateUpdate.
        /// </summary>
        private void OnEnable()
        {
            TryStart();
        }

        private void LateUpdate()
        {
            TryStart();
        }

        private void TryStart()
        {
            if (started || !clip)
            {
                return;
            }
            if (!isActiveAndEnabled)
            {
                return;
            }
            // While the parent is named ModdedPrefabs the sound is held back; once the object sits
            // elsewhere, the next LateUpdate starts it.
            if (waitForGhost && transform.parent && transform.parent.name == "ModdedPrefabs")
            {
                return;
            }

            // started is set before playing and never cleared, so each component plays its clip
            // once, even after being disabled and enabled again.
            started = true;
            LucanaAudio.PlaySource(gameObject, clip, key, projectile);
        }

        private void OnDisable()
        {
            // Both outputs are stopped only if the sound was started.
            if (!started)
            {
                return;
            }
            var source = GetComponent<AudioSource>();
            if (source)
            {
                source.Stop();
            }
            var voice = GetComponent<LucanaWaveVoice>();
            if (voice)
            {
                voice.Stop();
            }
        }
    }

    public class LucanaFlyingSound : MonoBehaviour
    {
        public Vector3 velocity;
        public float life;
        private float age;

        /// <summary>
        /// Moves the sound object in a straight line at constant velocity and destroys it once its
        /// age reaches life.
        /// </summary>
        private void Update()
        {
            transform.position += velocity * Time.deltaTime;
            age += Time.deltaTime;
            if (age >= life)
            {
                Destroy(gameObject);
            }
        }
    }
}
