/*
 * Watches the body's Eclipse buff each frame and manages a single feather aura. When the buff
 * appears on a living body, the reveal waits EnterSeconds so the inward transition plays first. If
 * the aura disappears while still shown, a new one is spawned after RespawnSeconds. Losing the
 * buff, dying or disabling the component releases it.
 */
using RoR2;
using UnityEngine;

namespace LucanaMod.Survivors.Lucana.Components
{
    // Shows the feather aura shortly after Eclipse begins. Ending the buff or dying
    // forces it hidden.
    public sealed class LucanaEclipseVisuals : MonoBehaviour
    {
        const float RespawnSeconds = 0.5f;
        CharacterBody body;
        LucanaEclipseFeatherAura aura;
        /// <summary>
        /// A negative value means no reveal countdown is pending.
        /// </summary>
        float revealTimer = -1f;
        bool shown;

        void Awake() { body = GetComponent<CharacterBody>(); }

        void Update()
        {
            if (Application.isBatchMode) return;
            // A body without a health component counts as alive.
            bool wanted = body && LucanaBuffs.eclipseBuff && body.HasBuff(LucanaBuffs.eclipseBuff)
                && (!body.healthComponent || body.healthComponent.alive);
            if (wanted && !shown)
            {
                shown = true;
                revealTimer = LucanaEclipseTransition.EnterSeconds;
            }
            else if (!wanted && shown)
            {
                Hide();
            }
            if (!shown) return;
            if (revealTimer >= 0f)
            {
                revealTimer -= Time.deltaTime;
                if (revealTimer < 0f) Reveal();
            }
            else if (!aura)
            {
                // The aura was removed elsewhere while shown, so a respawn countdown starts.
                revealTimer = RespawnSeconds;
            }
        }

        void Reveal()
        {
            var model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            // Never spawns without a model or a second aura; a missing chest falls back to the
            // model itself.
            if (!model || aura) return;
            var chest = LucanaEclipseForm.ChestOf(model);
            aura = LucanaEclipseFeatherAura.Spawn(chest ? chest : model);
        }

        void Hide()
        {
            shown = false;
            revealTimer = -1f;
            if (aura) aura.Release();
            aura = null;
        }

        void OnDisable() { if (shown) Hide(); }
    }
}
