/*
 * Builds the survivor's sounds, effect prefabs and projectile prefabs at load time and stores them
 * in public static fields that other code reads afterwards. Init takes the asset bundle, loads
 * eight clips, then runs the effect group and the projectile group, each inside TryOptional, so a
 * throw logs a warning and leaves whatever that group had not yet assigned as null. Effects are
 * clones of stock prefabs and materials, stripped of behaviours, recoloured and then passed
 * through RegisterEffect, which adds networking, an EffectComponent and a kill timer. Projectiles
 * clone stock bolts, drop their stock impact parts, swap or remove ghosts and blank addressable
 * ghost references through reflection. SfxVolumeScale is read at runtime from the console's volume
 * cvars.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using LucanaMod.Modules;
using LucanaMod.Survivors.Lucana.Components;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace LucanaMod.Survivors.Lucana
{
    // Lucana's three projectiles, their throw effects, her ring key art, and the
    // shared skill sounds.
    public static class LucanaAssets
    {
        // projectiles
        public static GameObject chakramProjectilePrefab;
        /// <summary>
        /// An empty prefab with a ProjectileGhostController and the disc component, set as the
        /// chakram controller's ghost; it stays null if the chakram build returns early.
        /// </summary>
        public static GameObject chakramGhostPrefab;
        /// <summary>
        /// Clone of the stock Arrow, or of MageFireboltBasic when Arrow fails to load; null when
        /// both loads fail.
        /// </summary>
        public static GameObject plumeKnivesProjectilePrefab;
        /// <summary>
        /// An invisible bolt with no ghost that carries the well component; null if
        /// MageLightningboltBasic fails to load.
        /// </summary>
        public static GameObject despairParadoxProjectilePrefab;

        // effects
        public static GameObject blinkEffectPrefab;
        /// <summary>
        /// Both of these are stock effects used as loaded: they are not cloned, tinted or
        /// registered here.
        /// </summary>
        public static GameObject skywardPlumeEffectPrefab;

        // ring key art
        public static Material ringMaterial;

        // Performance of Despair: a dark overlay and a magenta rim, both cloned
        // from stock materials, plus the cast burst, wisps and sparks.
        public static Material despairOverlayMaterial;
        /// <summary>
        /// Null when matMercEnergized fails to load, as is the overlay when its source is missing,
        /// so readers must check both before use.
        /// </summary>
        public static Material despairRimMaterial;
        /// <summary>
        /// Clone of OmniExplosionVFXQuick, stripped and tinted; it is the source of the spark and
        /// detonate clones and is registered only after those clones exist.
        /// </summary>
        public static GameObject despairBurstPrefab;
        /// <summary>
        /// Stripped and tuned but never registered as an effect here, so it stays an inactive
        /// prefab.
        /// </summary>
        public static GameObject despairWispPrefab;
        /// <summary>
        /// Cloned from the burst's "Physics Sparks" child after TintBurst ran, then recoloured
        /// again by TuneAmbientParticles; only its detonate clone is registered.
        /// </summary>
        public static GameObject despairSparkPrefab;

        // Despair Paradox's detonation and collapse.
        public static GameObject despairDetonateBurstPrefab;
        /// <summary>
        /// A one-shot copy of the spark prefab: MakeSparkBurst turns its steady emission into a
        /// single burst.
        /// </summary>
        public static GameObject despairDetonateSparkPrefab;
        /// <summary>
        /// Built by LucanaVoidCollapse.Create with its default arguments; null if Create throws.
        /// </summary>
        public static GameObject despairCollapsePrefab;

        // Eclipse Aria's scatter and last feather.
        public static GameObject eclipseScatterPrefab;
        /// <summary>
        /// A relay prefab from CreateCastRelay; SpawnLastFeather returns without spawning while it
        /// is null.
        /// </summary>
        public static GameObject eclipseFeatherPrefab;

        // The black hole and its cast effect.
        public static GameObject paradoxBlackHolePrefab;
        /// <summary>
        /// An empty prefab drawn by LucanaParadoxCast, positioned by effect data rather than by a
        /// referenced transform.
        /// </summary>
        public static GameObject paradoxCastPrefab;

        // skill sounds
        public static AudioClip chakramThrowClip;
        /// <summary>
        /// Each clip is null when LoadClip cannot find it in the bundle, so every reader has to
        /// allow for a missing sound.
        /// </summary>
        public static AudioClip ringClip;
        public static AudioClip starPulseClip;
        public static AudioClip eclipseOnClip;
        public static AudioClip eclipseOffClip;
        public static AudioClip plumeKnivesClip;
        public static AudioClip paradoxFireClip;
        public static AudioClip paradoxExplodeClip;

        /// <summary>
        /// Kept after Init returns so the chakram build can hand the bundle to
        /// LucanaChakramDisc.Attach; it is the only reader here.
        /// </summary>
        private static AssetBundle _assetBundle;
        // Logs the volume terms once, and again only when something changes
        // what the player hears.
        private static bool hasSfxVolume;
        /// <summary>
        /// The raw and applied values from the last logged call; SfxVolumeScale compares against
        /// them to decide whether to log again.
        /// </summary>
        private static float loggedSfxRaw;
        private static float loggedMasterRaw;
        private static float loggedApplied;

        // Ghost tints for the two bolts.
        private static readonly Color plumeTint = new Color(0.55f, 0.08f, 0.62f, 1f);
        /// <summary>
        /// Passed to ConfigureBolt for the Despair Paradox ghost, alongside a ghost scale of 0.35.
        /// </summary>
        private static readonly Color paradoxTint = new Color(0.42f, 0.05f, 0.55f, 1f);

        /// <summary>
        /// Must run before anything reads the static fields. A null bundle is allowed: every clip
        /// then logs a warning and stays null, and the effect and projectile groups still run.
        /// </summary>
        public static void Init(AssetBundle assetBundle)
        {
            // Stored before any group runs, because CreateChakramProjectile reads the field rather
            // than taking a parameter.
            _assetBundle = assetBundle;

            // Clip loads sit outside TryOptional; LoadClip itself returns null with a warning for
            // a missing asset and catches failures while reading clip properties.
            chakramThrowClip = LoadClip(assetBundle, "lucana_attack_chakram");
            ringClip = LoadClip(assetBundle, "lucana_ring");
            starPulseClip = LoadClip(assetBundle, "lucana_star_pulse");
            eclipseOnClip = LoadClip(assetBundle, "lucana_eclipse_on");
            eclipseOffClip = LoadClip(assetBundle, "lucana_eclipse_off");
            plumeKnivesClip = LoadClip(assetBundle, "lucana_plume_knives");
            paradoxFireClip = LoadClip(assetBundle, "lucana_paradox_fire");
            paradoxExplodeClip = LoadClip(assetBundle, "lucana_paradox_explode");

            // Each group is guarded on its own, so a missing reference skips that
            // group rather than the whole kit and the survivor body stays registered.
            TryOptional("Lucana effects", CreateEffects);
            // Runs even when the effect group failed, because each TryOptional call catches its
            // own exception.
            TryOptional("Lucana projectiles", CreateProjectiles);
        }

        // Runs one optional group and keeps it from taking the survivor down.
        private static void TryOptional(string label, Action setup)
        {
            // The whole exception, stack trace included, goes into the warning, and execution
            // resumes with the next group.
            try { setup(); }
            catch (Exception e)
            {
                Log.Warning(label + " setup failed and was skipped. Survivor registration continues. " + e);
            }
        }

        /// <summary>
        /// The two stock effects are plain references, then the ring material, then all the Despair
        /// and Paradox visuals; a throw anywhere stops the rest of this group.
        /// </summary>
        private static void CreateEffects()
        {
            // Not cloned: any change made to these objects would also change the stock effects
            // that share them.
            blinkEffectPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/HuntressBlinkEffect");
            skywardPlumeEffectPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/CharacterLandImpact");

            // The ring's line takes its material from a stock tracer.
            GameObject ringSource = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/Tracers/TracerGoldGat");
            // The conditional keeps GetComponentInChildren from being called on a missing prefab,
            // so a failed load falls through to the plain material below.
            LineRenderer ringLine = ringSource
                ? ringSource.GetComponentInChildren<LineRenderer>() : null;
            if (ringLine && ringLine.sharedMaterial)
            {
                // The tracer's shared material is used directly rather than copied, so editing
                // ringMaterial would also change the stock tracer.
                ringMaterial = ringLine.sharedMaterial;
            }
            else
            {
                Log.Warning("could not load the gold tracer material for Ring of Light. falling back to a plain material");
                // Only reached when the tracer or its LineRenderer or material is missing.
                ringMaterial = new Material(Shader.Find("Sprites/Default"));
            }

            // Runs after the ring material has been set, whichever branch set it.
            CreateDespairVfx();
        }

        // Performance of Despair: a dark overlay and a magenta rim cloned from stock
        // materials, a tinted cast burst, violet wisps and amber sparks.
        private static void CreateDespairVfx()
        {
            // Cloned with new Material so the stock elite overlay keeps its own colours and
            // values.
            Material hauntedOverlay = LegacyResourcesAPI.Load<Material>("Materials/matEliteHauntedOverlay");
            if (hauntedOverlay)
            {
                despairOverlayMaterial = new Material(hauntedOverlay);
                despairOverlayMaterial.name = "matLucanaDespairDark";
                // Tint and rim get the same colour; _Color is set a little darker.
                despairOverlayMaterial.SetColor("_TintColor", new Color(0.14f, 0.02f, 0.18f, 1f));
                despairOverlayMaterial.SetColor("_RimColor", new Color(0.14f, 0.02f, 0.18f, 1f));
                despairOverlayMaterial.SetColor("_Color", new Color(0.10f, 0.01f, 0.14f, 1f));
                despairOverlayMaterial.SetFloat("_FresnelOn", 1f);
                despairOverlayMaterial.SetFloat("_FresnelPower", 0.25f);
                despairOverlayMaterial.SetFloat("_RimPower", 0.4f);
                despairOverlayMaterial.SetFloat("_AlphaBias", 0.72f);
                despairOverlayMaterial.SetFloat("_AlphaBoost", 1.45f);
                despairOverlayMaterial.SetFloat("_Boost", 0.75f);
                despairOverlayMaterial.SetFloat("_ExternalAlpha", 0f);
                // Keywords are enabled after the values are set; both materials get the same two
                // keywords.
                despairOverlayMaterial.EnableKeyword("FRESNEL");
                despairOverlayMaterial.EnableKeyword("USE_CLOUDS");
            }
            else Log.Warning("could not load matEliteHauntedOverlay. Performance of Despair will have no dark overlay");

            // Same pattern as the overlay: a copy of the stock material, renamed and re-valued,
            // with the original left untouched.
            Material energized = LegacyResourcesAPI.Load<Material>("Materials/matMercEnergized");
            if (energized)
            {
                despairRimMaterial = new Material(energized);
                despairRimMaterial.name = "matLucanaDespairRim";
                despairRimMaterial.SetColor("_TintColor", new Color(1.85f, 0.18f, 1.05f, 1f));
                despairRimMaterial.SetColor("_RimColor", new Color(2.3f, 0.42f, 1.55f, 1f));
                despairRimMaterial.SetFloat("_FresnelOn", 1f);
                despairRimMaterial.SetFloat("_FresnelPower", 1.7f);
                despairRimMaterial.SetFloat("_RimPower", 1.8f);
                despairRimMaterial.SetFloat("_AlphaBias", 0.02f);
                despairRimMaterial.SetFloat("_AlphaBoost", 1.05f);
                despairRimMaterial.SetFloat("_Boost", 1.2f);
                // The four components of the scroll vector are passed to the shader as set; the
                // last one is zero.
                despairRimMaterial.SetVector("_CutoffScroll", new Vector4(10f, -4f, 2f, 0f));
                despairRimMaterial.SetFloat("_ExternalAlpha", 0f);
                despairRimMaterial.EnableKeyword("FRESNEL");
                despairRimMaterial.EnableKeyword("USE_CLOUDS");
            }
            else Log.Warning("could not load matMercEnergized. Performance of Despair will have no magenta rim");

            // The clone is made with network registration off; RegisterEffect adds the identity
            // and registers it later.
            GameObject omniExplosionVFXQuick = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OmniEffect/OmniExplosionVFXQuick");
            if (omniExplosionVFXQuick)
            {
                despairBurstPrefab = PrefabAPI.InstantiateClone(omniExplosionVFXQuick, "LucanaDespairBurst", false);
                // Kept inactive while it is edited; RegisterEffect is what activates it at the end
                // of CreateDespairVfx.
                despairBurstPrefab.SetActive(false);
                // Stripping runs before tinting, so TintBurst works on a hierarchy that has no
                // behaviours left.
                StripNonVisual(despairBurstPrefab);
                TintBurst(despairBurstPrefab);
            }
            else Log.Warning("could not load OmniExplosionVFXQuick. Performance of Despair will have no cast burst");

            GameObject hauntedEffect = LegacyResourcesAPI.Load<GameObject>("Prefabs/HauntedAffixEffect");
            if (hauntedEffect)
            {
                // Cloned with network registration off and never registered as an effect, so it
                // has no NetworkIdentity from this code.
                despairWispPrefab = PrefabAPI.InstantiateClone(hauntedEffect, "LucanaDespairWisps", false);
                despairWispPrefab.SetActive(false);
                // Only the visuals are kept; everything that would fight the parent is removed.
                StripNonVisual(despairWispPrefab);
                // Bulked and violet, with a magenta second colour.
                TuneAmbientParticles(despairWispPrefab,
                    new Color(0.72f, 0.16f, 1.00f, 0.85f),
                    new Color(1.00f, 0.22f, 0.62f, 0.90f),
                    5f, 16, 0.65f, 1.15f, 0.05f, 0.14f, 0.15f, 0.55f, 0.28f);
            }
            else Log.Warning("could not load HauntedAffixEffect. Performance of Despair will have no wing wisps");

            // The sparks exist only if the burst clone was made; a failed OmniExplosionVFXQuick
            // load leaves both null.
            if (despairBurstPrefab)
            {
                // FindNamed searches depth first for an exact, case-sensitive name, so a child
                // called "Physics Spark" would not match.
                Transform sparks = FindNamed(despairBurstPrefab.transform, "Physics Sparks");
                if (sparks)
                {
                    // Cloning the child GameObject makes a standalone prefab, so the sparks can be
                    // tuned without touching the burst they came from.
                    despairSparkPrefab = PrefabAPI.InstantiateClone(sparks.gameObject, "LucanaDespairSparks", false);
                    despairSparkPrefab.SetActive(false);
                    StripNonVisual(despairSparkPrefab);
                    // Embers brighter than the wisps.
                    TuneAmbientParticles(despairSparkPrefab,
                        new Color(1.00f, 0.78f, 0.28f, 1.00f),
                        new Color(1.00f, 0.55f, 0.12f, 0.90f),
                        2.5f, 8, 0.35f, 0.7f, 0.03f, 0.07f, 0.5f, 1.4f, 0.18f);
                }
            }

            // Both calls need despairBurstPrefab and despairSparkPrefab to be finished but still
            // unregistered, because their detonate copies are cloned from them.
            CreateDetonateEffects();
            // Builds the feather relay only; the cast burst itself is registered at the end of
            // this method.
            CreateEclipseCastEffects();

            // The detonate burst is cloned from despairBurstPrefab above, so the
            // burst itself is registered last.
            CreateParadoxBlackHole();
            // The burst lives 1.5 seconds; registration activates it and adds its network
            // identity, effect component and timer only now, after every clone of it has been
            // made.
            if (despairBurstPrefab) RegisterEffect(despairBurstPrefab, 1.5f);
        }

        // The black hole and its cast effect, each an empty prefab drawn by its
        // own component.
        private static void CreateParadoxBlackHole()
        {
            // Created inactive so the component added next does not run on the prefab itself.
            paradoxBlackHolePrefab = PrefabAPI.CreateEmptyPrefab("LucanaParadoxBlackHole");
            paradoxBlackHolePrefab.SetActive(false);
            paradoxBlackHolePrefab.AddComponent<LucanaParadoxBlackHole>();
            // NeverPool runs before RegisterEffect, so RegisterEffect finds the existing
            // VFXAttributes and keeps its priority and pooling choice.
            NeverPool(paradoxBlackHolePrefab);
            // RegisterEffect resets the EffectComponent flags to apply scale, position at the
            // referenced transform and not parent, which is why the lines below have to come after
            // it.
            RegisterEffect(paradoxBlackHolePrefab, 9f);
            // Parent to the referenced transform, take its position, and keep the
            // authored scale.
            EffectComponent blackHoleEc = paradoxBlackHolePrefab.GetComponent<EffectComponent>();
            // Net result for the black hole: parented to and placed at the referenced transform,
            // with scale from effect data ignored.
            blackHoleEc.parentToReferencedTransform = true;
            blackHoleEc.positionAtReferencedTransform = true;
            blackHoleEc.applyScale = false;

            paradoxCastPrefab = PrefabAPI.CreateEmptyPrefab("LucanaParadoxCast");
            paradoxCastPrefab.SetActive(false);
            paradoxCastPrefab.AddComponent<LucanaParadoxCast>();
            NeverPool(paradoxCastPrefab);
            // The cast prefab lives 1.22 seconds, against 9 seconds for the black hole.
            RegisterEffect(paradoxCastPrefab, 1.22f);
            EffectComponent castEc = paradoxCastPrefab.GetComponent<EffectComponent>();
            castEc.applyScale = false;
            // All three flags end up false for the cast: it is neither parented nor moved to the
            // referenced transform, and scale is not applied.
            castEc.positionAtReferencedTransform = false;
        }

        // Keeps an effect out of the pool when its prefab sits under an inactive
        // holder; otherwise it stays pooled and a warning is logged.
        private static void NeverPool(GameObject prefab)
        {
            // A VFXAttributes the prefab already has is reused; either way the priority becomes
            // Always.
            VFXAttributes vfx = prefab.GetComponent<VFXAttributes>();
            if (!vfx) vfx = prefab.AddComponent<VFXAttributes>();
            vfx.vfxPriority = VFXAttributes.VFXPriority.Always;

            // False when the prefab has no parent at all, so a root prefab always stays pooled.
            bool inactiveHolder = prefab.transform.parent
                && !prefab.transform.parent.gameObject.activeInHierarchy;
            // DoNotPool is true only in the inactive-holder case; in that case the prefab is also
            // made active right away.
            vfx.DoNotPool = inactiveHolder;
            if (inactiveHolder) prefab.SetActive(true);
            else Log.Warning(prefab.name + " has no inactive prefab holder. It stays pooled.");
        }

        /// <summary>
        /// Spawns the feather facing a horizontal direction. Example: forward (0, 1, 0) projects to
        /// zero, sqrMagnitude 0 is below 0.0001, so world forward is used; forward (0.01, 1, 0)
        /// projects to (0.01, 0, 0), sqrMagnitude 0.0001 is not below the limit, and it normalises
        /// to (1, 0, 0).
        /// </summary>
        public static void SpawnLastFeather(Vector3 position, Vector3 forward)
        {
            // Silently does nothing when the feather prefab was never built.
            if (!eclipseFeatherPrefab) return;

            forward = Vector3.ProjectOnPlane(forward, Vector3.up);
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
            // forceUnpooled asks for a fresh instance rather than a pooled one, and the final true
            // transmits the effect over the network.
            EffectManager.SpawnEffect(eclipseFeatherPrefab, new EffectData
            {
                origin = position,
                rotation = Quaternion.LookRotation(forward.normalized),
                scale = 1f,
                forceUnpooled = true
            }, true);
        }

        /// <summary>
        /// The feather is not parented to a body, so it is placed at the referenced transform and
        /// lives one second.
        /// </summary>
        private static void CreateEclipseCastEffects()
        {
            eclipseFeatherPrefab = CreateCastRelay("LucanaLastFeatherEffect",
                LucanaCastVfx.Kind.Feather, 1f, false);
        }

        /// <summary>
        /// Builds an empty effect whose visuals come from LucanaCastVfx of the given kind. The
        /// flags are set after RegisterEffect because that call overwrites them.
        /// </summary>
        private static GameObject CreateCastRelay(string prefabName,
            LucanaCastVfx.Kind kind, float lifetime, bool parentToBody)
        {
            GameObject prefab = PrefabAPI.CreateEmptyPrefab(prefabName);
            prefab.SetActive(false);
            // The kind is written onto the component while the prefab is still inactive, before
            // registration activates it.
            prefab.AddComponent<LucanaCastVfx>().kind = kind;
            RegisterEffect(prefab, lifetime);
            EffectComponent effect = prefab.GetComponent<EffectComponent>();
            effect.parentToReferencedTransform = parentToBody;
            // The two flags are always opposite: parenting to the body turns off positioning at
            // the referenced transform, and the reverse.
            effect.positionAtReferencedTransform = !parentToBody;
            return prefab;
        }

        /// <summary>
        /// Makes the detonate copies from the finished burst and sparks, then the collapse and
        /// scatter effects; each part checks or catches its own failure, so one missing piece does
        /// not stop the others.
        /// </summary>
        private static void CreateDetonateEffects()
        {
            // The detonate gets its own clone of the burst and of the sparks.
            if (despairBurstPrefab)
            {
                // Copies the tinted, stripped burst while it is still inactive and unregistered;
                // this copy is registered right away with a two-second lifetime.
                despairDetonateBurstPrefab = PrefabAPI.InstantiateClone(
                    despairBurstPrefab, "LucanaDespairDetonateBurst", false);
                RegisterEffect(despairDetonateBurstPrefab, 2f);
            }
            else Log.Warning("Despair Paradox has no detonate burst. OmniExplosionVFXQuick did not load.");
            if (despairSparkPrefab)
            {
                despairDetonateSparkPrefab = PrefabAPI.InstantiateClone(
                    despairSparkPrefab, "LucanaDespairDetonateSparks", false);
                // Turned into a burst before registration, so the registered prefab already emits
                // once and stops.
                MakeSparkBurst(despairDetonateSparkPrefab);
                RegisterEffect(despairDetonateSparkPrefab, 1.5f);
            }
            else Log.Warning("Despair Paradox has no detonate sparks.");

            // Its own try, so a failed collapse is logged with only the exception type and message
            // and the scatter is still attempted.
            try
            {
                despairCollapsePrefab = LucanaVoidCollapse.Create();
                RegisterEffect(despairCollapsePrefab, 2.6f);
                Log.Info("Despair Paradox collapse registered.");
            }
            catch (Exception e)
            {
                Log.Warning("Despair Paradox collapse was not created. " + e.GetType().Name + ": " + e.Message);
            }

            // Same Create, its own prefab and palette.
            try
            {
                // The same builder with a name, the Eclipse palette, a radius from
                // LucanaStaticValues and two flags, giving a separate prefab.
                eclipseScatterPrefab = LucanaVoidCollapse.Create(
                    "LucanaEclipseScatter", LucanaCollapsePalette.Eclipse,
                    LucanaStaticValues.eclipseScatterRadius, false, false);
                RegisterEffect(eclipseScatterPrefab, 2.6f);
                Log.Info("Eclipse Aria scatter registered.");
            }
            catch (Exception e)
            {
                Log.Warning("Eclipse Aria scatter was not created. " + e.GetType().Name + ": " + e.Message);
            }
        }

        // Turns the clone's continuous sparks into a bounded burst that ends on its own.
        private static void MakeSparkBurst(GameObject prefab)
        {
            // Includes inactive children, so every system in the clone becomes a one-shot burst.
            ParticleSystem[] systems = prefab.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem.MainModule main = systems[i].main;
                main.loop = false;
                // One burst of 18 at time 0 over a 1.2 second non-looping run. The clone keeps the
                // cap of 8 particles set by TuneAmbientParticles, so at most 8 of the 18 are alive
                // at once, and their lifetimes of 0.35 to 0.7 seconds end well inside the 1.5
                // second kill timer.
                main.duration = 1.2f;
                ParticleSystem.EmissionModule emission = systems[i].emission;
                // A zero rate leaves the burst as the only source of particles.
                emission.rateOverTime = 0f;
                emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)18) });
            }
        }

        // Gives the prefab a network identity, VFX attributes, an effect component
        // and a kill timer, activates it, then adds it as an effect def.
        private static void RegisterEffect(GameObject prefab, float lifetime)
        {
            // A null prefab is skipped without a log, so callers that pass a failed clone register
            // nothing.
            if (!prefab) return;

            // Adds a NetworkIdentity if missing and registers the prefab as a network prefab.
            EnsureNetworkIdentity(prefab, true);
            // An existing VFXAttributes keeps its own priority and pooling flag; only a newly
            // added one is given priority Always.
            VFXAttributes vfx = prefab.GetComponent<VFXAttributes>();
            if (!vfx)
            {
                vfx = prefab.AddComponent<VFXAttributes>();
                vfx.vfxPriority = VFXAttributes.VFXPriority.Always;
            }

            // These three flags and the sound are reset on every call, so any caller that needs
            // other values must set them after this method returns.
            EffectComponent effect = prefab.GetComponent<EffectComponent>();
            if (!effect) effect = prefab.AddComponent<EffectComponent>();
            effect.applyScale = true;
            effect.parentToReferencedTransform = false;
            effect.positionAtReferencedTransform = true;
            // An empty sound name means the EffectComponent plays no sound of its own.
            effect.soundName = "";

            DestroyOnTimer killTimer = prefab.GetComponent<DestroyOnTimer>();
            if (!killTimer) killTimer = prefab.AddComponent<DestroyOnTimer>();
            // The timer is reused if present, and only its duration changes; for example, the
            // black hole gets 9 seconds.
            killTimer.duration = lifetime;
            // Active under its inactive prefab holder, so the copies that unpooled spawns make
            // start live and their kill timer runs.
            prefab.SetActive(true);

            // Called last, once the prefab is active and has all its components, so the effect def
            // is built from the finished prefab.
            Modules.Content.CreateAndAddEffectDef(prefab);
        }

        // Recolours the burst: smoke is hidden, lights are cut, and the sparks,
        // flash and ring parts get their own tint and particle cap.
        private static void TintBurst(GameObject root)
        {
            // Includes the root and inactive children. Each transform is sorted by its name, and
            // the first matching rule wins.
            Transform[] children = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < children.Length; i++)
            {
                Transform child = children[i];
                string name = child.name;
                // The smoke is hidden.
                if (name.IndexOf("Smoke", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    child.gameObject.SetActive(false);
                    continue;
                }
                // A child with a Light is dimmed and disabled and then skipped, so it is never
                // tinted even if its name matches below.
                Light attachedLight = child.GetComponent<Light>();
                if (attachedLight)
                {
                    attachedLight.intensity = 0f;
                    attachedLight.enabled = false;
                    continue;
                }

                Color tint;
                int emissionCap;
                // Order matters: a child named "Physics Spark Flash" gets the amber tint and a cap
                // of 12, not the flash settings.
                if (name.IndexOf("Physics Spark", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    tint = new Color(1f, 0.74f, 0.25f, 1f);
                    emissionCap = 12;
                }
                else if (name.IndexOf("Flash", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // A soft flash on a handful of particles.
                    tint = new Color(0.92f, 0.78f, 1.00f, 1f);
                    emissionCap = 2;
                }
                else if (name.IndexOf("Hitspark", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Dash", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Flame", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Ring", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    tint = new Color(1.15f, 0.18f, 0.78f, 1f);
                    emissionCap = 12;
                }
                else continue;

                // TintRenderers walks this child's whole subtree, so a descendant that matches a
                // rule later is tinted again with its own colour.
                TintRenderers(child.gameObject, tint);
                // GetComponents rather than GetComponentsInChildren, so only this transform's own
                // systems are recoloured and capped.
                foreach (ParticleSystem ps in child.GetComponents<ParticleSystem>())
                {
                    ParticleSystem.MainModule main = ps.main;
                    main.startColor = tint;
                    // The cap only lowers the limit: a maxParticles of 50 becomes 12, while a
                    // limit of 5 stays 5.
                    if (main.maxParticles > emissionCap) main.maxParticles = emissionCap;
                }
            }
        }

        // Tunes copied particles into a steady ambient emitter: colours, rate,
        // lifetime, size, speed and shape radius.
        private static void TuneAmbientParticles(GameObject root,
            Color colorA, Color colorB, float rate, int maxParticles,
            float minLife, float maxLife, float minSize, float maxSize,
            float minSpeed, float maxSpeed, float radius)
        {
            // Renderer materials get colorA only; colorB is used just as the other end of the
            // particles' start colour range.
            TintRenderers(root, colorA);
            // Every system under the root, inactive ones included, gets the same values.
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.loop = true;
                // World simulation space leaves emitted particles where they were spawned when the
                // parent moves.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = maxParticles;
                // Each particle starts at a random colour between the two given colours.
                main.startColor = new ParticleSystem.MinMaxGradient(colorA, colorB);
                main.startLifetime = new ParticleSystem.MinMaxCurve(minLife, maxLife);
                main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
                main.startSpeed = new ParticleSystem.MinMaxCurve(minSpeed, maxSpeed);

                ParticleSystem.EmissionModule emission = ps.emission;
                emission.enabled = true;
                emission.rateOverTime = rate;
                // An empty burst array removes the stock bursts, so only the steady rate emits.
                // Wisps: 5 per second with lifetimes up to 1.15 seconds keeps about 6 alive, under
                // the cap of 16.
                emission.SetBursts(new ParticleSystem.Burst[0]);

                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                // The shape module is forced on so the radius takes effect even if the stock
                // system had it off.
                shape.radius = radius;
            }
        }

        /// <summary>
        /// Recolours every renderer under the root, inactive ones included, by giving each material
        /// slot a tinted copy. Only the colour properties a shader has are set.
        /// </summary>
        private static void TintRenderers(GameObject root, Color color)
        {
            // Materials are copied before tinting, so shared stock assets stay untouched.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                // The array from sharedMaterials is edited and then assigned back; writing into it
                // alone does not change the renderer.
                Material[] mats = renderers[r].sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i])
                    {
                        // A new copy is made on every call, so a subtree tinted twice ends up with
                        // a copy of a copy.
                        Material copy = new Material(mats[i]);
                        if (copy.HasProperty("_TintColor")) copy.SetColor("_TintColor", color);
                        if (copy.HasProperty("_Color")) copy.SetColor("_Color", color);
                        if (copy.HasProperty("_EmissionColor")) copy.SetColor("_EmissionColor", color);
                        mats[i] = copy;
                        changed = true;
                    }
                }
                // Null slots stay null, and renderers with no non-null material are not written
                // back.
                if (changed) renderers[r].sharedMaterials = mats;
            }
        }

        // Keeps only the visible part of a cloned prefab: every MonoBehaviour and
        // Rigidbody is removed.
        private static void StripNonVisual(GameObject root)
        {
            // Includes inactive children. DestroyImmediate removes the components at once, so
            // later lookups and clones within the same setup no longer see them.
            MonoBehaviour[] behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                if (behaviours[i]) Object.DestroyImmediate(behaviours[i]);
            }
            // Rigidbodies go after the behaviours; a component that requires a Rigidbody would
            // block the Rigidbody's removal while it still exists.
            Rigidbody[] rigidbodies = root.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < rigidbodies.Length; i++)
            {
                if (rigidbodies[i]) Object.DestroyImmediate(rigidbodies[i]);
            }
        }

        /// <summary>
        /// Depth-first search that checks the root itself first and returns the first transform
        /// whose name matches exactly, or null.
        /// </summary>
        private static Transform FindNamed(Transform root, string childName)
        {
            if (!root) return null;
            if (root.name == childName) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindNamed(root.GetChild(i), childName);
                if (found) return found;
            }
            return null;
        }

        /// <summary>
        /// Each projectile has its own TryOptional, so one failure leaves the others intact. A
        /// prefab is added to content whenever its field was assigned, even if its builder returned
        /// or threw partway through.
        /// </summary>
        private static void CreateProjectiles()
        {
            TryOptional("Chakram Manifesting", CreateChakramProjectile);
            if (chakramProjectilePrefab) Content.AddProjectilePrefab(chakramProjectilePrefab);

            TryOptional("Plume Knives", CreatePlumeKnivesProjectile);
            if (plumeKnivesProjectilePrefab) Content.AddProjectilePrefab(plumeKnivesProjectilePrefab);

            TryOptional("Despair Paradox", CreateDespairParadoxProjectile);
            if (despairParadoxProjectilePrefab) Content.AddProjectilePrefab(despairParadoxProjectilePrefab);

            // Index logging is deferred: the projectile indices are written once the catalog is
            // available, and the effect indices once the game has loaded.
            ProjectileCatalog.catalogAvailability.CallWhenAvailable(LogProjectileCatalog);
            RoR2Application.onLoad += LogEffectCatalog;
        }

        // Loads a clip from the bundle and logs its properties for diagnosis.
        private static AudioClip LoadClip(AssetBundle assetBundle, string name)
        {
            // A null bundle is treated like a missing asset.
            AudioClip clip = assetBundle
                ? assetBundle.LoadAsset<AudioClip>(name) : null;
            if (!clip)
            {
                Log.Warning(name + " was not in lucanabundle. That sound stays silent until the bundle is rebuilt.");
                return null;
            }

            // The placeholder "?" remains for any value not yet read when a property throws, and
            // load then shows the exception type name instead.
            string samples = "?", load = "?", channels = "?";
            try
            {
                samples = clip.samples.ToString();
                load = clip.loadState.ToString();
                channels = clip.channels.ToString();
            }
            catch (Exception e) { load = e.GetType().Name; }
            // The length is written with up to three decimals.
            Log.Info("clip " + name + " length=" + clip.length.ToString("0.###")
                + " samples=" + samples + " load=" + load + " channels=" + channels);
            return clip;
        }

        // Cloned from MageLightningboltBasic. Its impact explosion is replaced by a
        // single-target impact that keeps the stock impact effect.
        private static void CreateChakramProjectile()
        {
            // The chakram is built on the stock lightning bolt; without it the method stops and
            // the field stays null.
            GameObject source = LegacyResourcesAPI.Load<GameObject>(
                "Prefabs/Projectiles/MageLightningboltBasic");
            if (!source)
            {
                Log.Error("could not load MageLightningboltBasic to clone for the chakram projectile");
                return;
            }

            chakramProjectilePrefab = PrefabAPI.InstantiateClone(source, "LucanaChakramProjectile");
            GameObject stockImpactEffect = null;
            // The stock impact effect is saved before the explosion component is destroyed, so the
            // new single-target impact can reuse it.
            ProjectileImpactExplosion explosion = chakramProjectilePrefab
                .GetComponent<ProjectileImpactExplosion>();
            if (explosion)
            {
                stockImpactEffect = explosion.impactEffect;
                Object.DestroyImmediate(explosion);
            }

            ProjectileSingleTargetImpact impact = chakramProjectilePrefab
                .GetComponent<ProjectileSingleTargetImpact>();
            if (!impact) impact = chakramProjectilePrefab.AddComponent<ProjectileSingleTargetImpact>();
            // The bolt ends on hitting world geometry as well as on hitting a target.
            impact.destroyOnWorld = true;
            impact.destroyWhenNotAlive = true;
            // If the stock prefab had no explosion, or the explosion had no effect, the impact
            // keeps whatever effect it already had.
            if (stockImpactEffect) impact.impactEffect = stockImpactEffect;

            ProjectileSimple simple = chakramProjectilePrefab.GetComponent<ProjectileSimple>();
            if (!simple) simple = chakramProjectilePrefab.AddComponent<ProjectileSimple>();
            simple.desiredForwardSpeed = LucanaStaticValues.chakramSpeed;
            simple.lifetime = LucanaStaticValues.chakramLifetime;

            // Only gravity is changed here; unlike ConfigureBolt, kinematic state and collision
            // mode are left as cloned.
            Rigidbody body = chakramProjectilePrefab.GetComponent<Rigidbody>();
            if (body) body.useGravity = false;

            ProjectileController controller =
                chakramProjectilePrefab.GetComponent<ProjectileController>();
            // Returning here leaves the prefab assigned, so CreateProjectiles still adds it, but
            // with no new ghost and no LucanaBrandOnHit.
            if (!controller)
            {
                Log.Error("chakram projectile has no ProjectileController.");
                return;
            }
            controller.procCoefficient = 1f;
            SilenceStockProjectileAudio(controller);
            // The stock ghost's name is captured before the ghost is replaced, so the log below
            // can show both.
            string chakramGhostName = controller.ghostPrefab
                ? controller.ghostPrefab.name : "null";
            // Stripped before the new ghost is attached, so only colliders, hurt boxes and their
            // objects remain on the projectile itself.
            HideStockProjectileVisuals(chakramProjectilePrefab);
            chakramGhostPrefab = PrefabAPI.CreateEmptyPrefab("LucanaChakramGhost");
            // A freshly created empty prefab, so this check normally finds nothing and the
            // component is added.
            if (!chakramGhostPrefab.GetComponent<ProjectileGhostController>())
            {
                chakramGhostPrefab.AddComponent<ProjectileGhostController>();
            }
            // The chakram disc is drawn by its own component on the ghost.
            try { LucanaChakramDisc.Attach(chakramGhostPrefab, _assetBundle); }
            catch (Exception e)
            {
                Log.Warning("Chakram disc setup failed. The throw still fires. " + e);
            }
            controller.ghostPrefab = chakramGhostPrefab;
            // Also blanks the controller's addressable ghost fields, so the stock ghost is not
            // loaded instead of the new one.
            ClearOptionalGhostReference(controller, chakramGhostPrefab);

            // Counts renderers that survived stripping, which are only those sharing an object
            // with a collider, for the debug line.
            int leftoverRenderers = chakramProjectilePrefab
                .GetComponentsInChildren<Renderer>(true).Length;
            Log.Debug("Chakram projectile=" + chakramProjectilePrefab.name
                + " sourceGhost=" + chakramGhostName
                + " ghost=" + chakramGhostPrefab.name
                + " mesh=" + (LucanaChakramDisc.SharedMesh
                    ? LucanaChakramDisc.SharedMesh.name : "null")
                + " material=" + (LucanaChakramDisc.SharedMaterial
                    ? LucanaChakramDisc.SharedMaterial.name : "null")
                + " leftoverRenderers=" + leftoverRenderers);

            // The ghost helper is added once; LucanaBrandOnHit is added unconditionally, but this
            // prefab is new each run.
            if (!chakramProjectilePrefab.GetComponent<LucanaEnsureGhost>())
            {
                chakramProjectilePrefab.AddComponent<LucanaEnsureGhost>();
            }
            chakramProjectilePrefab.AddComponent<LucanaBrandOnHit>();
        }

        // Cloned from the stock Arrow, with MageFireboltBasic as the fallback.
        private static void CreatePlumeKnivesProjectile()
        {
            // Arrow is tried first; the name is tracked only for the log line.
            GameObject source = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/Arrow");
            string sourceName = "Arrow";
            if (!source)
            {
                source = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/MageFireboltBasic");
                sourceName = "MageFireboltBasic";
            }
            if (!source)
            {
                Log.Error("could not load Arrow or MageFireboltBasic for Plume Knives");
                return;
            }
            Log.Info("Plume Knives projectile cloned from Prefabs/Projectiles/" + sourceName);

            plumeKnivesProjectilePrefab = PrefabAPI.InstantiateClone(source, "LucanaPlumeKnivesProjectile");
            // The clone gets its NetworkIdentity and network registration before any components
            // are removed.
            EnsureNetworkIdentity(plumeKnivesProjectilePrefab, true);

            // Nothing in this prefab should add its own explosion, stick or fuse.
            StripImpactExplosion(plumeKnivesProjectilePrefab);
            // Each removal is a no-op when the source prefab lacks that component, which differs
            // between Arrow and the firebolt fallback.
            DestroyIfPresent<ProjectileOverlapAttack>(plumeKnivesProjectilePrefab);
            DestroyIfPresent<ProjectileStickOnImpact>(plumeKnivesProjectilePrefab);
            DestroyIfPresent<ProjectileFuse>(plumeKnivesProjectilePrefab);

            // Dies on any target or on the world, one damage tick.
            ProjectileSingleTargetImpact impact = plumeKnivesProjectilePrefab
                .GetComponent<ProjectileSingleTargetImpact>();
            if (!impact) impact = plumeKnivesProjectilePrefab.AddComponent<ProjectileSingleTargetImpact>();
            impact.destroyOnWorld = true;
            impact.destroyWhenNotAlive = true;

            // ConfigureBolt replaces a speed below 1, a lifetime below 0.05 or a ghost scale below
            // 0.05; the ghost here is not set to loop.
            ConfigureBolt(plumeKnivesProjectilePrefab, LucanaStaticValues.plumeKnivesSpeed, LucanaStaticValues.plumeKnivesLifetime, plumeTint, 0.55f,
                "LucanaPlumeKnivesGhost", false);
            plumeKnivesProjectilePrefab.AddComponent<LucanaBrandOnHit>();
        }

        // A stripped, invisible bolt that carries the Despair Paradox well component.
        private static void CreateDespairParadoxProjectile()
        {
            // The same source as the chakram, cloned separately under its own name.
            GameObject source = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/MageLightningboltBasic");
            if (!source)
            {
                Log.Error("could not load MageLightningboltBasic for Despair Paradox");
                return;
            }
            Log.Info("Despair Paradox projectile cloned from Prefabs/Projectiles/MageLightningboltBasic");

            despairParadoxProjectilePrefab = PrefabAPI.InstantiateClone(source, "LucanaDespairParadoxProjectile");
            EnsureNetworkIdentity(despairParadoxProjectilePrefab, true);

            // Every impact-type component is removed, including the single-target impact, so none
            // of these parts ends the bolt on contact.
            StripImpactExplosion(despairParadoxProjectilePrefab);
            DestroyIfPresent<ProjectileSingleTargetImpact>(despairParadoxProjectilePrefab);
            DestroyIfPresent<ProjectileOverlapAttack>(despairParadoxProjectilePrefab);
            DestroyIfPresent<ProjectileStickOnImpact>(despairParadoxProjectilePrefab);
            DestroyIfPresent<ProjectileFuse>(despairParadoxProjectilePrefab);

            // A fixed lifetime of 18 seconds, rather than a value from LucanaStaticValues.
            const float endLifetime = 18f;
            ConfigureBolt(despairParadoxProjectilePrefab, LucanaStaticValues.despairParadoxSpeed, endLifetime, paradoxTint, 0.35f, "LucanaDespairParadoxGhost", true);

            // Added to the projectile itself, so the well runs on the networked projectile object.
            if (!despairParadoxProjectilePrefab.GetComponent<LucanaDespairParadoxWell>())
            {
                despairParadoxProjectilePrefab.AddComponent<LucanaDespairParadoxWell>();
            }

            ProjectileController controller =
                despairParadoxProjectilePrefab.GetComponent<ProjectileController>();
            if (controller)
            {
                // With no ghost prefab and no ghost addresses left, nothing is spawned to draw the
                // bolt.
                controller.ghostPrefab = null;
                ClearGhostAddresses(controller);
                // Turns off client-side prediction for this projectile.
                controller.allowPrediction = false;
            }

            // Renderers and lights are disabled rather than destroyed, so the objects and
            // components stay on the prefab, invisible.
            foreach (Renderer r in despairParadoxProjectilePrefab.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }
            foreach (Light l in despairParadoxProjectilePrefab.GetComponentsInChildren<Light>(true))
            {
                l.enabled = false;
            }

            Log.Info("Despair Paradox well component is on " + despairParadoxProjectilePrefab.name + " (projectile, not the ghost)");
        }

        /// <summary>
        /// Removes the impact explosion if present; a prefab without one is unchanged.
        /// </summary>
        private static void StripImpactExplosion(GameObject projectile)
        {
            ProjectileImpactExplosion explosion = projectile.GetComponent<ProjectileImpactExplosion>();
            if (explosion) Object.DestroyImmediate(explosion);
        }

        // Sets speed, lifetime and physics on a cloned bolt and gives it a tinted,
        // scaled copy of its stock ghost.
        private static void ConfigureBolt(GameObject projectile, float speed, float lifetime,
            Color tint, float ghostScale, string ghostName, bool loopGhost)
        {
            // Bad inputs are replaced, not rejected. Example: a speed of 0.5 logs a warning and
            // becomes 40, while a speed of exactly 1 is kept.
            if (speed < 1f)
            {
                Log.Warning(projectile.name + " speed " + speed + " is too small. Using 40.");
                speed = 40f;
            }
            if (lifetime < 0.05f)
            {
                Log.Warning(projectile.name + " lifetime " + lifetime + " is too small. Using 0.5.");
                lifetime = 0.5f;
            }
            if (ghostScale < 0.05f)
            {
                Log.Warning(projectile.name + " ghost scale " + ghostScale + " is too small. Using 0.55.");
                ghostScale = 0.55f;
            }

            ProjectileSimple simple = projectile.GetComponent<ProjectileSimple>();
            if (!simple) simple = projectile.AddComponent<ProjectileSimple>();
            simple.desiredForwardSpeed = speed;
            simple.lifetime = lifetime;
            // With no expired effect, nothing is spawned when the lifetime runs out.
            simple.lifetimeExpiredEffect = null;

            Rigidbody body = projectile.GetComponent<Rigidbody>();
            if (body)
            {
                // The body is made dynamic without gravity; continuous dynamic detection keeps
                // fast bolts from passing through thin colliders between physics steps.
                body.isKinematic = false;
                body.useGravity = false;
                body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            }

            string ghostLine = "ghost=none";
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.procCoefficient = 1f;
                SilenceStockProjectileAudio(controller);

                if (controller.ghostPrefab)
                {
                    // The ghost is built only when the stock bolt had one; otherwise the
                    // controller is left without a new ghost and a warning is logged.
                    GameObject ghost = CreateTintedGhost(controller.ghostPrefab, ghostName, tint);
                    // The scale is overwritten, not multiplied: a ghost scale of 0.55 gives (0.55,
                    // 0.55, 0.55) whatever the stock ghost's scale was.
                    ghost.transform.localScale = Vector3.one * ghostScale;

                    // The ghost gets its own NetworkIdentity and network registration, just like
                    // the projectile.
                    EnsureNetworkIdentity(ghost, true);
                    if (!ghost.GetComponent<ProjectileGhostController>())
                    {
                        ghost.AddComponent<ProjectileGhostController>();
                    }

                    if (loopGhost)
                    {
                        // Only the Despair Paradox passes true here.
                        LoopParticles(ghost);
                    }

                    controller.ghostPrefab = ghost;

                    // Only the x scale is logged, because the scale was set uniformly above.
                    ghostLine = "ghost=" + ghost.name
                        + " ghostScale=" + ghost.transform.localScale.x.ToString("0.##")
                        + " ghostNetId="
                        + (ghost.GetComponent<NetworkIdentity>() ? "True" : "False");
                }
                else
                {
                    Log.Warning(projectile.name + " source prefab has no ghostPrefab.");
                }
            }

            // Read after the clone was already given an identity, so the log confirms that step
            // took effect.
            bool hasNetworkIdentity = projectile.GetComponent<NetworkIdentity>() != null;
            Log.Info(projectile.name
                + " speed=" + simple.desiredForwardSpeed.ToString("0.##")
                + " lifetime=" + simple.lifetime.ToString("0.###")
                + " netId=" + hasNetworkIdentity
                + " " + ghostLine);
        }

        /// <summary>
        /// Turns looping and emission on for every system in the ghost, inactive ones included; all
        /// other particle settings are left as cloned.
        /// </summary>
        private static void LoopParticles(GameObject ghost)
        {
            ParticleSystem[] particles = ghost.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < particles.Length; i++)
            {
                ParticleSystem.MainModule main = particles[i].main;
                main.loop = true;
                ParticleSystem.EmissionModule emission = particles[i].emission;
                emission.enabled = true;
            }
        }

        /// <summary>
        /// Adds a NetworkIdentity only when missing, and registers the prefab with PrefabAPI when
        /// asked; a null prefab does nothing.
        /// </summary>
        private static void EnsureNetworkIdentity(GameObject prefab, bool register)
        {
            if (!prefab) return;
            if (prefab.GetComponent<NetworkIdentity>() == null)
            {
                prefab.AddComponent<NetworkIdentity>();
            }

            if (register)
            {
                PrefabAPI.RegisterNetworkPrefab(prefab);
            }
        }

        /// <summary>
        /// Removes the first component of type T on the prefab's own object; children are not
        /// searched.
        /// </summary>
        private static void DestroyIfPresent<T>(GameObject prefab) where T : Component
        {
            T component = prefab.GetComponent<T>();
            if (component) Object.DestroyImmediate(component);
        }

        /// <summary>
        /// Logs only the two projectiles built through ConfigureBolt.
        /// </summary>
        private static void LogProjectileCatalog()
        {
            LogProjectileIndex("Plume Knives", plumeKnivesProjectilePrefab);
            LogProjectileIndex("Despair Paradox", despairParadoxProjectilePrefab);
        }

        private static void LogProjectileIndex(string label, GameObject prefab)
        {
            // The index is -1 when the prefab is null, as well as when the catalog returns -1, and
            // both cases log as errors.
            int index = prefab ? ProjectileCatalog.GetProjectileIndex(prefab) : -1;
            string netId = prefab && prefab.GetComponent<NetworkIdentity>() ? "netId=yes" : "netId=NO";
            if (index < 0)
            {
                Log.Error(label + " catalogIndex=-1 " + netId + " (not registered)");
                return;
            }
            Log.Info(label + " catalogIndex=" + index + " " + netId);
        }

        private static void LogEffectCatalog()
        {
            LogEffectIndex("Despair detonate burst", despairDetonateBurstPrefab);
            LogEffectIndex("Despair detonate sparks", despairDetonateSparkPrefab);
            LogEffectIndex("Despair collapse", despairCollapsePrefab);
            LogEffectIndex("Eclipse scatter", eclipseScatterPrefab);
            LogEffectIndex("Despair Paradox cast", paradoxCastPrefab);
            LogEffectIndex("Eclipse cast burst", despairBurstPrefab);
            LogEffectIndex("Eclipse last feather", eclipseFeatherPrefab);
        }

        private static void LogEffectIndex(string label, GameObject prefab)
        {
            // The effect index is cast to int, so a missing prefab and an unknown prefab both
            // reach the error branch.
            int index = prefab ? (int)EffectCatalog.FindEffectIndexFromPrefab(prefab) : -1;
            string netId = prefab && prefab.GetComponent<NetworkIdentity>() ? "netId=yes" : "netId=NO";
            if (index < 0)
            {
                Log.Error(label + " effectIndex=-1 " + netId + " (not registered)");
                return;
            }
            Log.Info(label + " effectIndex=" + index + " " + netId);
        }

        // A tinted copy of a stock ghost. Renderers get copied materials rather than
        // edits in place, since the source shares its materials with the stock bolt.
        private static GameObject CreateTintedGhost(GameObject originalGhost, string newName, Color tint)
        {
            // Cloned with network registration off; ConfigureBolt adds the identity and
            // registration afterwards.
            GameObject ghost = PrefabAPI.InstantiateClone(originalGhost, newName, false);
            foreach (Renderer renderer in ghost.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = renderer.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (!mats[i]) continue;
                    // A new material per slot, with only _TintColor and _Color changed if the
                    // shader has them.
                    Material copy = new Material(mats[i]);
                    if (copy.HasProperty("_TintColor")) copy.SetColor("_TintColor", tint);
                    if (copy.HasProperty("_Color")) copy.SetColor("_Color", tint);
                    mats[i] = copy;
                }
                // Written back for every renderer, so null slots stay null and the others point at
                // the copies.
                renderer.sharedMaterials = mats;
            }
            foreach (ParticleSystem ps in ghost.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                // A single colour replaces whatever start colour or gradient the stock ghost used.
                main.startColor = tint;
            }
            foreach (TrailRenderer trail in ghost.GetComponentsInChildren<TrailRenderer>(true))
            {
                trail.startColor = tint;
                // Trails fade from the full tint to the same colour at zero alpha: plumeTint
                // (0.55, 0.08, 0.62, 1) ends at (0.55, 0.08, 0.62, 0).
                trail.endColor = new Color(tint.r, tint.g, tint.b, 0f);
            }
            foreach (Light light in ghost.GetComponentsInChildren<Light>(true))
            {
                // Lights are recoloured but stay enabled.
                light.color = tint;
            }
            return ghost;
        }

        // Points the controller at the given ghost and blanks its addressable ghost
        // references, so the stock ghost is not loaded in its place.
        public static void ClearOptionalGhostReference(
            ProjectileController controller, GameObject ghost)
        {
            // A null controller returns at once. A null ghost leaves ghostPrefab as it is but
            // still blanks the address fields, and the combined loader then gets no direct
            // reference.
            if (!controller) return;
            if (ghost) controller.ghostPrefab = ghost;

            // Searches public and non-public instance fields; only these three exact names are
            // touched, and names the type lacks are simply never matched.
            const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            foreach (FieldInfo field in typeof(ProjectileController).GetFields(Any))
            {
                if (field.Name == "ghostPrefabAddress"
                    || field.Name == "ghostPrefabReference"
                    || field.Name == "ghostAssetOrDirectReference")
                {
                    try
                    {
                        object original = field.GetValue(controller);
                        string before = DescribeGhostField(original);
                        // Strings become empty; the combined loader is blanked and pointed at the
                        // ghost; any other type is blanked in place through BlankAddress.
                        if (field.FieldType == typeof(string))
                        {
                            field.SetValue(controller, "");
                        }
                        else if (field.Name == "ghostAssetOrDirectReference")
                        {
                            AssignDirectGhost(original, ghost);
                        }
                        else
                        {
                            BlankAddress(original);
                        }
                        // Logs the value before and after, so the debug log shows whether the
                        // change reached the controller.
                        Log.Debug(controller.name + " " + field.Name
                            + " type=" + field.FieldType.Name
                            + " before=" + before
                            + " after=" + DescribeGhostField(field.GetValue(controller))
                            + " ghostPrefab=" + (controller.ghostPrefab ? controller.ghostPrefab.name : "null"));
                    }
                    catch (Exception e)
                    {
                        // A failure on one field is logged and the loop moves on to the next
                        // field.
                        Log.Warning(controller.name + " " + field.Name + " was left alone. "
                            + e.GetType().Name + ": " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Clears every instance field whose name starts with ghostPrefab, except fields typed as
        /// GameObject, so the ghost prefab reference itself is kept.
        /// </summary>
        private static void ClearGhostAddresses(ProjectileController controller)
        {
            const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            foreach (FieldInfo field in typeof(ProjectileController).GetFields(Any))
            {
                if (!field.Name.StartsWith("ghostPrefab")
                    || field.FieldType == typeof(GameObject)) continue;

                try
                {
                    if (field.FieldType == typeof(string))
                    {
                        field.SetValue(controller, "");
                    }
                    else
                    {
                        // Non-string fields are replaced by a new instance built from a single
                        // empty-string argument; a type without such a constructor throws, and the
                        // catch below logs it.
                        field.SetValue(controller, Activator.CreateInstance(field.FieldType, ""));
                    }
                    Log.Info(controller.name + " cleared ghost field " + field.Name);
                }
                catch (Exception e)
                {
                    Log.Warning(controller.name + " could not clear " + field.Name
                        + ". " + e.GetType().Name + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Blanks the loader's address first, then sets its directRef property if that property
        /// exists and is writable; with a null ghost only the blanking happens.
        /// </summary>
        private static void AssignDirectGhost(object loader, GameObject ghost)
        {
            if (loader == null) return;
            BlankAddress(loader);
            if (!ghost) return;

            PropertyInfo directRef = loader.GetType().GetProperty("directRef");
            if (directRef != null && directRef.CanWrite) directRef.SetValue(loader, ghost, null);
        }

        /// <summary>
        /// Empties the GUID and sub-object name strings when present, then recurses into a nested
        /// _address field; the recursion ends on a null value or a type with no _address.
        /// </summary>
        private static void BlankAddress(object value)
        {
            if (value == null) return;
            const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            Type type = value.GetType();
            // Type.GetField does not return private fields declared on base classes, so these
            // names are found only on the object's own type or when they are not private.
            FieldInfo guid = type.GetField("m_AssetGUID", Any);
            if (guid != null && guid.FieldType == typeof(string)) guid.SetValue(value, "");
            FieldInfo subobject = type.GetField("m_SubObjectName", Any);
            if (subobject != null && subobject.FieldType == typeof(string)) subobject.SetValue(value, "");
            FieldInfo address = type.GetField("_address", Any);
            if (address != null) BlankAddress(address.GetValue(value));
        }

        /// <summary>
        /// Builds a short text for logging: "none" for null, "empty" or the text for strings,
        /// otherwise the GUID or the type name, replaced by the nested address when one exists.
        /// Example: "address=empty direct=LucanaChakramGhost valid=False".
        /// </summary>
        private static string DescribeGhostField(object value)
        {
            if (value == null) return "none";
            if (value is string text) return string.IsNullOrEmpty(text) ? "empty" : text;

            const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            string details = GhostAddressGuid(value);
            FieldInfo address = value.GetType().GetField("_address", Any);
            if (address != null) details = "address=" + DescribeGhostField(address.GetValue(value));
            FieldInfo direct = value.GetType().GetField("_directRef", Any);
            if (direct != null)
            {
                GameObject obj = direct.GetValue(value) as GameObject;
                details += " direct=" + (obj ? obj.name : "null");
            }
            // GetMethod by name alone finds public methods only, and throws if the name is
            // overloaded; that exception reaches the catch in ClearOptionalGhostReference.
            MethodInfo valid = value.GetType().GetMethod("RuntimeKeyIsValid");
            if (valid != null && valid.ReturnType == typeof(bool))
            {
                details += " valid=" + valid.Invoke(value, null);
            }
            return details;
        }

        /// <summary>
        /// Reads a public AssetGUID property; a type without one is described by its type name
        /// instead.
        /// </summary>
        private static string GhostAddressGuid(object value)
        {
            if (value == null) return "none";
            PropertyInfo property = value.GetType().GetProperty("AssetGUID");
            if (property == null) return value.GetType().Name;
            string guid = property.GetValue(value, null) as string;
            return string.IsNullOrEmpty(guid) ? "empty" : guid;
        }

        // Removes the stock bolt's visuals: every child without a collider or hurt
        // box, then renderers, particles, trails, lights and sphere meshes.
        private static void HideStockProjectileVisuals(GameObject projectile)
        {
            // Only direct children are checked here. Any child with a Collider or HurtBox is kept
            // along with its whole subtree, and the rest are collected first and destroyed
            // afterwards, so removals do not shift the indices mid-loop.
            List<GameObject> childrenToDestroy = new List<GameObject>();
            for (int i = 0; i < projectile.transform.childCount; i++)
            {
                Transform child = projectile.transform.GetChild(i);
                if (child.GetComponent<Collider>() || child.GetComponent<HurtBox>())
                {
                    continue;
                }
                childrenToDestroy.Add(child.gameObject);
            }
            for (int i = 0; i < childrenToDestroy.Count; i++)
            {
                Object.DestroyImmediate(childrenToDestroy[i]);
            }

            Renderer[] renderers = projectile.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                // A renderer that shares its object with a collider is kept; the others, the
                // root's included, are removed.
                if (renderers[i] && !renderers[i].GetComponent<Collider>())
                {
                    Object.DestroyImmediate(renderers[i]);
                }
            }

            // Particles, trails and lights are removed everywhere, including under the kept
            // collider children.
            ParticleSystem[] particles = projectile.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < particles.Length; i++)
            {
                if (particles[i])
                {
                    Object.DestroyImmediate(particles[i]);
                }
            }

            TrailRenderer[] trails = projectile.GetComponentsInChildren<TrailRenderer>(true);
            for (int i = 0; i < trails.Length; i++)
            {
                if (trails[i])
                {
                    Object.DestroyImmediate(trails[i]);
                }
            }

            Light[] lights = projectile.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i])
                {
                    Object.DestroyImmediate(lights[i]);
                }
            }

            // Runs last, to catch sphere objects inside the kept subtrees.
            StripSphereMeshes(projectile);
        }

        // Strips every sphere a stock prefab drew as its body.
        public static void StripSphereMeshes(GameObject projectile)
        {
            // Matches only the exact names "Sphere" and "Sphere (1)" below the root. The mesh
            // renderer is always removed, but the object itself is removed only when it has no
            // collider.
            if (!projectile) return;
            Transform[] children = projectile
                .GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < children.Length; i++)
            {
                Transform child = children[i];
                // The array is taken before any removal, so entries under an object that was
                // already destroyed test false here and are skipped.
                if (!child || child == projectile.transform) continue;
                if (child.name != "Sphere" && child.name != "Sphere (1)") continue;

                MeshRenderer mesh = child.GetComponent<MeshRenderer>();
                if (mesh) Object.DestroyImmediate(mesh);
                if (!child.GetComponent<Collider>())
                    Object.DestroyImmediate(child.gameObject);
            }
        }

        // Clears the stock start sound and flight loop.
        private static void SilenceStockProjectileAudio(ProjectileController controller)
        {
            if (!controller) return;
            // Clears the start sound; the flight loop field is looked up among non-public instance
            // fields only, and nothing changes when it is not found.
            controller.startSound = string.Empty;

            const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Instance;
            FieldInfo loop = typeof(ProjectileController).GetField("flightSoundLoop", Any);
            if (loop != null) loop.SetValue(controller, null);
        }

        // The runtime SFX scale every clip is multiplied by: the game's sfx and
        // master volume cvars times the mod's own volume setting.
        public static float SfxVolumeScale()
        {
            // Example: sfx "50" and master "100" give 0.5 × 1 = 0.5; with a mod setting of 0.8 the
            // result is 0.4.
            float sfx = ReadVolumeRaw("volume_sfx");
            float master = ReadVolumeRaw("volume_master");
            float baseVolume = ToVolumeUnit(sfx) * ToVolumeUnit(master);

            // A missing config entry counts as 1, and negative settings become 0. There is no
            // upper limit, so a setting of 2 doubles the game's volume.
            float configVolume = LucanaConfig.sfxVolume != null
                ? Mathf.Max(0f, LucanaConfig.sfxVolume.Value) : 1f;
            float final = baseVolume * configVolume;

            // Logs on the first call and afterwards only when a raw value or the result changes,
            // compared exactly as floats.
            if (!hasSfxVolume || sfx != loggedSfxRaw || master != loggedMasterRaw || final != loggedApplied)
            {
                hasSfxVolume = true;
                loggedSfxRaw = sfx;
                loggedMasterRaw = master;
                loggedApplied = final;
                Log.Debug("sfx volume raw sfx=" + sfx.ToString("0.##")
                    + " master=" + master.ToString("0.##")
                    + " unit=" + baseVolume.ToString("0.###")
                    + " config=" + configVolume.ToString("0.##")
                    + " applied=" + final.ToString("0.###"));
            }
            return final;
        }

        /// <summary>
        /// Values above 1 are read as percentages. Examples: 150 becomes 1.5 and is clamped to 1;
        /// 0.7 stays 0.7; exactly 1 is not divided and stays 1; -5 clamps to 0.
        /// </summary>
        private static float ToVolumeUnit(float raw)
        {
            if (raw > 1f) raw /= 100f;
            return Mathf.Clamp01(raw);
        }

        /// <summary>
        /// Returns 100, meaning full volume, when there is no console, the cvar is unknown, the
        /// text does not parse, or any call throws.
        /// </summary>
        private static float ReadVolumeRaw(string name)
        {
            try
            {
                if (RoR2.Console.instance == null) return 100f;
                RoR2.ConVar.BaseConVar conVar = RoR2.Console.instance.FindConVar(name);
                if (conVar == null) return 100f;
                string value = conVar.GetString();
                float parsed;
                // Parsed with the invariant culture, so "0.5" reads the same whatever the player's
                // locale.
                if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) return parsed;
            }
            catch (Exception) { }
            return 100f;
        }
    }
}
