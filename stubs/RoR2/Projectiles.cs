// Stand-in for the game's projectiles (RoR2.Projectile): fired from a prefab, flown straight by
// ProjectileSimple, hitting the first living enemy hurt box or the ground on their path each step;
// also TeamFilter and orbs (RoR2.Orbs).
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }
}

namespace RoR2.Orbs
{
    // src imports this namespace but uses none of its types.
    public abstract class Orb
    {
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner;
        public Vector3 position;
        public Quaternion rotation;
        public float damage, force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo? damageTypeOverride;
        float? speed, fuse;

        // Unset or negative: the prefab's own value.
        public float speedOverride
        {
            get => speed ?? -1f;
            set => speed = value;
        }

        // No stock projectile here has a fuse, so this is only held.
        public float fuseOverride
        {
            get => fuse ?? -1f;
            set => fuse = value;
        }
    }

    public class ProjectileManager : Object
    {
        public static ProjectileManager instance { get; } = new ProjectileManager();

        // A live copy of the prefab at the position, given the owner, the owner's team, the damage and the speed.
        public void FireProjectile(FireProjectileInfo info)
        {
            if (!info.projectilePrefab)
                return;
            // The copy is only instantiated locally. The game's ProjectileManager also spawns it
            // over the network when run on the server.
            GameObject projectile = Instantiate(info.projectilePrefab, info.position, info.rotation);
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (controller)
                controller.owner = info.owner;
            TeamFilter teamFilter = projectile.GetComponent<TeamFilter>();
            TeamComponent ownerTeam = info.owner ? info.owner.GetComponent<TeamComponent>() : null;
            if (teamFilter)
                teamFilter.teamIndex = ownerTeam ? ownerTeam.teamIndex : TeamIndex.None;
            ProjectileDamage damage = projectile.GetComponent<ProjectileDamage>();
            if (damage)
            {
                damage.damage = info.damage;
                damage.crit = info.crit;
                damage.force = info.force;
                damage.damageColorIndex = info.damageColorIndex;
                if (info.damageTypeOverride.HasValue)
                    damage.damageType = info.damageTypeOverride.Value;
            }
            ProjectileSimple simple = projectile.GetComponent<ProjectileSimple>();
            if (simple && info.speedOverride >= 0f)
                simple.desiredForwardSpeed = info.speedOverride;
        }
    }

    internal interface IProjectileImpact
    {
        void OnImpact(Collider collider, Vector3 point);
    }

    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        // Hides Component's internal `owner` (the holding object) inside the stand-in assembly.
        public new GameObject owner;
        public ProjectileGhostController ghost;
        public bool isPrediction, allowPrediction = true;
        public float procCoefficient = 1f;
        public string startSound;

        public TeamFilter teamFilter => GetComponent<TeamFilter>();

        private void Start()
        {
            if (ghostPrefab && !ghost)
            {
                ghost = Instantiate(ghostPrefab, transform.position, transform.rotation).GetComponent<ProjectileGhostController>();
                if (ghost)
                    ghost.authorityTransform = transform;
            }
        }

        // Sweeps the projectile's sphere from `from` to `to`: at the first living enemy hurt box or
        // world collider it touches, the projectile stops there and its impact behaviours run.
        internal bool Travel(Vector3 from, Vector3 to)
        {
            SphereCollider sphere = GetComponent<SphereCollider>();
            float radius = sphere ? sphere.radius : 0.1f;
            Vector3 path = to - from;
            TeamIndex team = teamFilter ? teamFilter.teamIndex : TeamIndex.None;
            var targets = new List<Collider>();
            foreach (Collider c in Physics.OverlapSphere(from + path * 0.5f, path.magnitude * 0.5f + radius,
                LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
            {
                HurtBox box = c.GetComponent<HurtBox>();
                HealthComponent health = box ? box.healthComponent : null;
                if (box ? health && health.alive && health.gameObject != owner && box.teamIndex != team : c.gameObject.layer == LayerIndex.world.intVal)
                    targets.Add(c);
            }
            int steps = Mathf.FloorToInt(path.magnitude / Mathf.Max(0.05f, radius)) + 1;
            for (int i = 0; i <= steps && targets.Count > 0; i++)
            {
                Vector3 p = from + path * (i / (float)steps);
                foreach (Collider c in targets)
                {
                    Vector3 point = c.ClosestPoint(p);
                    if ((point - p).magnitude > radius)
                        continue;
                    transform.position = p;
                    foreach (IProjectileImpact impact in GetComponents<IProjectileImpact>())
                        impact.OnImpact(c, point);
                    return true;
                }
            }
            return false;
        }

        internal DamageInfo DamageInfoAt(Vector3 point)
        {
            ProjectileDamage d = GetComponent<ProjectileDamage>();
            return new DamageInfo
            {
                attacker = owner,
                inflictor = gameObject,
                position = point,
                procCoefficient = procCoefficient,
                damage = d ? d.damage : 0f,
                crit = d && d.crit,
                force = d ? transform.forward * d.force : Vector3.zero,
                damageColorIndex = d ? d.damageColorIndex : DamageColorIndex.Default,
                damageType = d ? d.damageType : default
            };
        }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage, force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    // Flies along its forward at desiredForwardSpeed until its lifetime ends.
    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;
        public float lifetime = 5f;
        public GameObject lifetimeExpiredEffect;
        private float stopwatch;

        private void FixedUpdate()
        {
            float dt = Mathf.Min(Time.fixedDeltaTime, lifetime - stopwatch);
            stopwatch += Time.fixedDeltaTime;
            Vector3 from = transform.position;
            // The transform is moved by hand each fixed step, and Travel's sweep finds the hits.
            // The game's ProjectileSimple instead drives a Rigidbody's velocity and leaves
            // contacts to physics.
            transform.position = from + transform.forward * (desiredForwardSpeed * Mathf.Max(0f, dt));
            ProjectileController controller = GetComponent<ProjectileController>();
            if (controller && controller.Travel(from, transform.position))
                return;
            if (stopwatch < lifetime)
                return;
            if (lifetimeExpiredEffect)
                EffectManager.SpawnEffect(lifetimeExpiredEffect, new EffectData { origin = transform.position, rotation = transform.rotation }, true);
            Destroy(gameObject);
        }
    }

    // Damages the one body it hits (or just ends on the world) with the projectile as inflictor.
    public class ProjectileSingleTargetImpact : MonoBehaviour, IProjectileImpact
    {
        public bool destroyOnWorld, destroyWhenNotAlive;
        public GameObject impactEffect;

        void IProjectileImpact.OnImpact(Collider collider, Vector3 point)
        {
            HurtBox box = collider.GetComponent<HurtBox>();
            if (!box && !destroyOnWorld)
                return;
            DamageInfo info = GetComponent<ProjectileController>().DamageInfoAt(point);
            if (box)
            {
                box.healthComponent.TakeDamage(info);
                GlobalEventManager.instance.OnHitEnemy(info, box.healthComponent.gameObject);
            }
            GlobalEventManager.instance.OnHitAll(info, collider.gameObject);
            if (impactEffect)
                EffectManager.SpawnEffect(impactEffect, new EffectData { origin = point, rotation = transform.rotation }, true);
            Destroy(gameObject);
        }
    }

    // Blasts every enemy within blastRadius of the impact.
    public class ProjectileImpactExplosion : MonoBehaviour, IProjectileImpact
    {
        public GameObject impactEffect;
        public float blastRadius = 3f;

        void IProjectileImpact.OnImpact(Collider collider, Vector3 point)
        {
            ProjectileController controller = GetComponent<ProjectileController>();
            DamageInfo info = controller.DamageInfoAt(point);
            new BlastAttack
            {
                attacker = info.attacker,
                inflictor = gameObject,
                teamIndex = controller.teamFilter ? controller.teamFilter.teamIndex : TeamIndex.None,
                position = point,
                radius = blastRadius,
                baseDamage = info.damage,
                baseForce = info.force.magnitude,
                crit = info.crit,
                procCoefficient = info.procCoefficient,
                damageColorIndex = info.damageColorIndex,
                damageType = info.damageType
            }.Fire();
            if (impactEffect)
                EffectManager.SpawnEffect(impactEffect, new EffectData { origin = point, rotation = transform.rotation }, true);
            Destroy(gameObject);
        }
    }

    // Follows its projectile; gone once the projectile is.
    public class ProjectileGhostController : MonoBehaviour
    {
        public Transform authorityTransform;

        private void Update()
        {
            if (!authorityTransform)
            {
                Destroy(gameObject);
                return;
            }
            transform.SetPositionAndRotation(authorityTransform.position, authorityTransform.rotation);
        }
    }

    // src only removes these from its clones; no stock prefab here carries one.
    public class ProjectileStickOnImpact : MonoBehaviour
    {
    }

    public class ProjectileOverlapAttack : MonoBehaviour
    {
    }

    public class ProjectileFuse : MonoBehaviour
    {
    }
}
