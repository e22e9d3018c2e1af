// Stand-in for the game's skills, entity states, content packs and language (RoR2, RoR2.Skills,
// RoR2.ContentManagement, EntityStates, EntityStates.Acolyte, EntityStates.Acolyte.Weapon).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public class BaseSkillInstanceData { }

    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName;
        public string[] keywordTokens;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool fullRestockOnAssign = true, mustKeyPress, beginSkillCooldownOnSkillEnd, cancelSprintingOnActivation = true;

        public virtual ref SerializableEntityStateType GetActivationState(GenericSkill skillSlot) => ref activationState;
        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;
        public virtual void OnUnassigned(GenericSkill skillSlot) { }
        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;
    }

    public sealed class SkillFamily : ScriptableObject
    {
        public struct Variant { public SkillDef skillDef; public ViewablesCatalog.Node viewableNode; }
        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => variants[defaultVariantIndex].skillDef;
    }
}

namespace RoR2
{
    public static class ViewablesCatalog
    {
        public sealed class Node
        {
            /// <summary>
            /// The name, folder flag and parent are ignored here, and nothing joins a catalog. The
            /// game's node keeps them and links itself under its parent.
            /// </summary>
            public Node(string name, bool isFolder, Node parent = null) { }
        }
    }

    /// <summary>A skill slot: holds a skill def from its family, its stock and recharge.</summary>
    public sealed class GenericSkill : MonoBehaviour
    {
        public SkillFamily skillFamily;
        public bool hideInCharacterSelect;
        public int stock;
        float rechargeTimer;
        public SkillDef skillDef { get; private set; }
        public CharacterBody characterBody => GetComponent<CharacterBody>();

        void Awake() { if (!skillDef && skillFamily) SetBaseSkill(skillFamily.defaultSkillDef); }

        public void SetBaseSkill(SkillDef newSkillDef)
        {
            if (skillDef) skillDef.OnUnassigned(this);
            skillDef = newSkillDef;
            if (skillDef) skillDef.OnAssigned(this);
            if (skillDef && skillDef.fullRestockOnAssign) stock = skillDef.baseMaxStock;
        }

        public bool ExecuteIfReady()
        {
            if (!skillDef || !skillDef.IsReady(this)) return false;
            var machine = GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == skillDef.activationStateMachineName);
            var state = EntityStateCatalog.InstantiateState(skillDef.GetActivationState(this).stateType);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = this;
            if (!machine || !machine.SetInterruptState(state, skillDef.interruptPriority)) return false;
            stock -= skillDef.stockToConsume;
            return true;
        }

        void FixedUpdate()
        {
            if (!skillDef || stock >= skillDef.baseMaxStock) { rechargeTimer = 0f; return; }
            if ((rechargeTimer += Time.fixedDeltaTime) < skillDef.baseRechargeInterval) return;
            rechargeTimer = 0f;
            stock = Math.Min(skillDef.baseMaxStock, stock + skillDef.rechargeStock);
        }
    }

    public class Language
    {
        public static Language currentLanguage = new();
        internal static readonly Dictionary<string, string> english = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetLocalizedStringByToken(string token) => english.TryGetValue(token, out var text) ? text : token;
        public static string GetString(string token) => currentLanguage.GetLocalizedStringByToken(token);
    }

    public static class NetworkModCompatibilityHelper
    {
        public static IEnumerable<string> networkModList { get; set; } = Enumerable.Empty<string>();
    }

    public static class RoR2Application
    {
        public static event Action onLoad;
        internal static void Load() => onLoad?.Invoke();
        internal static void Reset() => onLoad = null;
    }
}

namespace RoR2.ContentManagement
{
    public sealed class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> items = new();
        public void Add(params T[] assets) => items.AddRange(assets);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ContentPack
    {
        public string identifier { get; internal set; }
        public NamedAssetCollection<SkillDef> skillDefs { get; } = new();
        public NamedAssetCollection<BuffDef> buffDefs { get; } = new();
        public NamedAssetCollection<Type> entityStateTypes { get; } = new();
        public NamedAssetCollection<EffectDef> effectDefs { get; } = new();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.skillDefs.Add(src.skillDefs.ToArray());
            dest.buffDefs.Add(src.buffDefs.ToArray());
            dest.entityStateTypes.Add(src.entityStateTypes.ToArray());
            dest.effectDefs.Add(src.effectDefs.ToArray());
        }
    }

    public class ProgressArgs
    {
        /// <summary>
        /// Progress is discarded in this stub.
        /// </summary>
        public void ReportProgress(float value) { }
    }
    public sealed class LoadStaticContentAsyncArgs : ProgressArgs { }
    public sealed class GetContentPackAsyncArgs : ProgressArgs { public ContentPack output = new(); }
    public sealed class FinalizeAsyncArgs : ProgressArgs { }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;
        public static readonly List<ContentPack> allLoadedContentPacks = new();
        internal static readonly List<EffectDef> effectDefs = new();

        /// <summary>Collects the providers and runs each one's three steps to their end, then fills the catalogs.</summary>
        internal static void Load(ContentPack gamePack)
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            allLoadedContentPacks.Add(gamePack);
            foreach (var provider in providers)
            {
                var args = new GetContentPackAsyncArgs();
                Run(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                Run(provider.GenerateContentPackAsync(args));
                Run(provider.FinalizeAsync(new FinalizeAsyncArgs()));
                allLoadedContentPacks.Add(args.output);
            }
            foreach (var pack in allLoadedContentPacks)
            {
                foreach (var buff in pack.buffDefs) { buff.buffIndex = (BuffIndex)BuffCatalog.buffDefs.Count; BuffCatalog.buffDefs.Add(buff); }
                EntityStateCatalog.stateTypes.UnionWith(pack.entityStateTypes);
                effectDefs.AddRange(pack.effectDefs);
            }
        }

        /// <summary>
        /// A yielded IEnumerator runs to its end before the outer routine resumes. Any other
        /// yielded value, null included, is passed over at once. So loading finishes inside one
        /// call, with no waiting on frames or time as Unity coroutines would.
        /// </summary>
        static void Run(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
                if (!stack.Peek().MoveNext()) stack.Pop();
                else if (stack.Peek().Current is IEnumerator nested) stack.Push(nested);
        }

        internal static void Reset()
        {
            collectContentPackProviders = null;
            allLoadedContentPacks.Clear();
            effectDefs.Clear();
            BuffCatalog.buffDefs.Clear();
            EntityStateCatalog.stateTypes.Clear();
        }
    }
}

namespace EntityStates
{
    using RoR2;

    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    public struct SerializableEntityStateType
    {
        public Type stateType { get; }
        public SerializableEntityStateType(Type stateType) => this.stateType = stateType;
    }

    public static class EntityStateCatalog
    {
        internal static readonly HashSet<Type> stateTypes = new();
        public static EntityState InstantiateState(Type stateType) => stateTypes.Contains(stateType)
            ? (EntityState)Activator.CreateInstance(stateType)
            : throw new ArgumentException($"State type {stateType} is not registered in a content pack.");
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.transform;
        /// <summary>
        /// This is always true here, so every state acts with authority. In the game it depends on
        /// who holds network authority over the object.
        /// </summary>
        public bool isAuthority => true;
        public CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        public CharacterMotor characterMotor => outer.GetComponent<CharacterMotor>();
        public InputBankTest inputBank => outer.GetComponent<InputBankTest>();
        public CameraTargetParams cameraTargetParams => outer.GetComponent<CameraTargetParams>();

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += GetDeltaTime();
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        protected float GetDeltaTime() => Time.fixedDeltaTime;
        /// <summary>
        /// This does nothing here, and neither does StartAimMode. The game drives the model's
        /// animator and aim mode.
        /// </summary>
        protected void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration) { }
        protected void StartAimMode(float duration, bool snap) { }
        /// <summary>
        /// This always gives null here. The game looks the child up on the model.
        /// </summary>
        protected Transform FindModelChild(string childName) => null;
        protected static void SmallHop(CharacterMotor motor, float velocity) => motor.velocity.y = velocity;
        protected static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : UnityEngine.Object => UnityEngine.Object.Instantiate(original, position, rotation);
        protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);
    }

    public class BaseState : EntityState { }
    public class BaseSkillState : BaseState { public GenericSkill activatorSkillSlot; }
    public sealed class Idle : BaseState { }

    public sealed class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType mainStateType;
        public EntityState state { get; private set; }
        EntityState nextState;

        void Awake() => SetState(EntityStateCatalog.InstantiateState(mainStateType.stateType));

        public void SetNextState(EntityState newNextState) => nextState = newNextState;
        public void SetNextStateToMain() => SetNextState(EntityStateCatalog.InstantiateState(mainStateType.stateType));

        public bool SetInterruptState(EntityState newState, InterruptPriority priority)
        {
            if (state != null && state.GetMinimumInterruptPriority() > priority) return false;
            SetNextState(newState);
            return true;
        }

        public void SetState(EntityState newState)
        {
            nextState = null;
            state?.OnExit();
            state = newState;
            state.outer = this;
            state.OnEnter();
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        void OnDestroy() => state?.OnExit();
    }
}

namespace EntityStates.Acolyte
{
    using RoR2;

    /// <summary>The native Litany transformation; the plug-in reads its timing, animation and effect fields.</summary>
    public sealed class EnterBodySwap : BaseState
    {
        public float baseDuration = 0.625f, animFireTime = 0.5f, walkSpeedCoefficient = 0.3f, enterHopStrength = 8f, exitHopStrength = 12f;
        public float antigravityStrength = 30f, cameraStartTime = 0.2f, cameraEndTime = 0.4f;
        public string animLayer = "Body", animState = "EnterBodySwap", animParam = "EnterBodySwap.playbackRate", enterSoundString = "Play_acolyte_transform", effectMuzzle = "MuzzleCenter";
        public CharacterCameraParams cameraParams;
    }
}

namespace EntityStates.Acolyte.Weapon
{
    /// <summary>The Acolyte's special: it enters, then returns to the main state.</summary>
    public sealed class Sacrifice : BaseState
    {
        public float duration = 0.5f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() => base.OnEnter();

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }
    }
}
