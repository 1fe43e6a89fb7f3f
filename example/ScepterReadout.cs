/*
 * Prints Dawn Chorus state on her body: the buff, and whether the halo child is active with the
 * first point of its LineRenderer. It then prints, for each enemy in spawn order, the timers of
 * the brand damage-over-time stacks its DotController holds.
 */
using System.Collections.Generic;
using System.Linq;
using LucanaMod.Survivors.Lucana;
using RoR2;
using UnityEngine;
using Console = System.Console;

namespace LucanaExample
{
    // Reads back what Eclipse Requiem did: Dawn Chorus and its halo on her, the enemies' brand time left.
    public static class ScepterReadout
    {
        /// <summary>
        /// The halo is found with Transform.Find by plain name, which searches only the body's
        /// direct children.
        /// </summary>
        public static void Print(CharacterBody body, List<CharacterBody> enemies)
        {
            Transform halo = body.transform.Find("DawnChorusHalo");
            Console.WriteLine("Dawn Chorus " + (body.HasBuff(LucanaScepter.dawnBuff) ? "on" : "off") + ", halo "
                + (halo && halo.gameObject.activeSelf ? "shown at " + halo.GetComponent<LineRenderer>().GetPosition(0).ToString("0.00") : "hidden"));
            for (int i = 0; i < enemies.Count; i++)
            {
                // A destroyed enemy, or one with no DotController, prints an empty list.
                DotController dots = enemies[i] ? DotController.FindDotController(enemies[i].gameObject) : null;
                // One timer per brand stack, so an enemy carrying two stacks shows two numbers.
                var brands = dots ? dots.dotStackList.Where(s => s.dotIndex == LucanaBuffs.brandDotIndex).Select(s => s.timer.ToString("0.00")) : Enumerable.Empty<string>();
                Console.WriteLine("enemy " + i + " brand time left [" + string.Join(", ", brands) + "]");
            }
        }
    }
}
