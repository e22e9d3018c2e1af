/*
 * Runs the plug-in's pure helpers with fixed inputs and no game booted. It covers the Rules
 * functions, the RecoveryLedger that tracks and decays granted recovery, and the PeakBudget that
 * limits travel and strikes. Each expected value is behavior a change to these helpers must keep.
 */
using System;
using Xunit;

namespace AnimaEffigy.Tests;

public class RulesTests
{
    [Fact]
    public void Rules()
    {
        // Here, false as the first argument only ever gives None or Summon, and true gives Infuse
        // or Peak. With true, a 3 in the second place gives Peak where 2 gave Infuse.
        Assert.Equal(Invocation.None, AnimaEffigy.Rules.ReadyInvocation(false, 0, 6, 7));
        Assert.Equal(Invocation.None, AnimaEffigy.Rules.ReadyInvocation(false, 0, 7, 0));
        Assert.Equal(Invocation.Summon, AnimaEffigy.Rules.ReadyInvocation(false, 3, 7, 7));
        Assert.Equal(Invocation.Infuse, AnimaEffigy.Rules.ReadyInvocation(true, 2, 9, 7));
        Assert.Equal(Invocation.Peak, AnimaEffigy.Rules.ReadyInvocation(true, 3, 7, 7));

        // 4294967294 is one below uint.MaxValue, so 2 comes four steps after it once the counter
        // wraps, and counts as newer. Without wrapping, 5 is not newer than 10, nor 0 than 1.
        Assert.True(AnimaEffigy.Rules.NewerSequence(2, 4294967294));
        Assert.False(AnimaEffigy.Rules.NewerSequence(5, 10));
        Assert.False(AnimaEffigy.Rules.NewerSequence(0, 1));
        Assert.True(AnimaEffigy.Rules.NewerSequence(1, 0));

        Assert.Equal(0.6f, AnimaEffigy.Rules.HopHeight(1f));
        Assert.Equal(5f, AnimaEffigy.Rules.HopHeight(40f));
        Assert.Equal(0.5f, AnimaEffigy.Rules.HopDuration(20f, 40f));
        Assert.Equal(0.35f, AnimaEffigy.Rules.HopDuration(1f, 40f));
        // With 0 as the second argument, the duration is the first argument, 2, unchanged.
        Assert.Equal(2f, AnimaEffigy.Rules.HopDuration(2f, 0f));

        // Stage 2 gives 5/3, checked to four decimals, and stage 9 gives exactly 2. A second
        // argument of 0.5, below the first, still gives 1.
        Assert.Equal(5f / 3f, AnimaEffigy.Rules.VisualScale(1f, 2f, 2), 4);
        Assert.Equal(2f, AnimaEffigy.Rules.VisualScale(1f, 2f, 9));
        Assert.Equal(1f, AnimaEffigy.Rules.VisualScale(1f, 0.5f, 3));

        Assert.Equal(160f, AnimaEffigy.Rules.RecoveryAmount(160f, 2f));
        // The expected heal is 10% of 200, which is 20, fitting in the 50 left. With only 12 left
        // it is 12, and with the last flag set it is 0.
        Assert.Equal(20f, AnimaEffigy.Rules.RecoveryHealAmount(200f, 0.1f, 50f, false));
        Assert.Equal(12f, AnimaEffigy.Rules.RecoveryHealAmount(200f, 0.1f, 12f, false));
        Assert.Equal(0f, AnimaEffigy.Rules.RecoveryHealAmount(200f, 0.1f, 50f, true));

        Assert.True(AnimaEffigy.Rules.CanExecute(0.2f, 3, false, true, true));
        Assert.False(AnimaEffigy.Rules.CanExecute(0.25f, 3, false, false, true));
        Assert.False(AnimaEffigy.Rules.CanExecute(0.1f, 2, false, false, true));
        Assert.False(AnimaEffigy.Rules.CanExecute(0.1f, 3, true, false, true));
        Assert.False(AnimaEffigy.Rules.CanExecute(0.1f, 3, false, true, false));
    }

    [Fact]
    public void RecoveryLedger()
    {
        var ledger = new RecoveryLedger();
        // Observe at 40 leaves 20 of the 50 granted, and a later Observe at 90 keeps it at 20. The
        // second Grant ends at 30 rather than 50, so grants do not add up.
        ledger.Grant(30f, 50f);
        ledger.Observe(40f);
        Assert.Equal(20f, ledger.Credit);
        ledger.Observe(90f);
        Assert.Equal(20f, ledger.Credit);
        ledger.Grant(100f, 30f);
        Assert.Equal(30f, ledger.Credit);

        // 200 max health at 4% is 0.4 a 0.05 s tick: the third tick removes 1 and keeps 0.2.
        Assert.Equal(0f, ledger.DecayAmount(200f, 0.05f, false));
        Assert.Equal(0f, ledger.DecayAmount(200f, 0.05f, false));
        Assert.Equal(1f, ledger.DecayAmount(200f, 0.05f, false));
        Assert.Equal(1f, ledger.DecayAmount(200f, 0.1f, true), 4);

        // A ledger that holds no credit has nothing to decay, even over a whole second.
        var empty = new RecoveryLedger();
        Assert.Equal(0f, empty.DecayAmount(200f, 1f, true));
    }

    [Fact]
    public void PeakBudget()
    {
        var budget = new PeakBudget(10f, 1);
        // A negative step gives 0, and a step beyond the 10 remaining is cut to 10.
        Assert.Equal(0f, budget.LimitStep(-3f));
        Assert.Equal(10f, budget.LimitStep(25f));
        budget.RecordTravel(4f);
        // Negative travel is not counted. From 10, counting -4 either way would leave 2 or 10, not
        // 6.
        budget.RecordTravel(-4f);
        Assert.Equal(6f, budget.Remaining);
        // With 1 as the second argument, two strikes are accepted and the third is refused. That
        // finishes the budget, so any later step is cut to 0.
        Assert.True(budget.RecordStrike());
        Assert.True(budget.RecordStrike());
        Assert.False(budget.RecordStrike());
        Assert.True(budget.Finished);
        Assert.Equal(0f, budget.LimitStep(1f));

        var travelled = new PeakBudget(5f, 3);
        // Travel within 0.0005 of the budget already counts as finished.
        travelled.RecordTravel(4.9995f);
        Assert.True(travelled.Finished);

        // NaN or zero distance, and a negative strike count, are refused at construction.
        Assert.Throws<ArgumentOutOfRangeException>(() => new PeakBudget(float.NaN));
        Assert.Throws<ArgumentOutOfRangeException>(() => new PeakBudget(0f));
        Assert.Throws<ArgumentOutOfRangeException>(() => new PeakBudget(5f, -1));
    }
}
