/*
 * Holds the steps every survivor shares. Initialize stores the instance, loads the bundle, then
 * builds the model, body, CharacterModel and display prefab, and queues the body and survivor
 * entry in Content. The four abstract Initialize methods are left to the subclass and are not
 * called from here.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace LucanaMod.Modules.Characters
{
    // What a survivor registers: its body, display model and survivor entry, built from the names
    // and assets the subclass supplies. The subclass adds its own machines, skills, skins and master.
    public abstract class SurvivorBase<T> where T : SurvivorBase<T>
    {
        /// <summary>
        /// Null until Initialize runs; set to the subclass object by the cast.
        /// </summary>
        public static T instance { get; private set; }

        public abstract string assetBundleName { get; }
        public abstract string bodyName { get; }
        public abstract string masterName { get; }
        public abstract string modelPrefabName { get; }
        public abstract string displayPrefabName { get; }
        public abstract string survivorTokenPrefix { get; }

        /// <summary>
        /// Read once per InitializeCharacter, so the body and survivor entry use the same values.
        /// </summary>
        public abstract BodyInfo bodyInfo { get; }
        public abstract CustomRendererInfo[] customRendererInfos { get; }
        public abstract UnlockableDef characterUnlockableDef { get; }

        public abstract AssetBundle assetBundle { get; protected set; }
        public abstract GameObject bodyPrefab { get; protected set; }
        public abstract CharacterBody prefabCharacterBody { get; protected set; }
        public abstract GameObject characterModelObject { get; protected set; }
        public abstract CharacterModel prefabCharacterModel { get; protected set; }
        public abstract GameObject displayPrefab { get; protected set; }

        /// <summary>
        /// The bundle must load before InitializeCharacter, which reads both prefabs from it.
        /// </summary>
        public virtual void Initialize()
        {
            instance = (T)this;
            assetBundle = Asset.LoadAssetBundle(assetBundleName);
            InitializeCharacter();
        }

        public virtual void InitializeCharacter()
        {
            BodyInfo info = bodyInfo;
            // The same renderer infos serve both the body's model and the display prefab.
            CustomRendererInfo[] rendererInfos = customRendererInfos;

            // The third argument to InstantiateClone is false, so the model clone is not
            // registered for networking.
            characterModelObject = PrefabAPI.InstantiateClone(assetBundle.LoadAsset<GameObject>(modelPrefabName), modelPrefabName, false);
            // The model is parented into the body here; the CharacterModel is set up after, once
            // the body component exists.
            bodyPrefab = Prefabs.CreateBodyPrefab(bodyName, characterModelObject, info);
            prefabCharacterBody = bodyPrefab.GetComponent<CharacterBody>();
            prefabCharacterModel = Prefabs.SetupCharacterModel(characterModelObject, rendererInfos, prefabCharacterBody);
            Content.AddCharacterBodyPrefab(bodyPrefab);

            // The display prefab is named from bodyName plus "Display" and is null if the bundle
            // lacks it.
            displayPrefab = Prefabs.CreateDisplayPrefab(assetBundle.LoadAsset<GameObject>(displayPrefabName), bodyName + "Display", rendererInfos);

            // Color and sort position come from the same BodyInfo the body used.
            Content.CreateSurvivor(bodyPrefab, displayPrefab, info.bodyColor, survivorTokenPrefix, characterUnlockableDef, info.sortPosition);
        }

        public abstract void InitializeEntityStateMachines();
        public abstract void InitializeSkills();
        public abstract void InitializeSkins();
        public abstract void InitializeCharacterMaster();
    }

    /// <summary>
    /// Defaults are 100 health, 1 regen, 0 armor, one jump, sort position 100 and white;
    /// CreateBodyPrefab copies them onto the body.
    /// </summary>
    public class BodyInfo
    {
        public string bodyName;
        public string bodyNameToken;
        public string subtitleNameToken;

        public Texture characterPortrait;
        public Color bodyColor = Color.white;
        public int sortPosition = 100;

        public GameObject crosshair;
        public GameObject podPrefab;

        public float maxHealth = 100f;
        public float healthRegen = 1f;
        public float armor;

        public int jumpCount = 1;
    }

    // A renderer of the model, named as its ChildLocator names it.
    public class CustomRendererInfo
    {
        /// <summary>
        /// Looked up through the model's ChildLocator; a name without a renderer is skipped with a
        /// warning.
        /// </summary>
        public string childName;
    }
}
