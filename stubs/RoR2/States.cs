// Stand-in for the game's entity states (EntityStates) and state machines: plain state logic, no networking.
using System;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Death }

    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType)
        {
            this.stateType = stateType;
        }

        public Type stateType { get; set; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public float age;

        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.transform;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        // The stand-in host is the authority over every body.
        public bool isAuthority => true;

        public T GetComponent<T>() => outer.GetComponent<T>();

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void FixedUpdate()
        {
            fixedAge += Time.fixedDeltaTime;
        }

        public virtual void Update()
        {
            age += Time.deltaTime;
        }

        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);

        public virtual Ray GetAimRay()
            => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);

        public Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;

        public Animator GetModelAnimator()
        {
            Transform model = GetModelTransform();
            return model ? model.GetComponent<Animator>() : null;
        }

        public TeamIndex GetTeam() => teamComponent ? teamComponent.teamIndex : TeamIndex.None;

        public void PlayCrossfade(string layerName, string animationStateName, float crossfadeDuration)
        {
            Animator animator = GetModelAnimator();
            if (animator)
                animator.CrossFadeInFixedTime(animationStateName, crossfadeDuration, animator.GetLayerIndex(layerName));
        }

        // The rate parameter is set so that a one-second clip lasts the given duration.
        public void PlayCrossfade(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration)
        {
            Animator animator = GetModelAnimator();
            if (!animator)
                return;
            animator.SetFloat(playbackRateParam, duration > 0f ? 1f / duration : 1f);
            animator.CrossFadeInFixedTime(animationStateName, crossfadeDuration, animator.GetLayerIndex(layerName));
        }

        // Turns the body toward the aim for a while; snap turns it at once.
        public void StartAimMode(float duration = 2f, bool snap = false)
        {
            if (characterBody)
                characterBody.SetAimTimer(duration);
            if (snap && characterDirection && inputBank)
                characterDirection.forward = inputBank.aimDirection;
        }
    }

    public class BaseState : EntityState
    {
        public float attackSpeedStat = 1f;
        public float damageStat;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterBody)
            {
                attackSpeedStat = characterBody.attackSpeed;
                damageStat = characterBody.damage;
            }
        }

        public bool RollCrit() => characterBody && characterBody.RollCrit();
    }

    public class BaseSkillState : BaseState
    {
    }

    public class Idle : EntityState
    {
    }

    // The body appears at once: the spawn hands over to the main state on its first step.
    public class SpawnTeleporterState : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            outer.SetNextStateToMain();
        }
    }

    // Reads the input bank each step: moves, jumps and executes the skills whose buttons are down.
    public class GenericCharacterMain : BaseState
    {
        public Vector3 moveVector;
        public Vector3 aimDirection;
        public bool jumpInputReceived;
        public bool sprintInputReceived;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GatherInputs();
            HandleMovements();
            if (!isAuthority)
                return;
            SkillLocator skills = skillLocator;
            InputBankTest input = inputBank;
            if (skills && input)
            {
                HandleSkill(skills.primary, ref input.skill1);
                HandleSkill(skills.secondary, ref input.skill2);
                HandleSkill(skills.utility, ref input.skill3);
                HandleSkill(skills.special, ref input.skill4);
            }
            ProcessJump();
            jumpInputReceived = false;
            sprintInputReceived = false;
        }

        public override void OnExit()
        {
            if (isAuthority && characterMotor)
                characterMotor.moveDirection = Vector3.zero;
            base.OnExit();
        }

        // The model animator's walk parameters, each frame.
        public override void Update()
        {
            base.Update();
            Animator animator = GetModelAnimator();
            if (!animator)
                return;
            animator.SetBool("isMoving", moveVector != Vector3.zero && characterBody && characterBody.moveSpeed > 0f);
            animator.SetBool("isSprinting", characterBody && characterBody.isSprinting);
            animator.SetBool("isGrounded", characterMotor && characterMotor.isGrounded);
        }

        private void GatherInputs()
        {
            InputBankTest input = inputBank;
            if (!input)
                return;
            moveVector = input.moveVector;
            aimDirection = input.aimDirection;
            jumpInputReceived |= input.jump.justPressed;
            sprintInputReceived |= input.sprint.down;
        }

        // A press is claimed by the skill it executes: a mustKeyPress skill waits for the next press.
        private static void HandleSkill(GenericSkill skill, ref InputBankTest.ButtonState button)
        {
            if (!skill || !skill.skillDef || !button.down)
                return;
            if (skill.skillDef.mustKeyPress && button.hasPressBeenClaimed)
                return;
            if (skill.ExecuteIfReady())
                button.hasPressBeenClaimed = true;
        }

        public virtual void HandleMovements()
        {
            if (characterMotor)
                characterMotor.moveDirection = moveVector;
            if (characterDirection)
                characterDirection.moveVector = characterBody && characterBody.shouldAim ? aimDirection : moveVector;
            if (characterBody)
                characterBody.isSprinting = sprintInputReceived && moveVector.magnitude > 0.5f;
        }

        // A jump takes the move direction at move speed and the body's jump power upward.
        public virtual void ProcessJump()
        {
            CharacterMotor motor = characterMotor;
            CharacterBody body = characterBody;
            if (!jumpInputReceived || !motor || !body || motor.jumpCount >= body.maxJumpCount)
                return;
            Vector3 direction = motor.moveDirection;
            direction.y = 0f;
            if (direction.sqrMagnitude > 0f)
                direction.Normalize();
            Vector3 velocity = direction * body.moveSpeed;
            velocity.y = body.jumpPower;
            motor.Motor.ForceUnground();
            motor.velocity = velocity;
            motor.jumpCount++;
        }
    }

    // Plays Death, then the server removes the body; the model is removed with it unless preserved.
    public class GenericCharacterDeath : BaseState
    {
        public bool bodyMarkedForDestructionServer;
        public bool destroyModelOnDeath = true;
        private Transform cachedModelTransform;

        public virtual bool shouldAutoDestroy => true;

        public override void OnEnter()
        {
            base.OnEnter();
            cachedModelTransform = GetModelTransform();
            if (characterMotor)
                characterMotor.moveDirection = Vector3.zero;
            PlayDeathAnimation();
        }

        public virtual void PlayDeathAnimation(float crossfadeDuration = 0.1f)
            => PlayCrossfade("Body", "Death", crossfadeDuration);

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active && shouldAutoDestroy && fixedAge >= 4f)
                DestroyBodyAsapServer();
        }

        public void DestroyBodyAsapServer()
        {
            if (bodyMarkedForDestructionServer)
                return;
            bodyMarkedForDestructionServer = true;
            if (cachedModelTransform)
            {
                if ((modelLocator && modelLocator.preserveModel) || !destroyModelOnDeath)
                    cachedModelTransform.SetParent(null, true);
                else
                    Destroy(cachedModelTransform.gameObject);
            }
            Destroy(gameObject);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // Fires one projectile after the delay, along the aim, for damageCoefficient × damage.
    public class GenericProjectileBaseState : BaseState
    {
        public GameObject projectilePrefab;
        public string attackSoundString;
        public float baseDuration;
        public float baseDelayBeforeFiringProjectile;
        public float damageCoefficient;
        public float force;
        public float projectilePitchBonus;
        public float minSpread;
        public float maxSpread;
        public float recoilAmplitude;
        public float bloom;
        public float duration;
        private float delayBeforeFiringProjectile;
        private bool firedProjectile;
        private float stopwatch;

        /// <summary>
        /// This stub never plays attackSoundString; the game's GenericProjectileBaseState plays it
        /// when the state is entered.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            delayBeforeFiringProjectile = baseDelayBeforeFiringProjectile / attackSpeedStat;
            if (characterBody)
                characterBody.SetAimTimer(2f);
            PlayAnimation(duration);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            stopwatch += Time.fixedDeltaTime;
            if (stopwatch >= delayBeforeFiringProjectile && !firedProjectile)
            {
                firedProjectile = true;
                FireProjectile();
            }
            if (stopwatch >= duration && isAuthority)
                outer.SetNextStateToMain();
        }

        public virtual void FireProjectile()
        {
            if (!isAuthority || !projectilePrefab || !ProjectileManager.instance)
                return;
            // This stub fires the aim ray unchanged and never reads minSpread, maxSpread,
            // projectilePitchBonus, recoilAmplitude or bloom. The game's
            // GenericProjectileBaseState spreads the aim direction by the spread and pitch values,
            // adds recoil from the amplitude, and adds spread bloom to the body.
            Ray aimRay = ModifyProjectileAimRay(GetAimRay());
            var info = new FireProjectileInfo
            {
                projectilePrefab = projectilePrefab,
                position = aimRay.origin,
                rotation = Util.QuaternionSafeLookRotation(aimRay.direction),
                owner = gameObject,
                damage = damageStat * damageCoefficient,
                force = force,
                crit = RollCrit()
            };
            ModifyProjectileInfo(ref info);
            ProjectileManager.instance.FireProjectile(info);
        }

        public virtual Ray ModifyProjectileAimRay(Ray aimRay) => aimRay;

        public virtual void ModifyProjectileInfo(ref FireProjectileInfo fireProjectileInfo)
        {
        }

        public virtual void PlayAnimation(float duration)
        {
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}

namespace RoR2
{
    using EntityStates;

    // Runs its state: the pending state is entered at the start of each step, then the state's
    // FixedUpdate; Update runs the state's Update.
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        public bool destroying;
        public EntityState state { get; private set; }
        private EntityState nextState;

        private void Start()
        {
            if (nextState == null && state == null)
                SetState(InstantiateState(initialStateType.stateType ?? mainStateType.stateType));
        }

        private void FixedUpdate()
        {
            if (nextState != null)
                SetState(nextState);
            state?.FixedUpdate();
        }

        private void Update()
        {
            state?.Update();
        }

        private void OnDestroy()
        {
            destroying = true;
            state?.OnExit();
            state = null;
        }

        private static EntityState InstantiateState(Type type) => (EntityState)Activator.CreateInstance(type ?? typeof(Idle));

        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }

        public void SetNextState(EntityState newNextState)
        {
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(InstantiateState(mainStateType.stateType));

        public bool HasPendingState() => nextState != null;

        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            EntityState current = nextState ?? state;
            return current == null || current.GetMinimumInterruptPriority() <= interruptPriority;
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority))
                return false;
            SetNextState(newNextState);
            return true;
        }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName)
                    return machine;
            return null;
        }
    }

    // Lists the body's state machines (networking is not modelled).
    public class NetworkStateMachine : NetworkBehaviour
    {
        public EntityStateMachine[] stateMachines = new EntityStateMachine[0];
    }
}
