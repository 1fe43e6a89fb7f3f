// Stand-in for the Ancient Scepter add-on (com.DestroyedClone.AncientScepter): skill registrations, and a body holding the scepter gets them.
using System.Collections.Generic;
using BepInEx;
using RoR2;
using RoR2.Skills;

namespace AncientScepter
{
    [BepInPlugin("com.DestroyedClone.AncientScepter", "StandaloneAncientScepter", "1.0.0")]
    public class AncientScepterMain : BaseUnityPlugin
    {
        private void Awake()
        {
            AncientScepterItem.instance = new AncientScepterItem();
        }
    }

    public class AncientScepterItem
    {
        private struct Registration
        {
            public SkillDef replacingDef;
            public string targetBodyName;
            public SkillDef targetDef;
        }

        private readonly List<Registration> registrations = new List<Registration>();

        public static AncientScepterItem instance { get; internal set; }

        public bool RegisterScepterSkill(SkillDef replacingDef, string targetBodyName, SkillDef targetDef)
        {
            if (!replacingDef || !targetDef || string.IsNullOrEmpty(targetBodyName))
                return false;
            registrations.Add(new Registration { replacingDef = replacingDef, targetBodyName = targetBodyName, targetDef = targetDef });
            return true;
        }

        // The host's part: the body picks up (held = true) or loses the scepter. While held, each
        // of its slots whose own skill is a registered original for this body gets the replacement.
        public void SetHeld(CharacterBody body, bool held)
        {
            if (!body)
                return;
            foreach (GenericSkill slot in body.GetComponents<GenericSkill>())
                foreach (Registration registration in registrations)
                    if (body.bodyIndex == BodyCatalog.FindBodyIndex(registration.targetBodyName) && slot.baseSkill == registration.targetDef)
                    {
                        if (held)
                            slot.SetSkillOverride(this, registration.replacingDef, GenericSkill.SkillOverridePriority.Upgrade);
                        else
                            slot.UnsetSkillOverride(this, registration.replacingDef, GenericSkill.SkillOverridePriority.Upgrade);
                    }
        }
    }
}
