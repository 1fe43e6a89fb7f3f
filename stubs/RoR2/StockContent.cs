// Stand-in for the game's stock content by path (RoR2.LegacyResourcesAPI): each asset the project loads
// is a plain prefab or asset with just the parts the code reads, built on first request and kept.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        private const string CloudRemap = "Hopoo Games/FX/Cloud Remap";
        private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        /// <summary>
        /// This stub knows only the paths listed here. Each asset is built in code, and its stats
        /// and materials are the values set below, not read from shipped assets. The game's
        /// LegacyResourcesAPI instead loads whatever asset exists at a path.
        /// </summary>
        private static readonly Dictionary<string, Func<Object>> stock = new Dictionary<string, Func<Object>>
        {
            ["Prefabs/CharacterBodies/CommandoBody"] = () => Body("CommandoBody", TeamIndex.Player, 110f, 12f, 7f, 0.4f),
            ["Prefabs/CharacterBodies/LemurianBody"] = () => Body("LemurianBody", TeamIndex.Monster, 80f, 11f, 8f, 0.75f),
            ["Prefabs/NetworkedObjects/SurvivorPod"] = () => Prefab("SurvivorPod", typeof(NetworkIdentity)),
            ["Prefabs/Crosshair/StandardCrosshair"] = () => Prefab("StandardCrosshair"),
            ["BuffDefs/Bleeding"] = () => RoR2Content.Buffs.Bleeding,
            ["Prefabs/Effects/HuntressBlinkEffect"] = () => Effect("HuntressBlinkEffect", "Flash"),
            ["Prefabs/Effects/ImpactEffects/CharacterLandImpact"] = () => Effect("CharacterLandImpact", "Dust"),
            ["Prefabs/Effects/OmniEffect/OmniExplosionVFXQuick"] = () =>
            {
                GameObject effect = Effect("OmniExplosionVFXQuick", "Flash", "Hitspark", "Physics Sparks", "Smoke");
                Child(effect, "Point Light", typeof(Light));
                return effect;
            },
            ["Prefabs/Effects/Tracers/TracerGoldGat"] = () =>
            {
                GameObject tracer = Effect("TracerGoldGat");
                Child(tracer, "TracerLine", typeof(LineRenderer)).GetComponent<LineRenderer>().sharedMaterial = Mat("matTracerGold");
                return tracer;
            },
            ["Prefabs/HauntedAffixEffect"] = () => Particles(Prefab("HauntedAffixEffect"), "Wisps"),
            ["Materials/matEliteHauntedOverlay"] = () => Mat("matEliteHauntedOverlay"),
            ["Materials/matMercEnergized"] = () => Mat("matMercEnergized"),
            ["Shaders/Deferred/HGStandard"] = () => Shader.Find("Hopoo Games/Deferred/Standard"),
            ["Shaders/FX/HGCloudRemap"] = () => Shader.Find(CloudRemap),
            ["Shaders/FX/HGDistortion"] = () => Shader.Find("Hopoo Games/FX/Distortion"),
            ["Prefabs/Projectiles/MageLightningboltBasic"] = () => Bolt("MageLightningboltBasic", 80f, false),
            ["Prefabs/Projectiles/MageFireboltBasic"] = () => Bolt("MageFireboltBasic", 80f, false),
            ["Prefabs/Projectiles/Arrow"] = () => Bolt("Arrow", 160f, true),
        };

        // Built once and kept; rebuilt if a world reset destroyed it. Unknown paths give null.
        public static T Load<T>(string path) where T : Object
        {
            if (!loaded.TryGetValue(path, out Object asset) || !asset)
            {
                if (!stock.TryGetValue(path, out Func<Object> build))
                    return null;
                loaded[path] = asset = build();
            }
            return asset as T;
        }

        // A prefab root: out of the scene, so it and its children get no lifecycle until instantiated.
        private static GameObject Prefab(string name, params Type[] components)
        {
            var root = new GameObject(name) { isPrefab = true };
            foreach (Type type in components)
                root.AddComponent(type);
            return root;
        }

        // Parented before its components are added, so they get no lifecycle either.
        private static GameObject Child(GameObject parent, string name, params Type[] components)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            foreach (Type type in components)
                child.AddComponent(type);
            return child;
        }

        private static Material Mat(string name) => new Material(Shader.Find(CloudRemap)) { name = name };

        // A particle system (and its renderer) on a child for each name; gives back the parent.
        private static GameObject Particles(GameObject parent, params string[] names)
        {
            foreach (string name in names)
                Child(parent, name, typeof(ParticleSystem), typeof(ParticleSystemRenderer))
                    .GetComponent<ParticleSystemRenderer>().sharedMaterial = Mat("mat" + name.Replace(" ", ""));
            return parent;
        }

        // An effect prefab: EffectComponent, VFXAttributes and a 1 s timer on the root, particles on the named children.
        private static GameObject Effect(string name, params string[] particleChildren)
        {
            GameObject root = Prefab(name, typeof(EffectComponent), typeof(VFXAttributes), typeof(DestroyOnTimer));
            root.GetComponent<EffectComponent>().applyScale = true;
            root.GetComponent<DestroyOnTimer>().duration = 1f;
            return Particles(root, particleChildren);
        }

        // A projectile with a ghost: the Arrow hits one target, the mage bolts explode on impact.
        private static GameObject Bolt(string name, float speed, bool singleTarget)
        {
            GameObject root = Prefab(name, typeof(NetworkIdentity), typeof(ProjectileController), typeof(TeamFilter),
                typeof(ProjectileDamage), typeof(ProjectileSimple), typeof(Rigidbody), typeof(SphereCollider),
                singleTarget ? typeof(ProjectileSingleTargetImpact) : typeof(ProjectileImpactExplosion));
            root.layer = LayerIndex.projectile.intVal;
            root.GetComponent<SphereCollider>().radius = 0.3f;
            root.GetComponent<Rigidbody>().useGravity = false;
            root.GetComponent<ProjectileSimple>().desiredForwardSpeed = speed;
            GameObject impactEffect = Load<GameObject>("Prefabs/Effects/OmniEffect/OmniExplosionVFXQuick");
            if (singleTarget)
            {
                var impact = root.GetComponent<ProjectileSingleTargetImpact>();
                impact.destroyOnWorld = true;
                impact.impactEffect = impactEffect;
            }
            else
            {
                root.GetComponent<ProjectileImpactExplosion>().impactEffect = impactEffect;
                Child(root, "Sphere", typeof(MeshRenderer)).GetComponent<MeshRenderer>().sharedMaterial = Mat("mat" + name);
            }
            GameObject ghost = Prefab(name + "Ghost", typeof(ProjectileGhostController));
            Child(ghost, "Trail", typeof(TrailRenderer)).GetComponent<TrailRenderer>().sharedMaterial = Mat("mat" + name + "Trail");
            Particles(ghost, "Flare");
            root.GetComponent<ProjectileController>().ghostPrefab = ghost;
            return root;
        }

        // A character body as the game lays one out, from the other stand-ins' components: the model
        // under "ModelBase" with one capsule hurt box, a Body machine (GenericCharacterMain) and a Weapon machine,
        // which the death and the hurt stun set idle.
        private static GameObject Body(string name, TeamIndex team, float health, float damage, float moveSpeed, float hurtBoxRadius)
        {
            // This stub's body carries only the components listed here. The game's body prefabs
            // carry more, such as those for interaction, equipment and sound.
            GameObject root = Prefab(name, typeof(NetworkIdentity), typeof(CharacterBody), typeof(HealthComponent),
                typeof(TeamComponent), typeof(CharacterMotor), typeof(CharacterDirection), typeof(InputBankTest),
                typeof(SkillLocator), typeof(ModelLocator), typeof(CharacterDeathBehavior), typeof(SetStateOnHurt));
            GameObject aimOrigin = Child(root, "AimOrigin");
            aimOrigin.transform.localPosition = new Vector3(0f, 1.4f, 0f);
            GameObject core = Child(root, "Core");
            core.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            GameObject modelBase = Child(root, "ModelBase");
            GameObject model = Child(modelBase, "mdl" + name.Replace("Body", ""), typeof(CharacterModel), typeof(ChildLocator),
                typeof(Animator), typeof(HurtBoxGroup), typeof(AimAnimator));
            GameObject hurtBoxObject = Child(model, "HurtBox", typeof(CapsuleCollider), typeof(HurtBox));
            hurtBoxObject.layer = LayerIndex.entityPrecise.intVal;
            hurtBoxObject.transform.localPosition = new Vector3(0f, 1f, 0f);
            hurtBoxObject.GetComponent<CapsuleCollider>().radius = hurtBoxRadius;

            CharacterBody body = root.GetComponent<CharacterBody>();
            body.baseNameToken = name.Replace("Body", "").ToUpperInvariant() + "_BODY_NAME";
            body.baseMaxHealth = health;
            body.baseRegen = 1f;
            body.baseDamage = damage;
            body.baseMoveSpeed = moveSpeed;
            body.baseAcceleration = 80f;
            body.baseJumpPower = 15f;
            body.aimOriginTransform = aimOrigin.transform;
            body.coreTransform = core.transform;
            root.GetComponent<TeamComponent>().teamIndex = team;
            root.GetComponent<CharacterDirection>().targetTransform = modelBase.transform;
            ModelLocator locator = root.GetComponent<ModelLocator>();
            locator.modelTransform = model.transform;
            locator.modelBaseTransform = modelBase.transform;
            model.GetComponent<CharacterModel>().body = body;

            HurtBox hurtBox = hurtBoxObject.GetComponent<HurtBox>();
            HurtBoxGroup group = model.GetComponent<HurtBoxGroup>();
            hurtBox.healthComponent = root.GetComponent<HealthComponent>();
            hurtBox.hurtBoxGroup = group;
            hurtBox.isBullseye = true;
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            group.bullseyeCount = 1;

            SkillLocator skills = root.GetComponent<SkillLocator>();
            skills.primary = Skill(root, "Primary");
            skills.secondary = Skill(root, "Secondary");
            skills.utility = Skill(root, "Utility");
            skills.special = Skill(root, "Special");
            EntityStateMachine bodyMachine = Machine(root, "Body", typeof(GenericCharacterMain));
            EntityStateMachine weaponMachine = Machine(root, "Weapon", typeof(Idle));
            root.AddComponent<NetworkStateMachine>().stateMachines = new[] { bodyMachine, weaponMachine };
            CharacterDeathBehavior death = root.GetComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyMachine;
            death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            death.idleStateMachine = new[] { weaponMachine };
            SetStateOnHurt hurt = root.GetComponent<SetStateOnHurt>();
            hurt.targetStateMachine = bodyMachine;
            hurt.idleStateMachine = new[] { weaponMachine };
            return root;
        }

        private static GenericSkill Skill(GameObject root, string skillName)
        {
            GenericSkill skill = root.AddComponent<GenericSkill>();
            skill.skillName = skillName;
            return skill;
        }

        private static EntityStateMachine Machine(GameObject root, string customName, Type mainState)
        {
            EntityStateMachine machine = root.AddComponent<EntityStateMachine>();
            machine.customName = customName;
            machine.mainStateType = new SerializableEntityStateType(mainState);
            return machine;
        }
    }
}
