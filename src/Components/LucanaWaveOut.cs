/*
 * Plays embedded 16-bit PCM WAV clips by mixing them in software and streaming the result to a
 * Windows waveOut device through winmm. Play loads and caches a clip as interleaved stereo floats
 * resampled to 44100 Hz, adds a Voice to the shared list, and opens the device when it is not yet
 * running. A background thread then keeps eight buffers queued, polling their done flags and
 * refilling each from Mix, which advances every voice, sums the scaled samples and drops finished
 * voices. Gate guards the voice list, clip cache and voice fields shared between callers and the
 * audio thread, and a device that stops completing buffers for about 300 ms while voices play is
 * reset and requeued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using LucanaMod.Modules;

namespace LucanaMod.Survivors.Lucana.Components {
    // Owns its own output device and mixes every voice into it.
    internal static class LucanaWaveOut {
        /// <summary>
        /// Output rate that every decoded clip is resampled to, so a voice's frame index always
        /// counts frames at this rate.
        /// </summary>
        private const int Rate = 44100;
        private const int Channels = 2;
        /// <summary>
        /// At 44100 Hz one 1024-frame buffer holds about 23.2 ms, so eight queued buffers keep
        /// roughly 186 ms of audio ahead of playback.
        /// </summary>
        private const int FramesPerBuffer = 1024;
        private const int BufferCount = 8;
        private const uint CallbackNull = 0;
        /// <summary>
        /// Bits of the header's flags field that winmm sets: done once the device has played the
        /// buffer, prepared after waveOutPrepareHeader.
        /// </summary>
        private const uint WhdrDone = 0x1;
        private const uint WhdrPrepared = 0x2;
        /// <summary>
        /// Device id that lets winmm pick the default output device.
        /// </summary>
        private const uint WaveMapper = 0xFFFFFFFF;
        /// <summary>
        /// Size of the native header with the offsets below, which assume 8-byte pointers; every
        /// winmm header call passes this size.
        /// </summary>
        private const int HeaderBytes = 48;

        /// <summary>
        /// Taken by game-thread calls and the audio thread alike around Voices, Clips and each
        /// voice's volume, frame and alive fields.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly List<Voice> Voices = new List<Voice>();
        private static readonly Dictionary<string, float[]> Clips = new Dictionary<string, float[]>();
        private static Thread thread;
        private static volatile bool running;
        /// <summary>
        /// Once set by a failed open, EnsureDevice returns at once on every later call, so voices
        /// are added but nothing is heard.
        /// </summary>
        private static bool openFailed;
        private static bool loggedOpen;
        /// <summary>
        /// Milliseconds of consecutive 5 ms polls in which no buffer reported done.
        /// </summary>
        private static int stuckMs;
        private static bool resetting;
        /// <summary>
        /// Only ever incremented, so the limit in ResetDevice counts resets over the whole run.
        /// </summary>
        private static int resets;
        private static IntPtr device;
        /// <summary>
        /// The three arrays share an index: an unmanaged header, its unmanaged PCM block, and
        /// whether that pair is currently handed to the device.
        /// </summary>
        private static IntPtr[] headers;
        private static IntPtr[] data;
        private static bool[] queued;

        /// <summary>
        /// A playing instance; stereo is the cached array of the clip itself, frame is the next
        /// frame to mix, and alive false makes Mix drop it.
        /// </summary>
        internal sealed class Voice {
            public string clip;
            public float[] stereo;
            public int frame;
            public float volume;
            public bool alive;
        }

        /// <summary>
        /// Pack = 1 keeps this at 18 bytes with no padding, the layout waveOutOpen expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct WaveFormat {
            public ushort formatTag;
            public ushort channels;
            public uint samplesPerSec;
            public uint avgBytesPerSec;
            public ushort blockAlign;
            public ushort bitsPerSample;
            public ushort extraSize;
        }

        [StructLayout(LayoutKind.Explicit, Size = HeaderBytes)]
        private struct WaveHdr {
            [FieldOffset(0)] public IntPtr data;
            [FieldOffset(8)] public uint bufferLength;
            [FieldOffset(12)] public uint bytesRecorded;
            [FieldOffset(16)] public IntPtr user;
            [FieldOffset(24)] public uint flags;
            [FieldOffset(28)] public uint loops;
            [FieldOffset(32)] public IntPtr next;
            [FieldOffset(40)] public IntPtr reserved;
        }

        [DllImport("winmm.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern uint waveOutOpen(out IntPtr handle, uint deviceId, ref WaveFormat format, IntPtr callback, IntPtr instance, uint flags);

        [DllImport("winmm.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern uint waveOutPrepareHeader(IntPtr handle, IntPtr header, uint size);

        [DllImport("winmm.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern uint waveOutUnprepareHeader(IntPtr handle, IntPtr header, uint size);

        [DllImport("winmm.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern uint waveOutWrite(IntPtr handle, IntPtr header, uint size);

        [DllImport("winmm.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern uint waveOutReset(IntPtr handle);

        public static int ActiveVoices {
            get { lock (Gate) { return Voices.Count; } }
        }

        /// <summary>
        /// Returns null when the clip is missing, failed to decode, or holds fewer than one stereo
        /// frame; otherwise the handle for SetVolume and Stop, starting at frame 0.
        /// </summary>
        public static Voice Play(string clipName, float volume) {
            float[] frames = Load(clipName);
            if (frames == null || frames.Length < 2) {
                return null;
            }
            Voice voice = new Voice {
                clip = clipName,
                stereo = frames,
                volume = volume,
                alive = true,
            };
            int voices;
            lock (Gate) {
                Voices.Add(voice);
                voices = Voices.Count;
            }
            // Runs after the voice is in the list, so the first buffers the new thread fills
            // already include it.
            EnsureDevice();
            Log.Info("wave play " + clipName + " voices=" + voices);
            return voice;
        }

        /// <summary>
        /// Volume is a linear gain applied per sample in Mix; sums above 1 are clipped when
        /// converted to 16-bit.
        /// </summary>
        public static void SetVolume(Voice voice, float volume) {
            if (voice == null) {
                return;
            }
            lock (Gate) {
                voice.volume = volume;
            }
        }

        /// <summary>
        /// Safe to call twice or after Mix already freed the voice; the log line appears only when
        /// this call removed it.
        /// </summary>
        public static void Stop(Voice voice) {
            if (voice == null) {
                return;
            }
            int voices;
            bool removed;
            lock (Gate) {
                voice.alive = false;
                removed = Voices.Remove(voice);
                voices = Voices.Count;
            }
            if (removed) {
                Log.Info("wave free " + voice.clip + " voices=" + voices);
            }
        }

        /// <summary>
        /// Checks the flags once without the lock for speed and again inside it, so two concurrent
        /// Play calls open just one device.
        /// </summary>
        private static void EnsureDevice() {
            if (openFailed || running) {
                return;
            }
            lock (Gate) {
                if (openFailed || running) {
                    return;
                }
                // PCM (tag 1), 16-bit stereo: 4 bytes per frame and 44100 × 4 = 176400 bytes per
                // second.
                WaveFormat format = new WaveFormat {
                    formatTag = 1,
                    channels = Channels,
                    samplesPerSec = Rate,
                    bitsPerSample = 16,
                    blockAlign = Channels * 2,
                    avgBytesPerSec = Rate * Channels * 2,
                    extraSize = 0,
                };
                uint open = waveOutOpen(out device, WaveMapper, ref format, IntPtr.Zero, IntPtr.Zero, CallbackNull);
                if (open != 0 || device == IntPtr.Zero) {
                    openFailed = true;
                    Log.Warning("Lucana waveOut open failed code=" + open);
                    return;
                }
                int size = Marshal.SizeOf(typeof(WaveHdr));
                // Only warns; every winmm call still passes HeaderBytes.
                if (size != HeaderBytes) {
                    Log.Warning("Lucana waveOut header is " + size + " bytes. Expected " + HeaderBytes + ".");
                }
                // 1024 frames × 2 channels × 2 bytes = 4096 bytes per buffer.
                int bytes = FramesPerBuffer * Channels * 2;
                headers = new IntPtr[BufferCount];
                data = new IntPtr[BufferCount];
                queued = new bool[BufferCount];
                for (int i = 0; i < BufferCount; i++) {
                    headers[i] = Marshal.AllocHGlobal(HeaderBytes);
                    data[i] = Marshal.AllocHGlobal(bytes);
                    // Zeroed headers carry no done or prepared bit, so the first poll treats every
                    // slot as free.
                    Zero(headers[i], HeaderBytes);
                    Zero(data[i], bytes);
                }
                running = true;
                stuckMs = 0;
                if (!loggedOpen) {
                    loggedOpen = true;
                    Log.Info("Lucana waveOut open code=0 rate=" + Rate + " headerBytes=" + size + " buffers=" + BufferCount);
                }
            }
            // The thread is null on first open and after Loop's catch cleared it, so only one loop
            // thread runs per open.
            if (running && thread == null) {
                thread = new Thread(Loop);
                thread.IsBackground = true;
                thread.Name = "LucanaWaveOut";
                thread.Start();
            }
        }

        /// <summary>
        /// Primes all eight buffers, then polls every 5 ms since the device was opened without a
        /// callback. A free slot is filled; a slot flagged done is unprepared and refilled at once,
        /// keeping the queue full. With no voices Mix yields silence, so buffers keep cycling.
        /// </summary>
        private static void Loop() {
            try {
                for (int i = 0; i < BufferCount; i++) {
                    WriteBuffer(i);
                }
                while (running) {
                    Thread.Sleep(5);
                    bool done = false;
                    for (int i = 0; i < BufferCount; i++) {
                        if (!queued[i]) {
                            WriteBuffer(i);
                        } else if ((ReadHeader(i).flags & WhdrDone) != 0) {
                            done = true;
                            if (ReleaseBuffer(i)) {
                                WriteBuffer(i);
                            }
                        }
                    }
                    if (done) {
                        stuckMs = 0;
                        continue;
                    }
                    // 300 ms is 60 polls in a row without a completed buffer.
                    stuckMs += 5;
                    int voices;
                    lock (Gate) {
                        voices = Voices.Count;
                    }
                    // An unplugged device stops every buffer from
                    // completing. Reopen so it recovers on its own.
                    if (voices > 0 && stuckMs >= 300) {
                        ResetDevice("no buffer completed");
                    }
                }
            } catch (Exception e) {
                // With running false, the next Play goes through EnsureDevice's open path again;
                // openFailed is left untouched.
                Log.Warning("Lucana waveOut stopped. " + e.GetType().Name + ": " + e.Message);
                // Cleared first, so the next open also starts a new thread.
                thread = null;
                running = false;
            }
        }

        /// <summary>
        /// A header without the prepared bit, as after a reset zeroed it, is simply marked free. If
        /// unprepare fails the slot stays queued with its done bit set, so the next poll tries
        /// again; the result tells the caller whether the slot may be refilled.
        /// </summary>
        private static bool ReleaseBuffer(int index) {
            if ((ReadHeader(index).flags & WhdrPrepared) == 0) {
                queued[index] = false;
                return true;
            }
            uint result = waveOutUnprepareHeader(device, headers[index], HeaderBytes);
            if (result != 0) {
                return false;
            }
            queued[index] = false;
            // Clears the stale done and prepared bits so the slot looks fresh until WriteBuffer
            // rewrites it.
            Zero(headers[index], HeaderBytes);
            return true;
        }

        /// <summary>
        /// Mixes into a managed array, writes a header with flags 0 so no done bit from the last
        /// pass remains, copies the PCM, then prepares and queues the buffer.
        /// </summary>
        private static void WriteBuffer(int index) {
            if (queued[index]) {
                return;
            }
            int bytes = FramesPerBuffer * Channels * 2;
            byte[] pcm = new byte[bytes];
            Mix(pcm);

            WaveHdr header = new WaveHdr {
                data = data[index],
                bufferLength = (uint)bytes,
                flags = 0,
            };
            // false: the header holds only pointers and integers, so there is nothing old to free.
            Marshal.StructureToPtr(header, headers[index], false);
            Marshal.Copy(pcm, 0, data[index], bytes);

            uint prepared = waveOutPrepareHeader(device, headers[index], HeaderBytes);
            uint wrote = waveOutWrite(device, headers[index], HeaderBytes);
            if (prepared != 0 || wrote != 0) {
                Log.Warning("Lucana waveOut write failed prepare=" + prepared + " write=" + wrote);
                // A failure leaves the slot unqueued; if this runs inside ResetDevice, the
                // resetting flag makes the nested call return at once.
                ResetDevice("write failed");
                return;
            }
            queued[index] = true;
        }

        /// <summary>
        /// waveOutReset stops playback; each prepared header is unprepared, zeroed and marked free,
        /// then all eight slots are refilled. Frames already mixed into the flushed buffers are not
        /// replayed, since voices keep their advanced positions. Returns early while already
        /// resetting or before any device opened, and from the seventh call on it only logs.
        /// </summary>
        private static void ResetDevice(string reason) {
            if (resetting || device == IntPtr.Zero) {
                return;
            }
            resets++;
            if (resets > 6) {
                // The audio device is gone for good. Give up instead of
                // reopening it forever.
                Log.Warning("Lucana waveOut stopped retrying. reason=" + reason);
                return;
            }
            resetting = true;
            uint result = waveOutReset(device);
            for (int i = 0; i < BufferCount; i++) {
                if ((ReadHeader(i).flags & WhdrPrepared) != 0) {
                    // The result is ignored; the header is zeroed and freed either way.
                    waveOutUnprepareHeader(device, headers[i], HeaderBytes);
                }
                Zero(headers[i], HeaderBytes);
                queued[i] = false;
            }
            stuckMs = 0;
            int voices;
            lock (Gate) {
                voices = Voices.Count;
            }
            Log.Warning("Lucana waveOut reset reason=" + reason + " code=" + result + " voices=" + voices);
            for (int i = 0; i < BufferCount; i++) {
                WriteBuffer(i);
            }
            resetting = false;
        }

        /// <summary>
        /// Walks the voices backwards so RemoveAt does not skip the next one. Each voice adds up to
        /// 1024 frames of volume-scaled interleaved samples into mix; for example a voice with 500
        /// frames left fills mix[0..999] and is removed in the same pass. Log lines are gathered
        /// and written after the lock is released, keeping logging out of Gate.
        /// </summary>
        private static void Mix(byte[] pcm) {
            int frames = FramesPerBuffer;
            float[] mix = new float[frames * 2];
            List<string> freed = null;
            lock (Gate) {
                for (int v = Voices.Count - 1; v >= 0; v--) {
                    Voice voice = Voices[v];
                    if (!voice.alive || voice.stereo == null) {
                        Voices.RemoveAt(v);
                        continue;
                    }
                    int total = voice.stereo.Length / 2;
                    int left = total - voice.frame;
                    // Covers a voice whose frame already reached the end of its clip before this
                    // pass.
                    if (left <= 0) {
                        voice.alive = false;
                        Voices.RemoveAt(v);
                        if (freed == null) {
                            freed = new List<string>();
                        }
                        freed.Add("wave free " + voice.clip + " voices=" + Voices.Count);
                        continue;
                    }
                    int take = left < frames ? left : frames;
                    int src = voice.frame * 2;
                    float v0 = voice.volume;
                    for (int i = 0; i < take * 2; i++) {
                        mix[i] += voice.stereo[src + i] * v0;
                    }
                    voice.frame += take;
                    if (voice.frame >= total) {
                        voice.alive = false;
                        Voices.RemoveAt(v);
                        if (freed == null) {
                            freed = new List<string>();
                        }
                        freed.Add("wave free " + voice.clip + " voices=" + Voices.Count);
                    }
                }
            }
            if (freed != null) {
                for (int i = 0; i < freed.Count; i++) {
                    Log.Info(freed[i]);
                }
            }
            // Clamps to [-1, 1] and scales by 32767: 1.0 gives 32767, -1.0 gives -32767, 0.5
            // truncates 16383.5 to 16383. The low byte is stored first.
            for (int i = 0; i < mix.Length; i++) {
                float sample = mix[i];
                if (sample > 1f) sample = 1f;
                else if (sample < -1f) sample = -1f;
                short value = (short)(sample * 32767f);
                pcm[i * 2] = (byte)value;
                pcm[i * 2 + 1] = (byte)(value >> 8);
            }
        }

        /// <summary>
        /// Copies the unmanaged header into a new struct on each call, so the flags the driver
        /// changed are read fresh.
        /// </summary>
        private static WaveHdr ReadHeader(int index) {
            return (WaveHdr)Marshal.PtrToStructure(headers[index], typeof(WaveHdr));
        }

        /// <summary>
        /// Looks in the cache under the lock but decodes outside it, so the audio thread is not
        /// held up. Failures are cached as null, so a missing clip warns only once. A clip named
        /// "hit" is read from the resource "LucanaMod.Audio.hit.wav".
        /// </summary>
        private static float[] Load(string clipName) {
            lock (Gate) {
                float[] cached;
                if (Clips.TryGetValue(clipName, out cached)) {
                    return cached;
                }
            }
            string resource = "LucanaMod.Audio." + clipName + ".wav";
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(resource)) {
                if (stream == null) {
                    Log.Warning(resource + " is not embedded. Heard names: " + string.Join(", ", assembly.GetManifestResourceNames()));
                    lock (Gate) {
                        Clips[clipName] = null;
                    }
                    return null;
                }
                float[] decoded = Decode(stream);
                lock (Gate) {
                    Clips[clipName] = decoded;
                }
                if (decoded == null) {
                    Log.Warning(resource + " did not decode as 16-bit PCM.");
                } else {
                    Log.Info("wav " + clipName + " frames=" + (decoded.Length / 2));
                }
                return decoded;
            }
        }

        /// <summary>
        /// Needs at least 44 bytes starting with "RIFF", then walks chunks from offset 12, each
        /// with an 8-byte id and size header and padded to even length; a chunk running past the
        /// data ends the walk. Only format 1 with 1 or 2 channels, 16 bits and at least 8000 Hz is
        /// kept. Output is linearly resampled: a 22050 Hz clip of 11025 frames becomes 22050
        /// frames, and output frame 1 sits at source position 0.5, halfway between source frames 0
        /// and 1. Mono is copied to both channels.
        /// </summary>
        private static float[] Decode(Stream stream) {
            byte[] file = new byte[stream.Length];
            int read = 0;
            while (read < file.Length) {
                int n = stream.Read(file, read, file.Length - read);
                if (n <= 0) {
                    break;
                }
                read += n;
            }
            if (read < 44 || file[0] != 'R' || file[1] != 'I' || file[2] != 'F' || file[3] != 'F') {
                return null;
            }
            int channels = 0;
            int rate = 0;
            int bits = 0;
            int data = -1;
            int bytes = 0;
            int offset = 12;
            while (offset + 8 <= read) {
                string id = "" + (char)file[offset] + (char)file[offset + 1] + (char)file[offset + 2] + (char)file[offset + 3];
                int size = BitConverter.ToInt32(file, offset + 4);
                int start = offset + 8;
                if (size < 0 || start + size > read) {
                    break;
                }
                if (id == "fmt " && size >= 16) {
                    short format = BitConverter.ToInt16(file, start);
                    channels = BitConverter.ToInt16(file, start + 2);
                    rate = BitConverter.ToInt32(file, start + 4);
                    bits = BitConverter.ToInt16(file, start + 14);
                    if (format != 1) {
                        return null;
                    }
                } else if (id == "data") {
                    data = start;
                    bytes = size;
                }
                offset = start + size + (size & 1);
            }
            if (data < 0 || channels < 1 || channels > 2 || bits != 16 || rate < 8000) {
                return null;
            }
            int total = bytes / (channels * 2);
            // The long cast matters: total × 44100 overflows an int once total reaches 48696
            // frames, about 1.1 s at 44.1 kHz.
            int frames = (int)((long)total * Rate / rate);
            if (frames < 1) {
                return null;
            }
            float[] stereo = new float[frames * 2];
            for (int frame = 0; frame < frames; frame++) {
                double position = (double)frame * rate / Rate;
                int a = (int)position;
                // Clamping both indexes to the last source frame makes the final output frames
                // repeat it instead of reading past the data chunk.
                if (a >= total) {
                    a = total - 1;
                }
                int b = a + 1;
                if (b >= total) {
                    b = total - 1;
                }
                float fraction = (float)(position - a);
                for (int c = 0; c < 2; c++) {
                    int ch = channels == 1 ? 0 : c;
                    float x0 = Sample(file, data, a, ch, channels);
                    float x1 = Sample(file, data, b, ch, channels);
                    stereo[frame * 2 + c] = x0 + (x1 - x0) * fraction;
                }
            }
            return stereo;
        }

        /// <summary>
        /// Reads a little-endian 16-bit sample and scales it into [-1, 0.99997]; stereo frame 3,
        /// channel 1 sits (3 × 2 + 1) × 2 = 14 bytes past data.
        /// </summary>
        private static float Sample(byte[] file, int data, int frame, int channel, int channels) {
            int at = data + (frame * channels + channel) * 2;
            return BitConverter.ToInt16(file, at) / 32768f;
        }

        /// <summary>
        /// Copies a fresh zero-filled managed array over the block.
        /// </summary>
        private static void Zero(IntPtr pointer, int bytes) {
            Marshal.Copy(new byte[bytes], 0, pointer, bytes);
        }
    }
}
