/*
 * Registers the survivor's eleven entity-state types with the content pack through one
 * Content.AddEntityState call per type, covering the main, glide and death states as well as each
 * skill's states.
 */
using LucanaMod.Modules;
using LucanaMod.Survivors.Lucana.SkillStates;
using RoR2;
using UnityEngine;

namespace LucanaMod.Survivors.Lucana
{
    public static class LucanaStates
    {
        public static void Init()
        {
            Content.AddEntityState(typeof(LucanaMain));

            Content.AddEntityState(typeof(LucanaGlide));

            Content.AddEntityState(typeof(ChakramManifesting));
            Content.AddEntityState(typeof(RingOfRetaliation));

            Content.AddEntityState(typeof(StarPulse));

            Content.AddEntityState(typeof(SkywardPlume));

            Content.AddEntityState(typeof(EclipseAria));
            Content.AddEntityState(typeof(PlumeKnives));
            Content.AddEntityState(typeof(DespairParadox));
            // The Despair Paradox aiming state is registered separately from the well state
            // itself.
            Content.AddEntityState(typeof(DespairParadoxAim));
            Content.AddEntityState(typeof(LucanaCharacterDeath));
        }
    }
}
