/*
 * Death state that holds Lucana's model in a Death pose on the Body animator layer for
 * HoldDuration seconds, after which the server destroys the body. Entry keeps the model after
 * destruction, disables the aim animator, ends Eclipse form and logs the animator's state. Each
 * Update then re-zeroes the weight of every other layer, so nothing plays over the Body layer
 * while the pose holds.
 */
using UnityEngine;
using UnityEngine.Networking;

namespace LucanaMod.Survivors.Lucana.SkillStates
{
    public class LucanaCharacterDeath : EntityStates.GenericCharacterDeath
    {
        /// <summary>
        /// Drives both shouldAutoDestroy and the server's DestroyBodyAsapServer check, so changing
        /// it moves both.
        /// </summary>
        public const float HoldDuration = 3.7f;

        /// <summary>
        /// -1 means not yet resolved. PlayDeathAnimation or SuppressOverrideLayers fills it in,
        /// using 0 if the animator has no layer named Body.
        /// </summary>
        private int bodyLayer = -1;

        public override bool shouldAutoDestroy => fixedAge >= HoldDuration;

        public override void OnEnter()
        {
            base.OnEnter();

            // Weight the overlay layers to zero so the Body layer's Death shows through.
            SuppressOverrideLayers();

            // Keep the model standing after the body is gone.
            if (modelLocator)
            {
                modelLocator.preserveModel = true;
                // Both flags are set together, so neither the locator nor the base death state
                // removes the model.
                destroyModelOnDeath = false;
            }

            // The aim animator otherwise keeps pulling the torso toward the last aim.
            var model = GetModelTransform();
            if (model)
            {
                var aim = model.GetComponent<RoR2.AimAnimator>();
                if (aim)
                    aim.enabled = false;
            }

            // Called after the model and animator steps, so Eclipse form ends even when no model
            // or animator is found.
            LucanaMod.Survivors.Lucana.Components.LucanaEclipseForm.ForceEndOn(gameObject);
            LogDeath();
        }

        public override void PlayDeathAnimation(float crossfadeDuration = 0.1f)
        {
            var animator = GetModelAnimator();
            if (!animator)
                return;

            // Crossfade straight into Death on the Body layer with a fixed transition.
            bodyLayer = animator.GetLayerIndex("Body");
            // GetLayerIndex returns -1 for an unknown layer name; layer 0 is then used.
            if (bodyLayer < 0)
                bodyLayer = 0;
            animator.CrossFadeInFixedTime("Death", crossfadeDuration, bodyLayer);
        }

        public override void Update()
        {
            base.Update();
            // Zeroing the weights once would not hold if a layer weight is raised again later, so
            // it is repeated every frame.
            SuppressOverrideLayers();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Remove the body once the hold has elapsed.
            if (NetworkServer.active && !bodyMarkedForDestructionServer && fixedAge >= HoldDuration)
                DestroyBodyAsapServer();
        }

        private void SuppressOverrideLayers()
        {
            var animator = GetModelAnimator();
            if (!animator)
                return;

            // Resolved lazily with the same rule as PlayDeathAnimation, in case the layer was not
            // looked up there.
            if (bodyLayer < 0)
            {
                bodyLayer = animator.GetLayerIndex("Body");
                if (bodyLayer < 0)
                    bodyLayer = 0;
            }

            // Every layer but Body at zero. This also runs on Update.
            for (int i = 0; i < animator.layerCount; i += 1)
            {
                if (i != bodyLayer)
                    animator.SetLayerWeight(i, 0f);
            }
        }

        private void LogDeath()
        {
            var animator = GetModelAnimator();
            if (!animator)
            {
                Log.Info("Lucana death start state=Death layer=missing animator");
                return;
            }

            // SuppressOverrideLayers runs before this in OnEnter and resolves bodyLayer whenever
            // an animator exists; the fallback to 0 matches its rule.
            int layer = bodyLayer >= 0 ? bodyLayer : 0;
            string layerName = layer < animator.layerCount ? animator.GetLayerName(layer) : "missing";
            bool hasState = animator.HasState(layer, Animator.StringToHash("Death"));
            bool inTransition = animator.IsInTransition(layer);
            // During a crossfade the current state is still the old one, so the next state is read
            // to see whether Death is being entered.
            AnimatorStateInfo info = inTransition ? animator.GetNextAnimatorStateInfo(layer)
                : animator.GetCurrentAnimatorStateInfo(layer);
            Log.Info("Lucana death start state=Death layer=" + layer + " (" + layerName + ")"
                + " hasState=" + hasState + " isDeath=" + info.IsName("Death")
                + " inTransition=" + inTransition);
        }
    }
}
