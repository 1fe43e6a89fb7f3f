/*
 * Aims and places the Despair Paradox projectile. For a player-controlled body, the authority
 * shows an aim line while the secondary button is held and fires on release; for a non-player
 * body, the authority fires at once on entry. Each tick re-checks the cancel conditions (death,
 * freeze, disruptive Body-machine states, Eclipse form off) and whether a well already exists, and
 * returns to main if any holds. The last fire time is stored on a LucanaParadoxArm component on
 * the object, so OnEnter and Fire refuse to place again within FireGuardSeconds, even from a
 * different instance of this state.
 */
using EntityStates;
using LucanaMod.Survivors.Lucana.Components;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace LucanaMod.Survivors.Lucana.SkillStates
{
    public class DespairParadoxAim : BaseSkillState
    {
        /// <summary>
        /// Button release is not checked until this much fixedAge has passed, so a release cannot
        /// fire on the tick the state was entered.
        /// </summary>
        private const float ReleaseGrace = 0.08f;
        /// <summary>
        /// Compared against Time.time and the firedAt stored on LucanaParadoxArm, not against this
        /// state's age, so the guard spans separate instances.
        /// </summary>
        private const float FireGuardSeconds = 0.75f;

        private LucanaParadoxAimLine indicator;

        private bool released;

        private float releasedAt;

        public override void OnEnter()
        {
            base.OnEnter();

            // A live well means the press should detonate it instead, which DespairParadox
            // handles, so aiming has nothing to do.
            if (ShouldCancel() || Well() || RecentlyFired())
            {
                outer.SetNextStateToMain();
                return;
            }

            // Non-player bodies skip the aim line. The authority fires at the current aim point
            // and the state ends on the same entry.
            if (!IsPlayer())
            {
                if (isAuthority)
                    Fire();
                outer.SetNextStateToMain();
                return;
            }

            // The line exists only on the authority. Elsewhere it stays null, so RefreshIndicator
            // and HideIndicator return without doing anything.
            if (isAuthority)
            {
                indicator = LucanaParadoxAimLine.Create(gameObject);
                RefreshIndicator();
            }
        }

        public override void Update()
        {
            base.Update();
            RefreshIndicator();
        }

        private void RefreshIndicator()
        {
            if (!indicator)
                return;

            Vector3 point = PlacementPoint();
            indicator.Set(LucanaParadoxCast.HandPosition(characterBody, point), point);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Besides the cancel rules, 30 s of fixedAge is a hard cap on how long the aim can be
            // held.
            if (ShouldCancel() || fixedAge >= 30f)
            {
                outer.SetNextStateToMain();
                return;
            }

            if (Well())
            {
                outer.SetNextStateToMain();
                return;
            }

            if (!IsPlayer())
            {
                outer.SetNextStateToMain();
                return;
            }

            // Keeps the body facing its aim, renewed every tick until release.
            if (!released)
                StartAimMode(0.5f, false);

            // Release fires only once, because released latches true. Later ticks only wait until
            // 1.5 s after releasedAt, then return to main.
            if (isAuthority && !released && fixedAge >= ReleaseGrace && !ButtonHeld())
            {
                released = true;
                releasedAt = fixedAge;
                HideIndicator();
                Fire();
            }

            if (released && fixedAge >= releasedAt + 1.5f)
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            HideIndicator();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        private void Fire()
        {
            // Checked again here because non-player bodies call Fire straight from OnEnter, and a
            // held aim can release long after OnEnter's check.
            if (RecentlyFired() || Well())
                return;

            var prefab = LucanaAssets.despairParadoxProjectilePrefab;
            if (!prefab || !ProjectileManager.instance)
            {
                Log.Error("Despair Paradox place skipped. prefab=" + (prefab ? prefab.name : "null"));
                return;
            }

            // Marked before spawning, so any further Fire within 0.75 s returns early, whether it
            // comes from this instance or another.
            MarkFired();

            Vector3 point = PlacementPoint();
            // For example, with damageStat 12 and a coefficient of 2, the placed projectile
            // carries 24 damage.
            float damage = damageStat * LucanaStaticValues.despairParadoxDamageCoefficient;
            Log.Info("Despair Paradox place damage=" + damage.ToString("0.##") + " point=" + point);
            LucanaAudio.PlayAt(LucanaParadoxCast.HandPosition(characterBody, point), LucanaAssets.paradoxFireClip, "lucana_paradox_fire");

            // The speed override here is 0, not -1 as in PlumeKnives, giving the placed projectile
            // an explicit speed of zero at the placement point.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = prefab,
                position = point,
                rotation = Quaternion.identity,
                owner = gameObject,
                damage = damage,
                force = 0f,
                crit = RollCrit(),
                damageColorIndex = DamageColorIndex.Void,
                speedOverride = 0f,
                fuseOverride = -1f
            });
        }

        /// <summary>
        /// Casts up to 30 m along the aim ray against world geometry and precise entity hitboxes. A
        /// world hit is pushed 0.35 m out along the surface normal; an entity hit uses the exact
        /// point; a miss uses the point 30 m along the ray.
        /// </summary>
        private Vector3 PlacementPoint()
        {
            Ray ray = GetAimRay();
            float maximumRange = 30f;
            LayerMask mask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;

            if (Util.CharacterRaycast(gameObject, ray, out RaycastHit hit, maximumRange, mask, QueryTriggerInteraction.Ignore))
            {
                // Layer bit test: 1 shifted by the collider's layer, ANDed with the world mask, is
                // nonzero only when the hit collider is on a world layer.
                bool hitWorld = ((1 << hit.collider.gameObject.layer) & LayerIndex.world.mask.value) != 0;
                return hitWorld ? hit.point + hit.normal * 0.35f : hit.point;
            }

            return ray.GetPoint(maximumRange);
        }

        private bool ButtonHeld()
            => inputBank && inputBank.skill2.down;

        private bool IsPlayer()
            => characterBody && characterBody.isPlayerControlled;

        private LucanaDespairParadoxWell Well()
            => LucanaDespairParadoxWell.FindFor(characterBody);

        /// <summary>
        /// Cancels when the body is missing, dead or frozen, when Eclipse form is absent or
        /// inactive, or when the Body machine is in one of the listed states. Those states are
        /// matched by type name.
        /// </summary>
        private bool ShouldCancel()
        {
            if (!characterBody || !characterBody.healthComponent || !characterBody.healthComponent.alive)
                return true;

            if (characterBody.healthComponent.isInFrozenState)
                return true;

            // Eclipse form must stay active for the whole aim, so turning it off mid-hold ends the
            // state without firing.
            var eclipse = GetComponent<LucanaEclipseForm>();
            if (!eclipse || !eclipse.IsActive)
                return true;

            EntityStateMachine body = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (body != null && body.state != null)
            {
                string stateName = body.state.GetType().Name;
                if (stateName == "StunState" || stateName == "FrozenState" || stateName == "ShockState" ||
                    stateName == "HurtState" || stateName == "GenericCharacterDeath" || stateName == "LucanaCharacterDeath")
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Without an arm component, nothing has fired yet on this object, so the guard is open.
        /// </summary>
        private bool RecentlyFired()
        {
            var arm = GetComponent<LucanaParadoxArm>();
            return arm && Time.time - arm.firedAt < FireGuardSeconds;
        }

        private void MarkFired()
        {
            var arm = GetComponent<LucanaParadoxArm>();
            if (!arm)
                arm = gameObject.AddComponent<LucanaParadoxArm>();
            arm.firedAt = Time.time;
        }

        /// <summary>
        /// Nulling after Dismiss makes the second call (release, then OnExit) do nothing.
        /// </summary>
        private void HideIndicator()
        {
            if (!indicator)
                return;
            indicator.Dismiss();
            indicator = null;
        }
    }
}
