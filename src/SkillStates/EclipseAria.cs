/*
 * Toggles Eclipse form on cast. It plays the cast burst, adds LucanaEclipseForm on first use,
 * chooses the on or off sound from the form's state before toggling, then fires the scatter. When
 * the server has the scepter special equipped, it also reports the new form. The state holds for
 * 0.2 s before returning to main.
 */
using EntityStates;
using LucanaMod.Survivors.Lucana.Components;
using UnityEngine.Networking;

namespace LucanaMod.Survivors.Lucana.SkillStates
{
    public class EclipseAria : BaseSkillState
    {
        private const float StateDuration = 0.2f;

        public override void OnEnter()
        {
            base.OnEnter();

            LucanaDespairForm.SpawnCastBurst(GetModelTransform());

            var eclipse = GetComponent<LucanaEclipseForm>();
            if (!eclipse)
                eclipse = gameObject.AddComponent<LucanaEclipseForm>();
            // Read before Toggle, so an active form plays the off clip and an inactive one plays
            // the on clip.
            if (eclipse.IsActive)
                LucanaAudio.PlayOn(gameObject, LucanaAssets.eclipseOffClip, "lucana_eclipse_off");
            else
                LucanaAudio.PlayOn(gameObject, LucanaAssets.eclipseOnClip, "lucana_eclipse_on");
            eclipse.Toggle();

            LucanaEclipseScatter.Fire(characterBody);

            // Runs after Toggle, so OnFormSwitch receives the form's new state.
            if (NetworkServer.active && skillLocator && skillLocator.special && skillLocator.special.skillDef == LucanaScepter.skillDef)
                LucanaScepter.OnFormSwitch(characterBody, eclipse.IsActive);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= StateDuration)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
