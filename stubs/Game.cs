// Stand-in for the game itself and its mod loader's start: a fresh world, the installed game's
// assets (the Acolyte body, ghost visuals, effects), its own buffs and states, the plug-in loader,
// the content manager, a listen server with its local client, bodies to spawn and the fixed step.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using EntityStates;
using EntityStates.Acolyte;
using EntityStates.Acolyte.Weapon;
using KinematicCharacterController;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using RoR2.Orbs;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Game
    {
        public const string AcolyteBodyKey = "RoR2/DLC4/Acolyte/AcolyteBody.prefab";
        static GameObject assets;
        public static NetworkClient LocalClient { get; private set; }

        /// <summary>The game's own buffs: timed debuffs (one stacking, one not) and a damage-over-time buff.</summary>
        public static BuffDef Slow { get; private set; }
        public static BuffDef Weak { get; private set; }
        public static BuffDef OnFire { get; private set; }
        public static SkillDef NativeLitany { get; private set; }
        public static List<GameObject> Plugins { get; } = new();

        /// <summary>A fresh world: every object destroyed, every static of the host back to its start.</summary>
        public static void Reset()
        {
            World.Reset();
            Plugins.Clear();
            LocalClient = null;
            NetworkServer.active = false;
            Time.fixedDeltaTime = 0.02f;
            CharacterBody.Reset();
            ContentManager.Reset();
            RoR2Application.Reset();
            NetworkManagerSystem.Reset();
            NetworkIdentity.Reset();
            Addressables.Reset();
            DotController.dotDefs.Clear();
            NetworkModCompatibilityHelper.networkModList = Enumerable.Empty<string>();
            Language.english.Clear();
            Language.english["ACOLYTE_BODY_NAME"] = "Acolyte";
            OrbManager.instance = null;

            assets = new GameObject("Installed game assets");
            assets.SetActive(false);
            Slow = Buff("bdSlow", false);
            Weak = Buff("bdWeak", true);
            OnFire = Buff("bdOnFire", true);
            DotController.dotDefs.Add(new DotController.DotDef { associatedBuff = OnFire });
            NativeLitany = ScriptableObject.CreateInstance<SkillDef>();
            NativeLitany.skillName = "AcolyteLitany";
            NativeLitany.activationState = new SerializableEntityStateType(typeof(EnterBodySwap));
            NativeLitany.activationStateMachineName = "Body";
            Addressables.catalog[AcolyteBodyKey] = AcolyteBody;
            Addressables.catalog["RoR2/Junk_DLC4/WightProjectile/WightProjectileGhost.prefab"] = () => Ghost("WightProjectileGhost");
            Addressables.catalog["RoR2/DLC4/Acolyte/HauntWightGhost.prefab"] = () => Ghost("HauntWightGhost");
            Addressables.catalog["RoR2/Junk_DLC4/WightProjectile/WightHit.prefab"] = () => Asset("WightHit", typeof(EffectComponent));
            Addressables.catalog["a9702ea9b4efdcd46956371f32712917"] = () => TransformationEffect("AcolyteTransformCharge");
            Addressables.catalog["66372c622519d5441a5c23734ffbe925"] = () => TransformationEffect("AcolyteTransformBurst");
        }

        /// <summary>The game's start: the loader, the content manager, then onLoad.</summary>
        public static void Boot(Assembly pluginAssembly, string configFolder)
        {
            Reset();
            LoadPlugins(pluginAssembly, configFolder);
            LoadContent();
            new GameObject("OrbManager").AddComponent<OrbManager>();
            OnLoad();
        }

        public static void OnLoad() => RoR2Application.Load();

        /// <summary>The installed game's assets by key; a key taken out stands for a missing asset.</summary>
        public static IDictionary<object, Func<Object>> Assets => Addressables.catalog;

        /// <summary>Puts each [BepInPlugin] class of the assembly on its own GameObject, as the loader does.</summary>
        public static void LoadPlugins(Assembly assembly, string configFolder)
        {
            Paths.ConfigPath = configFolder;
            // Each plugin type found here gets its own GameObject, in the order GetTypes returns
            // them, with no sorting by declared dependencies and no check of process or
            // incompatibility attributes. BepInEx 5's chainloader orders plugins by their
            // dependencies first and then adds every one as a component of a single shared manager
            // object.
            foreach (var type in assembly.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin), false) && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                var go = new GameObject(type.FullName);
                go.AddComponent(type);
                Plugins.Add(go);
            }
        }

        public static void LoadContent()
        {
            var pack = new ContentPack { identifier = "RoR2.BaseContent" };
            pack.buffDefs.Add(Slow, Weak, OnFire);
            pack.skillDefs.Add(NativeLitany);
            pack.entityStateTypes.Add(typeof(Idle), typeof(EnterBodySwap), typeof(Sacrifice));
            ContentManager.Load(pack);
        }

        /// <summary>A listen server: the server side and its local client in one process.</summary>
        public static void StartHost()
        {
            NetworkServer.active = true;
            LocalClient = NetworkManagerSystem.StartClient();
        }

        public static void StopClient()
        {
            if (LocalClient != null) NetworkManagerSystem.StopClient(LocalClient);
            LocalClient = null;
        }

        public static void Step(int steps = 1)
        {
            for (var i = 0; i < steps; i++) World.Step();
        }

        public static void Unload()
        {
            foreach (var plugin in Plugins) Object.Destroy(plugin);
        }

        public static IEnumerable<GameObject> Objects => World.Objects;

        public static CharacterBody SpawnAcolyte(Vector3 position)
        {
            var prefab = Addressables.LoadAssetAsync<GameObject>(AcolyteBodyKey).Result;
            return Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<CharacterBody>();
        }

        public static CharacterBody SpawnEnemy(Vector3 position, float maxHealth = 200f, bool boss = false)
        {
            var body = Body("Enemy", TeamIndex.Monster, maxHealth, null);
            body.isBoss = body.isChampion = boss;
            body.GetComponent<SetStateOnHurt>().canBeStunned = !boss;
            body.transform.position = position;
            body.gameObject.SetActive(true);
            return body;
        }

        /// <summary>A block of world geometry: its collider stops line of sight.</summary>
        public static GameObject SpawnWall(Vector3 position, Vector3 size)
        {
            var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
            wall.transform.position = position;
            wall.AddComponent<Collider>().size = size;
            return wall;
        }

        static BuffDef Buff(string name, bool canStack)
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            (buff.name, buff.canStack, buff.isDebuff) = (name, canStack, true);
            return buff;
        }

        static GameObject Asset(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.transform.SetParent(assets.transform, false);
            foreach (var type in components) go.AddComponent(type);
            return go;
        }

        static GameObject Ghost(string name)
        {
            var ghost = Asset(name, typeof(MeshRenderer), typeof(FlickerLight), typeof(DestroyOnTimer), typeof(Collider), typeof(Rigidbody));
            ghost.GetComponent<MeshRenderer>().localBounds = new Bounds(new Vector3(0f, 0.5f, 0f), Vector3.one);
            var particles = new GameObject("Particles");
            particles.transform.SetParent(ghost.transform, false);
            particles.AddComponent<ParticleSystem>();
            return ghost;
        }

        static GameObject TransformationEffect(string name) =>
            Asset(name, typeof(EffectComponent), typeof(ParticleSystem), typeof(ScaleParticleSystemDuration));

        static CharacterBody Body(string name, TeamIndex team, float maxHealth, Transform parent)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            if (parent) go.transform.SetParent(parent, false);
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<TeamComponent>().teamIndex = team;
            var body = go.AddComponent<CharacterBody>();
            body.maxHealth = maxHealth;
            foreach (var type in new[] { typeof(HealthComponent), typeof(HurtBox), typeof(CharacterMotor), typeof(KinematicCharacterMotor),
                         typeof(CharacterDirection), typeof(InputBankTest), typeof(SetStateOnHurt), typeof(CameraTargetParams) })
                go.AddComponent(type);
            Machine(go, "Body");
            return body;
        }

        static void Machine(GameObject go, string name)
        {
            var machine = go.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
        }

        static GameObject AcolyteBody()
        {
            var body = Body("AcolyteBody", TeamIndex.Player, 160f, assets.transform);
            Machine(body.gameObject, "Weapon");
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "AcolyteTransformationSkillFamily";
            family.variants = new[] { new SkillFamily.Variant { skillDef = NativeLitany, viewableNode = new ViewablesCatalog.Node("AcolyteLitany", false) } };
            var slot = body.gameObject.AddComponent<GenericSkill>();
            slot.skillFamily = family;
            slot.hideInCharacterSelect = true;
            body.gameObject.AddComponent<AcolyteFormController>().transformSkillSlot = slot;
            body.gameObject.SetActive(true);
            return body.gameObject;
        }
    }
}
