/*
 * Draws an aim marker as a root object that holds two world-space LineRenderers and a dot quad,
 * and redraws them from the stored endpoints. Create makes the root, records the owner and calls
 * Build. Callers then pass endpoints through Set, which redraws at once, while LateUpdate keeps
 * redrawing them so the ring follows camera motion. Dismiss, or the loss of the owner, destroys
 * the whole root. Apply rebuilds the ring from the main camera's right and up axes so that it
 * faces the viewer.
 */
using UnityEngine;

namespace LucanaMod.Survivors.Lucana.Components
{
    // A two-point line from the hand to the aimed point, with a ring and a
    // dot at the point that face the camera. Removes itself once its owner
    // is gone.
    public class LucanaParadoxAimLine : MonoBehaviour
    {
        const int RingSegments = 28;
        const float RingRadius = 0.3f;
        const float LineWidth = 0.03f;
        const float RingWidth = 0.025f;

        GameObject owner;
        LineRenderer line;
        LineRenderer ring;
        Transform dot;
        Vector3 from;
        Vector3 to;

        public static LucanaParadoxAimLine Create(GameObject owner)
        {
            GameObject root = new GameObject("LucanaParadoxAimLine");
            // NameToLayer returns -1 for an unknown layer, so the layer is assigned only when it
            // exists; Line repeats the same check for each child.
            int layer = LayerMask.NameToLayer("Ignore Raycast");
            if (layer >= 0) root.layer = layer;
            LucanaParadoxAimLine instance = root.AddComponent<LucanaParadoxAimLine>();
            instance.owner = owner;
            instance.Build(layer);
            return instance;
        }

        void Build(int layer)
        {
            Material material = LucanaParadoxMaterials.AimLine();
            line = Line("Line", 2, false, material, layer);
            line.widthMultiplier = LineWidth;
            // Tapers from 0.6 at the hand to full width at the aimed point, giving 0.018 to 0.03
            // units.
            line.widthCurve = AnimationCurve.Linear(0f, 0.6f, 1f, 1f);
            line.startColor = new Color(1f, 1f, 1f, 0.3f);
            line.endColor = new Color(1f, 1f, 1f, 0.85f);
            // A looped line with 28 points closes the circle without repeating the first point.
            ring = Line("Ring", RingSegments, true, material, layer);
            ring.widthMultiplier = RingWidth;
            ring.startColor = new Color(1f, 1f, 1f, 0.9f);
            ring.endColor = new Color(1f, 1f, 1f, 0.9f);
            dot = LucanaParadoxBlackHole.Quad(transform, "Dot", 0.1f, LucanaParadoxMaterials.AimDot(), layer);
        }

        LineRenderer Line(string name, int points, bool loop, Material material, int layer)
        {
            GameObject root = new GameObject(name);
            if (layer >= 0) root.layer = layer;
            root.transform.SetParent(transform, false);
            LineRenderer renderer = root.AddComponent<LineRenderer>();
            // World space, because Apply writes world positions directly and the root itself is
            // never moved.
            renderer.useWorldSpace = true;
            renderer.positionCount = points;
            renderer.loop = loop;
            renderer.numCapVertices = 2;
            renderer.alignment = LineAlignment.View;
            renderer.textureMode = LineTextureMode.Stretch;
            LucanaParadoxBlackHole.Finish(renderer, material);
            return renderer;
        }

        // Sets the line's ends: from the hand to the aimed point.
        public void Set(Vector3 hand, Vector3 point)
        {
            from = hand;
            to = point;
            Apply();
        }

        public void Dismiss()
        {
            Destroy(gameObject);
        }

        void LateUpdate()
        {
            // Once the owner object is destroyed it compares as null, and the marker destroys
            // itself.
            if (!owner)
            {
                Destroy(gameObject);
                return;
            }
            Apply();
        }

        void Apply()
        {
            // Guards calls made before Build has created the line.
            if (!line) return;
            line.SetPosition(0, from);
            line.SetPosition(1, to);
            Camera camera = Camera.main;
            Vector3 right = camera ? camera.transform.right : Vector3.right;
            Vector3 up = camera ? camera.transform.up : Vector3.up;
            // With no camera, the distance defaults to 10, giving a scale of 0.3 × 0.833 = 0.25.
            float distance = camera ? Vector3.Distance(camera.transform.position, to) : 10f;
            // Grows with camera distance, within limits.
            float scale = RingRadius * Mathf.Clamp(distance / 12f, 0.8f, 1.6f);
            for (int i = 0; i < RingSegments; i++)
            {
                // Steps of 2π/28 around the ring; each point is offset from the aimed point along
                // the camera's right and up axes.
                float angle = (float)i / RingSegments * Mathf.PI * 2f;
                ring.SetPosition(i, to + (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * scale);
            }
            if (dot)
            {
                dot.position = to;
                if (camera) dot.rotation = camera.transform.rotation;
                // The dot is drawn at 40% of the ring's scale, so at a scale of 0.3 it becomes
                // 0.12.
                dot.localScale = Vector3.one * scale * 0.4f;
            }
        }
    }
}
