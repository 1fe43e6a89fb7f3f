// Stand-in for the game's area attacks and queries (RoR2.BlastAttack, SphereSearch, Util, LayerIndex):
// distance checks against hurt box colliders through the Physics stand-in.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum AttackerFiltering { Default, NeverHitSelf }

    public struct LayerIndex
    {
        public static readonly LayerIndex world = Named("World");
        public static readonly LayerIndex entityPrecise = Named("EntityPrecise");
        public static readonly LayerIndex projectile = Named("Projectile");

        public int intVal;

        public LayerMask mask => 1 << intVal;

        private static LayerIndex Named(string name) => new LayerIndex { intVal = LayerMask.NameToLayer(name) };
    }

    // The hurt boxes whose colliders touch a sphere, nearest first, then filtered.
    public class SphereSearch
    {
        public Vector3 origin;
        public float radius;
        public LayerMask mask;
        public QueryTriggerInteraction queryTriggerInteraction;
        private readonly List<(HurtBox box, float distance)> candidates = new List<(HurtBox, float)>();

        public SphereSearch RefreshCandidates()
        {
            candidates.Clear();
            foreach (Collider c in Physics.OverlapSphere(origin, radius, mask, queryTriggerInteraction))
            {
                HurtBox box = c.GetComponent<HurtBox>();
                if (box)
                    candidates.Add((box, (c.ClosestPoint(origin) - origin).magnitude));
            }
            candidates.Sort((a, b) => a.distance.CompareTo(b.distance));
            return this;
        }

        public SphereSearch FilterCandidatesByHurtBoxTeam(TeamMask teamMask)
        {
            candidates.RemoveAll(c => !teamMask.HasTeam(c.box.teamIndex));
            return this;
        }

        // One hurt box per body: its nearest.
        public SphereSearch FilterCandidatesByDistinctHurtBoxEntities()
        {
            var seen = new HashSet<HealthComponent>();
            candidates.RemoveAll(c => !seen.Add(c.box.healthComponent));
            return this;
        }

        public void GetHurtBoxes(List<HurtBox> dest)
        {
            foreach (var c in candidates)
                dest.Add(c.box);
        }
    }

    // Hits each living enemy body with a hurt box within the radius once, at full damage.
    public class BlastAttack
    {
        public enum FalloffModel { None }

        public enum LoSType { None }

        public struct Result
        {
            public int hitCount;
        }

        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public FalloffModel falloffModel;
        public LoSType losType;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public AttackerFiltering attackerFiltering;

        public Result Fire()
        {
            var boxes = new List<HurtBox>();
            new SphereSearch { origin = position, radius = radius, mask = LayerIndex.entityPrecise.mask }
                .RefreshCandidates()
                .FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(teamIndex))
                .FilterCandidatesByDistinctHurtBoxEntities()
                .GetHurtBoxes(boxes);
            var result = new Result();
            foreach (HurtBox box in boxes)
            {
                HealthComponent health = box.healthComponent;
                if (!health || !health.alive || (attackerFiltering == AttackerFiltering.NeverHitSelf && health.gameObject == attacker))
                    continue;
                Vector3 point = box.collider ? box.collider.ClosestPoint(position) : box.transform.position;
                var info = new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = baseDamage,
                    crit = crit,
                    force = (point - position).normalized * baseForce + bonusForce,
                    procCoefficient = procCoefficient,
                    damageColorIndex = damageColorIndex,
                    damageType = damageType,
                    position = point
                };
                health.TakeDamage(info);
                GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
                GlobalEventManager.instance.OnHitAll(info, health.gameObject);
                result.hitCount++;
            }
            return result;
        }
    }

    public static class Util
    {
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
            => forward.sqrMagnitude > 1e-12f ? Quaternion.LookRotation(forward) : Quaternion.identity;

        public static Vector3 GetCorePosition(GameObject bodyObject)
        {
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            return body ? body.corePosition : bodyObject.transform.position;
        }

        // There is no sound engine: nothing plays, and no playing id is given.
        public static uint PlaySound(string soundString, GameObject gameObject) => 0;

        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            NetworkIdentity identity = gameObject ? gameObject.GetComponent<NetworkIdentity>() : null;
            // Only the identity's hasAuthority counts in this stub. The game also gives effective
            // authority on an active server for objects that no client owns.
            return identity && identity.hasAuthority;
        }

        // The nearest hit along the ray that is not one of the body's own hurt boxes.
        public static bool CharacterRaycast(GameObject bodyObject, Ray ray, out RaycastHit hitInfo, float maxDistance, LayerMask layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            foreach (RaycastHit hit in Physics.RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction))
            {
                HurtBox box = hit.collider.GetComponent<HurtBox>();
                if (box && box.healthComponent && box.healthComponent.gameObject == bodyObject)
                    continue;
                if (!hitInfo.collider || hit.distance < hitInfo.distance)
                    hitInfo = hit;
            }
            return hitInfo.collider;
        }
    }
}
