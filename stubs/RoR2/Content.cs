// Stand-in for the game's content loading (RoR2.ContentManagement) and catalogs: the host's load runs every provider and fills the catalogs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<T> : List<T>
    {
    }

    public class ContentPack
    {
        public string identifier;
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<UnlockableDef> unlockableDefs = new NamedAssetCollection<UnlockableDef>();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            foreach (var field in typeof(ContentPack).GetFields())
                if (field.GetValue(src) is IList from && field.GetValue(dest) is IList to)
                    foreach (object item in from)
                        to.Add(item);
        }
    }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class LoadStaticContentAsyncArgs
    {
        /// <summary>
        /// Progress goes nowhere in this stub, while the game's loader collects it for its loading
        /// screen.
        /// </summary>
        public void ReportProgress(float progress)
        {
        }
    }

    public class GetContentPackAsyncArgs : LoadStaticContentAsyncArgs
    {
        public ContentPack output = new ContentPack();
    }

    public class FinalizeAsyncArgs : LoadStaticContentAsyncArgs
    {
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);

        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        static ContentManager()
        {
            EngineLoop.onReset += () =>
            {
                collectContentPackProviders = null;
                Fill(new List<ContentPack>());
                ProjectileCatalog.catalogAvailability = new ResourceAvailability();
            };
        }

        // The host's part of the game's start: runs every provider to the end, fills the catalogs,
        // raises RoR2Application.onLoad and installs the achievements.
        public static void Load()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            var packs = new List<ContentPack>();
            foreach (IContentPackProvider provider in providers)
                Run(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            foreach (IContentPackProvider provider in providers)
            {
                var args = new GetContentPackAsyncArgs();
                Run(provider.GenerateContentPackAsync(args));
                packs.Add(args.output);
            }
            foreach (IContentPackProvider provider in providers)
                Run(provider.FinalizeAsync(new FinalizeAsyncArgs()));
            Fill(packs);
            ProjectileCatalog.catalogAvailability.MakeAvailable();
            RoR2Application.Loaded();
            AchievementManager.Install();
        }

        private static void Fill(List<ContentPack> packs)
        {
            BodyCatalog.Set(packs.SelectMany(p => p.bodyPrefabs));
            MasterCatalog.prefabs = packs.SelectMany(p => p.masterPrefabs).ToList();
            SurvivorCatalog.survivorDefs = packs.SelectMany(p => p.survivorDefs).ToList();
            UnlockableCatalog.defs = packs.SelectMany(p => p.unlockableDefs).ToList();
            SkillCatalog.skillDefs = packs.SelectMany(p => p.skillDefs).ToList();
            BuffCatalog.SetBuffDefs(packs.SelectMany(p => p.buffDefs).ToArray());
            EffectCatalog.effectDefs = packs.SelectMany(p => p.effectDefs).ToList();
            ProjectileCatalog.prefabs = packs.SelectMany(p => p.projectilePrefabs).ToList();
        }

        /// <summary>
        /// Runs a coroutine to its end within this one call and steps into any IEnumerator it
        /// yields. Every other yielded value, such as a wait, is skipped. The game's loader instead
        /// spreads this work over frames.
        /// </summary>
        private static void Run(IEnumerator routine)
        {
            while (routine.MoveNext())
                if (routine.Current is IEnumerator inner)
                    Run(inner);
        }
    }
}

namespace RoR2
{
    public enum EffectIndex { }

    public class ResourceAvailability
    {
        private bool available;
        private Action onAvailable;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
                callback();
            else
                onAvailable += callback;
        }

        internal void MakeAvailable()
        {
            available = true;
            Action callbacks = onAvailable;
            onAvailable = null;
            callbacks?.Invoke();
        }
    }

    public static class RoR2Application
    {
        public static event Action onLoad;

        static RoR2Application()
        {
            EngineLoop.onReset += () => onLoad = null;
        }

        internal static void Loaded() => onLoad?.Invoke();
    }

    public static class BodyCatalog
    {
        private static List<GameObject> prefabs = new List<GameObject>();

        // Numbers each body prefab, as the game does when it loads them.
        internal static void Set(IEnumerable<GameObject> bodyPrefabs)
        {
            prefabs = bodyPrefabs.ToList();
            for (int i = 0; i < prefabs.Count; i++)
                prefabs[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
        }

        public static BodyIndex FindBodyIndex(string bodyName)
            => (BodyIndex)prefabs.FindIndex(p => p.name == bodyName);

        public static GameObject FindBodyPrefab(string bodyName) => prefabs.Find(p => p.name == bodyName);
    }

    public static class MasterCatalog
    {
        internal static List<GameObject> prefabs = new List<GameObject>();

        public static GameObject FindMasterPrefab(string name) => prefabs.Find(p => p.name == name);
    }

    public static class SurvivorCatalog
    {
        internal static List<SurvivorDef> survivorDefs = new List<SurvivorDef>();

        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivorDefs;
    }

    public static class UnlockableCatalog
    {
        internal static List<UnlockableDef> defs = new List<UnlockableDef>();

        public static UnlockableDef GetUnlockableDef(string name) => defs.Find(d => d.cachedName == name);
    }

    public static class SkillCatalog
    {
        internal static List<SkillDef> skillDefs = new List<SkillDef>();

        public static IEnumerable<SkillDef> allSkillDefs => skillDefs;
    }

    public static class EffectCatalog
    {
        internal static List<EffectDef> effectDefs = new List<EffectDef>();

        public static EffectIndex FindEffectIndexFromPrefab(GameObject prefab)
            => (EffectIndex)effectDefs.FindIndex(d => d.prefab == prefab);
    }

    public static class ProjectileCatalog
    {
        internal static List<GameObject> prefabs = new List<GameObject>();
        public static ResourceAvailability catalogAvailability = new ResourceAvailability();

        public static int GetProjectileIndex(GameObject prefab) => prefabs.IndexOf(prefab);
    }
}
