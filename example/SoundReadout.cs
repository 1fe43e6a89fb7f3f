using System.Linq;
using LucanaMod.Survivors.Lucana.Components;
using UnityEngine;
using Console = System.Console;

namespace LucanaExample
{
    // Reads back the skill sounds now alive: each LucanaSound_<key> object, where it is, its
    // AudioSource's clip, volume and play state, and whether it has its wave voice.
    public static class SoundReadout
    {
        public static void Print()
        {
            foreach (AudioSource source in Object.FindObjectsOfType<AudioSource>().Where(s => s.name.StartsWith("LucanaSound_")))
                Console.WriteLine($"sound {source.name} on {(source.transform.parent ? source.transform.parent.name : "-")} at {source.transform.position.ToString("0.0")}"
                    + $" clip {source.clip.name} length {source.clip.length:0.##} volume {source.volume:0.###} playing {source.isPlaying} voice {(bool)source.GetComponent<LucanaWaveVoice>()}");
        }
    }
}
