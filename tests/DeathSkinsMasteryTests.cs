/*
 * Exercises Lucana's death state, her three skins and the mastery achievement inside a simulated
 * engine. Each test boots a fresh session through StartTests, advances frames with Host.Step or
 * Host.Run, and then reads results off the live body, its animator and the catalogs. The death
 * tests check the Body state machine's state, the animator layer weights and when the body is
 * removed, while the model is kept. The skin tests apply skin indices 0 to 2 and check which model
 * roots are active, which renderers CharacterModel lists and which rig the visual bones come from.
 * Where EngineLoop.exceptions is checked, an exception thrown inside any frame fails the test even
 * if every other assertion holds.
 */
using System.Linq;
using EntityStates;
using LucanaExample;
using LucanaMod.Survivors.Lucana;
using LucanaMod.Survivors.Lucana.Components;
using LucanaMod.Survivors.Lucana.SkillStates;
using RoR2;
using UnityEngine;
using Xunit;

namespace LucanaMod.Tests
{
    public class DeathSkinsMasteryTests
    {
        /// <summary>
        /// Achievement identifier used both for the grant checks and for the name and description
        /// token lookups. The unlockable identifier asserted next to it is a separate literal, so
        /// changing one does not change the other.
        /// </summary>
        const string Mastery = "PELVIBEX_LUCANA_masteryAchievement";

        /// <summary>
        /// True when t is root itself or any descendant of it. The true argument also searches
        /// inactive children, which matters because a skin's root is switched off whenever another
        /// skin is shown. Each call scans the whole hierarchy.
        /// </summary>
        static bool Under(Transform t, Transform root) => root.GetComponentsInChildren<Transform>(true).Contains(t);

        /// <summary>
        /// Assumes the body has a ModelLocator whose modelTransform carries the Animator.
        /// </summary>
        static Animator ModelAnimator(CharacterBody body) => body.modelLocator.modelTransform.GetComponent<Animator>();

        /// <summary>
        /// Eclipse is switched on first, so that the test can show the death state ends the form,
        /// removes its buff and restores the default primary, besides playing the death animation.
        /// </summary>
        [Fact]
        public void DeathPlaysOnBodyLayerEndsEclipseAndKeepsModel()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            // One press followed by one frame is enough to enter the form, as the assertion two
            // lines below requires.
            Host.pressed.Add("special");
            Host.Step(lucana);
            LucanaEclipseForm form = lucana.GetComponent<LucanaEclipseForm>();
            Assert.True(form.IsActive);
            Transform model = lucana.modelLocator.modelTransform;
            Animator animator = model.GetComponent<Animator>();

            // 500 damage with no attacker is treated as lethal for a freshly spawned Lucana; the
            // single step afterwards lets the Body machine enter the death state.
            Host.Hurt(lucana, 500f, null);
            Host.Step(lucana);

            Assert.IsType<LucanaCharacterDeath>(EntityStateMachine.FindByCustomName(lucana.gameObject, "Body").state);
            int body = animator.GetLayerIndex("Body");
            Assert.Equal("Death", animator.GetStateName(body));
            Assert.Equal(1f, animator.GetLayerWeight(body));
            // Every layer other than Body must have weight 0, so no gesture or overlay layer
            // blends over the death pose.
            Assert.All(Enumerable.Range(0, animator.layerCount).Where(i => i != body), i => Assert.Equal(0f, animator.GetLayerWeight(i)));
            // preserveModel is what lets the model outlive the body, which is checked after the
            // hold.
            Assert.True(lucana.modelLocator.preserveModel);
            Assert.False(model.GetComponent<AimAnimator>().enabled);
            Assert.False(form.IsActive);
            Assert.Equal(0, lucana.GetBuffCount(LucanaBuffs.eclipseBuff));
            // The primary reverting to LucanaChakram shows that the form's skill overrides were
            // removed together with its buff.
            Assert.Equal("LucanaChakram", lucana.skillLocator.primary.skillDef.skillName);

            // 3.7 s is the hold length. Afterwards Unity's overloaded bool is false for the
            // destroyed body, while the model still exists and has been detached from it (parent
            // null).
            Host.Run(lucana, 3.7f);
            Assert.False(lucana);
            Assert.True(model);
            Assert.Null(model.parent);
            Assert.Empty(EngineLoop.exceptions);
        }

        // The body stays through the 3.7 s hold (the stock death would go at 4 s, shouldAutoDestroy
        // waits for the hold), the overlay layers stay at 0 when raised during it, and the server
        // removes the body once the hold ends.
        [Fact]
        public void DeathHoldsUntilRemoval()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            Animator animator = ModelAnimator(lucana);
            // Read before death so the test can raise this layer by hand during the hold.
            int gesture = animator.GetLayerIndex("Gesture, Override");
            Host.Hurt(lucana, 500f, null);
            Host.Step(lucana);
            var death = (LucanaCharacterDeath)EntityStateMachine.FindByCustomName(lucana.gameObject, "Body").state;
            // False means the stock timer does not destroy the body; removal waits for the hold
            // instead.
            Assert.False(death.shouldAutoDestroy);

            // The weight is forced to 1 after the death state has started, so the later 0 proves
            // the state keeps pushing overlay layers down every frame, not just once on entry.
            animator.SetLayerWeight(gesture, 1f);
            // 3.66 s, plus the one step above, stays short of the 3.7 s hold. The further 0.06 s
            // below crosses it, at about 3.72 s.
            Host.Run(lucana, 3.66f);
            Assert.Equal(0f, animator.GetLayerWeight(gesture));
            Assert.True(lucana);
            Assert.False(death.bodyMarkedForDestructionServer);

            Host.Run(lucana, 0.06f);
            Assert.True(death.bodyMarkedForDestructionServer);
            Assert.False(lucana);
            // The animator survives with the preserved model and stays in Death on the Body layer.
            Assert.True(animator);
            Assert.Equal("Death", animator.GetStateName(animator.GetLayerIndex("Body")));
        }

        [Fact]
        public void SkinsSwitchModelObjectsAndVisualBones()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            Transform model = lucana.modelLocator.modelTransform;
            ModelSkinController skins = model.GetComponent<ModelSkinController>();
            // The order fixes the indices used below: 0 is the default skin, 1 the hood and 2 the
            // noble.
            Assert.Equal(new[] { "DEFAULT_SKIN", "PELVIBEX_LUCANA_HOOD_SKIN_NAME", "PELVIBEX_LUCANA_NOBLE_SKIN_NAME" }, skins.skins.Select(s => s.nameToken));
            Assert.NotNull(skins.skins[1].icon);
            Assert.NotNull(skins.skins[2].icon);
            // Both roots are looked up once, before any switch. Transform.Find with a plain name
            // only searches direct children.
            Transform hood = model.Find(LucanaHoodSkin.RootName), noble = model.Find(LucanaHoodSkin.NobleRootName);
            Transform body = model.Find("Body");

            Host.ApplySkin(lucana, 1);
            Host.Step(lucana);
            Assert.True(hood.gameObject.activeSelf);
            Assert.False(noble.gameObject.activeSelf);
            Assert.False(body.gameObject.activeSelf);
            // Under the hood skin, CharacterModel renders exactly these four renderers in this
            // order, so none of the default body's renderers remain.
            Assert.Equal(new[] { "Hood_Body", "Hood_Cloak", "Hood_Eyes", "Hood_Star" }, model.GetComponent<CharacterModel>().baseRendererInfos.Select(r => r.renderer.name));
            // The visual head bone has to come from the hood rig, not from the main armature.
            Assert.True(Under(LucanaHoodSkin.FindVisualBone(model, "Head"), hood));

            Host.ApplySkin(lucana, 2);
            Host.Step(lucana);
            Assert.False(hood.gameObject.activeSelf);
            Assert.True(noble.gameObject.activeSelf);
            Assert.True(Under(LucanaHoodSkin.FindVisualBone(model, "Head"), noble));

            Host.ApplySkin(lucana, 0);
            Host.Step(lucana);
            Assert.False(hood.gameObject.activeSelf);
            Assert.False(noble.gameObject.activeSelf);
            Assert.True(body.gameObject.activeSelf);
            // Returning to the default skin restores all 27 base renderers.
            Assert.Equal(27, model.GetComponent<CharacterModel>().baseRendererInfos.Length);
            Transform head = LucanaHoodSkin.FindVisualBone(model, "Head");
            // With the default skin the head bone belongs to neither alternate rig.
            Assert.False(Under(head, hood) || Under(head, noble));
            Assert.Empty(EngineLoop.exceptions);
        }

        // The display model shares the skins and switches the same way.
        [Fact]
        public void DisplayModelSharesTheSkins()
        {
            StartTests.StartFresh();
            // Single throws unless exactly one survivor def uses the LucanaBody prefab.
            GameObject prefab = SurvivorCatalog.allSurvivorDefs.Single(s => s.bodyPrefab == BodyCatalog.FindBodyPrefab("LucanaBody")).displayPrefab;
            GameObject display = Object.Instantiate(prefab);
            ModelSkinController skins = display.GetComponent<ModelSkinController>();
            GameObject bodyModel = BodyCatalog.FindBodyPrefab("LucanaBody").GetComponent<ModelLocator>().modelTransform.gameObject;
            // Arrays compare element by element, so the display model must hold the same SkinDef
            // entries in the same order as the body model.
            Assert.Equal(bodyModel.GetComponent<ModelSkinController>().skins, skins.skins);

            // The controller is driven directly and the engine stepped without Host, since the
            // display has no body.
            skins.ApplySkin(2);
            EngineLoop.Step();
            Assert.True(display.transform.Find(LucanaHoodSkin.NobleRootName).gameObject.activeSelf);
            Assert.False(display.transform.Find(LucanaHoodSkin.RootName).gameObject.activeSelf);
            Assert.False(display.transform.Find("Body").gameObject.activeSelf);
            // The noble skin lists these three renderers in this order.
            Assert.Equal(new[] { "Noble_Dress", "Noble_Underlayer", "Noble_Eyes" }, display.GetComponent<CharacterModel>().baseRendererInfos.Select(r => r.renderer.name));
            Assert.Empty(EngineLoop.exceptions);
        }

        // The shown skin's rig takes the main rig's pose: with her aim turned up and aside the main
        // head turns (LucanaAimTwist), and the hood's and noble's heads turn with it.
        [Fact]
        public void SkinRigFollowsMainPose()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            Transform model = lucana.modelLocator.modelTransform;
            Animator main = model.GetComponent<Animator>();
            // Normalised, (0.6, 0.5, 1) is about 31° of yaw to the right (atan 0.6) and about 23°
            // of pitch up (asin 0.5/1.269).
            lucana.inputBank.aimDirection = new Vector3(0.6f, 0.5f, 1f).normalized;
            Host.ApplySkin(lucana, 1);
            // Half a second lets the twist settle before the rigs are compared.
            Host.Run(lucana, 0.5f);
            Animator target = model.Find(LucanaHoodSkin.RootName).GetComponent<Animator>();
            Transform mainHead = main.GetBoneTransform(HumanBodyBones.Head), skinHead = target.GetBoneTransform(HumanBodyBones.Head);
            // More than 10° from the model's own rotation proves the main head has really turned,
            // so the next two checks cannot pass on a rest pose.
            Assert.True(Quaternion.Angle(mainHead.rotation, model.rotation) > 10f);
            // The skin's head has to match the main head within 1° and 1 cm.
            Assert.True(Quaternion.Angle(mainHead.rotation, skinHead.rotation) < 1f);
            Assert.True(Vector3.Distance(mainHead.position, skinHead.position) < 0.01f);
            Assert.Empty(EngineLoop.exceptions);
        }

        /// <summary>
        /// Each ending gets its own fresh session, so a grant from the first pass cannot satisfy
        /// the second.
        /// </summary>
        [Fact]
        public void MasteryGrantedForVictoryOrObliterationAtCoefficientThree()
        {
            foreach (string ending in new[] { "victory", "obliteration" })
            {
                CharacterBody lucana = StartTests.StartWithLucana();
                // A coefficient of 3 is the threshold the description gives as Monsoon.
                Host.BeginRun(3f);
                Host.EndRun(ending);
                Assert.Contains(Mastery, AchievementManager.grantedAchievements);
                Assert.Contains("PELVIBEX_LUCANA_masteryUnlockable", AchievementManager.unlockedUnlockables);
            }
            // The unlockable has to be registered in the catalog, not only recorded as unlocked.
            Assert.NotNull(UnlockableCatalog.GetUnlockableDef("PELVIBEX_LUCANA_masteryUnlockable"));
            // Both strings are resolved through Language, so these checks cover the token naming
            // and the text together.
            Assert.Equal("Lucana: Mastery", RoR2.Language.GetString(Modules.Tokens.GetAchievementNameToken(Mastery)));
            Assert.Equal("As Lucana, beat the game or obliterate on Monsoon.", RoR2.Language.GetString(Modules.Tokens.GetAchievementDescriptionToken(Mastery)));
        }

        // Nothing at 2.5, nothing for a loss, and nothing once the player's body is another one.
        [Fact]
        public void MasteryNotGrantedBelowThreeForLossOrAnotherBody()
        {
            StartTests.StartWithLucana();
            // 2.5 is just below the threshold.
            Host.BeginRun(2.5f);
            Host.EndRun("victory");
            Assert.Empty(AchievementManager.grantedAchievements);

            StartTests.StartWithLucana();
            Host.BeginRun(3f);
            Host.EndRun("loss");
            Assert.Empty(AchievementManager.grantedAchievements);

            StartTests.StartWithLucana();
            // The extra master carries a PlayerCharacterMasterController, so its Lemurian body
            // counts as the player's body.
            GameObject master = new GameObject("PlayerMaster");
            CharacterMaster characterMaster = master.AddComponent<CharacterMaster>();
            characterMaster.bodyPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/LemurianBody");
            master.AddComponent<PlayerCharacterMasterController>();
            CharacterBody other = characterMaster.SpawnBody(new Vector3(5f, 0f, 0f), Quaternion.identity);
            // 0.1 s lets the new body finish spawning before the run begins.
            Host.Run(other, 0.1f);
            Host.BeginRun(3f);
            Host.EndRun("victory");
            Assert.Empty(AchievementManager.grantedAchievements);
        }
    }
}
