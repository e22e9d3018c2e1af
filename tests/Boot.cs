/*
 * Sets up each test by writing an optional config into a new temporary folder, booting the game
 * with the plug-in's assembly and starting a host. Tests then use short helpers to spawn an
 * Acolyte whose Litany slot holds the plug-in's skill, press it, and step the game. Summoned
 * builds on Acolyte and Press, so stage 2 takes three successful presses before its Stage check.
 * The game's state is static and shared, which is why the assembly turns off parallel test runs.
 */
using System;
using System.IO;
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;
using Xunit;
using Game = StandIn.Game;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnimaEffigy.Tests;

/// <summary>
/// Boots the stand-in game with the plug-in as the game does, and plays the Acolyte as a player would.
/// </summary>
static class Boot
{
    public static string ConfigFile;

    public static void Start(string config = null)
    {
        var folder = Path.Combine(Path.GetTempPath(), "animaeffigy-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        ConfigFile = Path.Combine(folder, Plugin.Id + ".cfg");
        // The config is written before boot so the plug-in reads this text on load. With null, no
        // file is made at all.
        if (config != null) File.WriteAllText(ConfigFile, config);
        Game.Boot(typeof(Plugin).Assembly, folder);
        Game.StartHost();
    }

    public static CharacterBody Acolyte(float health = 160f)
    {
        var body = Game.SpawnAcolyte(Vector3.zero);
        body.GetComponent<AcolyteFormController>().transformSkillSlot.SetBaseSkill(Plugin.Skill);
        Game.Step();
        body.healthComponent.health = health;
        return body;
    }

    public static GenericSkill Litany(this CharacterBody body) => body.GetComponent<AcolyteFormController>().transformSkillSlot;
    public static EntityStateMachine Machine(this CharacterBody body, string name) =>
        body.GetComponents<EntityStateMachine>().Single(m => m.customName == name);

    /// <summary>Fills Conviction and presses Litany, then lets the transformation play out.</summary>
    public static bool Press(this CharacterBody body, int steps = 60)
    {
        var form = body.GetComponent<AcolyteFormController>();
        // Conviction is filled first so that only the slot's own readiness decides the press.
        form.souls = form.maxSoul;
        var pressed = body.Litany().ExecuteIfReady();
        Game.Step(steps);
        return pressed;
    }

    /// <summary>An Acolyte whose spirit is out at the given stage.</summary>
    public static EffigyController Summoned(int stage, float health = 160f)
    {
        var body = Acolyte(health);
        for (var i = 0; i <= stage; i++) Assert.True(body.Press());
        var controller = body.GetComponent<EffigyController>();
        Assert.Equal(stage, controller.Stage);
        return controller;
    }

    public static void StepUntil(Func<bool> done, int limit = 1000)
    {
        // Stepping stops as soon as done holds. The closing assert fails the test if all limit
        // steps pass first.
        for (var i = 0; i < limit && !done(); i++) Game.Step();
        Assert.True(done());
    }

    public static float TimeLeft(this CharacterBody body, BuffDef buff)
    {
        body.CacheBuffs(out _, out var timed);
        // Returns the longest remaining timer among this buff's timed stacks, or 0 when none is
        // timed.
        return timed.Where(t => t.buffIndex == buff.buffIndex).Select(t => t.timer).DefaultIfEmpty(0f).Max();
    }
}
