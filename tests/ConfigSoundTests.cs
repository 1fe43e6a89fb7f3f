/*
 * Checks the mod's settings and sound output. Config entries are bound under "Lucana", and values
 * edited in the saved file are read back at the next Host.Start. Each entry gets a checkbox or
 * slider, and Debug Logging switches Log output. Other tests cover spring bones, the volume and
 * distance scaling of skill sounds, and sound objects that follow their owner and die on time. The
 * WAV decoder is reached by reflection. Capture swaps Console.Out so log lines, including those
 * from the mixer thread, can be inspected, and WaitFor polls for that thread's results.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using LucanaExample;
using LucanaMod.Survivors.Lucana;
using LucanaMod.Survivors.Lucana.Components;
using RoR2;
using RoR2.Projectile;
using RiskOfOptions;
using RiskOfOptions.Options;
using UnityEngine;
using Xunit;

namespace LucanaMod.Tests
{
    // Issue 9: the config options and the skill sounds.
    public class ConfigSoundTests
    {
        [Fact]
        public void ConfigBindsItsEntriesAndReadsSavedValuesAtTheNextStart()
        {
            StartTests.StartFresh();
            ConfigEntryBase[] entries = { LucanaConfig.someConfigBool, LucanaConfig.someConfigFloat, LucanaConfig.someConfigFloatWithCustomRange,
                LucanaConfig.springBones, LucanaConfig.debugSpringColliders, LucanaConfig.debugLogging, LucanaConfig.sfxVolume };
            // Keys are compared in the order the array lists the entries, with the spelling each
            // entry uses.
            Assert.Equal(new[] { "someConfigBool", "someConfigfloat", "someConfigfloat2", "SpringBones", "Debug Spring Colliders", "Debug Logging", "SFX Volume" },
                entries.Select(e => e.Definition.Key));
            Assert.All(entries, e => Assert.Equal("Lucana", e.Definition.Section));
            string path = LucanaConfig.sfxVolume.ConfigFile.ConfigFilePath;
            string text = File.ReadAllText(path);
            // The first start writes every entry to the file with its default, so the SFX Volume
            // line reads 1.
            Assert.Contains("SFX Volume = 1", text);

            // A player edits the file; the next start reads it back.
            File.WriteAllText(path, text.Replace("SFX Volume = 1", "SFX Volume = 0.5").Replace("Debug Logging = false", "Debug Logging = true")
                .Replace("SpringBones = true", "SpringBones = false"));
            Host.Start();
            Assert.Equal(0.5f, LucanaConfig.sfxVolume.Value);
            Assert.False(LucanaConfig.springBones.Value);
            Assert.True(LucanaConfig.debugLogging.Value);
            // Log.Verbose follows the Debug Logging entry as it is read at start.
            Assert.True(Log.Verbose);

            // "SFX Volume" keeps to 0..2.
            Host.SetConfig("SFX Volume=3");
            // A value of 3 is expected to come back as 2, the top of the allowed range.
            Assert.Equal(2f, LucanaConfig.sfxVolume.Value);
        }

        [Fact]
        public void DebugLoggingTurnsDebugOutputOnAndOff()
        {
            StartTests.StartFresh();
            string output = Capture(() =>
            {
                Log.Debug("probe off");
                Host.SetConfig("Debug Logging=true");
                Log.Debug("probe on");
                Host.SetConfig("Debug Logging=false");
                Log.Debug("probe off again");
            });
            Assert.Contains("[Debug  :LucanaMod] probe on", output);
            // "probe off" is also a prefix of "probe off again", so this one check covers both
            // lines written while logging was off.
            Assert.DoesNotContain("probe off", output);
            Assert.False(Log.Verbose);
        }

        [Fact]
        public void OptionsMenuGetsACheckboxOrSliderForEachEntry()
        {
            StartTests.StartFresh(withOptions: true);
            var options = ModSettingsManager.options;
            Assert.Equal(new[] { "someConfigBool", "SpringBones", "Debug Spring Colliders", "Debug Logging" },
                options.OfType<CheckBoxOption>().Select(o => o.Entry.Definition.Key));
            Assert.Equal(new[] { "someConfigfloat 0-20", "someConfigfloat2 0-50", "SFX Volume 0-2" },
                options.OfType<SliderOption>().Select(o => o.Entry.Definition.Key + $" {o.Config.min}-{o.Config.max}"));
            // No option is expected to require a restart; each takes effect at once.
            Assert.All(options, o => Assert.False(o.Config.restartRequired));

            string output = Capture(() =>
            {
                // Setting the value through the menu option is expected to act like editing the
                // config, turning debug output on immediately.
                options.Single(o => o.Entry.Definition.Key == "Debug Logging").Set("true");
                Log.Debug("probe on");
            });
            Assert.Contains("[Debug  :LucanaMod] probe on", output);
        }

        [Fact]
        public void SpringBonesOffLeavesTheSpringBonesAtRest()
        {
            Assert.True(TailSwing(true) > 1f);
            // With springs off, the tail must stay exactly at its rest rotation, not merely close
            // to it.
            Assert.Equal(0f, TailSwing(false));
        }

        // Degrees the tail turns from its rest while she runs and jumps.
        static float TailSwing(bool springs)
        {
            StartTests.StartFresh();
            // The setting is applied before spawning, so the body is built with springs on or off.
            Host.SetConfig("SpringBones=" + springs);
            CharacterBody lucana = Host.SpawnLucana(Vector3.zero);
            Transform tail = lucana.modelLocator.modelTransform.Find("Armature/Hips/Tail_Rt");
            // Rest is captured before any motion: an idle second, half a second running right,
            // then a jump.
            Quaternion rest = tail.localRotation;
            Host.Run(lucana, 1f);
            lucana.inputBank.moveVector = Vector3.right;
            Host.Run(lucana, 0.5f);
            StartTests.Press(lucana, "jump");
            Host.Run(lucana, 0.3f);
            return Quaternion.Angle(rest, tail.localRotation);
        }

        [Fact]
        public void SfxVolumeScalesTheRingAndChakramSounds()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            Host.SetConfig("SFX Volume=0.5");
            StartTests.Press(lucana, "secondary");
            StartTests.Press(lucana, "primary");
            Host.Run(lucana, 0.1f);
            // The 0.5 volume setting shows up directly as the source volume.
            Assert.Equal(0.5f, Sound("lucana_ring").GetComponent<AudioSource>().volume);
            Assert.Equal(0.5f, Sound("lucana_attack_chakram").GetComponent<AudioSource>().volume);
        }

        [Fact]
        public void RingOfLightPlaysItsSoundOnHerAndFreesItsVoice()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            GameObject sound = null;
            object voice = null;
            string log = Capture(() =>
            {
                StartTests.Press(lucana, "secondary");
                sound = Sound("lucana_ring");
                // Reads the private instance field voice of the LucanaWaveVoice component.
                voice = typeof(LucanaWaveVoice).GetField("voice", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sound.GetComponent<LucanaWaveVoice>());
                // The mixer runs on its own thread, so this polls until the voice is no longer
                // alive and its free line has reached the captured log. It must run inside
                // Capture, because LogSoFar reads the builder that Capture installs.
                WaitFor(() => !Field<bool>(voice, "alive") && LogSoFar().Contains("wave free lucana_ring voices="));
            });

            Assert.Equal(lucana.transform, sound.transform.parent);
            AudioSource source = sound.GetComponent<AudioSource>();
            Assert.Equal("lucana_ring", source.clip.name);
            Assert.True(source.isPlaying);
            Assert.Equal(1f, source.volume);
            // The mixer played the voice to its last frame (0.3 s at 44100 Hz) and freed it.
            Assert.Equal(13230, Field<int>(voice, "frame"));
            // The stereo buffer interleaves left and right, two floats per frame: 13230 × 2 =
            // 26460.
            Assert.Equal(13230 * 2, Field<float[]>(voice, "stereo").Length);
            Assert.Contains("wave play lucana_ring", log);

            // The object lives for its clip's length plus 0.1 s.
            Host.Run(lucana, source.clip.length + 0.04f);
            Assert.True(sound);
            Host.Run(lucana, 0.1f);
            Assert.False(sound);
        }

        [Fact]
        public void LaunchedSoundFliesWithItsProjectile()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            lucana.inputBank.aimDirection = Vector3.forward;
            StartTests.Press(lucana, "primary");
            Host.Run(lucana, 0.1f);
            GameObject sound = Sound("lucana_attack_chakram");
            Transform chakram = UnityEngine.Object.FindObjectsOfType<ProjectileController>().Single(p => p.name.Contains("Chakram")).transform;
            Host.Run(lucana, 0.2f);
            Assert.True(sound.transform.position.z > 20f);
            // The sound matches the chakram's position to two decimal places, so it moves with the
            // projectile.
            Assert.Equal(0f, Vector3.Distance(chakram.position, sound.transform.position), 2);
            Host.Run(lucana, 0.6f);
            // By 0.9 s after the throw, the chakram's sound object has been destroyed.
            Assert.False(sound);
        }

        // GainAt: a body sound keeps 70 % of its volume far from the camera, a projectile's falls to
        // nothing at 80 m.
        [Fact]
        public void SoundVolumeFallsWithDistanceToTheCamera()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            CameraRigController rig = CameraRigController.readOnlyInstancesList.Single();
            // Clearing the rig's target keeps the scene camera where the test puts it.
            rig.target = null;

            rig.sceneCam.transform.position = new Vector3(0f, 0f, -40f);
            StartTests.Press(lucana, "secondary");
            // At 40 m the ring keeps 0.775, between full volume and the 0.7 floor of a body sound.
            Assert.Equal(0.775f, Sound("lucana_ring").GetComponent<AudioSource>().volume, 4);
            StartTests.Press(lucana, "primary");
            AudioSource chakram = null;
            // The chakram's sound appears only after some steps, so this steps up to 10 times
            // until it exists.
            for (int i = 0; i < 10 && !chakram; i++)
            {
                Host.Step(lucana);
                chakram = UnityEngine.Object.FindObjectsOfType<AudioSource>().FirstOrDefault(s => s.name == "LucanaSound_lucana_attack_chakram");
            }
            // A projectile sound's gain is 8 over its distance to the camera, for example 8 / 40 =
            // 0.2 at 40 m.
            Assert.Equal(8f / Vector3.Distance(rig.sceneCam.transform.position, chakram.transform.position), chakram.volume, 4);

            rig.sceneCam.transform.position = new Vector3(0f, 0f, -100f);
            Host.Run(lucana, 1f);
            StartTests.Press(lucana, "utility");
            Host.Step(lucana);
            // At 100 m the body sound has reached its 0.7 floor.
            Assert.Equal(0.7f, Sound("lucana_star_pulse").GetComponent<AudioSource>().volume, 4);
        }

        [Fact]
        public void SfxVolumeScaleReadsPercentAndFractionVolumes()
        {
            StartTests.StartFresh();
            // With the game's volume settings at their defaults, the scale is 1.
            Assert.Equal(1f, LucanaAssets.SfxVolumeScale());
            SetVolumes("50", "80");
            // The settings are read as percents and multiplied: 0.5 × 0.8 = 0.4. The fraction form
            // that follows gives the same result.
            Assert.Equal(0.4f, LucanaAssets.SfxVolumeScale(), 5);
            SetVolumes("0.5", "0.8");
            Assert.Equal(0.4f, LucanaAssets.SfxVolumeScale(), 5);
            // 1 is full volume, not one percent; above 100 % is full; below zero is silent.
            SetVolumes("1", "150");
            // 1 counts as full volume and 150 is capped at full, so 1 × 1 = 1.
            Assert.Equal(1f, LucanaAssets.SfxVolumeScale(), 5);
            SetVolumes("-3", "100");
            // −3 counts as silent, so the product is 0 whatever the master volume is.
            Assert.Equal(0f, LucanaAssets.SfxVolumeScale());
        }

        [Fact]
        public void WavDecoderRefusesAllButRiff16BitPcmOfOneOrTwoChannels()
        {
            // The rejected headers each differ from the accepted last one in a single field: the
            // RIFX tag, format 3, 8-bit samples, or 3 channels.
            Assert.Null(Decode(Wav("RIFX", 1, 1, 44100, 16, 100, 200)));
            Assert.Null(Decode(Wav("RIFF", 3, 1, 44100, 32, 100, 200)));
            Assert.Null(Decode(Wav("RIFF", 1, 1, 44100, 8, 100, 200)));
            Assert.Null(Decode(Wav("RIFF", 1, 3, 44100, 16, 100, 200, 300)));
            Assert.NotNull(Decode(Wav("RIFF", 1, 1, 44100, 16, 100, 200)));
        }

        [Fact]
        public void WavDecoderMakesStereoAt44100Hz()
        {
            // Mono at 22050 Hz: each channel gets every sample, with one between each pair.
            float[] mono = Decode(Wav("RIFF", 1, 1, 22050, 16, 0, 16384, -16384, 8192));
            // Samples / 32768 give 0, 0.5, −0.5, 0.25. Doubling the rate inserts midpoints: 0,
            // 0.25, 0.5, 0, −0.5, −0.125, 0.25. The last sample is repeated as 0.25.
            float[] expected = { 0f, 0.25f, 0.5f, 0f, -0.5f, -0.125f, 0.25f, 0.25f };
            // 8 frames, each with a left and a right value.
            Assert.Equal(expected.Length * 2, mono.Length);
            for (int i = 0; i < expected.Length; i++)
            {
                Assert.Equal(expected[i], mono[i * 2], 5);
                Assert.Equal(expected[i], mono[i * 2 + 1], 5);
            }

            // Stereo at 44100 Hz keeps its channels apart.
            float[] stereo = Decode(Wav("RIFF", 1, 2, 44100, 16, 8192, -16384, 16384, 0));
            // 8192, −16384, 16384, 0 divided by 32768 give 0.25, −0.5, 0.5, 0, kept in their
            // interleaved order.
            Assert.Equal(new[] { 0.25f, -0.5f, 0.5f, 0f }, stereo);
        }

        static GameObject Sound(string key)
            => UnityEngine.Object.FindObjectsOfType<AudioSource>().Single(s => s.name == "LucanaSound_" + key).gameObject;

        static void SetVolumes(string sfx, string master)
        {
            // The game's volume settings are set through their console variables as text.
            RoR2.Console.instance.FindConVar("volume_sfx").SetString(sfx);
            RoR2.Console.instance.FindConVar("volume_master").SetString(master);
        }

        /// <summary>
        /// GetField without binding flags finds only public fields, so this reads the voice's
        /// public state.
        /// </summary>
        static T Field<T>(object target, string name) => (T)target.GetType().GetField(name).GetValue(target);

        // LucanaWaveOut's decoder, reached by reflection (the class is internal, the method private).
        static float[] Decode(byte[] wav)
        {
            // The type is looked up by its full name; Decode takes a Stream and returns
            // interleaved floats, or null on refusal.
            Type waveOut = typeof(LucanaWaveVoice).Assembly.GetType("LucanaMod.Survivors.Lucana.Components.LucanaWaveOut");
            return (float[])waveOut.GetMethod("Decode", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new MemoryStream(wav) });
        }

        static byte[] Wav(string riff, short format, short channels, int rate, short bits, params short[] samples)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(Encoding.ASCII.GetBytes(riff));
            // The RIFF size counts everything after its own field: "WAVE" (4) + fmt chunk (8 + 16)
            // + data header (8) = 36, plus the sample bytes.
            w.Write(36 + samples.Length * 2);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write(format);
            w.Write(channels);
            w.Write(rate);
            // Byte rate, for example 44100 × 2 × 16 / 8 = 176400 for 16-bit stereo. The next line
            // writes bytes per frame.
            w.Write(rate * channels * bits / 8);
            w.Write((short)(channels * bits / 8));
            w.Write(bits);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(samples.Length * 2);
            foreach (short s in samples)
                w.Write(s);
            return stream.ToArray();
        }

        // The mod's log goes to stdout; the mixer thread writes there too.
        static StringBuilder captured;

        /// <summary>
        /// The builder is kept in captured so LogSoFar can read output while the action runs. The
        /// finally block restores Console.Out even when the action throws.
        /// </summary>
        static string Capture(Action action)
        {
            TextWriter before = System.Console.Out;
            var writer = new StringWriter();
            captured = writer.GetStringBuilder();
            System.Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(before);
            }
            return writer.ToString();
        }

        // Console.Out is synchronized on itself while captured.
        static string LogSoFar()
        {
            // Taking that lock keeps the read from overlapping a write from the mixer thread.
            lock (System.Console.Out)
                return captured.ToString();
        }

        static void WaitFor(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            // Polls every 5 ms for up to 5 s. The final assert re-checks, so a timeout fails the
            // test.
            while (!condition() && clock.ElapsedMilliseconds < 5000)
                System.Threading.Thread.Sleep(5);
            Assert.True(condition());
        }
    }
}
