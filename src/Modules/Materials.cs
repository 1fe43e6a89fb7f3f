using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace LucanaMod.Modules
{
    public static class Materials
    {
        // The bundle's materials use Unity's default shader, which the game does not light; the
        // game's own standard shader takes its place, keeping the colour and main texture.
        public static Material ConvertDefaultShaderToHopoo(Material material)
        {
            Shader hopooStandard = LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard");
            if (!material || !hopooStandard)
                return material;
            Material converted = new Material(material);
            converted.shader = hopooStandard;
            converted.color = material.color;
            converted.mainTexture = material.mainTexture;
            return converted;
        }

        // The scarf ("Coft") is a single sheet of cloth, so its back face must draw too.
        public static void InstallScarfFix(GameObject model)
        {
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer.name.StartsWith("Coft"))
                    continue;
                foreach (Material material in renderer.sharedMaterials)
                    if (material)
                        material.SetFloat("_Cull", (float)CullMode.Off);
            }
        }
    }
}
