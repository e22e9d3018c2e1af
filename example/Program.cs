// The start: does the host's part on the stand-in game and plays the skill as a player would.
using System;
using System.IO;
using System.Linq;
using AnimaEffigy;
using EntityStates;
using EntityStates.Acolyte.Weapon;
using RoR2;
using StandIn;
using UnityEngine;
using UnityEngine.Networking;

var configFolder = Path.GetFullPath(args.Length > 0 ? args[0] : "config");
Game.Boot(typeof(Plugin).Assembly, configFolder);
Game.StartHost();
Console.WriteLine($"Config file: {Path.Combine(configFolder, Plugin.Id + ".cfg")}");
Console.WriteLine($"Skill: {Language.GetString("ANIMA_EFFIGY_NAME")}");
Console.WriteLine($"  {Language.GetString("ANIMA_EFFIGY_DESCRIPTION")}");

var acolyte = Game.SpawnAcolyte(Vector3.zero);
var form = acolyte.GetComponent<AcolyteFormController>();
var litany = form.transformSkillSlot;
// Single throws unless exactly one variant in the slot's family is an EffigySkillDef.
litany.SetBaseSkill(litany.skillFamily.variants.Select(v => v.skillDef).OfType<EffigySkillDef>().Single());
var enemies = new[]
{
    Game.SpawnEnemy(new Vector3(0f, 0f, 12f)),
    Game.SpawnEnemy(new Vector3(6f, 0f, 20f)),
    Game.SpawnEnemy(new Vector3(-5f, 0f, 26f)),
    Game.SpawnEnemy(new Vector3(0f, 0f, 34f), 1200f, boss: true),
};
Game.Step();
var controller = acolyte.GetComponent<EffigyController>();
var seen = 0;

void Report(string move)
{
    Console.WriteLine($"\n== {move}");
    Console.WriteLine($"Conviction {form.souls}/{form.maxSoul}, manifested {controller.Manifested}, stage {controller.Stage}");
    Console.WriteLine($"Acolyte health {acolyte.healthComponent.health:0.0}/{acolyte.healthComponent.fullHealth:0}, Recoverable Health {acolyte.healthComponent.regainableHealth:0.0}, position {acolyte.transform.position}");
    Console.WriteLine("Enemies: " + string.Join(", ", enemies.Select(e => $"{(e.isBoss ? "boss " : "")}{e.healthComponent.health:0.0}")));
    // Skip(seen) keeps only the messages that arrived since the previous report, and the filter
    // keeps only the Effigy message type. Each one is rebuilt from its raw bytes before it is
    // printed.
    foreach (var (type, data) in Game.LocalClient.Received.Skip(seen).Where(m => m.msgType == Wire.MessageType))
    {
        var message = new EffigyMessage();
        message.Deserialize(new NetworkReader(data));
        Console.WriteLine($"  client received {message.Kind} #{message.Sequence}, stage {message.Stage}");
    }
    seen = Game.LocalClient.Received.Count;
    var visual = Game.Objects.FirstOrDefault(o => o.name == "Anima Effigy (visual)");
    var ghosts = Game.Objects.Count(o => o.name == "Effigy orbiting Haunt ghost");
    Console.WriteLine(visual ? $"Spirit visual at {visual.transform.position}, scale {visual.transform.localScale.x:0.00}, {ghosts} orbiting ghosts" : "No spirit visual");
}

void PressLitany(string move)
{
    // Conviction is refilled before every press, so the Litany never fails for lack of souls,
    // whatever the previous move spent.
    form.souls = form.maxSoul;
    litany.ExecuteIfReady();
    Game.Step(75);
    Report(move);
}

Report("Spawned with Anima Effigy in the Litany slot");
PressLitany("Litany: summon");
for (var i = 1; i <= 3; i++) PressLitany($"Litany: imbue {i}");
// The hit comes first, so Sacrifice starts on a wounded Acolyte. No attacker is set.
acolyte.healthComponent.TakeDamage(new DamageInfo { damage = 60f, position = acolyte.transform.position });
// First throws if the body has no state machine named "Weapon".
acolyte.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon").SetNextState(new Sacrifice());
Game.Step(150);
Report("Hit for 60, then Sacrifice: the spirit's attack chain");
PressLitany("Litany: Lash Out");
Game.Step(50);
Report("Reformed");
Game.Unload();
Game.Step();
Console.WriteLine($"\nUnloaded: the name token now reads \"{Language.GetString("ANIMA_EFFIGY_NAME")}\"");
