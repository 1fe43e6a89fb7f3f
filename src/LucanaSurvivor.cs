/*
 * Registers a playable survivor: the overridden properties supply body stats, the token prefix,
 * the list of renderer child names and asset references, and InitializeCharacter then builds the
 * character in a fixed sequence of unlockables, base setup, config, states, tokens, assets, buffs,
 * state machines, skills, skins, AI master, extra body components and hooks. Skills are built as
 * skill families on the body prefab, and each skill def names, by string, the entity state machine
 * its state runs on. Two extra defs are kept in static fields on LucanaEclipseForm rather than in
 * a family, and two display-only families show them in character select. At run time one hook
 * installs model helper components on every spawned body whose name contains LucanaBody, and a
 * server damage handler applies the brand damage-over-time when a non-DoT hit comes from an
 * inflictor carrying LucanaBrandOnHit.
 */
using LucanaMod.Modules.Characters;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using LucanaMod.Modules;

namespace LucanaMod.Survivors.Lucana
{
    /// <summary>
    /// Supplies its configuration to SurvivorBase through overrides and passes itself as the
    /// generic argument; the override methods below do the setup work.
    /// </summary>
    public class LucanaSurvivor : SurvivorBase<LucanaSurvivor>
    {
        // tokens
        public const string LUCANA_PREFIX = "PELVIBEX_LUCANA_";

        // engineering
        public override string assetBundleName => "lucanabundle";
        /// <summary>
        /// This string is reused as BodyInfo.bodyName and passed to LucanaScepter.Init, and
        /// CharacterBody_Start separately matches the literal "LucanaBody" against body object
        /// names, so renaming it here alone would stop the runtime model helpers from installing.
        /// </summary>
        public override string bodyName => "LucanaBody";
        /// <summary>
        /// Passed with bodyPrefab to LucanaAI.Init in InitializeCharacterMaster.
        /// </summary>
        public override string masterName => "PelviBexsterMaster";

        /// <summary>
        /// CharacterBody_Start falls back to the child path "ModelBase/mdlLucana" when the model
        /// locator has no transform, so that path depends on this name.
        /// </summary>
        public override string modelPrefabName => "mdlLucana";
        public override string displayPrefabName => "HenryDisplay";

        /// <summary>
        /// Every token in this class is built by concatenation with this prefix; for example
        /// LUCANA_PREFIX + "NAME" gives "PELVIBEX_LUCANA_NAME".
        /// </summary>
        public override string survivorTokenPrefix => LUCANA_PREFIX;

        /// <summary>
        /// Being expression-bodied, every read builds a new BodyInfo and repeats the LoadAsset,
        /// crosshair and pod loads, and it dereferences assetBundle, so the bundle must already be
        /// set when this is first read.
        /// </summary>
        public override BodyInfo bodyInfo => new BodyInfo
        {
            bodyName = bodyName,
            bodyNameToken = LUCANA_PREFIX + "NAME",
            subtitleNameToken = LUCANA_PREFIX + "SUBTITLE",

            characterPortrait = assetBundle.LoadAsset<Texture>("texLucanaIcon"),
            bodyColor = Color.white,
            sortPosition = 100,

            crosshair = Asset.LoadCrosshair("Standard"),
            podPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/SurvivorPod"),

            maxHealth = 110f,
            healthRegen = 1.5f,
            armor = 0f,

            jumpCount = 1,
        };

        /// <summary>
        /// Also rebuilt on every read. Each of the 27 entries sets only childName and leaves the
        /// other CustomRendererInfo fields at their defaults.
        /// </summary>
        public override CustomRendererInfo[] customRendererInfos => new CustomRendererInfo[]
        {
                new CustomRendererInfo
                {
                    childName = "braid_01_2",
                },
                new CustomRendererInfo
                {
                    childName = "braid_01_3",
                },
                new CustomRendererInfo
                {
                    childName = "Body",
                },
                new CustomRendererInfo
                {
                    childName = "Body__Wings",
                },
                new CustomRendererInfo
                {
                    childName = "Body__Foot",
                },
                new CustomRendererInfo
                {
                    childName = "Coft",
                },
                new CustomRendererInfo
                {
                    childName = "Ear",
                },
                new CustomRendererInfo
                {
                    childName = "Ear_Rep",
                },
                new CustomRendererInfo
                {
                    childName = "Fur1",
                },
                new CustomRendererInfo
                {
                    childName = "FurHead",
                },
                new CustomRendererInfo
                {
                    childName = "Head_2",
                },
                new CustomRendererInfo
                {
                    childName = "Head_2__Eyes",
                },
                new CustomRendererInfo
                {
                    childName = "Ke",
                },
                new CustomRendererInfo
                {
                    childName = "Leg_F",
                },
                new CustomRendererInfo
                {
                    childName = "Leg_Fur",
                },
                new CustomRendererInfo
                {
                    childName = "Lower_Cloth",
                },
                new CustomRendererInfo
                {
                    childName = "Lower_Cloth__Ta",
                },
                new CustomRendererInfo
                {
                    childName = "Lower_Cloth__Ta_2",
                },
                new CustomRendererInfo
                {
                    childName = "Lower_Cloth__Ja",
                },
                new CustomRendererInfo
                {
                    childName = "Lower_Cloth__Lower_Cloth",
                },
                new CustomRendererInfo
                {
                    childName = "Mask",
                },
                new CustomRendererInfo
                {
                    childName = "Star",
                },
                new CustomRendererInfo
                {
                    childName = "Thigh_Vials_Strap",
                },
                new CustomRendererInfo
                {
                    childName = "Thigh_Vials_Strap__Gold",
                },
                new CustomRendererInfo
                {
                    childName = "Tail",
                },
                new CustomRendererInfo
                {
                    childName = "Top_Cloth",
                },
                new CustomRendererInfo
                {
                    childName = "Top_Cloth__Gold",
                }

        };

        /// <summary>
        /// LucanaUnlockables.Init is the first call in InitializeCharacter, ahead of
        /// base.InitializeCharacter, so it has run before any read of this property made during the
        /// base setup.
        /// </summary>
        public override UnlockableDef characterUnlockableDef => LucanaUnlockables.characterUnlockableDef;

        /// <summary>
        /// Every LoadAsset call in this class, plus LucanaAssets.Init and LucanaBuffs.Init, reads
        /// this bundle. It therefore needs a value before the steps after base.InitializeCharacter
        /// run.
        /// </summary>
        public override AssetBundle assetBundle { get; protected set; }

        /// <summary>
        /// These prefab references are read after base.InitializeCharacter. bodyPrefab and
        /// prefabCharacterModel are dereferenced directly in the skill and skin methods, while
        /// displayPrefab is tested before most of its uses.
        /// </summary>
        public override GameObject bodyPrefab { get; protected set; }
        public override CharacterBody prefabCharacterBody { get; protected set; }
        public override GameObject characterModelObject { get; protected set; }
        public override CharacterModel prefabCharacterModel { get; protected set; }
        public override GameObject displayPrefab { get; protected set; }

        /// <summary>
        /// Only forwards to the base implementation; the character-specific work is in
        /// InitializeCharacter.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
        }

        /// <summary>
        /// Later steps depend on earlier ones. The skill methods read assetBundle and
        /// LucanaStaticValues, the brand handler reads LucanaBuffs.brandDotIndex, and
        /// AddFormOverrideSkills fills static fields on LucanaEclipseForm before
        /// AdditionalBodySetup adds that component. Hooks are attached last, once the prefab is
        /// fully built.
        /// </summary>
        public override void InitializeCharacter()
        {
            LucanaUnlockables.Init();

            base.InitializeCharacter();

            LucanaConfig.Init();

            LucanaStates.Init();
            LucanaTokens.Init();
            // Only this step is guarded. An exception from LucanaAssets.Init is logged as a
            // warning and setup carries on, but a failure in any later step propagates out of
            // InitializeCharacter.
            try
            {
                LucanaAssets.Init(assetBundle);      // wires up chakram assets for the manifesting state
            }
            catch (System.Exception e)
            {
                Log.Warning("Lucana asset setup failed. Survivor registration continues. " + e);
            }
            // Must run before AddHooks, because the brand handler reads LucanaBuffs.brandDotIndex
            // whenever it applies a DoT.
            LucanaBuffs.Init(assetBundle);
            // The skill defs below name their state machines by string ("Body", "Weapon", "Ring",
            // "Despair", "Paradox"), so those names must match the machines created in
            // InitializeEntityStateMachines.
            InitializeEntityStateMachines();
            InitializeSkills();
            InitializeSkins();
            InitializeCharacterMaster();

            // Runs after skins and the AI master are set up; it adds runtime components to
            // bodyPrefab and installs model helpers on both the in-game model and the display
            // prefab.
            AdditionalBodySetup();

            // Each call subscribes both handlers again. Both events fire for every body and every
            // damage report in the game, so the handlers themselves filter for this survivor and
            // for the brand inflictor.
            AddHooks();
        }

        /// <summary>
        /// Shares the item display rules with the display model, logs how many rule groups there
        /// are, enables aiming while sprinting through reflection, and attaches the survivor's body
        /// components and model helpers.
        /// </summary>
        private void AdditionalBodySetup()
        {
            // give the display model the same item display rules

            CharacterModel displayRuleModel = displayPrefab ? displayPrefab.GetComponent<CharacterModel>() : null;
            // The rule set is copied only when the display model, the body model and its rule set
            // all exist; otherwise the display model keeps whatever it already had.
            if (displayRuleModel && prefabCharacterModel && prefabCharacterModel.itemDisplayRuleSet)
                displayRuleModel.itemDisplayRuleSet = prefabCharacterModel.itemDisplayRuleSet;

            // Stays 0 if the model, the rule set or its keyAssetRuleGroups array is missing, so a
            // logged value of 0 can mean either an empty set or a missing one.
            int displayRuleGroups = 0;
            if (prefabCharacterModel && prefabCharacterModel.itemDisplayRuleSet
                && prefabCharacterModel.itemDisplayRuleSet.keyAssetRuleGroups != null)
                displayRuleGroups = prefabCharacterModel.itemDisplayRuleSet.keyAssetRuleGroups.Length;

            Log.Info("Lucana item displays rules=" + displayRuleGroups);

            // CharacterBody.canAimWhileRunning lets the aim ray track while she sprints,
            // so the aim twist can turn her shoulders toward shots mid-run. Set via reflection
            // in case the game version protects it.
            FieldInfo aimField = typeof(CharacterBody).GetField("canAimWhileRunning");
            // Type.GetField(string) searches public fields only, so it returns null when the field
            // is absent or not public. In that case a warning is logged and setup continues
            // without the flag.
            if (aimField != null)
                aimField.SetValue(bodyPrefab.GetComponent<CharacterBody>(), true);
            else
                Log.Warning("CharacterBody.canAimWhileRunning not found. Shots mid-sprint will not turn her.");

            // AddComponent adds a fresh component on every call and does no duplicate check.
            // Bodies spawned from the prefab get their own copies of these four components.
            bodyPrefab.AddComponent<Lucana.Components.LucanaWeaponComponent>();
            bodyPrefab.AddComponent<Lucana.Components.LucanaEclipseForm>();
            bodyPrefab.AddComponent<Lucana.Components.LucanaEclipseVisuals>();
            bodyPrefab.AddComponent<Lucana.Components.LucanaDawnHalo>();
            // The spring bone and left-foot helpers go on both the body model and the display
            // prefab, while sprint blend, aim twist, air legs and wing fold go only on the body
            // model. CharacterBody_Start installs the same set again on each spawned model.
            Lucana.Components.LucanaSpringBone.Install(characterModelObject);
            Lucana.Components.LucanaSpringBone.Install(displayPrefab);
            Components.LucanaLeftFoot.Install(characterModelObject);
            Components.LucanaSprintBlend.Install(characterModelObject);
            Components.LucanaAimTwist.Install(characterModelObject);
            Components.LucanaAirLegs.Install(characterModelObject);
            Components.LucanaWingFold.Install(characterModelObject);
            if (displayPrefab) Components.LucanaLeftFoot.Install(displayPrefab);
        }

        /// <summary>
        /// Rebuilds the body's state machines from scratch and then swaps in the survivor's own
        /// death state.
        /// </summary>
        public override void InitializeEntityStateMachines()
        {
            //clear existing state machines from your cloned body (probably commando)
            //remove "body" mainstatemachine from your cloned body
            Prefabs.ClearEntityStateMachines(bodyPrefab);

            //the main "Body" state machine has some key functions like needing to start in the Spawn state and having an animator
            //if you set up a new state machine, make sure you set it up the same
            Prefabs.AddMainEntityStateMachine(bodyPrefab, "Body", typeof(Lucana.SkillStates.LucanaMain), typeof(EntityStates.SpawnTeleporterState));

            // Each skill slot has its own machine: Weapon runs both primary states, Ring the
            // secondary, Despair the special and Paradox the form-override secondary. This lets
            // those skills run alongside one another and alongside Body-machine states without
            // replacing them.
            Prefabs.AddEntityStateMachine(bodyPrefab, "Weapon", null, null, true, true);
            Prefabs.AddEntityStateMachine(bodyPrefab, "Ring", null, null, false, true);
            Prefabs.AddEntityStateMachine(bodyPrefab, "Despair", null, null, false, true);
            Prefabs.AddEntityStateMachine(bodyPrefab, "Paradox", null, null, false, true);

            // Use Lucana's own death state. We keep the cloned body's CharacterDeathBehavior
            // and swap only the death state type.
            var deathBeh = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            // If the prefab has no CharacterDeathBehavior, the death state is left unchanged and
            // nothing is logged.
            if (deathBeh)
                deathBeh.deathState = new EntityStates.SerializableEntityStateType(typeof(Lucana.SkillStates.LucanaCharacterDeath));
        }

        //Skill setup
        public override void InitializeSkills()
        {
            //remove all existing skills from your cloned body and then build up on that.
            //this prevents any possible projectile or skilldef conflicts with skills from your cloned body that you dont want in your skilldef, or failed instantiations due to the first skilldef already existing!
            Modules.Skills.ClearGenericSkills(bodyPrefab);

            //add new skills and reset skill family
            AddPrimarySkills();
            AddSecondarySkills();
            AddUtiitySkills();
            AddSpecialSkills();
            // The form-override defs are created here but not added to any family; the two display
            // families that follow are created after the four real slots.
            AddFormOverrideSkills();
            AddEclipseFormSkillDisplays();
        }

        //skip if you don't have a passive
        private void AddPassiveSkill()
        {
            //option 1
            bodyPrefab.GetComponent<SkillLocator>().passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = LUCANA_PREFIX + "PASSIVE_NAME",
                skillDescriptionToken = LUCANA_PREFIX + "PASSIVE_DESCRIPTION",
                keywordToken = "KEYWORD_STUNNING",
                icon = assetBundle.LoadAsset<Sprite>("texPassiveIcon"),
            };

            //option 2
            GenericSkill passiveSkillSlot = Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, "PassiveSkill");
            SkillDef passiveSkillDef = Modules.Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "HenryPassive",
                skillNameToken = LUCANA_PREFIX + "PASSIVE_NAME",
                skillDescriptionToken = LUCANA_PREFIX + "PASSIVE_DESCRIPTION",
                keywordTokens = new string[] { "KEYWORD_AGILE" },
                skillIcon = assetBundle.LoadAsset<Sprite>("texPassiveIcon"),
            });
            Modules.Skills.AddSkillsToFamily(passiveSkillSlot.skillFamily, passiveSkillDef);
        }

        /// <summary>
        /// The primary slot is created first, and Modules.Skills.AddPrimarySkills then fills its
        /// family with the chakram def, whose ChakramManifesting state runs on the Weapon machine.
        /// </summary>
        private void AddPrimarySkills()
        {
            Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Primary);

            //the primary skill is created using a constructor for a typical primary
            SkillDef primarySkillDef = Modules.Skills.CreateSkillDef(new SkillDefInfo(
                "LucanaChakram",
                LUCANA_PREFIX + "PRIMARY_CHAKRAM_NAME",
                LUCANA_PREFIX + "PRIMARY_CHAKRAM_DESCRIPTION",
                assetBundle.LoadAsset<Sprite>("texLucanaPrimaryIcon"),
                new EntityStates.SerializableEntityStateType(typeof(Lucana.SkillStates.ChakramManifesting)),
                "Weapon",
                false));

            Modules.Skills.AddPrimarySkills(bodyPrefab, primarySkillDef);
        }

        private void AddSecondarySkills()
        {
            Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Secondary);

            // Because beginSkillCooldownOnSkillEnd is true, the ringCooldown recharge only starts
            // once RingOfRetaliation leaves the Ring machine. A long ring state therefore pushes
            // back the next use by its own length.
            SkillDef secondarySkillDef = Modules.Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "LucanaRing",
                skillNameToken = LUCANA_PREFIX + "SECONDARY_RING_NAME",
                skillDescriptionToken = LUCANA_PREFIX + "SECONDARY_RING_DESCRIPTION",
                skillIcon = assetBundle.LoadAsset<Sprite>("texLucanaSecondaryIcon"),

                activationState = new EntityStates.SerializableEntityStateType(typeof(Lucana.SkillStates.RingOfRetaliation)),
                activationStateMachineName = "Ring",
                interruptPriority = EntityStates.InterruptPriority.Skill,

                baseRechargeInterval = LucanaStaticValues.ringCooldown,
                baseMaxStock = 1,

                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,

                resetCooldownTimerOnUse = false,
                fullRestockOnAssign = true,
                dontAllowPastMaxStocks = false,
                mustKeyPress = false,
                beginSkillCooldownOnSkillEnd = true,

                isCombatSkill = true,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = false,
            });

            Modules.Skills.AddSecondarySkills(bodyPrefab, secondarySkillDef);
        }

        private void AddUtiitySkills()
        {
            //here is a basic skill def with all the fields filled in. you can go more in depth on your own by looking at different skilldefs in the game and how they work
            Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Utility);

            // StarPulse runs on the main Body machine at PrioritySkill, so entering it replaces
            // the current Body state rather than running in parallel. isCombatSkill is false, so
            // using it does not count as a combat action.
            SkillDef utilitySkillDef1 = Modules.Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "LucanaStarPulse",
                skillNameToken = LUCANA_PREFIX + "UTILITY_STARPULSE_NAME",
                skillDescriptionToken = LUCANA_PREFIX + "UTILITY_STARPULSE_DESCRIPTION",
                skillIcon = assetBundle.LoadAsset<Sprite>("texLucanaUtilityIcon"),

                activationState = new EntityStates.SerializableEntityStateType(typeof(Lucana.SkillStates.StarPulse)),
                activationStateMachineName = "Body",
                interruptPriority = EntityStates.InterruptPriority.PrioritySkill,

                baseRechargeInterval = LucanaStaticValues.starPulseCooldown,
                baseMaxStock = 1,

                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,

                resetCooldownTimerOnUse = false,
                fullRestockOnAssign = true,
                dontAllowPastMaxStocks = false,
                mustKeyPress = false,
                beginSkillCooldownOnSkillEnd = false,

                isCombatSkill = false,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = false,
            });

            // This icon goes through LoadSkillIcon, which logs a warning when the sprite is
            // missing. The Star Pulse icon above uses LoadAsset directly and fails silently.
            SkillDef utilitySkillDef2 = Modules.Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "LucanaSkywardPlume",
                skillNameToken = LUCANA_PREFIX + "UTILITY_SKYWARDPLUME_NAME",
                skillDescriptionToken = LUCANA_PREFIX + "UTILITY_SKYWARDPLUME_DESCRIPTION",
                skillIcon = LoadSkillIcon("texLucanaSkywardPlumeIcon"),

                activationState = new EntityStates.SerializableEntityStateType(typeof(Lucana.SkillStates.SkywardPlume)),
                activationStateMachineName = "Body",
                interruptPriority = EntityStates.InterruptPriority.PrioritySkill,

                baseRechargeInterval = LucanaStaticValues.skywardPlumeCooldown,
                baseMaxStock = 1,

                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,

                resetCooldownTimerOnUse = false,
                fullRestockOnAssign = true,
                dontAllowPastMaxStocks = false,
                mustKeyPress = false,
                beginSkillCooldownOnSkillEnd = false,

                isCombatSkill = true,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = false,
            });

            // Both utility defs go into the same family as selectable variants of the single
            // utility slot.
            Modules.Skills.AddUtilitySkills(bodyPrefab, new SkillDef[] { utilitySkillDef1, utilitySkillDef2 });
        }

        private void AddSpecialSkills()
        {
            Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Special);

            // resetCooldownTimerOnUse restarts the eclipseCooldown timer on each activation, and
            // mustKeyPress means holding the button does not refire it once stock returns.
            SkillDef specialSkillDef1 = Modules.Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "LucanaEclipseAria",
                skillNameToken = LUCANA_PREFIX + "SPECIAL_ECLIPSE_NAME",
                skillDescriptionToken = LUCANA_PREFIX + "SPECIAL_ECLIPSE_DESCRIPTION",
                skillIcon = LoadSkillIcon("texLucanaEclipseAriaIcon"),

                activationState = new EntityStates.SerializableEntityStateType(typeof(Lucana.SkillStates.EclipseAria)),
                activationStateMachineName = "Despair",
                interruptPriority = EntityStates.InterruptPriority.Skill,

                baseMaxStock = 1,
                baseRechargeInterval = LucanaStaticValues.eclipseCooldown,

                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,

                resetCooldownTimerOnUse = true,
                beginSkillCooldownOnSkillEnd = false,
                isCombatSkill = true,
                mustKeyPress = true,
                cancelSprintingOnActivation = false,
                canceledFromSprinting = false,

            });

            Modules.Skills.AddSpecialSkills(bodyPrefab, specialSkillDef1);
            // The same def instance that was just added to the special family is handed to
            // LucanaScepter.Init together with the body name.
            LucanaScepter.Init(specialSkillDef1, bodyName);
        }

        /// <summary>
        /// These two defs are stored in static fields on LucanaEclipseForm instead of in a family.
        /// Since the fields are static, they are shared by every instance of that component and are
        /// overwritten if this method runs again.
        /// </summary>
        private void AddFormOverrideSkills()
        {
            Components.LucanaEclipseForm.plumeKnivesSkillDef = Modules.Skills.CreateSkillDef(new SkillDefInfo(
                "LucanaPlumeKnives",
                LUCANA_PREFIX + "PRIMARY_PLUME_NAME",
                LUCANA_PREFIX + "PRIMARY_PLUME_DESCRIPTION",
                LoadSkillIcon("texLucanaPlumeKnivesIcon"),
                new EntityStates.SerializableEntityStateType(typeof(Lucana.SkillStates.PlumeKnives)),
                "Weapon",
                false));

            // requiredStock 1 with stockToConsume 0 means one stock must be present to activate
            // but none is spent. For example, with 1 of 1 stock ready it can fire and stay at 1;
            // mustKeyPress then prevents repeat activations while the button is held.
            // InterruptPriority.Any lets other states cut it short.
            Components.LucanaEclipseForm.despairParadoxSkillDef = Modules.Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "LucanaDespairParadox",
                skillNameToken = LUCANA_PREFIX + "SECONDARY_PARADOX_NAME",
                skillDescriptionToken = LUCANA_PREFIX + "SECONDARY_PARADOX_DESCRIPTION",
                skillIcon = assetBundle.LoadAsset<Sprite>("texLucanaSpecialIcon"),

                activationState = new EntityStates.SerializableEntityStateType(typeof(Lucana.SkillStates.DespairParadox)),
                activationStateMachineName = "Paradox",
                interruptPriority = EntityStates.InterruptPriority.Any,

                baseRechargeInterval = LucanaStaticValues.despairParadoxCooldown,
                baseMaxStock = 1,

                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 0,

                resetCooldownTimerOnUse = false,
                fullRestockOnAssign = true,
                beginSkillCooldownOnSkillEnd = false,
                mustKeyPress = true,

                isCombatSkill = true,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
            });

            //Surface the exact def in the log
            //(it's stockToConsume = 0 and mustKeyPress = true).
            SkillDef paradoxDef = Components.LucanaEclipseForm.despairParadoxSkillDef;
            Log.Info("Despair Paradox def stockToConsume=" + paradoxDef.stockToConsume
                + " requiredStock=" + paradoxDef.requiredStock + " mustKeyPress=" + paradoxDef.mustKeyPress
                + " recharge=" + paradoxDef.baseRechargeInterval + " resetOnUse=" + paradoxDef.resetCooldownTimerOnUse
                + " cooldownOnEnd=" + paradoxDef.beginSkillCooldownOnSkillEnd
                + " machine=" + paradoxDef.activationStateMachineName + " interrupt=" + paradoxDef.interruptPriority);
        }

        /// <summary>
        /// The display families reuse the override defs' tokens and icons. The plume icon is loaded
        /// a second time here, so a missing sprite produces a second warning.
        /// </summary>
        private void AddEclipseFormSkillDisplays()
        {
            AddEclipseFormSkillDisplay("PlumeKnivesDisplay", "LucanaPlumeKnivesDisplay",
                LUCANA_PREFIX + "PRIMARY_PLUME_NAME", LUCANA_PREFIX + "PRIMARY_PLUME_DESCRIPTION", LoadSkillIcon("texLucanaPlumeKnivesIcon"));
            AddEclipseFormSkillDisplay("DespairParadoxDisplay", "LucanaDespairParadoxDisplay",
                LUCANA_PREFIX + "SECONDARY_PARADOX_NAME", LUCANA_PREFIX + "SECONDARY_PARADOX_DESCRIPTION", assetBundle.LoadAsset<Sprite>("texLucanaSpecialIcon"));
        }

        /// <summary>
        /// Each call adds a new GenericSkill family with a single def. With baseMaxStock 0 against
        /// requiredStock 1 the slot never has enough stock to activate, and its state is Idle
        /// anyway, so it only shows a name, description and icon.
        /// </summary>
        private void AddEclipseFormSkillDisplay(string familyName, string skillName, string nameToken, string descriptionToken, Sprite icon)
        {
            GenericSkill displayFamily = Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, familyName);
            // Shown on the character select screen but hidden from the loadout picker, so players
            // see these skills without being able to choose them.
            displayFamily.hideInCharacterSelect = false;
            displayFamily.hideInLoadoutSelect = true;

            SkillDef displayDef = Modules.Skills.CreateSkillDef(new SkillDefInfo
            {
                // Display-only def: idle state and no stock.
                skillName = skillName,
                skillNameToken = nameToken,
                skillDescriptionToken = descriptionToken,
                skillIcon = icon,
                activationState = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle)),
                activationStateMachineName = "Body",
                interruptPriority = EntityStates.InterruptPriority.Any,
                baseMaxStock = 0,
                baseRechargeInterval = 0f,
                requiredStock = 1,
                stockToConsume = 1,
                isCombatSkill = false,
                mustKeyPress = true,
                cancelSprintingOnActivation = false,
                canceledFromSprinting = false,
            });

            Modules.Skills.AddSkillsToFamily(displayFamily.skillFamily, displayDef);
        }

        /// <summary>
        /// Returns null after logging when the sprite is missing from the bundle, and the skill def
        /// then receives a null icon.
        /// </summary>
        private Sprite LoadSkillIcon(string assetName)
        {
            Sprite icon = assetBundle.LoadAsset<Sprite>(assetName);
            if (!icon)
                Log.Warning(assetName + " was not in lucanabundle. Rebuild the asset bundle so the skill icon appears.");
            return icon;
        }

        /// <summary>
        /// Adds a ModelSkinController to the body model and builds the default skin from the
        /// model's current baseRendererInfos. LucanaHoodSkin.Register receives the same list before
        /// it is copied into the controller.
        /// </summary>
        public override void InitializeSkins()
        {
            ModelSkinController skinController = prefabCharacterModel.gameObject.AddComponent<ModelSkinController>();
            ChildLocator childLocator = prefabCharacterModel.GetComponent<ChildLocator>();

            CharacterModel.RendererInfo[] defaultRendererinfos = prefabCharacterModel.baseRendererInfos;

            List<SkinDef> skins = new List<SkinDef>();

            #region DefaultSkin
            SkinDef defaultSkin = Modules.Skins.CreateSkinDef("DEFAULT_SKIN",
                assetBundle.LoadAsset<Sprite>("texMainSkin"),
                defaultRendererinfos,
                prefabCharacterModel.gameObject);

            //add new skindef to our list of skindefs. this is what we'll be passing to the SkinController
            skins.Add(defaultSkin);
            #endregion

            Lucana.Components.LucanaHoodSkin.Register(assetBundle, prefabCharacterModel, displayPrefab, defaultSkin, skins);

            // ToArray copies the list at this point, so entries added to skins afterwards would
            // not reach the controller.
            skinController.skins = skins.ToArray();

            // Applied to the body model prefab and, when present, the display prefab;
            // CharacterBody_Start applies it again to each spawned model.
            Modules.Materials.InstallScarfFix(prefabCharacterModel.gameObject);
            if (displayPrefab) Modules.Materials.InstallScarfFix(displayPrefab);
        }

        public override void InitializeCharacterMaster()
        {
            // Builds the AI master from the finished body prefab under masterName.
            LucanaAI.Init(bodyPrefab, masterName);
        }

        #region hooks
        private void AddHooks()
        {
            GlobalEventManager.onServerDamageDealt += GlobalEventManager_onServerDamageDealt;

            // MonoMod-style On hook on CharacterBody.Start; the handler receives orig and must
            // call it for the game's own Start to run.
            On.RoR2.CharacterBody.Start += CharacterBody_Start;
        }

        /// <summary>
        /// Calls orig first so the body's normal Start always runs, and only then does the
        /// survivor-specific work.
        /// </summary>
        private void CharacterBody_Start(On.RoR2.CharacterBody.orig_Start orig, CharacterBody self)
        {
            orig(self);
            // Uses an ordinal substring match, so a spawned clone named "LucanaBody(Clone)"
            // passes, while every other body returns immediately.
            if (!self || self.name.IndexOf("LucanaBody", StringComparison.Ordinal) < 0)
                return;

            // Prefers the model locator's transform and falls back to the fixed child path; if
            // both fail, nothing is installed and only the debug log can fire.
            Transform model = self.modelLocator ? self.modelLocator.modelTransform : null;
            if (!model)
                model = self.transform.Find("ModelBase/mdlLucana");
            // Captured before any Install call, so the debug log reports whether a spring bone was
            // already on the model, for example one copied from the prefab.
            bool hadComponent = model && model.GetComponent<Lucana.Components.LucanaSpringBone>();
            if (model)
            {
                Lucana.Components.LucanaSpringBone.Install(model.gameObject);
                Components.LucanaLeftFoot.Install(model.gameObject);
                Components.LucanaSprintBlend.Install(model.gameObject);
                Components.LucanaAimTwist.Install(model.gameObject);
                Components.LucanaAirLegs.Install(model.gameObject);
                Components.LucanaWingFold.Install(model.gameObject);
                // Unlike the Install helpers, the stride watcher is added directly, and the
                // GetComponent check keeps it from being duplicated.
                if (!model.GetComponent<Components.LucanaStrideWatch>())
                    model.gameObject.AddComponent<Components.LucanaStrideWatch>();
                // Motes are installed only here at spawn time, not on the prefab in
                // AdditionalBodySetup.
                Components.LucanaMotes.Install(model.gameObject);
                Modules.Materials.InstallScarfFix(model.gameObject);
            }
            // The null test covers the case where the config entry was never bound, so the debug
            // line is written only when the entry exists and is enabled.
            if (LucanaConfig.debugSpringColliders != null && LucanaConfig.debugSpringColliders.Value)
                UnityEngine.Debug.Log("LucanaSpringBone gameplay hook fired body=" + self.name
                    + " model=" + (model ? model.name : "null")
                    + " hadComponent=" + hadComponent
                    + " scene=" + self.gameObject.scene.name);
        }
        #endregion

        #region brand (fire on hit)

        /// <summary>
        /// Server-side handler for every damage report in the game. It filters down to hits whose
        /// inflictor carries LucanaBrandOnHit and applies the brand DoT to the victim.
        /// </summary>
        private void GlobalEventManager_onServerDamageDealt(DamageReport report)
        {
            DamageInfo damageInfo = report.damageInfo;
            CharacterBody attacker = report.attackerBody;
            // Returns when there is no damage info, no attacker or victim body, or when the
            // attacker damaged itself.
            if (damageInfo == null || !attacker || !report.victimBody || report.victimBody == attacker)
                return;

            // Never chain-stack a Brand application off Brand's own (or any) DOT damage:
            // a ticking Brand would re-apply itself at max stacks forever. Skip DOT outright.
            if ((damageInfo.damageType.damageType & DamageType.DoT) != DamageType.Generic)
                return;

            // The inflictor must carry LucanaBrandOnHit, so direct melee or hits from other
            // sources never brand.
            if (damageInfo.inflictor && damageInfo.inflictor.GetComponent<LucanaMod.Survivors.Lucana.Components.LucanaBrandOnHit>())
            {
                // Duration comes from LucanaStaticValues.brandDuration, with damageMultiplier 1
                // and maxStacksFromAttacker 1, which caps this attacker's brand on one victim at a
                // single stack.
                InflictDotInfo info = new InflictDotInfo
                {
                    victimObject = report.victim.gameObject,
                    attackerObject = attacker.gameObject,
                    dotIndex = LucanaBuffs.brandDotIndex,
                    duration = LucanaStaticValues.brandDuration,
                    damageMultiplier = 1f,
                    maxStacksFromAttacker = 1
                };
                DotController.InflictDot(ref info);
            }
        }

        #endregion
    }
}
