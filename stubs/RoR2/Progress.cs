// Stand-in for the game's survivor, unlock, skin, language, run and achievement types: plain holders, a run's end and a registry of achievements.
using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2.Achievements;
using UnityEngine;

namespace RoR2
{
    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public Color primaryColor;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public float desiredSortPosition;
        public UnlockableDef unlockableDef;
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
        public Sprite achievementIcon;
    }

    // Applies to a model: objects found at the same path under it as under rootObject.
    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];

        [Serializable]
        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        public void Apply(GameObject modelObject)
        {
            foreach (GameObjectActivation activation in gameObjectActivations)
            {
                Transform target = Find(modelObject, activation.gameObject ? activation.gameObject.transform : null);
                if (target)
                    target.gameObject.SetActive(activation.shouldActivate);
            }
            CharacterModel model = modelObject.GetComponent<CharacterModel>();
            if (!model || rendererInfos.Length == 0)
                return;
            var infos = new List<CharacterModel.RendererInfo>();
            foreach (CharacterModel.RendererInfo info in rendererInfos)
            {
                Transform target = Find(modelObject, info.renderer ? info.renderer.transform : null);
                CharacterModel.RendererInfo copy = info;
                copy.renderer = target ? target.GetComponent<Renderer>() : null;
                if (copy.renderer)
                    infos.Add(copy);
            }
            model.baseRendererInfos = infos.ToArray();
        }

        // The path from rootObject to the object, looked up under the model; by name if the path is missing.
        private Transform Find(GameObject modelObject, Transform source)
        {
            if (!source)
                return null;
            string path = null;
            for (Transform t = source; t; t = t.parent)
            {
                if (rootObject && t == rootObject.transform)
                {
                    Transform found = path == null ? modelObject.transform : modelObject.transform.Find(path);
                    if (found)
                        return found;
                    break;
                }
                path = path == null ? t.name : t.name + "/" + path;
            }
            foreach (Transform t in modelObject.GetComponentsInChildren<Transform>(true))
                if (t.name == source.name)
                    return t;
            return null;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex = -1;

        public void ApplySkin(int skinIndex)
        {
            if (skinIndex < 0 || skinIndex >= skins.Length)
                return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }
    }

    // The token table; an unknown token reads as itself.
    public static class Language
    {
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        static Language()
        {
            EngineLoop.onReset += strings.Clear;
        }

        public static void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;

        public static string GetString(string token) => token != null && strings.TryGetValue(token, out string value) ? value : token;
    }

    public class DifficultyDef
    {
        public float scalingValue;
    }

    public class GameEndingDef : ScriptableObject
    {
        public string cachedName;
        public bool isWin;
    }

    public class RunReport
    {
        public GameEndingDef gameEnding;
    }

    // A run at a difficulty; the host ends it with BeginGameOver.
    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run, RunReport> onClientGameOverGlobal;
        public DifficultyDef selectedDifficulty;
        private bool isGameOver;

        static Run()
        {
            EngineLoop.onReset += () => onClientGameOverGlobal = null;
        }

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this)
                instance = null;
        }

        public void BeginGameOver(GameEndingDef gameEndingDef)
        {
            if (isGameOver)
                return;
            isGameOver = true;
            onClientGameOverGlobal?.Invoke(this, new RunReport { gameEnding = gameEndingDef });
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAchievementAttribute : Attribute
    {
        public readonly string identifier;
        public readonly string unlockableRewardIdentifier;

        // Prerequisites, coin rewards and server trackers are not modelled.
        public RegisterAchievementAttribute(string identifier, string unlockableRewardIdentifier, string prerequisiteAchievementIdentifier, uint lunarCoinReward, Type serverTrackerType = null)
        {
            this.identifier = identifier;
            this.unlockableRewardIdentifier = unlockableRewardIdentifier;
        }
    }

    public class AchievementDef
    {
        public string identifier;
        public string unlockableRewardIdentifier;
        public string nameToken;
    }

    // Finds the [RegisterAchievement] classes of the loaded assemblies, installs one of each, and
    // tells each whether the local player's body (the player-controlled body last started) is its body.
    public static class AchievementManager
    {
        private static readonly List<BaseAchievement> installed = new List<BaseAchievement>();
        /// <summary>
        /// Granted achievements and their unlockables are held in process-wide sets that
        /// EngineLoop's reset empties. The game instead saves them per user profile.
        /// </summary>
        public static readonly HashSet<string> grantedAchievements = new HashSet<string>();
        public static readonly HashSet<string> unlockedUnlockables = new HashSet<string>();

        static AchievementManager()
        {
            EngineLoop.onReset += () =>
            {
                installed.Clear();
                grantedAchievements.Clear();
                unlockedUnlockables.Clear();
            };
        }

        internal static void Install()
        {
            foreach (BaseAchievement achievement in installed)
                achievement.OnUninstall();
            installed.Clear();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types;
                }
                foreach (Type type in types)
                {
                    var attribute = type?.GetCustomAttribute<RegisterAchievementAttribute>();
                    if (attribute == null || type.IsAbstract || !typeof(BaseAchievement).IsAssignableFrom(type))
                        continue;
                    var achievement = (BaseAchievement)Activator.CreateInstance(type);
                    string token = "ACHIEVEMENT_" + attribute.identifier.ToUpperInvariant();
                    achievement.achievementDef = new AchievementDef
                    {
                        identifier = attribute.identifier,
                        unlockableRewardIdentifier = attribute.unlockableRewardIdentifier,
                        nameToken = token + "_NAME"
                    };
                    installed.Add(achievement);
                    achievement.OnInstall();
                }
            }
            On.RoR2.CharacterBody.Start += (orig, self) =>
            {
                orig(self);
                if (self.isPlayerControlled)
                    foreach (BaseAchievement achievement in installed.ToArray())
                        achievement.SetLocalBody(self);
            };
        }

        internal static void Grant(AchievementDef def)
        {
            if (!grantedAchievements.Add(def.identifier))
                return;
            if (!string.IsNullOrEmpty(def.unlockableRewardIdentifier))
                unlockedUnlockables.Add(def.unlockableRewardIdentifier);
            Debug.Log("Achievement granted: " + def.identifier + " \"" + Language.GetString(def.nameToken)
                + "\" unlockable=" + def.unlockableRewardIdentifier);
        }
    }
}

namespace RoR2.Achievements
{
    public abstract class BaseAchievement
    {
        public AchievementDef achievementDef;
        public BodyIndex requiredBodyIndex = BodyIndex.None;
        public bool meetsBodyRequirement;

        public virtual BodyIndex LookUpRequiredBodyIndex() => BodyIndex.None;

        public virtual void OnInstall()
        {
            requiredBodyIndex = LookUpRequiredBodyIndex();
        }

        public virtual void OnUninstall()
        {
            if (meetsBodyRequirement)
                SetLocalBody(null);
        }

        public virtual void OnBodyRequirementMet()
        {
        }

        public virtual void OnBodyRequirementBroken()
        {
        }

        public void Grant() => AchievementManager.Grant(achievementDef);

        internal void SetLocalBody(CharacterBody body)
        {
            bool meets = body && requiredBodyIndex != BodyIndex.None && body.bodyIndex == requiredBodyIndex;
            if (meets == meetsBodyRequirement)
                return;
            meetsBodyRequirement = meets;
            if (meets)
                OnBodyRequirementMet();
            else
                OnBodyRequirementBroken();
        }
    }
}
