/*
 * Builds a pulsing two-shell smoke effect around a sphere and animates it every frame. Attach
 * creates a child object carrying this component and two sphere layers scaled from coreScale, each
 * starting at a random rotation. Update then spins the layers on fixed tilted axes, scales the
 * whole object by a sine pulse, and writes each renderer's tint and UV offset through one shared
 * MaterialPropertyBlock, so the materials themselves are not edited.
 */
using System;
using RoR2;
using LucanaMod.Survivors.Lucana;
using UnityEngine;
using UnityEngine.Networking;

namespace LucanaMod.Survivors.Lucana.Components
{
    /// <summary>Two counter-rotating scrolling smoke layers around the chaos core.</summary>
    public class LucanaChaosOrb : MonoBehaviour
    {
        static readonly Vector3 AxisA = new Vector3( 0.30f, 1.00f,  0.20f).normalized;
        static readonly Vector3 AxisB = new Vector3(-0.45f, -1.00f, 0.35f).normalized;
        const float PulseSpeed = 4.2f;
        const float PulseScale = 0.05f;

        Transform layerA, layerB;
        Renderer rendererA, rendererB;
        MaterialPropertyBlock block;
        float phase, age;

        public static void Attach(Transform parent, float coreScale, int layer)
        {
            var go = new GameObject("ChaosNebula");
            // A negative layer leaves the new object on its default layer.
            if (layer >= 0) go.layer = layer;
            go.transform.SetParent(parent, false);
            var nebula = go.AddComponent<LucanaChaosOrb>();
            nebula.layerA = Layer(go.transform, "NebulaA", coreScale * 1.22f, LucanaParadoxMaterials.ChaosNebulaA(), layer);
            nebula.layerB = Layer(go.transform, "NebulaB", coreScale * 1.42f, LucanaParadoxMaterials.ChaosNebulaB(), layer);
            nebula.rendererA = nebula.layerA ? nebula.layerA.GetComponent<Renderer>() : null;
            nebula.rendererB = nebula.layerB ? nebula.layerB.GetComponent<Renderer>() : null;
            // A random phase keeps separate orbs from pulsing in step.
            nebula.phase = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        }

        static Transform Layer(Transform parent, string name, float scale, Material material, int layer)
        {
            // Returns null when the material is missing; otherwise it relies on Sphere creating a
            // child with exactly this name, so Find can return it.
            if (!material) return null;
            LucanaParadoxBlackHole.Sphere(parent, name, scale, material, layer);
            var t = parent.Find(name);
            if (t) t.localRotation = UnityEngine.Random.rotation;
            return t;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            if (layerA) layerA.Rotate(AxisA, 38f * dt, Space.Self);
            if (layerB) layerB.Rotate(AxisB, 61f * dt, Space.Self);

            float pulse = Mathf.Sin(age * PulseSpeed + phase);
            // With PulseScale 0.05, the scale swings between 0.95 and 1.05.
            transform.localScale = Vector3.one * (1f + PulseScale * pulse);

            if (block == null) block = new MaterialPropertyBlock();
            // glow runs from 0.76 at pulse -1 to 1.0 at pulse 1, and it only scales the tint's
            // alpha.
            float glow = 0.88f + 0.12f * pulse;
            Shade(rendererA, LucanaParadoxMaterials.ChaosNebulaTintA, glow, age * 0.035f, age * 0.020f);
            Shade(rendererB, LucanaParadoxMaterials.ChaosNebulaTintB, glow, -age * 0.050f, age * 0.030f);
        }

        void Shade(Renderer renderer, Color tint, float glow, float u, float v)
        {
            if (!renderer) return;
            // The shared block is refilled from this renderer first, so the other layer's values
            // do not carry over.
            renderer.GetPropertyBlock(block);
            Color color = tint;
            color.a *= glow;
            block.SetColor("_TintColor", color);
            block.SetColor("_Color", color);
            // slow UV scroll so the smoke look alive
            var main = renderer.sharedMaterial ? renderer.sharedMaterial.mainTextureScale : Vector2.one;
            // Keeps the material's tiling and wraps the offsets into 0..1; layer B's negative u
            // scrolls opposite to A.
            block.SetVector("_MainTex_ST", new Vector4(main.x, main.y, Mathf.Repeat(u, 1f), Mathf.Repeat(v, 1f)));
            renderer.SetPropertyBlock(block);
        }
    }
}
