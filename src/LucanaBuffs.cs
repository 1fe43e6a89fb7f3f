/*
 * Creates the survivor's two custom buffs and ties the brand buff to a damage-over-time
 * definition. The results go into static fields for other code to read. These fields stay null or
 * default until Init runs.
 */
using KinematicCharacterController;
using LucanaMod.Modules;
using R2API;
using RoR2;
using UnityEngine;

namespace LucanaMod.Survivors.Lucana
{
    public static class LucanaBuffs
    {
        // Brand shared by Plume Knives and Chakram Manifesting.
        public static readonly Color brandColor = new Color(0.12f, 0.22f, 0.85f);
        public static BuffDef brandBuff;
        public static DotController.DotIndex brandDotIndex;

        public static BuffDef eclipseBuff;

        public static void Init(AssetBundle assetBundle)
        {
            eclipseBuff = Content.CreateAndAddBuff("LucanaEclipse",
                null,
                new Color(0.48f, 0.08f, 0.78f),
                false,
                false);
            // The eclipse buff is created without an icon and then hidden, so it works as an
            // internal state flag rather than an on-screen buff.
            eclipseBuff.isHidden = true;

            brandBuff = Content.CreateAndAddBuff("LucanaBrand",
                LoadVanillaBuffIcon("BuffDefs/Bleeding"),
                brandColor,
                false,
                true);

            // Registers the brand as a DoT that ticks every brandTickInterval at a 0.25 damage
            // coefficient, with Fragile-colored numbers. The returned index is what identifies
            // brand stacks on a DotController.
            brandDotIndex = DotAPI.RegisterDotDef(LucanaStaticValues.brandTickInterval, 0.25f, DamageColorIndex.Fragile, brandBuff);
        }

        private static Sprite LoadVanillaBuffIcon(string path)
        {
            BuffDef source = LegacyResourcesAPI.Load<BuffDef>(path);
            // If the vanilla buff cannot be found, this only logs a warning, and the brand is
            // created with a null icon.
            if (!source)
            {
                Log.Warning($"could not load vanilla buff {path} for its icon");
                return null;
            }

            return source.iconSprite;
        }
    }
}
