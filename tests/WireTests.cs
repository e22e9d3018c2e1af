/*
 * Checks how effigy visual events reach clients. It covers the local client's presentation timing,
 * visual scale and orbiting ghost count, a remote client taking state only from EffigyMessage
 * sequences, and a client after OnStopClient. Objects are found by exact name in Game.Objects.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Game = StandIn.Game;

namespace AnimaEffigy.Tests;

public class WireTests
{
    /// <summary>
    /// Counts live objects whose name matches exactly; used for the orbiting ghost totals at each
    /// stage.
    /// </summary>
    static int Count(string name) => Game.Objects.Count(o => o.name == name);

    [Fact]
    public void SummonReachesTheLocalClient()
    {
        Boot.Start();
        var body = Boot.Acolyte();
        body.Press(steps: 1);
        var controller = body.GetComponent<EffigyController>();
        // PresentationBusy stays true through 30 steps and clears by 90. After that exactly one
        // visual exists, at BaseScale.
        Assert.True(controller.PresentationBusy);
        Game.Step(30);
        Assert.True(controller.PresentationBusy);
        Game.Step(60);
        Assert.False(controller.PresentationBusy);
        var visual = Game.Objects.Single(o => o.name == "Anima Effigy (visual)");
        Assert.True(visual.activeInHierarchy);
        Assert.Equal(Plugin.Options.BaseScale.Value, visual.transform.localScale.x, 3);

        // Before each imbue the ghost count equals OrbitGhostCount of the previous stage. After
        // it, the visual's scale equals VisualScale for the new stage. Stage 3 ends with two
        // ghosts.
        for (var stage = 1; stage <= 3; stage++)
        {
            Assert.Equal(Rules.OrbitGhostCount(stage - 1), Count("Effigy orbiting Haunt ghost"));
            body.Press(steps: 200);
            Assert.Equal(Rules.VisualScale(Plugin.Options.BaseScale.Value, Plugin.Options.FullScale.Value, stage), visual.transform.localScale.x, 2);
        }
        Assert.Equal(2, Count("Effigy orbiting Haunt ghost"));
    }

    [Fact]
    public void RemoteClientTakesStateFromMessages()
    {
        Boot.Start();
        var body = Boot.Acolyte();
        var controller = body.GetComponent<EffigyController>();
        // With the server inactive, controller state can only come from the messages built by
        // Send.
        NetworkServer.active = false;
        void Send(uint sequence, VisualEvent kind, int stage, float duration = 0.625f, Vector3 to = default) =>
            NetworkServer.SendToAll(Wire.MessageType, new EffigyMessage { Owner = body.netId, Sequence = sequence, Kind = kind, Stage = stage, Duration = duration, To = to });

        Assert.False(controller.Manifested);
        Send(5, VisualEvent.Summon, 0);
        Assert.True(controller.Manifested);
        Send(6, VisualEvent.Infuse, 2);
        Assert.Equal(2, controller.Stage);
        // None of these may move the stage off 2: a repeated sequence 6, an older sequence 4,
        // stage 4, a kind cast from raw 6, and NaN or negative durations.
        Send(6, VisualEvent.Infuse, 3);
        Send(4, VisualEvent.Infuse, 3);
        Send(7, VisualEvent.Infuse, 4);
        Send(8, (VisualEvent)6, 3);
        Send(9, VisualEvent.Infuse, 3, float.NaN);
        Send(10, VisualEvent.Infuse, 3, -1f);
        Assert.Equal(2, controller.Stage);

        // PeakEnd must place the body at To and zero the motor velocity, so a nonzero velocity is
        // preset.
        body.characterMotor.velocity = Vector3.one;
        Send(11, VisualEvent.PeakEnd, 2, 0f, new Vector3(5f, 0f, 5f));
        Assert.Equal(new Vector3(5f, 0f, 5f), body.transform.position);
        Assert.Equal(Vector3.zero, body.characterMotor.velocity);
    }

    [Fact]
    public void StoppedClientNoLongerReceives()
    {
        Boot.Start();
        var controller = Boot.Summoned(0);
        // After OnStopClient a press still raises the stage and LocalClient still receives
        // messages, but the controller is not made busy.
        Wire.OnStopClient();
        var received = Game.LocalClient.Received.Count;
        controller.Body.Press(steps: 1);
        Assert.Equal(1, controller.Stage);
        Assert.True(Game.LocalClient.Received.Count > received);
        Assert.False(controller.PresentationBusy);
    }
}
