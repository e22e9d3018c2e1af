// Stand-in for the game's body API (RoR2, RoR2.Orbs, KinematicCharacterController): bodies and
// their buffs, health and Recoverable Health, teams, target search, orbs, effects and the Acolyte's
// form controller. Effects, sounds and item procs do nothing; damage, buffs and health are real.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.Orbs;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace KinematicCharacterController
{
    public sealed class KinematicCharacterMotor : MonoBehaviour
    {
        /// <summary>
        /// bypassInterpolation is ignored and only the transform moves. The character controller's
        /// motor also updates its own transient position and rigidbody.
        /// </summary>
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
    }
}

namespace RoR2
{
    using KinematicCharacterController;

    public enum BuffIndex { None = -1 }
    public enum TeamIndex { None = -1, Neutral, Player, Monster }
    public enum DamageSource { NoneSpecified, Primary, Secondary, Utility, Special }

    public sealed class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public bool isHidden, canStack, isDebuff;
        public Color buffColor;
        public Sprite iconSprite;
    }

    public static class BuffCatalog
    {
        internal static readonly List<BuffDef> buffDefs = new();
        public static BuffDef GetBuffDef(BuffIndex index) => index >= 0 && (int)index < buffDefs.Count ? buffDefs[(int)index] : null;
    }

    public sealed class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1, Burn }
        public sealed class DotDef { public BuffDef associatedBuff, terminalTimedBuff; }
        internal static readonly List<DotDef> dotDefs = new();

        public static DotDef GetDotDef(DotIndex index) => index >= 0 && (int)index < dotDefs.Count ? dotDefs[(int)index] : null;
        public static DotIndex GetDotDefIndex(BuffDef buff)
        {
            var i = dotDefs.FindIndex(d => d.associatedBuff == buff);
            return i < 0 ? DotIndex.None : (DotIndex)i;
        }
    }

    public sealed class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.Monster;
    }

    public struct TeamMask
    {
        int mask;
        public bool HasTeam(TeamIndex team) => team >= 0 && (mask & (1 << (int)team)) != 0;
        public static TeamMask GetEnemyTeams(TeamIndex team) => new() { mask = ~(team >= 0 ? 1 << (int)team : 0) };
    }

    public struct LayerIndex
    {
        public int intVal;
        public int mask => 1 << intVal;
        public static readonly LayerIndex world = new() { intVal = 11 };
    }

    public sealed class CharacterMaster : MonoBehaviour { }
    public sealed class CharacterDirection : MonoBehaviour { public Vector3 forward = Vector3.forward; }
    public sealed class InputBankTest : MonoBehaviour { public Vector3 aimDirection = Vector3.forward, moveVector; }

    public sealed class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity, moveDirection;
        public float walkSpeedPenaltyCoefficient = 1f;
        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();
    }

    public sealed class CharacterBody : NetworkBehaviour
    {
        [Flags] public enum BodyFlags { None = 0, ImmuneToExecutes = 1 << 13, Buddha = 1 << 23 }
        public sealed class TimedBuff { public BuffIndex buffIndex; public float timer; }

        public static event Action<CharacterBody> onBodyStartGlobal;

        public float maxHealth = 100f, damage = 12f, crit, radius = 1f;
        public bool isBoss, isChampion;
        public BodyFlags bodyFlags;
        public Transform coreTransform;
        public CharacterMaster master;
        readonly Dictionary<BuffIndex, int> buffs = new();
        readonly List<TimedBuff> timedBuffs = new();

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public HurtBox mainHurtBox => GetComponentInChildren<HurtBox>();
        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;

        void Awake() { if (!coreTransform) coreTransform = transform; }
        void Start() => onBodyStartGlobal?.Invoke(this);

        void FixedUpdate()
        {
            foreach (var t in timedBuffs.ToList())
                if ((t.timer -= Time.fixedDeltaTime) <= 0f)
                {
                    timedBuffs.Remove(t);
                    SetBuffCount(t.buffIndex, GetBuffCount(t.buffIndex) - 1);
                }
        }

        public int GetBuffCount(BuffIndex index) => buffs.TryGetValue(index, out var n) ? n : 0;
        public int GetBuffCount(BuffDef def) => def ? GetBuffCount(def.buffIndex) : 0;
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;
        public void SetBuffCount(BuffIndex index, int count) => buffs[index] = Math.Max(0, count);

        /// <summary>A stacking buff gains an instance; a non-stacking one keeps a single instance, refreshed to the longer time.</summary>
        public void AddTimedBuff(BuffDef def, float duration)
        {
            var held = timedBuffs.FirstOrDefault(t => t.buffIndex == def.buffIndex);
            if (!def.canStack && held != null) { held.timer = Math.Max(held.timer, duration); return; }
            timedBuffs.Add(new TimedBuff { buffIndex = def.buffIndex, timer = duration });
            SetBuffCount(def.buffIndex, def.canStack ? GetBuffCount(def.buffIndex) + 1 : 1);
        }

        public void CacheBuffs(out List<BuffIndex> active, out List<TimedBuff> timed)
        {
            active = buffs.Where(p => p.Value > 0).Select(p => p.Key).ToList();
            timed = timedBuffs.Select(t => new TimedBuff { buffIndex = t.buffIndex, timer = t.timer }).ToList();
        }

        internal static void Reset() => onBodyStartGlobal = null;
    }

    public sealed class HurtBox : MonoBehaviour
    {
        /// <summary>
        /// Found by walking up the parents. In the game this is a field set on the hurt box.
        /// </summary>
        public HealthComponent healthComponent => GetComponentInParent();
        HealthComponent GetComponentInParent()
        {
            for (var t = transform; t; t = t.parent)
                if (t.GetComponent<HealthComponent>() is { } h) return h;
            return null;
        }
    }

    public struct DamageTypeCombo { public DamageSource damageSource; }

    public sealed class DamageInfo
    {
        public GameObject attacker, inflictor;
        public Vector3 position, force;
        public float damage, procCoefficient;
        public bool crit, rejected;
        public DamageTypeCombo damageType;
    }

    public sealed class DamageReport
    {
        public DamageInfo damageInfo;
        public float damageDealt;
    }

    public sealed class HealthComponent : MonoBehaviour
    {
        public static float regainableHealthPercentReductionPerSecond = 1f;
        public float health = -1f, regainableHealth;
        public int regainableHealthDepleteDisabledCounter;

        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body.maxHealth;
        /// <summary>
        /// Health alone. The game's combined health also counts shield and barrier, which do not
        /// exist here.
        /// </summary>
        public float combinedHealth => health;
        public float healthFraction => fullHealth > 0f ? health / fullHealth : 0f;
        public bool alive => health > 0f;

        void Awake() { if (health < 0f) health = fullHealth; }

        void FixedUpdate()
        {
            if (regainableHealthDepleteDisabledCounter <= 0)
                SpendRegainableHealthServer(fullHealth * regainableHealthPercentReductionPerSecond / 100f * Time.fixedDeltaTime);
        }

        public void TakeDamage(DamageInfo damageInfo)
        {
            // Only health drops, doubled on a crit and held at 1 for Buddha bodies. Armor, shield,
            // barrier, death and the game's hit events are not applied here, and nothing is
            // knocked back.
            if (!alive || damageInfo.rejected) return;
            var before = health;
            health -= damageInfo.damage * (damageInfo.crit ? 2f : 1f);
            if ((body.bodyFlags & CharacterBody.BodyFlags.Buddha) != 0) health = Math.Max(1f, health);
            var report = new DamageReport { damageInfo = damageInfo, damageDealt = before - Math.Max(0f, health) };
            var form = damageInfo.attacker ? damageInfo.attacker.GetComponent<AcolyteFormController>() : null;
            if (form) form.OnDamageDealtServer(report);
        }

        /// <summary>
        /// Killer, inflictor and damage type are ignored, and nothing follows beyond health
        /// reaching zero.
        /// </summary>
        public void Suicide(GameObject killerOverride, GameObject inflictorOverride, DamageTypeCombo damageType) => health = 0f;

        /// <summary>Adds to the pool, which never exceeds the missing health; returns what was added.</summary>
        public float GrantRegainableHealthServer(float amount)
        {
            var pool = Math.Min(regainableHealth + Math.Max(0f, amount), Math.Max(regainableHealth, fullHealth - health));
            var granted = pool - regainableHealth;
            regainableHealth = pool;
            return granted;
        }

        public void SpendRegainableHealthServer(float amount) => regainableHealth = Math.Max(0f, regainableHealth - amount);

        internal void HealFromRegainable(float amount)
        {
            amount = Math.Min(amount, regainableHealth);
            if (!alive || amount <= 0f) return;
            regainableHealth -= amount;
            health = Math.Min(fullHealth, health + amount);
        }
    }

    public sealed class SetStateOnHurt : MonoBehaviour
    {
        public bool canBeStunned = true;
        public float stunnedUntil;
        /// <summary>
        /// Only a stun end time is recorded. The game's SetStun also puts the body into a stunned
        /// entity state.
        /// </summary>
        public void SetStun(float duration) { if (canBeStunned) stunnedUntil = Math.Max(stunnedUntil, Time.fixedTime + duration); }
    }

    public sealed class BullseyeSearch
    {
        public enum SortMode { None, Distance }
        public Vector3 searchOrigin, searchDirection;
        public float minDistanceFilter, maxDistanceFilter = float.PositiveInfinity, maxAngleFilter = 180f;
        public TeamMask teamMaskFilter;
        public bool filterByDistinctEntity, filterByLoS = true;
        public SortMode sortMode;
        public CharacterBody viewer;
        List<HurtBox> results = new();

        public void RefreshCandidates()
        {
            var candidates = World.Active<HurtBox>().Where(h =>
            {
                var health = h.healthComponent;
                var offset = h.transform.position - searchOrigin;
                return health && health.alive && health.body && health.body.teamComponent && teamMaskFilter.HasTeam(health.body.teamComponent.teamIndex) &&
                       offset.magnitude >= minDistanceFilter && offset.magnitude <= maxDistanceFilter &&
                       (maxAngleFilter >= 180f || Vector3.Angle(searchDirection, offset) <= maxAngleFilter) &&
                       (!filterByLoS || !Physics.Linecast(searchOrigin, h.transform.position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore));
            });
            if (sortMode == SortMode.Distance) candidates = candidates.OrderBy(h => Vector3.Distance(h.transform.position, searchOrigin));
            if (filterByDistinctEntity) candidates = candidates.GroupBy(h => h.healthComponent).Select(g => g.First());
            results = candidates.ToList();
        }

        public IEnumerable<HurtBox> GetResults() => results;
    }

    public sealed class AcolyteFormController : MonoBehaviour
    {
        public int souls, maxSoul = 7;
        public GenericSkill transformSkillSlot;
        public float regainPercentOfDealtDamageEcho = 0.1f;
        public bool inTransformation;
        public CharacterBody characterBody => GetComponent<CharacterBody>();

        public bool TrySpendSouls(int count)
        {
            if (souls < count) return false;
            souls -= count;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDamageDealtServer(DamageReport damageReport) { }
    }

    public static class Util
    {
        static readonly System.Random random = new(1);
        /// <summary>
        /// The generator uses a fixed seed, so rolls repeat from run to run. The master's luck,
        /// which the game's roll uses, is ignored.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster master) => percentChance > 0f && random.NextDouble() * 100.0 < percentChance;
        /// <summary>
        /// No sound plays, and the returned id is always zero.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject) => 0;
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) =>
            forward.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(forward, Vector3.up) : Quaternion.identity;
    }

    public sealed class GlobalEventManager
    {
        public static GlobalEventManager instance = new();
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }

    public sealed class EffectData { public Vector3 origin; public float scale = 1f; }
    public sealed class EffectDef { public GameObject prefab; public EffectDef(GameObject prefab) => this.prefab = prefab; }
    public sealed class EffectComponent : MonoBehaviour { public bool applyScale = true; }
    public sealed class ScaleParticleSystemDuration : MonoBehaviour { public float newDuration = 1f; }
    public sealed class FlickerLight : MonoBehaviour { }

    public sealed class DestroyOnTimer : MonoBehaviour
    {
        public float duration = 1f;
        float age;
        void FixedUpdate() { if ((age += Time.fixedDeltaTime) >= duration) Destroy(gameObject); }
    }

    public static class EffectManager
    {
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) { }
        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit) { }
    }

    public sealed class CharacterCameraParamsData { }
    public sealed class CharacterCameraParams : ScriptableObject { public CharacterCameraParamsData data; }

    public sealed class CameraTargetParams : MonoBehaviour
    {
        public struct CameraParamsOverrideRequest { public CharacterCameraParamsData cameraParamsData; }
        public struct CameraParamsOverrideHandle { public bool isValid; }
        /// <summary>
        /// The handle is marked valid, but no camera setting changes.
        /// </summary>
        public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration) => new() { isValid = true };
        public void RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration) { }
    }
}

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public abstract void OnArrival();
    }

    public sealed class RegainableHealthHealOrb : Orb
    {
        public float regainHealthAmount;
        public override void OnArrival() { if (target && target.healthComponent) target.healthComponent.HealFromRegainable(regainHealthAmount); }
    }

    /// <summary>Orbs travel one fixed step and arrive.</summary>
    public sealed class OrbManager : MonoBehaviour
    {
        public static OrbManager instance;
        readonly List<Orb> travelling = new();
        void Awake() => instance = this;
        public void AddOrb(Orb orb) => travelling.Add(orb);
        void FixedUpdate()
        {
            var arriving = travelling.ToList();
            travelling.Clear();
            foreach (var orb in arriving) orb.OnArrival();
        }
    }
}
