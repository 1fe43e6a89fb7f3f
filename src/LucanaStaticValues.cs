/*
 * Compile-time tuning values for the survivor's skills and glide, grouped by the prefix of each
 * ability and read directly by callers. Several groups are tied to each other arithmetically, so
 * changing one value can break a relation another value was set to match.
 */
namespace LucanaMod.Survivors.Lucana {
    public static class LucanaStaticValues {
        public const float chakramDamageCoefficient = 2f;
        public const float chakramBaseDuration = 0.6f;
        public const float chakramSpeed = 120f;
        /// <summary>
        /// chakramSpeed × chakramLifetime = 120 × 2 = 240.
        /// </summary>
        public const float chakramLifetime = 2f;

        public const float brandDamagePerSecond = 0.5f;
        public const float brandDuration = 5f;
        /// <summary>
        /// brandDuration / brandTickInterval gives 10 ticks; brandDamagePerSecond × brandDuration =
        /// 2.5.
        /// </summary>
        public const float brandTickInterval = 0.5f;

        public const float ringDamageCoefficient = 3f;
        public const float ringDuration = 5f;
        public const float ringRadius = 6f;
        public const float ringTickInterval = 0.25f;
        // Minimum time between hits on the same target.
        public const float ringPerTargetHitInterval = 1f;
        public const float ringProcCoefficient = 1f;
        public const float ringHealFraction = 0.1f;
        public const float ringCooldown = 8f;

        public const float starPulseDistance = 15f;
        public const float starPulseDuration = 0.15f;
        public const float starPulseInvulnerabilityDuration = 0.3f;
        public const float starPulseCooldown = 3f;

        public const float skywardPlumeDamageCoefficient = 3f;
        public const float skywardPlumeRadius = 8f;
        public const float skywardPlumeForce = 1500f;
        public const float skywardPlumeUpForce = 600f;
        public const float skywardPlumeLaunchSpeed = 34f;
        public const float skywardPlumeDuration = 0.2f;
        public const float skywardPlumeCooldown = 6f;

        public const int plumeKnivesCount = 5;
        public const float plumeKnivesSpreadDegrees = 20f;
        public const float plumeKnivesDamageCoefficient = 1f;
        public const float plumeKnivesBaseDuration = 0.8f;
        public const float plumeKnivesRange = 25f;
        public const float plumeKnivesSpeed = 100f;
        /// <summary>
        /// plumeKnivesSpeed × plumeKnivesLifetime = 100 × 0.25 = 25, equal to plumeKnivesRange, so
        /// the three must change together to stay matched.
        /// </summary>
        public const float plumeKnivesLifetime = 0.25f;

        public const float eclipseCooldown = 3f;
        public const float eclipseScatterRadius = 6f;
        public const float eclipseScatterPushDistance = 2f;
        public const float eclipseScatterPushTime = 0.2f;

        public const float despairParadoxCooldown = 10f;
        /// <summary>
        /// despairParadoxMergeTime + despairParadoxCollapseTime = 7.7 + 0.3 = 8, equal to
        /// despairParadoxFuse.
        /// </summary>
        public const float despairParadoxMergeTime = 7.7f;
        public const float despairParadoxCollapseTime = 0.3f;
        public const float despairParadoxFuse = 8f;
        public const float despairParadoxCollapsePullScale = 2.5f;
        public const float despairParadoxPairRadius = 0.55f;
        public const float despairParadoxTravelDistance = 30f;
        /// <summary>
        /// despairParadoxTravelDistance / despairParadoxSpeed = 30 / 70 ≈ 0.43, below
        /// despairParadoxFlightTime of 0.5.
        /// </summary>
        public const float despairParadoxSpeed = 70f;
        public const float despairParadoxPullRadius = 12f;
        public const float despairParadoxPullSpeed = 22f;
        public const float despairParadoxBossPullScale = 0.25f;
        public const float despairParadoxHeavyMass = 300f;
        public const float despairParadoxBlastRadius = 8f;
        public const float despairParadoxDamageCoefficient = 5f;
        public const float despairParadoxGateOpen = 0.12f;
        public const float despairParadoxFlightTime = 0.5f;
        public const float despairParadoxArriveDelay = 0.62f;

        public const float glideSpeedScale = 1.6f;
        public const float glideMinSpeed = 11f;
        public const float glideSpeedEase = 12f;
        public const float glideSinkSpeed = 4f;
        public const float glideCatchRate = 40f;
        public const float glideTurnRate = 150f;
        public const float glideBankPerTurn = 0.25f;
        /// <summary>
        /// glideTurnRate × glideBankPerTurn = 150 × 0.25 = 37.5, just under glideMaxBank.
        /// </summary>
        public const float glideMaxBank = 40f;
        public const float glidePitch = 82f;
    }
}
