// Stand-in for R2API's PrefabAPI and DotAPI: prefabs are game objects kept out of the world (no
// lifecycle until instantiated); dot defs go to the stand-in DotController.
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class PrefabAPI
    {
        // Prefabs are kept under one inactive holder, out of the scene.
        static GameObject holder;

        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true) => Hold(GameObject.ClonePrefab(g, nameToSet));

        public static GameObject CreateEmptyPrefab(string name, bool registerNetwork = true) => Hold(new GameObject(name) { isPrefab = true });

        static GameObject Hold(GameObject prefab)
        {
            if (!holder)
            {
                holder = new GameObject("PrefabAPIHolder") { isPrefab = true };
                holder.SetActive(false);
            }
            prefab.transform.SetParent(holder.transform, false);
            return prefab;
        }

        // The host is the only peer here, so there is nothing to register.
        public static void RegisterNetworkPrefab(GameObject prefab) { }
    }

    public static class DotAPI
    {
        public static DotController.DotIndex RegisterDotDef(float interval, float damageCoefficient, DamageColorIndex colorIndex, BuffDef associatedBuff = null)
            => DotController.RegisterDotDef(new DotController.DotDef { interval = interval, damageCoefficient = damageCoefficient, damageColorIndex = colorIndex, associatedBuff = associatedBuff });
    }
}
