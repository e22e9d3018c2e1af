/*
 * Checks what loading the plug-in leaves behind: the config it writes or migrates, and the skill,
 * buffs, entity states and effects it registers. It also checks the English text and network
 * version it adds, the controller it gives Acolytes, and everything unloading takes away. Most
 * tests boot through Boot.Start. MissingAssetStopsLoading instead resets the game, removes one
 * asset and loads by hand, so it can catch the error LoadContent throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using UnityEngine;
using Xunit;
using Game = StandIn.Game;

namespace AnimaEffigy.Tests;

public class LoadTests
{
    [Fact]
    public void FirstLoadWritesDefaults()
    {
        Boot.Start();
        var text = File.ReadAllText(Boot.ConfigFile);
        // No config existed, so every line here must come from what the plug-in writes on first
        // load.
        foreach (var line in new[] { "SettingsVersion = 4", "BaseScale = 0.45", "EffigySpeed = 55", "RicochetRange = 64", "AggressiveLogging = False" })
            Assert.Contains(line, text);
    }

    [Theory]
    [InlineData(1.5f, 0.45f)]
    [InlineData(2f, 2f)]
    public void OldDefaultsAreMigrated(float baseScale, float expected)
    {
        // The text has no SettingsVersion line, so the plug-in must treat it as an older file.
        Boot.Start($"[Visual]\nBaseScale = {baseScale}\n[Movement]\nEffigySpeed = 180\n[Targeting]\nRicochetRange = 40\n[Damage]\nRecoverableHealthFraction = 0.5\n");
        // A BaseScale of 1.5 is replaced with 0.45, while 2 survives untouched. Speed 180, range
        // 40 and recovery 0.5 become 55, 64 and 0.15.
        Assert.Equal(expected, Plugin.Options.BaseScale.Value);
        Assert.Equal(55f, Plugin.Options.Speed.Value);
        Assert.Equal(64f, Plugin.Options.RicochetRange.Value);
        Assert.Equal(0.15f, Plugin.Options.Recovery.Value);
        Assert.Contains("SettingsVersion = 4", File.ReadAllText(Boot.ConfigFile));
    }

    [Fact]
    public void ContentIsRegistered()
    {
        Boot.Start();
        var slot = Game.SpawnAcolyte(Vector3.zero).Litany();
        Assert.False(slot.hideInCharacterSelect);
        // The native Litany stays first and stays the slot's default, so the plug-in's skill is
        // only an added variant.
        Assert.Equal(new[] { Game.NativeLitany, Plugin.Skill }, slot.skillFamily.variants.Select(v => v.skillDef));
        Assert.Equal(Game.NativeLitany, slot.skillDef);
        foreach (var buff in new[] { Plugin.Manifested, Plugin.Infusion })
            Assert.Same(buff, BuffCatalog.GetBuffDef(buff.buffIndex));
        // InstantiateState throws for a type that no content pack registered. So these two lines
        // prove both states are in a loaded pack.
        Assert.IsType<PeakEffigy>(EntityStateCatalog.InstantiateState(typeof(PeakEffigy)));
        Assert.IsType<ReformEffigy>(EntityStateCatalog.InstantiateState(typeof(ReformEffigy)));
        var pack = ContentManager.allLoadedContentPacks.Single(p => p.identifier == Plugin.Id);
        // Both effects must be present in this order, in the pack named after Plugin.Id.
        Assert.Equal(new[] { Plugin.ImpactPrefab, Plugin.TransformBurstPrefab }, pack.effectDefs.Select(e => e.prefab));
        Assert.Equal(64, Plugin.Skill.icon.texture.width);
    }

    [Theory]
    [InlineData("RoR2/DLC4/Acolyte/HauntWightGhost.prefab", "Haunt ghost visual failed")]
    [InlineData("RoR2/DLC4/Acolyte/AcolyteBody.prefab", "required installed-game Addressables failed")]
    [InlineData("66372c622519d5441a5c23734ffbe925", "native transformation VFX failed")]
    public void MissingAssetStopsLoading(string key, string error)
    {
        Game.Reset();
        // Only this one key is taken away, and a new folder gives a fresh config, so the error
        // must come from the missing asset.
        Game.Assets.Remove(key);
        Game.LoadPlugins(typeof(Plugin).Assembly, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        Assert.Contains(error, Assert.Throws<InvalidOperationException>(Game.LoadContent).Message);
    }

    [Fact]
    public void SkillTextReadsInEnglish()
    {
        Boot.Start();
        Assert.Equal("Anima Effigy", Language.GetString(Plugin.Skill.skillNameToken));
        Assert.StartsWith("Summon an anima spirit", Language.GetString(Plugin.Skill.skillDescriptionToken));
        Assert.Contains("Imbue", Language.GetString(Plugin.Skill.keywordTokens[0]));
        Assert.Contains("Lash Out", Language.GetString(Plugin.Skill.keywordTokens[1]));
        Assert.Equal("Acolyte", Language.GetString("ACOLYTE_BODY_NAME"));
        // A token with no English text comes back unchanged.
        Assert.Equal("UNKNOWN_TOKEN", Language.GetString("UNKNOWN_TOKEN"));
    }

    [Fact]
    public void NetworkVersionIsAdvertisedOnce()
    {
        Boot.Start();
        // After Game.OnLoad the advertised list must hold exactly one entry.
        Game.OnLoad();
        Assert.Equal(new[] { "local.animaeffigy;1.0.1" }, NetworkModCompatibilityHelper.networkModList);
    }

    [Fact]
    public void ControllerFollowsTheLitanySlot()
    {
        Boot.Start();
        var acolyte = Boot.Acolyte();
        var native = Game.SpawnAcolyte(Vector3.one);
        var enemy = Game.SpawnEnemy(Vector3.forward);
        Game.Step();
        Assert.NotNull(acolyte.GetComponent<EffigyController>());
        // Only the Acolyte whose Litany slot holds the plug-in's skill gets the controller. A
        // second Acolyte on the native skill gets none, and neither does an enemy.
        Assert.Null(native.GetComponent<EffigyController>());
        Assert.Null(enemy.GetComponent<EffigyController>());

        Assert.True(acolyte.Press());
        // Swapping back to the native skill after a summon must drop the controller and the
        // Manifested buff at once, with no step in between.
        acolyte.Litany().SetBaseSkill(Game.NativeLitany);
        Assert.Null(acolyte.GetComponent<EffigyController>());
        Assert.False(acolyte.HasBuff(Plugin.Manifested));

        var dying = Boot.Summoned(1);
        // Death must clear the controller and both buffs within a single step.
        dying.Body.healthComponent.Suicide(null, null, default);
        Game.Step();
        Assert.Null(dying.Body.GetComponent<EffigyController>());
        Assert.Equal(0, dying.Body.GetBuffCount(Plugin.Infusion));
        Assert.False(dying.Body.HasBuff(Plugin.Manifested));
    }

    [Fact]
    public void UnloadRemovesHooksAndPatches()
    {
        Boot.Start();
        Game.Unload();
        Game.Step();
        Assert.Equal("ANIMA_EFFIGY_NAME", Language.GetString("ANIMA_EFFIGY_NAME"));
        Assert.False(Harmony.HasAnyPatches(Plugin.Id));
        // A destroyed Unity object converts to false, as does null.
        Assert.False(Plugin.VisualPrefab);
        // A field-like event is kept in a private static field of the same name. That field is
        // null only once every handler has been removed.
        foreach (var (type, name) in new[] { (typeof(CharacterBody), "onBodyStartGlobal"), (typeof(ContentManager), "collectContentPackProviders"),
                     (typeof(RoR2Application), "onLoad"), (typeof(NetworkManagerSystem), "onStartClientGlobal"), (typeof(NetworkManagerSystem), "onStopClientGlobal") })
            Assert.Null(type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
    }
}
