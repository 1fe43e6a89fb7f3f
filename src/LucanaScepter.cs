/*
 * Builds the Eclipse Requiem skill as a renamed copy of an existing SkillDef, with an icon decoded
 * from an embedded PNG. It also adds the skill's text and a damage-reducing buff, and hooks
 * HealthComponent.TakeDamage so that buff takes effect. When the Ancient Scepter plugin is loaded,
 * the copy is handed to it by reflection as the upgrade for the given body. OnFormSwitch runs only
 * on the server. It finds branded enemies within range, then either shields the caster and extends
 * their brands, or detonates a blast at each one.
 */
using BepInEx;
using BepInEx.Bootstrap;
using LucanaMod.Modules;
using RoR2;
using RoR2.Skills;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace LucanaMod.Survivors.Lucana
{
    public static class LucanaScepter
    {
        public static SkillDef skillDef;
        public static BuffDef dawnBuff;
        const float Range = 25f;
        const float BlastRadius = 6f;

        public static void Init(SkillDef original, string bodyName)
        {
            // LoadImage replaces this 2x2 size with the decoded image's own size, so the sprite
            // rectangle built below covers the whole picture.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            Sprite icon;
            using (Stream stream = typeof(LucanaScepter).Assembly.GetManifestResourceStream(
                "LucanaMod.texLucanaEclipseRequiem.png"))
            using (MemoryStream bytes = new MemoryStream())
            {
                // A missing resource throws before the skill, buff or hook exist, so none of them
                // are registered in that case.
                if (stream == null)
                    throw new InvalidOperationException("Eclipse Requiem icon is missing.");
                stream.CopyTo(bytes);
                // Passing true marks the texture non-readable after upload, so its pixels cannot
                // be read back on the CPU afterwards.
                if (!ImageConversion.LoadImage(texture, bytes.ToArray(), true))
                    throw new InvalidOperationException("Eclipse Requiem icon could not be decoded.");
            }

            texture.name = "texLucanaEclipseRequiem";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            icon.name = "texLucanaEclipseRequiem";

            // Instantiate clones the original, so renaming it and swapping its tokens and icon
            // leave the base skill untouched. The clone keeps every other serialized setting of
            // the original.
            skillDef = UnityEngine.Object.Instantiate(original);
            skillDef.name = skillDef.skillName = "LucanaEclipseRequiem";
            skillDef.skillNameToken = "PELVIBEX_LUCANA_SPECIAL_REQUIEM_NAME";
            skillDef.skillDescriptionToken = "PELVIBEX_LUCANA_SPECIAL_REQUIEM_DESCRIPTION";
            skillDef.icon = icon;
            Content.AddSkillDef(skillDef);
            LucanaMod.Modules.Language.Add(skillDef.skillNameToken, "Eclipse Requiem");
            // Range and BlastRadius are formatted with "0", so 25f shows as "25m" and 6f as "6m".
            // The 400%, 30% and 4s figures are literals and must be kept in step with the 4f
            // damage multiplier, the 0.7 multiplier and the 4f buff duration in code.
            LucanaMod.Modules.Language.Add(skillDef.skillDescriptionToken,
                "Switch between Veil and Eclipse forms. <style=cIsUtility>SCEPTER:</style> Enter Eclipse to detonate " +
                $"each Branded enemy within <style=cIsUtility>{Range:0}m</style> for <style=cIsDamage>400% damage</style> " +
                $"in a <style=cIsUtility>{BlastRadius:0}m</style> radius, preserving Brands. Enter Veil to refresh nearby " +
                $"Brands and reduce incoming damage by <style=cIsUtility>30%</style> for <style=cIsUtility>4s</style>.");
            dawnBuff = Content.CreateAndAddBuff("LucanaDawnChorus", icon, new Color(1f, 0.8f, 0.3f), false, false);
            // The hook is installed whether or not Ancient Scepter is present, so the dawn buff
            // reduces damage whenever any code applies it.
            On.RoR2.HealthComponent.TakeDamage += ReduceDamage;

            PluginInfo info;
            // Without the plugin, Init ends here quietly, with the skill and buff already
            // registered.
            if (!Chainloader.PluginInfos.TryGetValue("com.DestroyedClone.AncientScepter", out info)) return;
            try
            {
                Type type = info.Instance.GetType().Assembly.GetType("AncientScepter.AncientScepterItem", true);
                const BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy;
                // The singleton is looked up first as a static property, then as a static field,
                // so either form on the plugin's item class is accepted.
                object instance = type.GetProperty("instance", flags)?.GetValue(null)
                    ?? type.GetField("instance", flags)?.GetValue(null);
                MethodInfo register = type.GetMethod("RegisterScepterSkill", new[] { typeof(SkillDef), typeof(string), typeof(SkillDef) });
                // A null instance, a missing method or a false return are all turned into an
                // exception. That exception, along with any reflection error, is logged by the
                // catch below, and Init still returns normally.
                if (instance == null || register == null || !(bool)register.Invoke(instance, new object[] { skillDef, bodyName, original }))
                    throw new InvalidOperationException("Scepter rejected Eclipse Requiem registration.");
                Log.Info("Registered Eclipse Requiem with Ancient Scepter.");
            }
            catch (Exception error)
            {
                Log.Error("Eclipse Requiem compatibility failed: " + error);
            }
        }

        static void ReduceDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo info)
        {
            // The damage is scaled before the original method runs and only on the server; for
            // example, a 100-damage hit on a buffed body lands as 70.
            if (NetworkServer.active && self.body && self.body.HasBuff(dawnBuff)) info.damage *= 0.7f;
            orig(self, info);
        }

        public static void OnFormSwitch(CharacterBody body, bool eclipse)
        {
            // Clients and dead or missing casters do nothing, so effects and blasts are only
            // created once, by the server.
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive) return;
            var branded = new System.Collections.Generic.List<CharacterBody>();
            foreach (CharacterBody enemy in CharacterBody.readOnlyInstancesList)
            {
                // Bodies that are dead, or where either side has no team, are skipped before the
                // team test below would dereference them.
                if (!enemy || !enemy.healthComponent || !enemy.healthComponent.alive || !enemy.teamComponent || !body.teamComponent) continue;
                TeamMask enemies = TeamMask.GetEnemyTeams(body.teamComponent.teamIndex);
                if (!enemies.HasTeam(enemy.teamComponent.teamIndex)) continue;
                if (!enemy.HasBuff(LucanaBuffs.brandBuff)) continue;
                Vector3 distance = enemy.corePosition - body.corePosition;
                // Compares squared core-to-core distance with 625, which avoids a square root. An
                // enemy 24m away is counted; one 26m away is not.
                if (distance.sqrMagnitude <= Range * Range)
                    branded.Add(enemy);
            }

            if (!eclipse)
            {
                // Veil branch: the caster gets the 4s buff, and every brand DoT stack on a
                // gathered enemy is raised to at least brandDuration. Mathf.Max means a longer
                // remaining timer is never shortened.
                body.AddTimedBuff(dawnBuff, 4f);
                foreach (CharacterBody enemy in branded)
                {
                    DotController dots = DotController.FindDotController(enemy.gameObject);
                    if (!dots) continue;
                    foreach (DotController.DotStack dot in dots.dotStackList)
                        if (dot.dotIndex == LucanaBuffs.brandDotIndex)
                            dot.timer = Mathf.Max(dot.timer, LucanaStaticValues.brandDuration);
                }
                return;
            }

            // Positions are copied before any blast fires, so each blast lands where its enemy
            // stood at the switch, even if earlier blasts kill or push it.
            var origins = new System.Collections.Generic.List<Vector3>();
            foreach (CharacterBody enemy in branded)
                origins.Add(enemy.corePosition);

            foreach (Vector3 origin in origins)
            {
                // The visual is optional: a null prefab skips the effect but not the damage.
                if (LucanaAssets.despairDetonateBurstPrefab) EffectManager.SpawnEffect(LucanaAssets.despairDetonateBurstPrefab,
                    new EffectData { origin = origin, scale = BlastRadius }, true);
                // One 6m blast per branded enemy deals 4x the caster's damage with no falloff, and
                // crit is rolled per blast. Blasts are not deduplicated, so two branded enemies 3m
                // apart are each hit by both blasts. Brands are not removed here.
                new BlastAttack
                {
                    attacker = body.gameObject,
                    inflictor = body.gameObject,
                    teamIndex = body.teamComponent.teamIndex,
                    position = origin,
                    radius = BlastRadius,
                    baseDamage = body.damage * 4f,
                    baseForce = 0f,
                    crit = body.RollCrit(),
                    procCoefficient = 1f,
                    falloffModel = BlastAttack.FalloffModel.None,
                    attackerFiltering = AttackerFiltering.NeverHitSelf
                }.Fire();
            }
        }
    }
}
