using LucanaMod.Survivors.Lucana.Components;
using UnityEngine;

namespace LucanaMod.Survivors.Lucana.SkillStates
{
    public class LucanaMain : EntityStates.GenericCharacterMain
    {
        // Glide entry rules live in LucanaGlide.CanGlide, which this trigger reads.
        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // The check only runs while this is still the current state, so a state queued earlier
            // in the tick is not replaced.
            if (isAuthority && outer.state == this && LucanaGlide.CanGlide(this))
                outer.SetNextState(new LucanaGlide());
        }
    }
}
