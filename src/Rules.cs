/*
 * Holds the game-independent arithmetic behind Effigy: sequence ordering, choosing an invocation,
 * visual sizes, hop timing, recovery amounts and execution checks. RecoveryLedger tracks how much
 * of a recoverable pool came from its own grants and pays that credit back out over time.
 */
using System;

namespace AnimaEffigy;

public enum Invocation { None, Summon, Infuse, Peak }

public static class Rules
{
    public const int MaxInfusions = 3;
    public const float PeakWindup = 0.625f, PeakReform = 0.625f, RitualDuration = 0.625f;
    public static bool NewerSequence(uint current, uint previous)
    {
        // Zero means no sequence. The subtraction wraps, so current 2 after previous 0xFFFFFFFE
        // gives 4, which counts as newer.
        if (current == 0) return false;
        if (previous == 0) return true;
        unchecked { return (int)(current - previous) > 0; }
    }
    public static Invocation ReadyInvocation(int infusion, int convictions, int required)
    {
        // A non-positive requirement always gives None. With enough convictions, infusion 2 gives
        // Infuse and infusion 3 gives Peak.
        if (required <= 0 || convictions < required) return Invocation.None;
        return infusion < MaxInfusions ? Invocation.Infuse : Invocation.Peak;
    }

    public static Invocation ReadyInvocation(bool manifested, int infusion, int convictions, int required)
    {
        if (required <= 0 || convictions < required) return Invocation.None;
        if (!manifested) return Invocation.Summon;
        return ReadyInvocation(infusion, convictions, required);
    }
    public static int OrbitGhostCount(int infusion)
    {
        // Infusion 0–1 gives 0 ghosts, 2 gives 1, and 3 or more gives 2.
        return infusion >= MaxInfusions ? 2 : infusion >= 2 ? 1 : 0;
    }
    public static float HopHeight(float distance)
    {
        // Distance 10 gives 1.8; short hops have a floor of 0.6 and long ones a cap of 5.
        return Math.Min(5f, Math.Max(0.6f, distance * 0.18f));
    }
    public static float HopDuration(float distance, float speed)
    {
        // Speed is raised to at least 1 and time to at least 0.35: distance 10 at speed 20 gives
        // 0.5.
        return Math.Max(0.35f, distance / Math.Max(1f, speed));
    }
    public static float VisualScale(float baseScale, float fullScale, int infusion)
    {
        var target = Math.Max(baseScale, fullScale);
        var clampedInfusion = Math.Max(0, Math.Min(MaxInfusions, infusion));
        // Base 1 and full 2 at infusion 2 gives about 1.667. When full is below base, the scale
        // stays at base.
        return baseScale + (target - baseScale) * clampedInfusion / MaxInfusions;
    }
    public static float RecoveryAmount(float maximumHealth, float fraction)
    {
        return Math.Max(0f, maximumHealth) * Math.Max(0f, Math.Min(1f, fraction));
    }
    public static float RecoveryHealAmount(float damage, float fraction, float recoverableHealth, bool nativeTransformation)
    {
        if (nativeTransformation || damage <= 0f || fraction <= 0f || recoverableHealth <= 0f) return 0f;
        // Damage 100 at fraction 0.1 with recoverable 5 heals 5. It heals nothing during native
        // transformation.
        return Math.Min(damage * fraction, recoverableHealth);
    }
    public static int PassiveStrikes(int infusion) => 1 + Math.Max(0, Math.Min(MaxInfusions, infusion));
    public static bool CanExecute(float healthFraction, int infusion, bool immune, bool champion,
        bool allowChampion) => infusion >= MaxInfusions && !immune && (!champion || allowChampion) && healthFraction < 0.25f;
}

public sealed class RecoveryLedger
{
    float observedPool, decayAccumulator;
    public float Credit { get; private set; }
    public void Observe(float pool)
    {
        pool = Math.Max(0f, pool);
        var externalSpend = Math.Max(0f, observedPool - pool);
        // A drop in the pool since the last observation is treated as outside spending. Observed
        // 50 and credit 30, now 40, leaves credit 20.
        Credit = Math.Min(pool, Math.Max(0f, Credit - externalSpend));
        observedPool = pool;
    }
    public void Grant(float actualGranted, float pool)
    {
        Credit = Math.Min(Math.Max(0f, pool), Credit + Math.Max(0f, actualGranted));
        observedPool = Math.Max(0f, pool);
    }
    public float DecayAmount(float maxHealth, float deltaTime, bool nativeBlocked,
        float nativeFractionPerSecond = 0.01f)
    {
        if (Credit <= 0f) { decayAccumulator = 0f; return 0f; }
        // Decay is 5% of max health per second, minus 1% while native decay is not blocked.
        var unblockedFractionPerSecond = Math.Max(0f, 0.05f - (nativeBlocked ? 0f : nativeFractionPerSecond));
        decayAccumulator += Math.Max(0f, maxHealth) * unblockedFractionPerSecond * Math.Max(0f, deltaTime);
        // Only whole units are removed. At 200 health, 0.04 and 0.1 s, two calls reach 1.6, so 1
        // is removed and 0.6 is carried over.
        if (decayAccumulator <= 1f) return 0f;
        var removed = Math.Min(Credit, (float)Math.Floor(decayAccumulator));
        decayAccumulator -= removed;
        return removed;
    }
}
