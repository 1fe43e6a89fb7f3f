/*
 * Loads the mod's asset bundle from the assembly's folder and stock crosshair prefabs from the
 * game's legacy resources. Both log on failure and still return the failed result, so callers have
 * to check it.
 */
using System.IO;
using RoR2;
using UnityEngine;

namespace LucanaMod.Modules
{
    public static class Asset
    {
        // The bundle ships beside the plug-in's assembly.
        public static AssetBundle LoadAssetBundle(string bundleName)
        {
            // The bundle name is joined to the folder holding this assembly, not to the working
            // directory.
            string path = Path.Combine(Path.GetDirectoryName(typeof(Asset).Assembly.Location), bundleName);
            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (!bundle)
                Log.Error("Asset bundle " + bundleName + " was not found at " + path);
            return bundle;
        }

        // One of the game's stock crosshairs, by name.
        public static GameObject LoadCrosshair(string crosshairName)
        {
            // "Standard" would load "Prefabs/Crosshair/StandardCrosshair".
            GameObject crosshair = LegacyResourcesAPI.Load<GameObject>("Prefabs/Crosshair/" + crosshairName + "Crosshair");
            if (!crosshair)
                Log.Warning("Crosshair " + crosshairName + " was not found.");
            return crosshair;
        }
    }
}
