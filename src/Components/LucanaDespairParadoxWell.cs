/*
 * A projectile-driven well that flies out, stops, pulls enemies in, then collapses and explodes
 * once. Every enabled instance sits in the static Active list, which FindFor and DetonateFor
 * search for the wells of a character. Each FixedUpdate refreshes owner, team and damage from the
 * projectile and keeps the owner's paradox secondary at full stock. The same step moves or pins
 * the well, arms it after the arrive delay, pulls enemies on the server and runs the merge and
 * collapse timers. Detonate calls made before arming are queued, and Explode fires a blast, falls
 * back to direct damage when the blast hits nothing, and sets the secondary's cooldown.
 */
using System.Collections.Generic;
using System.Text;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace LucanaMod.Survivors.Lucana.Components
{
    public class LucanaDespairParadoxWell : MonoBehaviour
    {
        /// <summary>
        /// Registry of enabled wells, filled by OnEnable and emptied by OnDisable; destroyed
        /// entries that FindFor meets are pruned.
        /// </summary>
        private static readonly List<LucanaDespairParadoxWell> Active = new List<LucanaDespairParadoxWell>();

        private CharacterBody ownerBody;
        private TeamIndex team = TeamIndex.None;
        private float damage;
        private bool crit;
        /// <summary>
        /// Set once the well stops travelling; from then on its pose is held at stoppedPosition and
        /// stoppedRotation.
        /// </summary>
        private bool stopped;
        private bool detonated;
        /// <summary>
        /// Becomes true after the arrive delay; only then can pulling, the timer and a collapse
        /// start.
        /// </summary>
        private bool armed;
        /// <summary>
        /// collapsing starts in BeginCollapse, with collapseAt the age at that moment and
        /// collapseReason passed on to Explode.
        /// </summary>
        private bool collapsing;
        private float collapseAt;
        private string collapseReason;
        /// <summary>
        /// The first reason given to Detonate before arming; Arm turns it into a collapse.
        /// </summary>
        private string queuedDetonate;
        private float age;
        private Vector3 origin;
        private Vector3 lastPosition;
        private RoR2.Projectile.ProjectileSimple projectileSimple;
        private Rigidbody rigidBody;
        /// <summary>
        /// Shared result buffer for EnemyInFront and CollectEnemies; each search clears it, so Pull
        /// and Explode read it right after their own search.
        /// </summary>
        private readonly List<HurtBox> hurtBoxes = new List<HurtBox>();
        private float nextPullLog;
        private bool loggedNoTeam;
        /// <summary>
        /// Set by SpawnCast and used by SpawnBlackHole to aim the black hole from the gate toward
        /// the well.
        /// </summary>
        private Vector3 gatePosition;
        private Vector3 stoppedPosition;
        private Quaternion stoppedRotation;
        private SphereSearch sphereSearch;

        public static LucanaDespairParadoxWell FindFor(CharacterBody body)
        {
            if (!body) return null;

            LucanaDespairParadoxWell found = null;
            // Walks from the newest entry back; a well that is not a prediction is returned at
            // once, otherwise the prediction seen last in the walk, the oldest, is returned. For
            // Active [P1, A, P2] with only A not a prediction, P2 is noted and A returned; for
            // [P1, P2], P1 is returned.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                LucanaDespairParadoxWell well = Active[i];
                if (!well)
                {
                    Active.RemoveAt(i);
                    continue;
                }
                if (!well.BelongsTo(body)) continue;
                if (well.IsPrediction()) found = well;
                else return well;
            }
            return found;
        }

        private bool BelongsTo(CharacterBody body)
        {
            // Ownership matches either the cached owner body or the ProjectileController's owner
            // object, so it holds before RefreshFromProjectile has set ownerBody.
            if (ownerBody == body) return true;
            RoR2.Projectile.ProjectileController controller =
                GetComponent<RoR2.Projectile.ProjectileController>();
            return controller && controller.owner == body.gameObject;
        }

        private bool IsPrediction()
        {
            RoR2.Projectile.ProjectileController controller =
                GetComponent<RoR2.Projectile.ProjectileController>();
            return controller && controller.isPrediction;
        }

        public static void DetonateFor(CharacterBody body)
        {
            if (!body) return;
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                // The bounds check keeps the loop going if the list shrinks while wells are
                // detonated.
                LucanaDespairParadoxWell well = i < Active.Count ? Active[i] : null;
                if (well && well.BelongsTo(body)) well.Detonate("exit");
            }
        }

        private void OnEnable()
        {
            Active.Add(this);
        }

        private void OnDisable()
        {
            Active.Remove(this);
        }

        private void Awake()
        {
            projectileSimple = GetComponent<RoR2.Projectile.ProjectileSimple>();
            rigidBody = GetComponent<Rigidbody>();
            // One SphereSearch on the precise entity layer is reused by every enemy search.
            sphereSearch = new SphereSearch
            {
                mask = LayerIndex.entityPrecise.mask,
                queryTriggerInteraction = QueryTriggerInteraction.UseGlobal
            };
        }

        private void Start()
        {
            origin = transform.position;
            lastPosition = origin;
            RefreshFromProjectile();
            // A projectile launched at 0.05 speed or less is stopped where it spawns.
            if (projectileSimple && projectileSimple.desiredForwardSpeed <= 0.05f) StopMoving();
            // Only the server's non-prediction well spawns the cast effect, which also sets
            // gatePosition for SpawnBlackHole.
            if (NetworkServer.active && !IsPrediction()) SpawnCast();
            if (NetworkServer.active)
                Log.Info("Paradox well live prefab=" + name +
                    " speed=" + (projectileSimple ? projectileSimple.desiredForwardSpeed.ToString("0.##") : "none") +
                    " lifetime=" + (projectileSimple ? projectileSimple.lifetime.ToString("0.##") : "none"));
        }

        private void LateUpdate()
        {
            RoR2.Projectile.ProjectileController controller =
                GetComponent<RoR2.Projectile.ProjectileController>();
            // Each frame any ghost on the projectile controller is destroyed and the reference
            // cleared, so the well shows only its own effects.
            if (!controller || !controller.ghost) return;
            Log.Warning("Paradox well removed a stray ghost " + controller.ghost.name);
            Destroy(controller.ghost.gameObject);
            controller.ghost = null;
        }

        private void FixedUpdate()
        {
            // The well arms once age reaches the arrive delay, starts collapsing at arrive delay
            // plus merge time, and explodes collapse time after that. With delays of 0.5 s, 3 s
            // and 0.4 s it arms at 0.5 s, collapses at 3.5 s and explodes at 3.9 s; a Detonate
            // after arming starts the collapse at once.
            age += Time.fixedDeltaTime;
            RefreshFromProjectile();
            if (!detonated) KeepChargeReady();

            if (!stopped) Advance();
            else if (NetworkServer.active) transform.SetPositionAndRotation(stoppedPosition, stoppedRotation);
            if (!armed)
            {
                // Until armed, nothing below runs: no pull, timer or collapse.
                if (age < LucanaStaticValues.despairParadoxArriveDelay) return;
                Arm();
            }
            // Once detonated, the well neither pulls nor runs its timers.
            if (detonated) return;

            if (NetworkServer.active) Pull();
            float collapseAge = age - LucanaStaticValues.despairParadoxArriveDelay;
            if (!collapsing && collapseAge >= LucanaStaticValues.despairParadoxMergeTime)
                BeginCollapse("timer");
            if (collapsing && age - collapseAt >= LucanaStaticValues.despairParadoxCollapseTime)
                Explode(collapseReason);
        }

        private void Arm()
        {
            armed = true;
            // The black hole is spawned only by the server's non-prediction well, at arming rather
            // than at launch.
            if (NetworkServer.active && !IsPrediction()) SpawnBlackHole();
            // A Detonate that came before arming begins the collapse right away.
            if (queuedDetonate != null) BeginCollapse(queuedDetonate);
        }

        private void BeginCollapse(string reason)
        {
            if (collapsing || detonated) return;
            collapsing = true;
            collapseAt = age;
            collapseReason = reason;
            // Black hole effects under the well are told to collapse as well, so their visuals
            // follow the same timer.
            LucanaParadoxBlackHole[] holes =
                GetComponentsInChildren<LucanaParadoxBlackHole>(true);
            for (int i = 0; i < holes.Length; i++) holes[i].BeginCollapse();
        }

        private void RefreshFromProjectile()
        {
            RoR2.Projectile.ProjectileController controller =
                GetComponent<RoR2.Projectile.ProjectileController>();
            if (controller && controller.owner)
                ownerBody = controller.owner.GetComponent<CharacterBody>();

            // Team comes from the owner's TeamComponent when it is set, otherwise from the
            // controller's TeamFilter or one on this object; team keeps its last value when
            // neither gives a team.
            if (ownerBody && ownerBody.teamComponent && ownerBody.teamComponent.teamIndex != TeamIndex.None)
                team = ownerBody.teamComponent.teamIndex;
            else
            {
                TeamFilter teamFilter = controller && controller.teamFilter
                    ? controller.teamFilter
                    : GetComponent<TeamFilter>();
                if (teamFilter && teamFilter.teamIndex != TeamIndex.None)
                    team = teamFilter.teamIndex;
            }

            RoR2.Projectile.ProjectileDamage projectileDamage =
                GetComponent<RoR2.Projectile.ProjectileDamage>();
            // Damage and crit are replaced only by a positive damage value, so an unset
            // ProjectileDamage does not wipe values read earlier.
            if (projectileDamage && projectileDamage.damage > 0f)
            {
                damage = projectileDamage.damage;
                crit = projectileDamage.crit;
            }
        }

        private void KeepChargeReady()
        {
            GenericSkill skill = Secondary();
            // Only touches the secondary while it holds the paradox skill; the stock is refilled
            // every step while the well lives, and StartCooldown empties it at the end.
            if (!skill || skill.skillDef != LucanaEclipseForm.despairParadoxSkillDef) return;
            if (skill.stock < skill.maxStock) skill.stock = skill.maxStock;
        }

        private void Advance()
        {
            Vector3 position = transform.position;
            Vector3 movement = position - lastPosition;
            float movementLength = movement.magnitude;
            // The step from lastPosition to the current position is raycast against world
            // geometry, so a fast well cannot pass a wall between steps; steps under 0.001 m skip
            // the check.
            if (movementLength > 0.0010f &&
                Physics.Raycast(lastPosition, movement / movementLength, out RaycastHit hit,
                    movementLength, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                // The well is set 0.15 m out from the hit surface along its normal, so it rests in
                // front of the wall.
                transform.position = hit.point + hit.normal * 0.15f;
                StopMoving();
                lastPosition = transform.position;
                return;
            }
            lastPosition = position;

            // Travel ends at the configured distance from the launch point, measured in a straight
            // line.
            if (Vector3.Distance(origin, position) >= LucanaStaticValues.despairParadoxTravelDistance)
            {
                StopMoving();
                return;
            }
            // Past 1.5 m from the launch point, an enemy within 1.25 m stops the well early;
            // inside the first 1.5 m enemies do not stop it.
            if (Vector3.Distance(origin, position) > 1.5f &&
                EnemyInFront())
                StopMoving();
        }

        private bool EnemyInFront()
        {
            // Returns false without searching when there is no team to compare against.
            if (sphereSearch == null || team == TeamIndex.None) return false;
            hurtBoxes.Clear();
            sphereSearch.origin = transform.position;
            sphereSearch.radius = 1.25f;
            sphereSearch.RefreshCandidates()
                .FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(team))
                .FilterCandidatesByDistinctHurtBoxEntities()
                .GetHurtBoxes(hurtBoxes);
            return hurtBoxes.Count > 0;
        }

        private void StopMoving()
        {
            if (stopped) return;
            stopped = true;
            // ProjectileSimple is disabled and the rigidbody made kinematic and frozen, so nothing
            // moves the well again.
            if (projectileSimple) projectileSimple.enabled = false;
            if (rigidBody)
            {
                rigidBody.velocity = Vector3.zero;
                rigidBody.angularVelocity = Vector3.zero;
                rigidBody.isKinematic = true;
                rigidBody.constraints = RigidbodyConstraints.FreezeAll;
            }
            // Every collider under the well, inactive ones included, is turned off.
            Collider[] colliders = GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++) colliders[i].enabled = false;
            // This saved pose is what FixedUpdate restores on the server each step.
            stoppedPosition = transform.position;
            stoppedRotation = transform.rotation;
        }

        private void Pull()
        {
            // Only the non-prediction well pulls; with no team it warns once and does nothing.
            if (IsPrediction()) return;
            if (sphereSearch == null) return;
            if (team == TeamIndex.None)
            {
                if (!loggedNoTeam)
                {
                    loggedNoTeam = true;
                    Log.Warning("Paradox pull team is None. owner=" + (ownerBody ? ownerBody.name : "null"));
                }
                return;
            }

            int count = CollectEnemies(LucanaEclipseForm.ParadoxPullRadius);
            // The search summary is logged at most once per 0.5 s of well age.
            if (age >= nextPullLog)
            {
                nextPullLog = age + 0.5f;
                Log.Info(DescribeSearch("pull", LucanaEclipseForm.ParadoxPullRadius, count));
            }

            float deltaTime = Time.fixedDeltaTime;
            for (int i = 0; i < hurtBoxes.Count; i++)
            {
                HealthComponent health = hurtBoxes[i].healthComponent;
                // The owner, flying bodies and dead or bodiless targets are never pulled.
                if (!health || !health.alive || !health.body || health.body == ownerBody ||
                    health.body.isFlying)
                    continue;

                Vector3 gravitySource = transform.position;
                Vector3 toWell = gravitySource - health.body.corePosition;
                float distance = toWell.magnitude;
                if (distance < LucanaEclipseForm.ParadoxPullMinimumDistance ||
                    distance > LucanaEclipseForm.ParadoxPullRadius) continue;
                // Pull grows linearly toward the centre: with a 20 m pull radius, a body 5 m away
                // gets nearness 0.75 and three quarters of ParadoxPullAcceleration, one at 20 m
                // gets none; bodies inside the minimum distance are skipped.
                float nearness = 1f -
                    distance / LucanaEclipseForm.ParadoxPullRadius;
                float acceleration = LucanaEclipseForm.ParadoxPullAcceleration * nearness;
                if (collapsing) acceleration *= LucanaEclipseForm.ParadoxCollapsePullMultiplier;
                CharacterMotor motor = health.body.characterMotor;
                // Champions and bodies whose motor mass reaches ParadoxHeavyPullMass get the heavy
                // multiplier, which stacks with the collapse multiplier.
                if (health.body.isChampion || (motor && motor.mass >=
                        LucanaEclipseForm.ParadoxHeavyPullMass))
                    acceleration *= LucanaEclipseForm.ParadoxHeavyPullMultiplier;
                Vector3 pull = toWell / distance * acceleration;
                if (motor)
                {
                    PhysForceInfo gravity = PhysForceInfo.Create();
                    // The force is scaled by the motor's mass, at least 1, so the pull acts as the
                    // same acceleration whatever the mass; rootMotion adds a further pull times
                    // the step time.
                    gravity.force = pull * Mathf.Max(1f, motor.mass);
                    gravity.ignoreGroundStick = true;
                    gravity.doNotExceed = true;
                    motor.ApplyForceImpulse(ref gravity);
                    motor.rootMotion += pull * deltaTime;
                }
                else if (health.body.rigidbody)
                {
                    Rigidbody body = health.body.rigidbody;
                    // Rigidbody targets get their velocity topped up, not pushed: only the
                    // shortfall between pull and the velocity along it is added. With pull 10
                    // toward the well and 4 along it, 6 is added; at 12 along it the dot is
                    // negative and nothing changes.
                    Vector3 alongGravity = Vector3.Project(body.velocity,
                        pull.normalized);
                    Vector3 missing = pull - alongGravity;
                    if (Vector3.Dot(missing, pull) > 0f)
                        body.velocity += missing;
                }
            }
        }

        public void Detonate(string reason)
        {
            // Calls after detonation or while collapsing are ignored; before arming only the first
            // reason is kept.
            if (detonated || collapsing) return;
            if (!armed)
            {
                if (queuedDetonate == null) queuedDetonate = reason;
                return;
            }
            BeginCollapse(reason);
        }

        private void Explode(string reason)
        {
            if (detonated) return;
            detonated = true;
            RefreshFromProjectile();
            // A prediction copy is only removed; it deals no damage, starts no cooldown and plays
            // no sound.
            if (IsPrediction())
            {
                Log.Info("Paradox detonate skipped prediction reason=" + reason);
                Destroy(gameObject);
                return;
            }

            int hits = 0;
            string diagnostic = "server=false";
            if (NetworkServer.active)
            {
                if (team == TeamIndex.None && ownerBody && ownerBody.teamComponent)
                    team = ownerBody.teamComponent.teamIndex;
                if (damage <= 0f) Log.Warning("Paradox detonate damage is 0.");

                // Enemies are gathered before the blast so the same list can be used if the blast
                // reports no hits.
                int found = team == TeamIndex.None
                    ? 0
                    : CollectEnemies(LucanaStaticValues.despairParadoxBlastRadius);
                // CopyVictims runs right after the search because hurtBoxes is a shared buffer.
                List<HealthComponent> victims = CopyVictims();
                Vector3 core = ownerBody ? ownerBody.corePosition : Vector3.zero;
                float ownerDistance = ownerBody
                    ? Vector3.Distance(transform.position, core)
                    : -1f;
                diagnostic = "server=true team=" + team +
                    " attacker=" + (ownerBody ? ownerBody.name : name) +
                    " orb=" + transform.position +
                    " owner=" + (ownerBody ? core.ToString() : "null") +
                    " ownerDist=" + ownerDistance.ToString("0.0") +
                    " radius=" + LucanaStaticValues.despairParadoxBlastRadius.ToString("0") +
                    " falloff=None search=" + found +
                    " " + DescribeHurtBoxes();
                // The blast has no falloff and ignores line of sight, so each enemy it hits in the
                // radius takes full damage; NeverHitSelf spares the attacker.
                hits = new BlastAttack
                {
                    attacker = ownerBody ? ownerBody.gameObject : gameObject,
                    inflictor = gameObject,
                    teamIndex = team,
                    position = transform.position,
                    radius = LucanaStaticValues.despairParadoxBlastRadius,
                    falloffModel = BlastAttack.FalloffModel.None,
                    losType = BlastAttack.LoSType.None,
                    baseDamage = damage,
                    baseForce = 400f,
                    crit = crit,
                    procCoefficient = 1f,
                    damageColorIndex = DamageColorIndex.Void,
                    damageType = DamageTypeCombo.GenericSecondary,
                    attackerFiltering = AttackerFiltering.NeverHitSelf
                }.Fire().hitCount;
                // If the blast reports zero hits while the search found live enemies, each is
                // damaged directly and the global on-hit events are raised by hand.
                if (hits == 0 && victims.Count > 0)
                {
                    DamageDirect(victims);
                    Log.Info("Paradox direct damage count=" + victims.Count +
                        " because blast hits=0");
                }
                EndBlackHole();
                SpawnEffects();
                // After the server's well explodes, other prediction wells of the same owner are
                // destroyed.
                DestroyPredictionCopies();
            }

            // Sound and cooldown run on every non-prediction copy, server or client; only the
            // server destroys the object.
            LucanaAudio.PlayAt(transform.position, LucanaAssets.paradoxExplodeClip,
                "lucana_paradox_explode");
            StartCooldown(reason);
            Log.Info("Paradox detonate reason=" + reason + " hits=" + hits + " " + diagnostic);
            if (NetworkServer.active) Destroy(gameObject);
        }

        private int CollectEnemies(float radius)
        {
            hurtBoxes.Clear();
            // The buffer is cleared first, so with no team or search the result is an empty list
            // and 0.
            if (sphereSearch == null || team == TeamIndex.None) return 0;
            sphereSearch.origin = transform.position;
            sphereSearch.radius = radius;
            sphereSearch.RefreshCandidates()
                .FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(team))
                .FilterCandidatesByDistinctHurtBoxEntities()
                .GetHurtBoxes(hurtBoxes);
            return hurtBoxes.Count;
        }

        private string DescribeSearch(string when, float radius, int count)
        {
            float ownerDistance = ownerBody
                ? Vector3.Distance(transform.position, ownerBody.corePosition)
                : -1f;
            return "Paradox " + when + " server=" + NetworkServer.active +
                " team=" + team + " orb=" + transform.position +
                " ownerDist=" + ownerDistance.ToString("0.0") +
                " radius=" + radius.ToString("0") + " enemies=" + count +
                " " + DescribeHurtBoxes();
        }

        private string DescribeHurtBoxes()
        {
            // Lists up to six valid enemies as "name distance m" separated by commas; invalid
            // entries are skipped and not counted, and an empty buffer gives "none".
            if (hurtBoxes.Count == 0) return "none";
            StringBuilder text = new StringBuilder();
            for (int i = 0, shown = 0; i < hurtBoxes.Count && shown < 6; i++)
            {
                HurtBox hurtBox = hurtBoxes[i];
                if (!hurtBox || !hurtBox.healthComponent || !hurtBox.healthComponent.body)
                    continue;
                float distance = Vector3.Distance(transform.position,
                    hurtBox.healthComponent.body.corePosition);
                if (shown > 0) text.Append(", ");
                text.Append(hurtBox.healthComponent.body.name);
                text.Append(" ");
                text.Append(distance.ToString("0.0"));
                text.Append("m");
                shown++;
            }
            return text.ToString();
        }

        private List<HealthComponent> CopyVictims()
        {
            List<HealthComponent> result = new List<HealthComponent>();
            for (int i = 0; i < hurtBoxes.Count; i++)
            {
                HealthComponent health = hurtBoxes[i] ? hurtBoxes[i].healthComponent : null;
                // Each HealthComponent is kept once and only while alive.
                if (health && health.alive && !result.Contains(health)) result.Add(health);
            }
            return result;
        }

        private void DamageDirect(List<HealthComponent> victims)
        {
            GameObject attacker = ownerBody ? ownerBody.gameObject : gameObject;
            for (int i = 0; i < victims.Count; i++)
            {
                HealthComponent victim = victims[i];
                if (!victim || !victim.alive) continue;
                // Direct hits carry no force and an empty proc chain.
                DamageInfo info = new DamageInfo
                {
                    attacker = attacker,
                    inflictor = gameObject,
                    damage = damage,
                    crit = crit,
                    position = victim.body
                        ? victim.body.corePosition
                        : transform.position,
                    force = Vector3.zero,
                    procChainMask = default(ProcChainMask),
                    procCoefficient = 1f,
                    damageColorIndex = DamageColorIndex.Void,
                    damageType = DamageTypeCombo.GenericSecondary
                };
                victim.TakeDamage(info);
                GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject);
                GlobalEventManager.instance.OnHitAll(info, victim.gameObject);
            }
        }

        private void DestroyPredictionCopies()
        {
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                LucanaDespairParadoxWell well = Active[i];
                // Other prediction wells of this owner are destroyed; with no ownerBody nothing is
                // removed.
                if (well && well != this && well.IsPrediction() && ownerBody
                    && well.BelongsTo(ownerBody)) Destroy(well.gameObject);
            }
        }

        private void StartCooldown(string reason)
        {
            GenericSkill skill = Secondary();
            if (!skill || skill.skillDef != LucanaEclipseForm.despairParadoxSkillDef) return;
            // Stock is emptied; a timer end restarts the recharge from zero, while any other end
            // credits the well's age, stopping 0.1 s short of done. With a final interval of 8 s,
            // age 3 leaves 5 s and age 12 leaves 0.1 s.
            skill.stock = 0;
            if (reason == "timer")
            {
                skill.rechargeStopwatch = 0f;
                return;
            }
            skill.rechargeStopwatch = Mathf.Clamp(
                age,
                0f,
                Mathf.Max(0f, skill.finalRechargeInterval - 0.1f));
        }

        private GenericSkill Secondary()
        {
            // Null when the owner or skill locator is missing, which every caller checks.
            if (!ownerBody || !ownerBody.skillLocator) return null;
            return ownerBody.skillLocator.secondary;
        }

        private void SpawnCast()
        {
            Vector3 wellPosition = transform.position;
            // gatePosition is stored so SpawnBlackHole can aim along the gate-to-well line.
            gatePosition = LucanaParadoxCast.GatePosition(ownerBody, wellPosition);
            LucanaParadoxCast.Spawn(gatePosition, wellPosition);
        }

        private void SpawnBlackHole()
        {
            if (!LucanaAssets.paradoxBlackHolePrefab) return;
            EffectData data = new EffectData
            {
                origin = transform.position,
                rotation = Util.QuaternionSafeLookRotation(transform.position - gatePosition),
                scale = 1f,
                forceUnpooled = true
            };
            // The well is given as rootObject; BeginCollapse and EndBlackHole later look for
            // LucanaParadoxBlackHole among the well's children.
            data.rootObject = gameObject;
            EffectManager.SpawnEffect(LucanaAssets.paradoxBlackHolePrefab, data, true);
        }

        private void EndBlackHole()
        {
            LucanaParadoxBlackHole[] holes =
                GetComponentsInChildren<LucanaParadoxBlackHole>(true);
            for (int i = 0; i < holes.Length; i++)
            {
                if (!holes[i]) continue;
                // Each hole is dismissed before its object is destroyed.
                holes[i].Dismiss();
                Destroy(holes[i].gameObject);
            }
        }

        private void SpawnEffects()
        {
            Vector3 position = transform.position;
            // The collapse prefab alone is used when present; otherwise a warning is logged and a
            // burst and a spark at scales 1.5 and 1.2 are spawned instead.
            if (LucanaAssets.despairCollapsePrefab)
            {
                SpawnOne(LucanaAssets.despairCollapsePrefab, position, 1f);
                return;
            }
            Log.Warning("Paradox detonate has no collapse prefab. Using the small burst.");
            SpawnOne(LucanaAssets.despairDetonateBurstPrefab, position, 1.5f);
            SpawnOne(LucanaAssets.despairDetonateSparkPrefab, position, 1.2f);
        }

        private static void SpawnOne(GameObject prefab, Vector3 position, float scale)
        {
            // Missing prefabs are skipped; the true argument transmits the effect to other
            // clients.
            if (!prefab) return;
            EffectManager.SpawnEffect(prefab, new EffectData
            {
                origin = position,
                rotation = Quaternion.identity,
                scale = scale,
                forceUnpooled = true
            }, true);
        }
    }
}
