/*
 * Builds her prefabs from the game's stock Commando body. The body clone gets her stats and her
 * model in place of the stock one, plus one hurt box. The CharacterModel's renderer infos come
 * from named children. The state machine helpers first strip the clone's machines and every list
 * that refers to them, then add machines and register each one in the networking, death and hurt
 * lists the body holds.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LucanaMod.Modules
{
    public static class Prefabs
    {
        // Lucana's body is the stock Commando body with her model in place of its own.
        public static GameObject CreateBodyPrefab(string bodyName, GameObject model, Characters.BodyInfo bodyInfo)
        {
            // The clone keeps all of Commando's components, including its state machines and the
            // death and hurt behaviours, until they are replaced.
            GameObject bodyPrefab = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"), bodyName);

            CharacterBody body = bodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = bodyInfo.bodyNameToken;
            body.subtitleNameToken = bodyInfo.subtitleNameToken;
            body.portraitIcon = bodyInfo.characterPortrait;
            body.bodyColor = bodyInfo.bodyColor;
            body._defaultCrosshairPrefab = bodyInfo.crosshair;
            body.preferredPodPrefab = bodyInfo.podPrefab;
            body.baseMaxHealth = bodyInfo.maxHealth;
            body.baseRegen = bodyInfo.healthRegen;
            body.baseArmor = bodyInfo.armor;
            body.baseJumpCount = bodyInfo.jumpCount;

            // The stock model goes; hers takes its place under ModelBase.
            ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
            Transform modelBase = modelLocator.modelBaseTransform;
            // The stock model is destroyed immediately, since this is a prefab being built, not an
            // object in a running scene.
            Object.DestroyImmediate(modelLocator.modelTransform.gameObject);
            // Parented without keeping world values, then zeroed, so the model sits exactly on
            // ModelBase.
            model.transform.SetParent(modelBase, false);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            // The locator now points at her model, which later reads of modelTransform rely on.
            modelLocator.modelTransform = model.transform;

            // Runs after the swap so the hurt box goes on her model, not the destroyed one.
            SetupHurtBoxes(model, body.GetComponent<HealthComponent>());
            return bodyPrefab;
        }

        // The model's main hurt box: what attacks on her body hit.
        private static void SetupHurtBoxes(GameObject model, HealthComponent healthComponent)
        {
            HurtBoxGroup hurtBoxGroup = model.AddComponent<HurtBoxGroup>();
            GameObject hurtBoxObject = new GameObject("MainHurtbox");
            hurtBoxObject.transform.SetParent(model.transform, false);
            // Centred 0.9 up with height 1.8, so the capsule spans from the model's origin to 1.8
            // above it.
            hurtBoxObject.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            hurtBoxObject.layer = LayerIndex.entityPrecise.intVal;
            CapsuleCollider collider = hurtBoxObject.AddComponent<CapsuleCollider>();
            collider.radius = 0.4f;
            collider.height = 1.8f;
            HurtBox hurtBox = hurtBoxObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = healthComponent;
            hurtBox.hurtBoxGroup = hurtBoxGroup;
            // The only hurt box is the bullseye and the main one, matching bullseyeCount 1.
            hurtBox.isBullseye = true;
            hurtBoxGroup.hurtBoxes = new HurtBox[] { hurtBox };
            hurtBoxGroup.mainHurtBox = hurtBox;
            hurtBoxGroup.bullseyeCount = 1;
        }

        // A CharacterModel whose renderer infos are the named children, found through the model's
        // ChildLocator.
        public static CharacterModel SetupCharacterModel(GameObject model, Characters.CustomRendererInfo[] customInfos, CharacterBody body)
        {
            CharacterModel characterModel = model.GetComponent<CharacterModel>() ?? model.AddComponent<CharacterModel>();
            // The display prefab passes null here; only the body's model is tied to a body.
            characterModel.body = body;
            ChildLocator childLocator = model.GetComponent<ChildLocator>();
            var rendererInfos = new List<CharacterModel.RendererInfo>();
            foreach (Characters.CustomRendererInfo info in customInfos)
            {
                // A missing ChildLocator, child or Renderer logs a warning and skips the entry, so
                // the array can be shorter than customInfos.
                Transform child = childLocator ? childLocator.FindChild(info.childName) : null;
                Renderer renderer = child ? child.GetComponent<Renderer>() : null;
                if (!renderer)
                {
                    Log.Warning("No renderer found for " + info.childName + " in " + model.name);
                    continue;
                }
                rendererInfos.Add(new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = renderer.sharedMaterial,
                });
            }
            characterModel.baseRendererInfos = rendererInfos.ToArray();
            return characterModel;
        }

        // The model shown on the character select screen.
        public static GameObject CreateDisplayPrefab(GameObject displayModel, string prefabName, Characters.CustomRendererInfo[] customInfos)
        {
            // Returns null instead of throwing; the survivor entry then gets a null display
            // prefab.
            if (!displayModel)
            {
                Log.Error("Display model " + prefabName + " is missing from the asset bundle.");
                return null;
            }
            GameObject displayPrefab = PrefabAPI.InstantiateClone(displayModel, prefabName, false);
            SetupCharacterModel(displayPrefab, customInfos, null);
            return displayPrefab;
        }

        // Removes the cloned body's state machines and every reference to them.
        public static void ClearEntityStateMachines(GameObject bodyPrefab)
        {
            // Without this the Commando clone's own machines stay beside the ones added later.
            foreach (EntityStateMachine machine in bodyPrefab.GetComponents<EntityStateMachine>())
                Object.DestroyImmediate(machine);

            NetworkStateMachine networkMachine = bodyPrefab.GetComponent<NetworkStateMachine>();
            if (networkMachine)
                networkMachine.stateMachines = new EntityStateMachine[0];

            CharacterDeathBehavior deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (deathBehavior)
            {
                deathBehavior.deathStateMachine = null;
                deathBehavior.idleStateMachine = new EntityStateMachine[0];
            }

            SetStateOnHurt setStateOnHurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (setStateOnHurt)
            {
                setStateOnHurt.targetStateMachine = null;
                setStateOnHurt.idleStateMachine = new EntityStateMachine[0];
            }
        }

        // The Body machine: it starts in initialStateType, returns to mainStateType, and is the one
        // the death state and the hurt stun run on.
        public static void AddMainEntityStateMachine(GameObject bodyPrefab, string machineName, Type mainStateType, Type initalStateType)
        {
            // Added with both list flags false: this machine is the target of death and hurt, not
            // one of the machines set idle.
            EntityStateMachine machine = AddEntityStateMachine(bodyPrefab, machineName, mainStateType, initalStateType, false, false);
            CharacterDeathBehavior deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (deathBehavior)
                deathBehavior.deathStateMachine = machine;
            SetStateOnHurt setStateOnHurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (setStateOnHurt)
                setStateOnHurt.targetStateMachine = machine;
        }

        // A machine that idles until a skill sets its state. A machine added to the death list is
        // set idle when the body dies, one added to the hurt list when the body is stunned.
        public static EntityStateMachine AddEntityStateMachine(GameObject prefab, string machineName, Type mainStateType = null, Type initalStateType = null, bool addToHurt = true, bool addToDeath = true)
        {
            // A machine already on the prefab with this name is reused and its types overwritten.
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(prefab, machineName);
            if (!machine)
                machine = prefab.AddComponent<EntityStateMachine>();
            machine.customName = machineName;
            // A null type falls back to Idle for both the main and the initial state.
            machine.mainStateType = new SerializableEntityStateType(mainStateType ?? typeof(Idle));
            machine.initialStateType = new SerializableEntityStateType(initalStateType ?? typeof(Idle));

            NetworkStateMachine networkMachine = prefab.GetComponent<NetworkStateMachine>();
            if (networkMachine)
                networkMachine.stateMachines = Append(networkMachine.stateMachines, machine);

            CharacterDeathBehavior deathBehavior = prefab.GetComponent<CharacterDeathBehavior>();
            if (deathBehavior && addToDeath)
                deathBehavior.idleStateMachine = Append(deathBehavior.idleStateMachine, machine);

            SetStateOnHurt setStateOnHurt = prefab.GetComponent<SetStateOnHurt>();
            if (setStateOnHurt && addToHurt)
                setStateOnHurt.idleStateMachine = Append(setStateOnHurt.idleStateMachine, machine);

            return machine;
        }

        private static EntityStateMachine[] Append(EntityStateMachine[] machines, EntityStateMachine machine)
        {
            // A null array counts as empty; appending B to [A] gives [A, B].
            var list = new List<EntityStateMachine>(machines ?? new EntityStateMachine[0]) { machine };
            return list.ToArray();
        }
    }
}
