using R2API;
using RoR2;
using RoR2.Orbs;
using UnityEngine;

namespace LucanaMod.Survivors.Lucana.Components {
    // Paradox Throw cast effect. A gate opens in front of the body, and a void ball flies
    // from it in an arc to a point beside the target. A small positive orb appears beside
    // the target on the other side shortly before the ball lands. On landing the ball
    // hides, the gate collapses and a flash fades out at the gate.
    //
    // Quads are turned toward the camera each frame and tinted through a shared
    // property block.
    public class LucanaParadoxCast : MonoBehaviour {
        const float GateSize = 0.5f;
        /// <summary>
        /// Shared by the gate shrink, the glow fade and the flash, so all three end together.
        /// </summary>
        const float CloseSeconds = 0.14f;
        const float GateOffset = 0.5f;
        const int GateSpeckCap = 12;
        const int SmokeCap = 36;
        const int GlowCap = 24;
        const int FeatherCap = 10;
        const int SparkCap = 8;
        const float SwirlRadius = 0.26f;
        const float SwirlDegreesPerSecond = 760f;
        const float MiniFormSeconds = 0.25f;
        /// <summary>
        /// The small orb appears this long before the void ball lands; see UpdateMini.
        /// </summary>
        const float MiniLeadSeconds = 0.3f;

        static readonly Color SpeckColorA = new Color(0.62f, 0.3f, 1f, 0.85f);
        static readonly Color SpeckColorB = new Color(0.4f, 0.12f, 0.7f, 0.6f);
        static readonly Color TrailColor = new Color(0.56f, 0.24f, 0.92f, 0.75f);
        static readonly Color FlashColor = new Color(0.88f, 0.74f, 1f, 0.9f);
        internal static readonly Color OrbRimColor = new Color(0.95f, 0.34f, 0.88f, 0.75f);
        static readonly Color SmokeColorA = new Color(0.06f, 0f, 0.1f, 0.7f);
        static readonly Color SmokeColorB = new Color(0.16f, 0.04f, 0.26f, 0.5f);
        static readonly Color GlowColorA = new Color(1f, 0.3f, 0.75f, 0.55f);
        static readonly Color GlowColorB = new Color(0.36f, 0.1f, 0.62f, 0.4f);
        static readonly Color FeatherColorA = new Color(1f, 0.6f, 0.9f, 0.6f);
        static readonly Color FeatherColorB = new Color(0.5f, 0.2f, 0.84f, 0.45f);
        static readonly Color SparkColorA = new Color(1f, 0.88f, 0.3f, 0.95f);
        static readonly Color SparkColorB = new Color(1f, 0.62f, 0.32f, 0.8f);
        internal static readonly Color PositiveRimColor = new Color(1f, 0.5f, 0.92f, 0.7f);

        Vector3 from;
        Vector3 to;
        Vector3 landing;
        Vector3 waiting;
        Vector3 direction;
        float arcHeight;

        Transform gate; // spawn-centered scale animation
        Transform gateRing; // spinning ring
        Transform gateInner; // counter-spinning inner ring
        Transform orb; // the whole void ball, follows from to target
        Transform orbRim; // camera-facing rim the void ball wears
        Transform orbPhoton; // camera-facing glow carried along
        Transform orbWarp; // camera-facing heat shimmer over the ball
        Renderer orbRimRenderer;
        Renderer orbWarpRenderer;
        Transform swirlA; // void ball's swirling sub-emitters
        Transform swirlB;
        ParticleSystem smoke; // dark smoke trailing the void ball
        ParticleSystem glowWisps; // pink glowing wisps
        ParticleSystem feathers; // sparkling feathers
        ParticleSystem sparks; // gold sparks trailing the void ball
        Transform mini; // the small positive orb
        Transform miniRim;
        Light miniGlow;
        Transform flash; // flash at the gate on landing
        Renderer flashRenderer;
        ParticleSystem specks; // gate sparkles
        TrailRenderer trail;
        Light glow; // gate glow
        Light orbGlow; // glow riding the void ball

        float age;
        float spin;
        float swirl; // degrees of swirl phase
        bool orbOut;
        bool landed;
        float landedAt;

        public static void Spawn(Vector3 gate, Vector3 target) {
            if (!LucanaAssets.paradoxCastPrefab) {
                return;
            }
            // rotation always on: the forward axis is the flight path
            EffectManager.SpawnEffect(LucanaAssets.paradoxCastPrefab, new EffectData {
                origin = gate,
                start = target,
                rotation = Util.QuaternionSafeLookRotation(target - gate),
                scale = 1f,
                // the orb, trail, and gate hold per-cast transform state, so instances
                // are never reused from the pool
                forceUnpooled = true
            }, true);
        }

        // Muzzle, then the right hand, then the chest bone, then the body's core.
        public static Vector3 HandPosition(CharacterBody body, Vector3 fallback) {
            if (!body) {
                return fallback;
            }
            Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
            ChildLocator locator = model ? model.GetComponent<ChildLocator>() : null;
            Transform muzzle = locator ? locator.FindChild("Muzzle") ?? locator.FindChild("HandR") : null;
            if (muzzle) {
                return muzzle.position;
            }
            Transform chest = model ? LucanaHoodSkin.FindVisualBone(model, "Chest") : null;
            return chest ? chest.position : body.corePosition;
        }

        // Just in front of the emitter, toward the target. Half a metre, capped to half
        // the distance so the orb has room to travel.
        public static Vector3 GatePosition(CharacterBody body, Vector3 target) {
            // Without a body the hand is the target itself. The distance is then zero and the gate
            // sits on the target.
            Vector3 hand = HandPosition(body, target);
            Vector3 toward = target - hand;
            float distance = toward.magnitude;
            // Under 1 cm the direction is undefined, so the hand is used as is. Otherwise a target
            // 0.6 m away gives an offset of 0.3 m, and one 4 m away gives 0.5 m.
            return distance < 0.01f
                ? hand
                : hand + (toward / distance) * Mathf.Min(GateOffset, distance * 0.5f);
        }

        // Presentation offset perpendicular to the flight, for the orbs beside the target.
        internal static Vector3 PairSide(Vector3 flight) {
            Vector3 side = Vector3.Cross(Vector3.up, flight);
            // The cross with up vanishes when the flight is near vertical. A unit flight whose
            // horizontal part is under 0.01 falls back to world right.
            return side.sqrMagnitude < 1e-4f ? Vector3.right : side.normalized;
        }

        void Start() {
            EffectComponent effect = GetComponent<EffectComponent>();
            EffectData data = effect ? effect.effectData : null;
            if (data == null) {
                Destroy(gameObject);
                return;
            }
            from = data.origin;
            to = data.start;
            direction = to - from;
            // When the target is within 1 cm of the gate, the object's forward stands in, so
            // Normalize and PairSide have a direction to work with.
            if (direction.sqrMagnitude < 1e-4f) {
                direction = transform.forward;
            }
            direction.Normalize();
            // The positive orb waits to the right of the target; the void ball lands to its
            // left. Opposite sides so they do not overlap.
            Vector3 side = PairSide(direction);
            float offset = LucanaStaticValues.despairParadoxPairRadius;
            landing = to - side * offset;
            waiting = to + side * offset;
            // This is 12% of the gate-to-landing distance, held between 0.4 and 1.6. A 5 m throw
            // gives 0.6, anything under about 3.3 m gives 0.4, and anything over about 13.3 m
            // gives 1.6.
            arcHeight = Mathf.Clamp(Vector3.Distance(from, landing) * 0.12f, 0.4f, 1.6f);
            // main emits along +Z, so the gate's rings face back down the flight path
            transform.SetPositionAndRotation(from, Util.QuaternionSafeLookRotation(direction));

            Build();
        }

        void Build() {
            int ignoreLayer = LayerMask.NameToLayer("Ignore Raycast");
            gate = new GameObject("Gate").transform;
            // NameToLayer returns -1 when the layer does not exist, and the default layer is kept
            // then.
            if (ignoreLayer >= 0) {
                gate.gameObject.layer = ignoreLayer;
            }
            gate.SetParent(transform, false);
            // Stays at zero until the first Update scales it, so the gate never shows at full size
            // before opening.
            gate.localScale = Vector3.zero;

            // Update rebuilds the ring rotations from this same 90° tilt every frame, so a change
            // here must be made there too.
            Quaternion flat = Quaternion.Euler(90, 0, 0);
            gateRing = Ring(gate, "GateRing", 1f, LucanaParadoxMaterials.GateRing(), flat, ignoreLayer);
            gateInner = Ring(gate, "GateInner", 0.68f, LucanaParadoxMaterials.GateInner(), flat, ignoreLayer);
            LucanaParadoxBlackHole.Quad(gate, "GateCore", 1.05f, LucanaParadoxMaterials.GateCore(), ignoreLayer);
            specks = GateSpecks(gate, ignoreLayer);

            BuildOrb(ignoreLayer);
            BuildMini(ignoreLayer);
            flash = LucanaParadoxBlackHole.Quad(transform, "CloseFlash", 1f, LucanaParadoxMaterials.Flash(), ignoreLayer);
            flashRenderer = flash.GetComponent<Renderer>();
            // Kept inactive until Land turns it on.
            flash.gameObject.SetActive(false);
            glow = AddLight(transform, "GateGlow", new Color(0.5f, 0.18f, 0.82f), 3f);
        }

        // The void ball: black core, chaos orb layers, rim, glow, heat shimmer, a trail,
        // and swirling particle emitters.
        void BuildOrb(int ignoreLayer) {
            orb = new GameObject("Orb").transform;
            if (ignoreLayer >= 0) {
                orb.gameObject.layer = ignoreLayer;
            }
            orb.SetParent(transform, false);
            orb.SetPositionAndRotation(from, Util.QuaternionSafeLookRotation(direction));
            LucanaParadoxBlackHole.Sphere(orb, "OrbCore", 0.5f, LucanaParadoxMaterials.Core(), ignoreLayer);
            // Attached before the rim quads.
            LucanaChaosOrb.Attach(orb, 0.5f, ignoreLayer);
            orbRim = LucanaParadoxBlackHole.Quad(orb, "OrbRim", 0.62f, LucanaParadoxMaterials.CoreRim(), ignoreLayer);
            orbRimRenderer = orbRim.GetComponent<Renderer>();
            orbPhoton = LucanaParadoxBlackHole.Quad(orb, "OrbPhoton", 1.15f, LucanaParadoxMaterials.ChaosPhoton(), ignoreLayer);
            Material warp = LucanaParadoxMaterials.Distortion();
            // The warp material may be absent. orbWarp then stays null, and FaceCamera and SetWarp
            // skip it.
            if (warp) {
                orbWarp = LucanaParadoxBlackHole.Quad(orb, "OrbWarp", 1.8f, warp, ignoreLayer);
                orbWarpRenderer = orbWarp.GetComponent<Renderer>();
            }
            trail = orb.gameObject.AddComponent<TrailRenderer>();
            trail.time = 0.42f;
            trail.minVertexDistance = 0.08f;
            trail.widthMultiplier = 0.34f;
            trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
            trail.startColor = TrailColor;
            trail.endColor = new Color(TrailColor.r, TrailColor.g, TrailColor.b, 0f);
            trail.numCapVertices = 2;
            trail.alignment = LineAlignment.View;
            // Off until launch, so the hidden ball leaves no trail.
            trail.emitting = false;
            LucanaParadoxBlackHole.Finish(trail, LucanaParadoxMaterials.Trail());
            swirlA = new GameObject("SwirlA").transform;
            swirlA.SetParent(orb, false);
            swirlB = new GameObject("SwirlB").transform;
            swirlB.SetParent(orb, false);
            smoke = TrailStream(swirlA, "Smoke", LucanaParadoxMaterials.Smoke(),
                SmokeCap, 50f, 0.5f, 0.8f, 0.22f, 0.4f, SmokeColorA, SmokeColorB);
            glowWisps = TrailStream(swirlB, "GlowWisps", LucanaParadoxMaterials.Wisp(),
                GlowCap, 34f, 0.35f, 0.6f, 0.14f, 0.26f, GlowColorA, GlowColorB);
            feathers = TrailStream(swirlB, "Feathers", LucanaParadoxMaterials.Feather(),
                FeatherCap, 9f, 0.6f, 0.9f, 0.12f, 0.2f, FeatherColorA, FeatherColorB);
            sparks = TrailStream(swirlA, "Sparks", LucanaParadoxMaterials.Speck(),
                SparkCap, 12f, 0.3f, 0.5f, 0.04f, 0.07f, SparkColorA, SparkColorB);
            if (feathers) {
                var main = feathers.main;
                // Start rotation is in radians, so each feather starts at any angle up to a full
                // turn. It then spins at up to 3 rad/s either way.
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                var rotation = feathers.rotationOverLifetime;
                rotation.enabled = true;
                rotation.z = new ParticleSystem.MinMaxCurve(-3f, 3f);
            }
            orbGlow = AddLight(orb, "OrbGlow", new Color(0.62f, 0.18f, 0.78f), 4f);
            // AddLight leaves intensity at 0. This light is set from the start and shows once the
            // orb is activated at launch.
            orbGlow.intensity = 0.7f;
            orb.gameObject.SetActive(false);
        }

        // The small positive orb: a core with chaos orb layers and a rim tinted with the
        // positive colour, and no photon or warp. It waits beside the target.
        void BuildMini(int ignoreLayer) {
            mini = new GameObject("WaitingSphere").transform;
            if (ignoreLayer >= 0) {
                mini.gameObject.layer = ignoreLayer;
            }
            mini.SetParent(transform, false);
            mini.position = waiting;
            // Kept at zero scale and inactive until UpdateMini brings it in.
            mini.localScale = Vector3.zero;
            LucanaParadoxBlackHole.Sphere(mini, "MiniCore", 0.26f, LucanaParadoxMaterials.Core(), ignoreLayer);
            LucanaChaosOrb.Attach(mini, 0.26f, ignoreLayer);
            miniRim = LucanaParadoxBlackHole.Quad(mini, "MiniRim", 0.55f, LucanaParadoxMaterials.ChaosPhoton(), ignoreLayer);
            Tint(miniRim.GetComponent<Renderer>(), PositiveRimColor);
            miniGlow = AddLight(mini, "MiniGlow", new Color(1f, 0.4f, 0.85f), 2.2f);
            miniGlow.intensity = 0f;
            mini.gameObject.SetActive(false);
        }

        static Light AddLight(Transform parent, string name, Color color, float range) {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.intensity = 0f;
            light.range = range;
            light.shadows = LightShadows.None;
            return light;
        }

        static Transform Ring(Transform parent, string name, float scale, Material material, Quaternion rotation, int layer) {
            GameObject go = new GameObject(name);
            if (layer >= 0) {
                go.layer = layer;
            }
            go.transform.SetParent(parent, false);
            go.transform.localRotation = rotation;
            go.transform.localScale = Vector3.one * scale;
            go.AddComponent<MeshFilter>().sharedMesh = LucanaParadoxMaterials.RingMesh();
            LucanaParadoxBlackHole.Finish(go.AddComponent<MeshRenderer>(), material);
            return go.transform;
        }

        // World-space emission off a point, so the particles are left behind as the
        // emitter moves and form a trail.
        static ParticleSystem TrailStream(Transform parent, string name, Material material,
            int cap, float rate, float lifeMin, float lifeMax, float sizeMin, float sizeMax,
            Color colorA, Color colorB) {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            ParticleSystem system = go.AddComponent<ParticleSystem>();
            // A newly added system plays by default, and its duration cannot be set while it is
            // playing, so it is stopped and cleared first. These streams start only when the ball
            // launches.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.playOnAwake = false;
            main.loop = true;
            main.duration = 1f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            // Keeps simulating off screen, so the trail is unbroken when the ball comes back into
            // view.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            // The cap binds when rate times longest life exceeds it. Smoke at 50/s for up to 0.8 s
            // would want 40 particles but holds 36. Wisps (about 20), feathers (about 8) and
            // sparks (6) stay under their caps.
            main.maxParticles = cap;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startColor = new ParticleSystem.MinMaxGradient(colorA, colorB);
            var emission = system.emission;
            emission.rateOverTime = rate;
            var shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.08f;
            var size = system.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.6f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0.3f)));
            var color = system.colorOverLifetime;
            color.enabled = true;
            Gradient fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0.6f, 0.5f), new GradientAlphaKey(0f, 1f) });
            color.color = fade;
            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.maxParticleSize = 0.35f;
            LucanaParadoxBlackHole.Finish(renderer, material);
            return system;
        }

        // Specks on a ring across the gate surface, drawn inward and orbiting.
        static ParticleSystem GateSpecks(Transform parent, int layer) {
            GameObject go = new GameObject("GateSpecks");
            if (layer >= 0) {
                go.layer = layer;
            }
            go.transform.SetParent(parent, false);
            ParticleSystem system = go.AddComponent<ParticleSystem>();
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.playOnAwake = false;
            main.loop = true;
            main.duration = 0.5f;
            // Local space with hierarchy scaling means the specks move, scale and collapse with
            // the gate.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.maxParticles = GateSpeckCap;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.22f, 0.36f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.11f);
            main.startColor = new ParticleSystem.MinMaxGradient(SpeckColorA, SpeckColorB);
            var emission = system.emission;
            emission.rateOverTime = 34f;
            var shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.9f;
            shape.radiusThickness = 0.2f;
            var velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            // The negative radial speed pulls specks toward the centre, while the orbital speed
            // turns them around the gate axis.
            velocity.radial = -1.6f;
            velocity.orbitalZ = 3.2f;
            var size = system.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));
            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.maxParticleSize = 0.1f;
            LucanaParadoxBlackHole.Finish(renderer, LucanaParadoxMaterials.Speck());
            system.Play(true);
            return system;
        }

        void Update() {
            // Start destroys the object when it has no effect data, but Destroy only takes effect
            // at the end of the frame. Update can therefore still run once with nothing built.
            if (!gate) {
                return;
            }
            float delta = Time.deltaTime;
            age += delta;

            const float GateOpenSeconds = LucanaStaticValues.despairParadoxGateOpen;
            const float FlightSeconds = LucanaStaticValues.despairParadoxFlightTime;
            float scale;
            if (!landed) {
                // Pops open with a slight overshoot, wobbles at full scale until the void
                // ball lands, then shrinks away over the close.
                scale = age < GateOpenSeconds
                    ? EaseOutBack(age / GateOpenSeconds)
                    : 1f + 0.04f * Mathf.Sin(age * 28f);
            } else {
                scale = 1f - Mathf.SmoothStep(0f, 1f, (age - landedAt) / CloseSeconds);
            }
            // With GateSize at 0.5 the gate peaks near 0.535 and wobbles between 0.48 and 0.52. It
            // reaches zero CloseSeconds after landing and stays there, because SmoothStep clamps
            // its input.
            gate.localScale = Vector3.one * GateSize * Mathf.Max(0f, scale);

            spin += 420f * delta;
            if (gateRing) {
                gateRing.localRotation = Quaternion.Euler(90, 0, 0) * Quaternion.AngleAxis(spin, Vector3.up);
            }
            if (gateInner) {
                gateInner.localRotation = Quaternion.Euler(90, 0, 0) * Quaternion.AngleAxis(-spin * 1.4f, Vector3.up);
            }

            // This runs before the landing check. On the landing frame the small orb is updated
            // first and then hidden by Land.
            UpdateMini();

            // The void ball leaves the gate once it has opened.
            if (!orbOut && age >= GateOpenSeconds) {
                orbOut = true;
                orb.position = from;
                orb.gameObject.SetActive(true);
                // Drops any points recorded before launch, so the trail starts at the gate.
                trail.Clear();
                trail.emitting = true;
                Play(smoke);
                Play(glowWisps);
                Play(feathers);
                Play(sparks);
            }
            if (orbOut && !landed) {
                float t = Mathf.Clamp01((age - GateOpenSeconds) / FlightSeconds);
                Vector3 before = orb.position;
                orb.position = FlightPoint(t);
                Vector3 step = orb.position - before;
                // LookRotation needs a nonzero vector. On a frame with no movement the last
                // heading is kept.
                if (step.sqrMagnitude > 1e-6f) {
                    orb.rotation = Quaternion.LookRotation(step);
                }
                // The two emitters circle the ball on opposite sides, slightly behind it.
                swirl = Mathf.Repeat(swirl + SwirlDegreesPerSecond * delta, 360f);
                float radians = swirl * Mathf.Deg2Rad;
                // A local z of -0.3 scaled by the radius puts both emitters about 0.08 behind the
                // ball, since the ball's forward is the step direction. swirlB mirrors x and y
                // onto the opposite side.
                Vector3 swirlPosition = new Vector3(Mathf.Cos(radians), Mathf.Sin(radians), -0.3f) * SwirlRadius;
                swirlA.localPosition = swirlPosition;
                swirlB.localPosition = new Vector3(-swirlPosition.x, -swirlPosition.y, swirlPosition.z);

                // Camera-facing, following the orb; the warp sits slightly behind it.
                FaceCamera(orbRim, orb.position, 0.02f);
                FaceCamera(orbPhoton, orb.position, 0.03f);
                FaceCamera(orbWarp, orb.position, -0.1f);
                Tint(orbRimRenderer, OrbRimColor);
                SetWarp(orbWarpRenderer, 0.025f);
                if (t >= 1f) {
                    Land();
                }
            }
            if (glow) {
                // Fades over the close.
                glow.intensity = landed
                    ? Mathf.Clamp01(1f - (age - landedAt) / CloseSeconds) * 1.8f
                    : Mathf.Clamp01(age / GateOpenSeconds) * 0.9f;
            }
            if (landed && flash) {
                // Quick burst at the gate, growing and fading over the close so the
                // landing has a punch, not just a fade.
                float f = Mathf.Clamp01((age - landedAt) / CloseSeconds);
                flash.localScale = Vector3.one * Mathf.Lerp(0.35f, 1.3f, f);
                FaceCamera(flash, from, 0.05f);
                Color c = FlashColor;
                // Alpha falls slowly at first. Halfway through the close it is still 0.675, which
                // is three quarters of the 0.9 start.
                c.a *= 1f - f * f;
                Tint(flashRenderer, c);
                if (f >= 1f) {
                    flash.gameObject.SetActive(false);
                }
            }
        }

        // Speeds up along the line to the landing point, with an arc that peaks mid-flight
        // and settles back to level at the end.
        Vector3 FlightPoint(float t) {
            // Speed starts at 0.3 of the mean and ends at 1.7 of it, since the slope is 0.3 +
            // 1.4t. At t = 0.5 the ball is 0.325 of the way along. The sine lift is zero at both
            // ends, so the ball ends exactly on the landing point.
            float progress = (0.3f * t) + 0.7f * t * t;
            return Vector3.LerpUnclamped(from, landing, progress)
                + Vector3.up * (arcHeight * Mathf.Sin(t * Mathf.PI));
        }

        void UpdateMini() {
            if (!mini || landed) {
                return;
            }
            // Appears a short lead before the void ball lands.
            float holdAge = age - (LucanaStaticValues.despairParadoxArriveDelay - MiniLeadSeconds);
            if (holdAge < 0f) {
                return;
            }
            if (!mini.gameObject.activeSelf) {
                mini.gameObject.SetActive(true);
            }
            // Eases in over the opening, then sways gently until the cast resolves.
            float form = EaseOutBack(Mathf.Clamp01(holdAge / MiniFormSeconds));
            float sway = 1f + 0.08f * Mathf.Sin(holdAge * 9f);
            // Sway is ±8% around the formed size.
            mini.localScale = Vector3.one * Mathf.Max(0f, form) * sway;
            FaceCamera(miniRim, mini.position, 0.02f);
            if (miniGlow) {
                // Reaches 0.45 once the orb has finished forming, 0.25 s after it appears.
                miniGlow.intensity = 0.45f * Mathf.Clamp01(holdAge / MiniFormSeconds);
            }
        }

        void Land() {
            landed = true;
            landedAt = age;
            if (trail) {
                trail.emitting = false;
            }
            // Only mesh renderers are switched off. The orb object stays active, so its trail and
            // its world-space particle streams keep fading out after the ball vanishes.
            Hide(orb);
            Hide(mini);
            Stop(smoke);
            Stop(glowWisps);
            Stop(feathers);
            Stop(sparks);
            if (orbGlow) {
                orbGlow.enabled = false;
            }
            if (miniGlow) {
                miniGlow.enabled = false;
            }
            if (specks) {
                // Existing specks finish their lives instead of vanishing at once. The same holds
                // for the trail streams stopped above.
                specks.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            if (flash) {
                flash.gameObject.SetActive(true);
            }
        }

        static void Hide(Transform root) {
            if (!root) {
                return;
            }
            // Includes inactive children, so parts under objects that are still switched off are
            // hidden as well.
            foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true)) {
                renderer.enabled = false;
            }
        }

        static void Play(ParticleSystem system) {
            if (system) {
                system.Play(true);
            }
        }

        static void Stop(ParticleSystem system) {
            if (system) {
                system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        // Overshoots slightly before settling at 1.
        internal static float EaseOutBack(float t) {
            t = Mathf.Clamp01(t) - 1f;
            // Gives 0 at t = 0 and 1 at t = 1, and peaks near 1.07 at about t = 0.61. The input is
            // clamped, so ages past the end hold at 1.
            return 1f + t * t * (2.4f * t + 1.4f);
        }

        // Turns a quad to the camera and places it at a world point, pushed toward the
        // camera by the given distance.
        static void FaceCamera(Transform quad, Vector3 center, float push) {
            if (!quad) {
                return;
            }
            // With no camera tagged main, the quad keeps its last pose.
            Camera camera = Camera.main;
            if (!camera) {
                return;
            }
            // Copying the camera rotation lays the quad parallel to the view plane. A positive
            // push moves it toward the camera, and the warp's negative push puts it behind the
            // ball.
            quad.rotation = camera.transform.rotation;
            quad.position = center - camera.transform.forward * push;
        }

        void SetWarp(Renderer renderer, float magnitude) {
            if (!renderer || !renderer.sharedMaterial || !renderer.sharedMaterial.HasProperty("_Magnitude")) {
                return;
            }
            if (block == null) {
                block = new MaterialPropertyBlock();
            }
            renderer.GetPropertyBlock(block);
            block.SetFloat("_Magnitude", magnitude);
            renderer.SetPropertyBlock(block);
        }

        MaterialPropertyBlock block;

        void Tint(Renderer renderer, Color color) {
            if (!renderer) {
                return;
            }
            if (block == null) {
                block = new MaterialPropertyBlock();
            }
            // Reading the renderer's current block first keeps its other values, such as the warp
            // magnitude. This lets one block serve every renderer.
            renderer.GetPropertyBlock(block);
            block.SetColor("_TintColor", color);
            // Both names are set so that shaders using either property take the tint.
            block.SetColor("_Color", color);
            renderer.SetPropertyBlock(block);
        }
    }
}
