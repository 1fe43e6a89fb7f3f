/*
 * On the server, Fire spawns the scatter effect at the owner's core and collects each living enemy
 * body in the scatter radius that does not ignore knockback. It records a flat direction from the
 * origin out to each body. The shoves are stored on a component added to the owner, whose
 * FixedUpdate moves every body by the increase of an eased curve on each physics tick and removes
 * the component once the push time has passed.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace LucanaMod.Survivors.Lucana.Components
{
    /// <summary>
    /// Leaving Eclipse Form reads as a force: a brief ~0.2s outward shove of every enemy in
    /// 6m, fading as it goes. Server authored; attached to the owner so the effect has a lifetime.
    /// </summary>
    public class LucanaEclipseScatter : MonoBehaviour
    {
        /// <summary>
        /// One target together with its direction, which is fixed when Fire runs.
        /// </summary>
        private struct Shove
        {
            public CharacterBody body;
            public Vector3 direction;
        }

        private readonly List<Shove> shoves = new List<Shove>();
        private float age;

        public static void Fire(CharacterBody owner)
        {
            if (!NetworkServer.active || !owner)
                return;
            Vector3 origin = owner.corePosition;
            if (LucanaAssets.eclipseScatterPrefab)
            {
                EffectManager.SpawnEffect(LucanaAssets.eclipseScatterPrefab, new EffectData
                {
                    origin = origin,
                    rotation = Quaternion.identity,
                    scale = 1f,
                    forceUnpooled = true
                }, true);
            }
            // The effect is spawned even without a team component; only the shove needs a team to
            // pick out enemies.
            if (!owner.teamComponent)
                return;

            List<HurtBox> results = new List<HurtBox>();
            // Filtering to distinct entities means a body with several hurt boxes is only shoved
            // once.
            new SphereSearch
            {
                origin = origin,
                radius = LucanaStaticValues.eclipseScatterRadius,
                mask = LayerIndex.entityPrecise.mask,
                queryTriggerInteraction = QueryTriggerInteraction.UseGlobal
            }
                .RefreshCandidates()
                .FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(owner.teamComponent.teamIndex))
                .FilterCandidatesByDistinctHurtBoxEntities()
                .GetHurtBoxes(results);

            // A new component is added on every call, even with no targets; it then just times
            // out. Overlapping calls each push independently.
            LucanaEclipseScatter scatter = owner.gameObject.AddComponent<LucanaEclipseScatter>();
            for (int i = 0; i < results.Count; i++)
            {
                HealthComponent health = results[i] ? results[i].healthComponent : null;
                if (!health || !health.alive || !health.body || health.body == owner || (health.body.bodyFlags & CharacterBody.BodyFlags.IgnoreKnockback) != 0)
                    continue;
                Vector3 away = health.body.corePosition - origin;
                // The push is horizontal only; a body within 0.1 m of the origin (squared 0.01) is
                // pushed along the owner's forward instead.
                away.y = 0f;
                if (away.sqrMagnitude < 0.01f)
                    away = owner.transform.forward;
                scatter.shoves.Add(new Shove { body = health.body, direction = away.normalized });
            }
        }

        private void FixedUpdate()
        {
            const float duration = LucanaStaticValues.eclipseScatterPushTime;
            float dt = Time.fixedDeltaTime;
            // Clamped but not yet eased; Ease is applied to it when the step is computed.
            float previous = Mathf.Clamp01(age / duration);
            age += dt;
            float current = Ease(Mathf.Clamp01(age / duration));
            // Ease-out (fast away, settling) over the duration, ~2m total along the push.
            float step = (current - Ease(previous)) * LucanaStaticValues.eclipseScatterPushDistance;
            for (int i = 0; i < shoves.Count; i++)
            {
                CharacterBody body = shoves[i].body;
                // Bodies that died or were destroyed mid-push are skipped, but the rest continue.
                if (!body || !body.healthComponent || !body.healthComponent.alive)
                    continue;
                Vector3 delta = shoves[i].direction * step;
                // Motor bodies are pushed through rootMotion, rigidbodies through MovePosition,
                // and a body with neither is not moved.
                if (body.characterMotor)
                    body.characterMotor.rootMotion += delta;
                else if (body.rigidbody)
                    body.rigidbody.MovePosition(body.rigidbody.position + delta);
            }
            // The steps add up to (Ease(1) − Ease(0)) × distance, so the full push distance is
            // covered even though the final tick is clamped.
            if (age >= duration)
                Destroy(this);
        }

        /// <summary>
        /// Ease-out curve: at t = 0.5 it returns 0.75, so the first half of the time covers three
        /// quarters of the distance.
        /// </summary>
        private static float Ease(float t)
        {
            return 1f - (1f - t) * (1f - t);
        }
    }
}
