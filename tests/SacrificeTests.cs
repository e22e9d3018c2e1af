/*
 * Plays the Acolyte's Sacrifice with the plug-in's spirit out at each stage, against enemies
 * placed along the forward axis. It checks the strikes, ricochets, carried debuffs and executes
 * that follow. The last two tests cover the recoverable-health pool the spirit feeds: damage dealt
 * heals from it, and the credit the spirit grants decays. Sacrifice is entered by queuing its
 * state on the Weapon machine directly, not by pressing a skill.
 */
using System;
using EntityStates;
using EntityStates.Acolyte.Weapon;
using RoR2;
using UnityEngine;
using Xunit;
using Game = StandIn.Game;

namespace AnimaEffigy.Tests;

public class SacrificeTests
{
    static void Sacrifice(CharacterBody body)
    {
        body.Machine("Weapon").SetNextState(EntityStateCatalog.InstantiateState(typeof(Sacrifice)));
        // One step lets the machine enter the queued state.
        Game.Step();
    }

    static CharacterBody Enemy(float z, float x = 0f, float health = 200f)
    {
        var enemy = Game.SpawnEnemy(new Vector3(x, 0f, z));
        enemy.healthComponent.health = health;
        return enemy;
    }

    [Fact]
    public void SacrificeWithoutSpiritQueuesNothing()
    {
        Boot.Start();
        var body = Boot.Acolyte();
        var enemy = Enemy(8f);
        Sacrifice(body);
        // The spirit appears only after Sacrifice has run, and 150 steps then pass. So an earlier
        // Sacrifice must leave no strike waiting for the spirit.
        Assert.True(body.Press(steps: 150));
        Assert.Equal(200f, enemy.healthComponent.health);
    }

    [Theory]
    [InlineData(100f, 24f)]
    [InlineData(150f, 10f)]
    public void StageZeroStrikesTheNearestEnemyOnce(float health, float granted)
    {
        Boot.Start();
        var controller = Boot.Summoned(0, health);
        var (near, far) = (Enemy(8f), Enemy(20f));
        Sacrifice(controller.Body);
        Boot.StepUntil(() => near.healthComponent.health < 200f);
        // At 100 health the strike grants 24 recoverable health, and at 150 only 10, checked to
        // three decimals.
        Assert.Equal(granted, controller.Body.healthComponent.regainableHealth, 3);
        Game.Step(100);
        // After 100 more steps the near enemy has lost 36 (12 × 3), and the far one nothing.
        Assert.Equal(200f - 12f * 3f, near.healthComponent.health);
        Assert.Equal(200f, far.healthComponent.health);
    }

    [Fact]
    public void StageOneRicochetsAndPassesOverHiddenEnemies()
    {
        Boot.Start();
        var controller = Boot.Summoned(1);
        var (first, second, beyond, hidden) = (Enemy(10f), Enemy(20f), Enemy(90f), Enemy(0f, -9f));
        // The wall stands near x = -5, between the Acolyte at the origin and the hidden enemy at x
        // = -9.
        Game.SpawnWall(new Vector3(-5f, 1f, -1.5f), new Vector3(1f, 6f, 6f));
        Sacrifice(controller.Body);
        Game.Step(150);
        Assert.Equal(164f, first.healthComponent.health);
        Assert.Equal(164f, second.healthComponent.health);
        // The enemy at z = 90 is 70 past the second enemy and 90 from the Acolyte. Both distances
        // exceed the default RicochetRange of 64.
        Assert.Equal(200f, beyond.healthComponent.health);
        Assert.Equal(200f, hidden.healthComponent.health);
    }

    [Fact]
    public void StageTwoCarriesTimedDebuffsButNotDamageOverTime()
    {
        Boot.Start();
        var controller = Boot.Summoned(2);
        var (first, second) = (Enemy(10f), Enemy(20f));
        first.AddTimedBuff(Game.Slow, 10f);
        first.AddTimedBuff(Game.OnFire, 10f);
        Sacrifice(controller.Body);
        Game.Step(150);
        Assert.Equal(164f, second.healthComponent.health);
        // Slow reaches the second enemy with the first one's remaining time, to two decimals,
        // while the burn is not passed on.
        Assert.InRange(second.TimeLeft(Game.Slow), 6f, 9f);
        Assert.Equal(first.TimeLeft(Game.Slow), second.TimeLeft(Game.Slow), 2);
        Assert.False(second.HasBuff(Game.OnFire));
    }

    [Fact]
    public void StageThreeExecutesWeakenedEnemies()
    {
        Boot.Start();
        var controller = Boot.Summoned(3);
        var (weak, immune) = (Enemy(10f, health: 60f), Enemy(20f, health: 60f));
        immune.bodyFlags |= CharacterBody.BodyFlags.ImmuneToExecutes;
        Sacrifice(controller.Body);
        Game.Step(150);
        // At 60 health the weak enemy is executed. The immune one only takes the usual 36 and ends
        // at 24.
        Assert.False(weak.healthComponent.alive);
        Assert.Equal(24f, immune.healthComponent.health);
    }

    [Fact]
    public void DamageDealtHealsFromTheRecoverablePool()
    {
        Boot.Start();
        var body = Boot.Summoned(0, health: 60f).Body;
        var enemy = Enemy(50f, health: 1000f);
        body.healthComponent.regainableHealth = 50f;
        // A nonzero counter stops the native decay of regainable health, so only healing changes
        // the pool between hits.
        body.healthComponent.regainableHealthDepleteDisabledCounter = 1;
        void Hit()
        {
            enemy.healthComponent.TakeDamage(new DamageInfo { attacker = body.gameObject, damage = 100f });
            Game.Step(2);
        }
        Hit();
        // A 100-damage hit moves 10 from the pool into health: health goes from 60 to 70 and the
        // pool from 50 to 40.
        Assert.Equal(70f, body.healthComponent.health);
        Assert.Equal(40f, body.healthComponent.regainableHealth);
        // While the Acolyte is transforming, the same hit heals nothing.
        body.GetComponent<AcolyteFormController>().inTransformation = true;
        Hit();
        Assert.Equal(70f, body.healthComponent.health);
        Assert.Equal(40f, body.healthComponent.regainableHealth);
    }

    [Fact]
    public void SpiritCreditDecaysFasterWhileNativeDecayIsBlocked()
    {
        Boot.Start();
        var controller = Boot.Summoned(0, health: 20f);
        var health = controller.Body.healthComponent;
        var enemy = Enemy(8f);
        health.regainableHealthDepleteDisabledCounter = 1;
        Sacrifice(controller.Body);
        Boot.StepUntil(() => enemy.healthComponent.health < 200f);
        Game.Step(50);
        // With native decay blocked, only the spirit's credit decay lowers the pool from its 24.
        // It removes whole units, so the loss must be a whole number.
        var blocked = 24f - health.regainableHealth;
        Assert.Equal(Math.Round(blocked), blocked, 3);
        health.regainableHealthDepleteDisabledCounter = 0;
        var before = health.regainableHealth;
        Game.Step(50);
        // The test counts the native share over these 50 steps as one per-second reduction:
        // fullHealth times the percentage, over 100. What the pool lost beyond that must be less
        // than the loss while native decay was blocked.
        var native = health.fullHealth * HealthComponent.regainableHealthPercentReductionPerSecond / 100f;
        var unblocked = before - health.regainableHealth - native;
        Assert.True(unblocked < blocked, $"{unblocked} < {blocked}");
        Assert.InRange(blocked, 7f, 8f);
    }
}
