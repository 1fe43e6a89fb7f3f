/*
 * Entry state for Despair Paradox. If the body already owns a well, the press detonates that well,
 * and this state waits briefly before returning to main. Otherwise it hands off at once to
 * DespairParadoxAim, which places a new well.
 */
using EntityStates;
using LucanaMod.Survivors.Lucana.Components;
using RoR2.Projectile;
using UnityEngine;

namespace LucanaMod.Survivors.Lucana.SkillStates
{
    public class DespairParadox : BaseSkillState
    {
        private const float StateDuration = 0.15f;

        private bool detonating;

        public override void OnEnter()
        {
            base.OnEnter();

            var well = LucanaDespairParadoxWell.FindFor(characterBody);
            Log.Info("Despair Paradox enter machine=" + (outer ? outer.customName : "null") + " existing=" + (well ? "yes" : "no"));

            if (well)
            {
                well.Detonate("press");
                detonating = true;
                return;
            }

            outer.SetNextState(new DespairParadoxAim());
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the detonate path waits out StateDuration (0.15 s). On the aim path this state
            // has already been replaced, so detonating stays false.
            if (detonating && fixedAge >= StateDuration)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }
}
