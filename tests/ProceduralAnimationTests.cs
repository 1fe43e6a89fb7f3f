/*
 * Checks the procedural animation and cosmetics layered on Lucana's model: spring chains, ankle
 * twist limits, sprint blending, aim twist, leg and wing poses, glide tilt, the chest motes, drift
 * correction and the scarf's culling. Most checks compare a spawned bone's local rotation with the
 * same path in the body prefab, which serves as the rest pose. The small MonoBehaviours at the end
 * inject poses or offsets each frame, to see whether the model's own components undo them.
 */
using System.Linq;
using LucanaExample;
using LucanaMod.Survivors.Lucana.Components;
using LucanaMod.Survivors.Lucana.SkillStates;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace LucanaMod.Tests
{
    // Issue 11: procedural animation and cosmetics on her model.
    public class ProceduralAnimationTests
    {
        /// <summary>
        /// Bone paths are relative to the model transform. Ear extends Head, so a change to the
        /// head path changes both.
        /// </summary>
        const string Head = "Armature/Hips/Spine/Chest/UpperChest/Neck/Head", Tail = "Armature/Hips/Tail_Rt",
            Ear = Head + "/Ear_L.001", Wing = "Armature/Hips/Spine/Chest/UpperChest/Wing.L.001/Wing.L.003",
            LeftLeg = "Armature/Hips/LeftUpperLeg", RightLeg = "Armature/Hips/RightUpperLeg";

        static Transform Model(CharacterBody body) => body.modelLocator.modelTransform;

        // Degrees a bone is turned off its rest, the body prefab's same bone.
        static float OffRest(CharacterBody body, string path) => Quaternion.Angle(Model(body).Find(path).localRotation,
            BodyCatalog.FindBodyPrefab("LucanaBody").GetComponent<ModelLocator>().modelTransform.Find(path).localRotation);

        /// <summary>
        /// Aim and move input point the same way, so she runs facing her direction of motion.
        /// </summary>
        static CharacterBody Running(Vector3 direction)
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            lucana.inputBank.aimDirection = direction;
            lucana.inputBank.moveVector = direction;
            return lucana;
        }

        [Fact]
        public void SpringBonesSwayBehindHerMotion()
        {
            CharacterBody lucana = Running(Vector3.right);
            Host.Run(lucana, 0.5f);
            // After 0.5 s of running, the tail and ear are each more than 5° off rest.
            Assert.True(OffRest(lucana, Tail) > 5f && OffRest(lucana, Ear) > 5f);
        }

        [Fact]
        public void LeftFootRemovesAnkleTwistPastTheLimit()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            // A 40° twist is past the ±25° limit, and one frame later the ankle is back at
            // identity to one decimal.
            Transform ankle = Twist(lucana, Quaternion.AngleAxis(40f, ToeAxis));
            Host.Step(lucana);
            Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, ankle.localRotation), 1);
        }

        [Fact]
        public void SprintBlendEasesTowardSprinting()
        {
            CharacterBody lucana = Running(Vector3.right);
            Animator animator = Model(lucana).GetComponent<Animator>();
            Host.held.Add("sprint");
            Host.Run(lucana, 0.1f);
            // After 0.1 s the bool is set while the blend is only partway (0.3 to 0.7). By 1.1 s
            // it reaches at least 0.99, and 0.1 s after release it is partway down again.
            Assert.True(animator.GetBool("isSprinting"));
            Assert.InRange(animator.GetFloat("sprintBlend"), 0.3f, 0.7f);
            Host.Run(lucana, 1f);
            Assert.InRange(animator.GetFloat("sprintBlend"), 0.99f, 1f);
            Host.held.Remove("sprint");
            Host.Run(lucana, 0.1f);
            Assert.InRange(animator.GetFloat("sprintBlend"), 0.3f, 0.7f);
        }

        // Standing, facing +z: the head turns to the aim up to 80° of yaw, and back to neutral for an
        // aim behind her.
        [Fact]
        public void AimTwistTurnsTheHeadTowardTheAimWithinItsLimits()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            Transform head = Model(lucana).Find(Head);
            // Each call aims, waits 1 s for the twist to settle, and returns the head's forward
            // direction in model space.
            Vector3 Look(Vector3 aim)
            {
                lucana.inputBank.aimDirection = aim;
                Host.Run(lucana, 1f);
                return Model(lucana).InverseTransformDirection(head.forward);
            }
            // Aim (1, 0, 1) asks for 45° of yaw and gets it.
            Vector3 look = Look(new Vector3(1f, 0f, 1f));
            Assert.Equal(45f, Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg, 0);
            // Aim (0, 1, √3) is 30° up, since atan(1/√3) is 30°, so the head's forward has a sine
            // of elevation of 0.5.
            Assert.Equal(30f, Mathf.Asin(Look(new Vector3(0f, 1f, Mathf.Sqrt(3f))).y) * Mathf.Rad2Deg, 0);
            // Straight right asks for 90°, which is clamped to 80°.
            look = Look(Vector3.right);
            Assert.Equal(80f, Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg, 0);
            // Aim (-1, 0, -1) is 135° behind her, so the head returns to neutral forward.
            Assert.Equal(0f, Vector3.Angle(Vector3.forward, Look(new Vector3(-1f, 0f, -1f))), 0);
        }

        [Fact]
        public void AirLegsSwingInTheAirAndCrossWhileGliding()
        {
            CharacterBody lucana = Running(Vector3.right);
            Host.Run(lucana, 0.3f);
            Host.held.Add("jump");
            Host.Run(lucana, 0.3f);
            // Reversing the move input in the air triggers the swing.
            lucana.inputBank.moveVector = -Vector3.right;
            Host.Run(lucana, 0.2f);
            Assert.True(OffRest(lucana, LeftLeg) > 5f && OffRest(lucana, RightLeg) > 5f);

            Host.Run(lucana, 1.6f);
            Assert.IsType<LucanaGlide>(EntityStateMachine.FindByCustomName(lucana.gameObject, "Body").state);
            Transform model = Model(lucana);
            // Each leg's up direction is projected onto the model's right axis: the left leg leans
            // to -right and the right leg to +right, so the legs cross.
            float left = Vector3.Dot(model.Find(LeftLeg).up, model.right), right = Vector3.Dot(model.Find(RightLeg).up, model.right);
            Assert.True(left < -0.1f && right > 0.1f);
        }

        [Fact]
        public void WingFoldDrivesTheWingShapesWhileWalking()
        {
            CharacterBody lucana = Running(Vector3.right);
            SkinnedMeshRenderer wings = Model(lucana).Find("Body__Wings").GetComponent<SkinnedMeshRenderer>();
            float Weight(string shape) => wings.GetBlendShapeWeight(wings.sharedMesh.GetBlendShapeIndex(shape));
            Host.Run(lucana, 1f);
            // While walking, both wing close shapes sit between 40 and 85. After 1 s standing
            // still, both are 0.
            Assert.InRange(Weight("Wing_Close_L"), 40f, 85f);
            Assert.InRange(Weight("Wing_Close_R"), 40f, 85f);
            lucana.inputBank.moveVector = Vector3.zero;
            Host.Run(lucana, 1f);
            Assert.Equal(0f, Weight("Wing_Close_L"));
            Assert.Equal(0f, Weight("Wing_Close_R"));
        }

        [Fact]
        public void StrideWatchPutsBackModelDriftOnPlayerBodiesOnly()
        {
            StartTests.StartFresh();
            CharacterBody player = Host.SpawnLucana(Vector3.zero);
            // The second body is not a player's, so it acts as the control.
            CharacterBody other = Host.SpawnLucana(new Vector3(5f, 0f, 0f), player: false);
            Model(player).gameObject.AddComponent<Drift>();
            Model(other).gameObject.AddComponent<Drift>();
            Host.Run(player, 0.5f);
            // The player model's drift is put back to 0, while the other keeps the 0.1 offset.
            Assert.Equal(Vector3.zero, Model(player).localPosition);
            Assert.Equal(0.1f, Model(other).localPosition.y, 3);
        }

        [Fact]
        public void GlideTiltsHerModelForward()
        {
            CharacterBody lucana = Running(Vector3.right);
            Host.held.Add("jump");
            Host.Run(lucana, 2.6f);
            Assert.IsType<LucanaGlide>(EntityStateMachine.FindByCustomName(lucana.gameObject, "Body").state);
            // The model's up direction is expressed in the base transform's space. Its forward (z)
            // part gives the tilt, which must be 75 to 82.1°.
            Vector3 up = lucana.modelLocator.modelBaseTransform.InverseTransformDirection(Model(lucana).up);
            Assert.InRange(Mathf.Asin(up.z) * Mathf.Rad2Deg, 75f, 82.1f);
        }

        [Fact]
        public void MotesCircleTheChestWhileEclipseIsOn()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            StartTests.Press(lucana, "special");
            Host.Run(lucana, 1f);
            ParticleSystem motes = Model(lucana).GetComponentsInChildren<ParticleSystem>(true).Single(p => p.name == "LucanaMotes");
            // Seven motes orbit with Chest as their parent; after the form ends and 1 s passes,
            // none remain.
            Assert.Equal(7, motes.particleCount);
            Assert.Equal("Chest", motes.transform.parent.name);
            Host.Run(lucana, 2.5f);
            StartTests.Press(lucana, "special");
            Host.Run(lucana, 1f);
            Assert.False(lucana.GetComponent<LucanaEclipseForm>().IsActive);
            Assert.Equal(0, motes.particleCount);
        }

        // The scarf's material on the spawned model draws both faces again even if it was set back
        // to cull them; the body's material keeps its culling.
        [Fact]
        public void ScarfFixTurnsCullingOffOnTheScarfOnly()
        {
            StartTests.StartFresh();
            Transform prefabModel = BodyCatalog.FindBodyPrefab("LucanaBody").GetComponent<ModelLocator>().modelTransform;
            // 2 is CullMode.Back. It is written into the prefab's shared materials before the
            // spawn.
            prefabModel.Find("Coft").GetComponent<Renderer>().sharedMaterial.SetFloat("_Cull", 2f);
            prefabModel.Find("Body").GetComponent<Renderer>().sharedMaterial.SetFloat("_Cull", 2f);
            CharacterBody lucana = Host.SpawnLucana(Vector3.zero);
            Host.Run(lucana, 0.1f);
            // Every material on the spawned scarf must draw both faces, while the body keeps the
            // Back value.
            Assert.All(Model(lucana).Find("Coft").GetComponent<Renderer>().sharedMaterials,
                m => Assert.Equal((float)CullMode.Off, m.GetFloat("_Cull")));
            Assert.Equal(2f, Model(lucana).Find("Body").GetComponent<Renderer>().sharedMaterial.GetFloat("_Cull"));
        }

        // Rules.

        // After she stops, every joint of the ear, braid, cloth and tail chains comes back to rest.
        [Fact]
        public void SpringChainsSettleToRestWhenSheStops()
        {
            // Joints of the ear, braid, cloth and tail chains, looked up by name under each model.
            string[] chains = { "Tail_Rt", "Tail_01", "Tail_02", "Ear_L.001", "Ear_L.004", "Ear_R.001", "Ear_R.004",
                "braid_joint_01_2", "braid_joint_01_3", "Coft.L.001", "Coft.R.001", "Cot_Font.001" };
            CharacterBody lucana = Running(Vector3.right);
            Host.Run(lucana, 1f);
            Transform prefab = BodyCatalog.FindBodyPrefab("LucanaBody").GetComponent<ModelLocator>().modelTransform;
            // Returns the largest angle off rest over all the listed joints.
            float Most() => chains.Max(n => Quaternion.Angle(Find(Model(lucana), n).localRotation, Find(prefab, n).localRotation));
            float running = Most();
            lucana.inputBank.moveVector = Vector3.zero;
            Host.Run(lucana, 0.3f);
            float settling = Most();
            Host.Run(lucana, 2.5f);
            // While running, some joint is more than 20° off rest. After 0.3 s it is less, and
            // after 2.8 s every joint is within 0.5°.
            Assert.True(running > 20f && settling < running);
            Assert.InRange(Most(), 0f, 0.5f);
        }

        // Wings leave their rest by 4° at most, even when she turns round in the air, and snap back
        // to rest when the Eclipse form starts.
        [Fact]
        public void WingsKeepToTheirAngleLimitAndSnapToRest()
        {
            CharacterBody lucana = Running(Vector3.right);
            Host.Run(lucana, 0.3f);
            StartTests.Press(lucana, "jump");
            Host.Run(lucana, 0.3f);
            lucana.inputBank.moveVector = -Vector3.right;
            float most = 0f;
            // The callback samples every frame of the 0.1 s turn, so the peak is caught even if it
            // passes before the run ends.
            Host.Run(lucana, 0.1f, () => most = Mathf.Max(most, OffRest(lucana, Wing)));
            // The upper bound of 4.01 leaves a small margin over the 4° limit.
            Assert.InRange(most, 1f, 4.01f);
            Assert.True(OffRest(lucana, Wing) > 1f);
            StartTests.Press(lucana, "special");
            // Checked straight after the press, with no extra run, so the snap back to rest is
            // immediate.
            Assert.Equal(0f, OffRest(lucana, Wing), 2);
        }

        // Within ±25° the ankle keeps its twist.
        [Fact]
        public void AnkleKeepsATwistWithinTheLimit()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            Transform ankle = Twist(lucana, Quaternion.AngleAxis(24f, ToeAxis));
            Host.Step(lucana);
            Assert.Equal(24f, Quaternion.Angle(Quaternion.identity, ankle.localRotation), 1);
        }

        /// <summary>
        /// Finds the first match by name, including inactive objects. First throws when no object
        /// has the name.
        /// </summary>
        static Transform Find(Transform root, string name) => root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        // The left ankle's twist axis: toward its toe.
        static readonly Vector3 ToeAxis = new Vector3(0f, -0.05f, 0.1f).normalized;

        /// <summary>
        /// Reuses an existing AnklePose, so a second call retargets it rather than adding another.
        /// Returns the left foot bone the pose is written to.
        /// </summary>
        static Transform Twist(CharacterBody lucana, Quaternion rotation)
        {
            AnklePose pose = Model(lucana).GetComponent<AnklePose>() ?? Model(lucana).gameObject.AddComponent<AnklePose>();
            pose.rotation = rotation;
            return Model(lucana).GetComponent<Animator>().GetBoneTransform(HumanBodyBones.LeftFoot);
        }

        // Poses the left ankle after the animator's pass, as an animation clip would.
        class AnklePose : MonoBehaviour
        {
            public Quaternion rotation;

            /// <summary>
            /// Writes the pose every Update, so a limit component must run after it to clamp or
            /// undo the twist.
            /// </summary>
            void Update() => GetComponent<Animator>().GetBoneTransform(HumanBodyBones.LeftFoot).localRotation = rotation;
        }

        // Moves the model off its base each frame, after the model locator has placed it.
        class Drift : MonoBehaviour
        {
            /// <summary>
            /// Runs in LateUpdate, so the offset survives whatever the ModelLocator did that frame.
            /// </summary>
            void LateUpdate() => transform.localPosition = new Vector3(0f, 0.1f, 0f);
        }
    }
}
