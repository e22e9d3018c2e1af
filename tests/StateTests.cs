/*
 * Drives an Acolyte body through the effigy skill with xUnit, stepping the game clock and checking
 * the "Body" state machine, the EffigyController, body flags and health values. Every test begins
 * with Boot.Start, then takes either a fresh Acolyte or a controller summoned at a given stage.
 * Press fires the skill with a step count. Game.Step advances frames so timed states such as
 * ActivateEffigy and ReformEffigy can run out and hand back to Idle.
 */
using System.Linq;
using EntityStates;
using EntityStates.Acolyte;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Game = StandIn.Game;

namespace AnimaEffigy.Tests;

public class StateTests
{
    [Fact]
    public void SummonSpendsConvictionAndPlaysTheTransformation()
    {
        Boot.Start();
        var body = Boot.Acolyte();
        var form = body.GetComponent<AcolyteFormController>();
        // With souls one short of maxSoul, the skill must refuse to fire and must leave souls
        // untouched.
        form.souls = form.maxSoul - 1;
        Assert.False(body.Litany().ExecuteIfReady());
        Assert.Equal(form.maxSoul - 1, form.souls);

        // This press is expected to succeed, spend souls down to zero and start the transformation
        // at stage 0.
        Assert.True(body.Press(steps: 5));
        var controller = body.GetComponent<EffigyController>();
        Assert.Equal(0, form.souls);
        Assert.True(controller.Manifested);
        Assert.Equal(0, controller.Stage);
        Assert.IsType<ActivateEffigy>(body.Machine("Body").state);
        // During ActivateEffigy the body holds the Buddha flag and EnterBodySwap's walk speed
        // penalty. Both are checked to be lifted once Idle returns after 40 steps.
        Assert.True(body.bodyFlags.HasFlag(CharacterBody.BodyFlags.Buddha));
        Assert.Equal(new EnterBodySwap().walkSpeedCoefficient, body.characterMotor.walkSpeedPenaltyCoefficient);

        Game.Step(40);
        Assert.IsType<Idle>(body.Machine("Body").state);
        Assert.False(body.bodyFlags.HasFlag(CharacterBody.BodyFlags.Buddha));
        Assert.Equal(1f, body.characterMotor.walkSpeedPenaltyCoefficient);
    }

    [Fact]
    public void ImbueRaisesTheStageUntilLashOut()
    {
        Boot.Start();
        var controller = Boot.Summoned(0);
        // Each press raises the stage by one and resets Resource to zero, up to stage 3. The next
        // press enters PeakEffigy instead.
        for (var stage = 1; stage <= 3; stage++)
        {
            Assert.True(controller.Body.Press());
            Assert.Equal(stage, controller.Stage);
            Assert.Equal(0, controller.Resource);
        }
        Assert.True(controller.Body.Press(steps: 1));
        Assert.IsType<PeakEffigy>(controller.Body.Machine("Body").state);
    }

    [Fact]
    public void LashOutCarriesTheAcolyteIntoEnemies()
    {
        Boot.Start();
        // Summoned at stage 3 with 20 health. A 1000 health boss stands at z = 6, and eleven
        // enemies are spaced 4 units apart along +z from 10 to 50.
        var controller = Boot.Summoned(3, health: 20f);
        var body = controller.Body;
        var boss = Game.SpawnEnemy(new Vector3(0f, 0f, 6f), 1000f, boss: true);
        var enemies = Enumerable.Range(0, 11).Select(i => Game.SpawnEnemy(new Vector3(0f, 0f, 10f + 4f * i))).ToList();

        Assert.True(body.Press(steps: 1));
        var machine = body.Machine("Body");
        // Steps until the lash out hands over to ReformEffigy, so the checks below see its
        // finished result.
        Boot.StepUntil(() => machine.state is ReformEffigy);
        Assert.False(controller.PeakActive);
        Assert.True(controller.PresentationBusy);
        Assert.Equal(0, controller.Resource);
        // The boss goes from 1000 to 940 health and is stunned, then left unable to be stunned
        // again. The first ten enemies drop to 140, while the eleventh, at z = 50, stays at 200.
        // The body ends within 2 units of the tenth.
        Assert.Equal(940f, boss.healthComponent.health);
        Assert.True(boss.GetComponent<SetStateOnHurt>().stunnedUntil > 0f);
        Assert.False(boss.GetComponent<SetStateOnHurt>().canBeStunned);
        Assert.All(enemies.Take(10), e => Assert.Equal(140f, e.healthComponent.health));
        Assert.Equal(200f, enemies[10].healthComponent.health);
        Assert.InRange(Vector3.Distance(enemies[9].transform.position, body.transform.position), 0f, 2f);
        Assert.True(body.healthComponent.regainableHealth > 0f);

        Game.Step(33);
        Assert.False(controller.PresentationBusy);
        Assert.IsType<Idle>(machine.state);
        Assert.True(controller.Manifested);
    }

    [Fact]
    public void RefusedLashOutReturnsToMain()
    {
        Boot.Start();
        var controller = Boot.Summoned(3);
        var machine = controller.Body.Machine("Body");
        // Setting PeakEffigy directly, without a press, must be refused: within two steps the
        // machine is back in Idle, peak inactive, stage still 3.
        machine.SetNextState(new PeakEffigy());
        Game.Step(2);
        Assert.IsType<Idle>(machine.state);
        Assert.False(controller.PeakActive);
        Assert.Equal(3, controller.Stage);
    }

    [Fact]
    public void RemoteOwnerReformsWhenTheServerEndsLashOut()
    {
        Boot.Start();
        var controller = Boot.Summoned(3);
        var machine = controller.Body.Machine("Body");
        // With the server inactive the body acts as a remote owner. Forty steps alone leave it in
        // PeakEffigy; only the PeakEnd message for its netId moves it on to ReformEffigy.
        NetworkServer.active = false;
        Assert.True(controller.Body.Press(steps: 40));
        Assert.IsType<PeakEffigy>(machine.state);
        NetworkServer.SendToAll(Wire.MessageType, new EffigyMessage { Owner = controller.Body.netId, Sequence = 100, Kind = VisualEvent.PeakEnd, Stage = 3 });
        Game.Step(2);
        Assert.IsType<ReformEffigy>(machine.state);
        Game.Step(33);
        Assert.IsType<Idle>(machine.state);
    }

    [Fact]
    public void LashOutWithNoEnemyEndsAfterTheWindup()
    {
        Boot.Start();
        var controller = Boot.Summoned(3);
        // The only enemy is 200 units away. After 33 steps the lash out ends in ReformEffigy
        // without moving the body from the origin or damaging that enemy.
        var far = Game.SpawnEnemy(new Vector3(0f, 0f, 200f));
        Assert.True(controller.Body.Press(steps: 1));
        Assert.True(controller.PeakActive);
        Game.Step(33);
        Assert.IsType<ReformEffigy>(controller.Body.Machine("Body").state);
        Assert.False(controller.PeakActive);
        Assert.Equal(Vector3.zero, controller.Body.transform.position);
        Assert.Equal(200f, far.healthComponent.health);
    }
}
