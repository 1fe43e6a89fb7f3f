/*
 * Tracks whether a character body is in Eclipse Form and switches it on and off. Toggle first
 * plays a transition and cancels pending cast effects. Entering starts the permanent despair form,
 * sets the eclipse buff and overrides the primary and secondary skills with two static skill defs.
 * Leaving queues a last feather while the form is still active, then clears the buff, detonates
 * the body's paradox wells, ends the despair form and removes the overrides. ForceEnd runs on this
 * body's death, on every stage start, on disable and destroy, and through ForceEndOn; the static
 * skill defs must be assigned before Enter for the overrides to apply.
 */
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace LucanaMod.Survivors.Lucana.Components
{
    public class LucanaEclipseForm : MonoBehaviour
    {
        public static SkillDef plumeKnivesSkillDef;
        public static SkillDef despairParadoxSkillDef;
        // Despair Paradox's pull. A target within the well's 1.25 m contact sphere is left alone.
        public const float ParadoxPullRadius = LucanaStaticValues.despairParadoxPullRadius, ParadoxPullMinimumDistance = 1.25f,
            ParadoxPullAcceleration = LucanaStaticValues.despairParadoxPullSpeed, ParadoxCollapsePullMultiplier = LucanaStaticValues.despairParadoxCollapsePullScale,
            ParadoxHeavyPullMass = LucanaStaticValues.despairParadoxHeavyMass, ParadoxHeavyPullMultiplier = LucanaStaticValues.despairParadoxBossPullScale;

        private CharacterBody body;
        /// <summary>
        /// Records whether OnEnable subscribed, so OnDisable only removes handlers that were
        /// actually added.
        /// </summary>
        private bool listening;

        public bool IsActive { get; private set; }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void OnEnable()
        {
            // Objects outside a loaded scene, such as a prefab asset, never subscribe to the
            // global events.
            if (!gameObject.scene.IsValid())
                return;
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
            Stage.onStageStartGlobal += OnStageStart;
            listening = true;
        }

        private void OnDisable()
        {
            if (listening)
            {
                GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeath;
                Stage.onStageStartGlobal -= OnStageStart;
                listening = false;
            }
            // ForceEnd runs even when nothing was subscribed, so a disabled form always leaves
            // Eclipse Form.
            ForceEnd();
        }

        private void OnDestroy()
        {
            ForceEnd();
        }

        /// <summary>
        /// Does nothing if the object is missing or has no LucanaEclipseForm.
        /// </summary>
        public static void ForceEndOn(GameObject bodyObject)
        {
            if (!bodyObject)
                return;
            LucanaEclipseForm form = bodyObject.GetComponent<LucanaEclipseForm>();
            if (form)
                form.ForceEnd();
        }

        public void Toggle()
        {
            // The direction is taken before the state changes, so the transition shows the switch
            // that is about to happen.
            bool entering = !IsActive;
            PlayTransition(entering);
            // This runs before QueueLastFeather, so the feather spawned by this exit is not the
            // one faded here.
            LucanaLastFeather.FadeLatest();
            if (IsActive)
            {
                // Spawned before Exit, while IsActive is still true.
                QueueLastFeather();
                Exit();
            }
            else
            {
                Enter();
            }
        }

        private void PlayTransition(bool entering)
        {
            CancelLocalCasts();
            Transform model = ModelTransform();
            Transform chest = ChestOf(model);
            // The transition anchors to the chest, falls back to the model, and finally to this
            // object.
            LucanaEclipseTransition.Spawn(transform, chest ? chest : model ? model : transform, entering);
        }

        internal static Transform ChestOf(Transform model)
        {
            if (!model)
                return null;
            ChildLocator locator = model.GetComponent<ChildLocator>();
            // The visual bone takes priority; the ChildLocator "Chest" entry is the fallback, and
            // the result is null when neither exists.
            return LucanaHoodSkin.FindVisualBone(model, "Chest") ?? (locator ? locator.FindChild("Chest") : null);
        }

        private void QueueLastFeather()
        {
            // Skipped for a dead body, in headless batch mode, or when there is no body at all.
            if (!body || (body.healthComponent && !body.healthComponent.alive) || Application.isBatchMode)
                return;
            // Only the side with effective authority over this body spawns the feather.
            if (!Util.HasEffectiveAuthority(gameObject))
                return;
            Transform model = ModelTransform();
            ChildLocator locator = model ? model.GetComponent<ChildLocator>() : null;
            Transform chest = model ? LucanaHoodSkin.FindVisualBone(model, "Chest") : null;
            if (!chest && locator)
                chest = locator.FindChild("Chest");
            // Without a chest bone, the feather starts at the body's core position.
            Vector3 origin = chest ? chest.position : body.corePosition;
            Vector3 forward = body.characterDirection ? body.characterDirection.forward : transform.forward;
            LucanaAssets.SpawnLastFeather(origin, forward);
        }

        /// <summary>
        /// Casts are cancelled and feathers faded even when the form is inactive; unlike Toggle, no
        /// last feather is queued.
        /// </summary>
        public void ForceEnd()
        {
            CancelLocalCasts();
            LucanaLastFeather.FadeLatest();
            if (!IsActive)
                return;
            Exit();
        }

        private void CancelLocalCasts()
        {
            // Passing true includes inactive children, so cast effects that are switched off are
            // cancelled too.
            LucanaEclipseTransition[] transitions = GetComponentsInChildren<LucanaEclipseTransition>(true);
            for (int i = 0; i < transitions.Length; i++)
            {
                if (transitions[i])
                    transitions[i].Cancel();
            }
            LucanaCastVfx[] casts = GetComponentsInChildren<LucanaCastVfx>(true);
            for (int i = 0; i < casts.Length; i++)
            {
                if (casts[i])
                    casts[i].Cancel();
            }
        }

        private void Enter()
        {
            // Prevents a double entry, which would apply the buff and overrides a second time.
            if (IsActive || !body)
                return;
            IsActive = true;
            Transform model = ModelTransform();
            LucanaDespairForm.BeginPermanent(model);
            LucanaSpringBone.ResetWings(model);
            SetEclipseBuff(1);
            SkillLocator locator = body.skillLocator;
            if (locator)
            {
                // This component is the override source, so Exit can remove exactly the same
                // source, skill def and priority.
                if (locator.primary && plumeKnivesSkillDef)
                    locator.primary.SetSkillOverride(this, plumeKnivesSkillDef, GenericSkill.SkillOverridePriority.Contextual);
                if (locator.secondary && despairParadoxSkillDef)
                    locator.secondary.SetSkillOverride(this, despairParadoxSkillDef, GenericSkill.SkillOverridePriority.Contextual);
            }
        }

        private void Exit()
        {
            if (!IsActive)
                return;
            IsActive = false;
            Transform model = ModelTransform();
            SetEclipseBuff(0);
            // Runs after the buff is cleared but before the despair form ends.
            LucanaDespairParadoxWell.DetonateFor(body);
            LucanaDespairForm.End(model);
            LucanaSpringBone.ResetWings(model);
            // The body can already be gone during teardown, so the locator lookup is guarded here,
            // unlike in Enter.
            SkillLocator locator = body ? body.skillLocator : null;
            if (locator)
            {
                if (locator.primary && plumeKnivesSkillDef)
                    locator.primary.UnsetSkillOverride(this, plumeKnivesSkillDef, GenericSkill.SkillOverridePriority.Contextual);
                if (locator.secondary && despairParadoxSkillDef)
                    locator.secondary.UnsetSkillOverride(this, despairParadoxSkillDef, GenericSkill.SkillOverridePriority.Contextual);
            }
        }

        /// <summary>
        /// Sets the eclipse buff (1 while Eclipse Form is up, 0 on the way out).
        /// Server side; clients see the buff replicate through the body.
        /// </summary>
        private void SetEclipseBuff(int count)
        {
            // On clients the call does nothing.
            if (NetworkServer.active && body && LucanaBuffs.eclipseBuff)
                body.SetBuffCount(LucanaBuffs.eclipseBuff.buffIndex, count);
        }

        private void OnCharacterDeath(DamageReport report)
        {
            // Deaths of other characters are ignored.
            if (report.victimBody == body)
                ForceEnd();
        }

        private void OnStageStart(Stage stage)
        {
            // The form never carries over from one stage to the next.
            ForceEnd();
        }

        private Transform ModelTransform()
        {
            return body && body.modelLocator ? body.modelLocator.modelTransform : null;
        }
    }
}
