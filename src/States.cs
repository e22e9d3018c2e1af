/*
 * Three skill states replay the native EnterBodySwap transformation (its animation, sound, camera,
 * charge and burst effects, hop and antigravity) through a shared base class. ActivateEffigy has
 * the server summon or infuse the spirit. PeakEffigy has the server spend a peak, then flies the
 * Acolyte's body from target to target within a PeakBudget of distance and strikes. When the peak
 * ends it hands over to ReformEffigy, which holds the spirit's presentation for Rules.PeakReform
 * before returning to main. Settings binds the tunable values and migrates stored config once per
 * settings version.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Acolyte;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace AnimaEffigy
{
    /// <summary>
    /// Caps one peak flight by total distance and by strikes. A flight allows the first strike plus
    /// MaxRicochets more: with the defaults (1000 m, 10 ricochets), it is finished after 11
    /// successful strikes or 1000 m of travel, whichever comes first.
    /// </summary>
    public sealed class PeakBudget
    {
        public readonly float MaxDistance;
        public readonly int MaxRicochets;
        public float Distance { get; private set; }
        public int Strikes { get; private set; }
        public PeakBudget(float maxDistance = 1000, int maxRicochets = 10)
        {
            // A finite positive distance keeps Remaining meaningful. Zero ricochets is allowed and
            // still permits one strike.
            if (float.IsNaN(maxDistance) || float.IsInfinity(maxDistance) || maxDistance <= 0) throw new ArgumentOutOfRangeException(nameof(maxDistance));
            if (maxRicochets < 0) throw new ArgumentOutOfRangeException(nameof(maxRicochets));
            MaxDistance = maxDistance; MaxRicochets = maxRicochets;
        }
        public float Remaining => Math.Max(0, MaxDistance - Distance);
        /// <summary>
        /// The 0.001 m tolerance treats float leftovers from summing small steps as spent distance.
        /// </summary>
        public bool Finished => Remaining <= 0.001f || Strikes >= MaxRicochets + 1;
        /// <summary>
        /// Negative requests become 0, and a finished budget grants nothing. For example, at 999.5
        /// m travelled, a request of 3.2 m yields 0.5 m.
        /// </summary>
        public float LimitStep(float requested) => Finished ? 0 : Math.Min(Math.Max(0, requested), Remaining);
        /// <summary>
        /// Negative travel is ignored and the total never exceeds MaxDistance, so Remaining bottoms
        /// out at zero.
        /// </summary>
        public void RecordTravel(float actual) => Distance = Math.Min(MaxDistance, Distance + Math.Max(0, actual));
        /// <summary>
        /// Past the cap, this returns false and leaves Strikes unchanged.
        /// </summary>
        public bool RecordStrike() { if (Strikes >= MaxRicochets + 1) return false; Strikes++; return true; }
    }
    /// <summary>
    /// Binds every option to the BepInEx config file. Float attaches a min/max range to each
    /// numeric entry.
    /// </summary>
    internal sealed class Settings
    {
        internal readonly ConfigEntry<float> Damage, PeakDamage, Recovery, Speed, PeakSpeed, SearchRange, RicochetRange;
        internal readonly ConfigEntry<float> BaseScale, FullScale, HoverHeight, FollowDistance, FollowLag, BobAmplitude, BobSpeed, SwayAmplitude;
        internal readonly ConfigEntry<bool> ExecuteChampions, CopyTimedDebuffs, AggressiveLogging;
        internal Settings(ConfigFile config)
        {
            Damage = Float(config, "Damage", "PassiveCoefficient", 3, 0, 100, "Damage per passive strike, as a multiple of Acolyte damage.");
            PeakDamage = Float(config, "Damage", "PeakCoefficient", 5, 0, 100, "Damage per peak strike.");
            Recovery = Float(config, "Damage", "RecoverableHealthFraction", 0.15f, 0, 1, "Fraction of Acolyte maximum health granted as Recoverable Health on each successful passive or peak hit. Capped by missing health; native decay remains active.");
            Speed = Float(config, "Movement", "EffigySpeed", 55, 20, 500, "Meters per second for spirit attacks.");
            PeakSpeed = Float(config, "Movement", "PeakSpeed", 160, 20, 500, "Meters per second during the spectral missile state.");
            SearchRange = Float(config, "Targeting", "InitialRange", 60, 5, 150, "Initial target search range.");
            RicochetRange = Float(config, "Targeting", "RicochetRange", 64, 5, 150, "Maximum distance to the next distinct target. Default matches native HauntWight lookRange (64 meters).");
            BaseScale = Float(config, "Visual", "BaseScale", 0.45f, 0.1f, 10, "Small starting manifestation; grows across three infusions.");
            FullScale = Float(config, "Visual", "FullScale", 1.5f, 0.1f, 10, "Size at infusion III. Default matches the previous prototype's oversized base, not its doubled final size.");
            HoverHeight = Float(config, "Visual", "HoverHeight", 2, 0, 10, "Hover height above Acolyte's center.");
            FollowDistance = Float(config, "Visual", "FollowDistance", 2.8f, 0, 10, "Idle trailing distance behind Acolyte.");
            FollowLag = Float(config, "Visual", "FollowLag", 0.5f, 0.05f, 2, "Seconds of damped follow response. Higher values give more drag behind movement and turns.");
            BobAmplitude = Float(config, "Visual", "BobAmplitude", 0.35f, 0, 2, "Gentle vertical hover amplitude in meters.");
            BobSpeed = Float(config, "Visual", "BobSpeed", 1.8f, 0.1f, 6, "Vertical hover oscillation speed, in radians per second.");
            SwayAmplitude = Float(config, "Visual", "SwayAmplitude", 0.25f, 0, 2, "Slow horizontal idle sway in meters.");
            // Each migration block runs once, in ascending order, and saves immediately, so a file
            // already at version 4 skips all of them.
            var version = config.Bind("General", "SettingsVersion", 0, "Internal settings migration version.");
            if (version.Value < 2)
            {
                // Only a stored value of exactly 1.5 is rewritten. Any other user choice is kept.
                if (Math.Abs(BaseScale.Value - 1.5f) < 0.001f) BaseScale.Value = 0.45f;
                version.Value = 2; config.Save();
            }
            if (version.Value < 3)
            {
                if (Math.Abs(Speed.Value - 180) < 0.001f) Speed.Value = 55;
                // Unlike the other steps, this overwrites Recovery whatever value was stored.
                Recovery.Value = 0.15f;
                version.Value = 3; config.Save();
            }
            if (version.Value < 4)
            {
                if (Math.Abs(RicochetRange.Value - 40) < 0.001f) RicochetRange.Value = 64;
                version.Value = 4; config.Save();
            }
            ExecuteChampions = config.Bind("Damage", "ExecuteBosses", true, "Allow executes on champion bodies; native ImmuneToExecutes is always respected. Elites are eligible.");
            CopyTimedDebuffs = config.Bind("Damage", "CopyTimedDebuffs", true, "Infusion II+: copy timed non-DOT debuffs without removing them from the source; retain remaining duration, cap each type at 8 copied stacks. Permanent buffs and DOT payloads are excluded.");
            AggressiveLogging = config.Bind("Debug", "AggressiveLogging", false, "Enable detailed Effigy lifecycle, Sacrifice, targeting, hit, and network visual logs. Disabled by default.");
        }
        static ConfigEntry<float> Float(ConfigFile config, string section, string key, float value, float min, float max, string description) => config.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
    }
    /// <summary>
    /// Base for states that play the native body-swap transformation. BeginTransformation starts
    /// it, TickTransformation returns true once it has run its full duration, and EndTransformation
    /// restores the body. OnExit guarantees that restoration if the state is left early.
    /// </summary>
    public abstract class VanillaEffigyTransformation : BaseSkillState
    {
        /// <summary>
        /// native is instantiated only to read its tuning fields; it is never run as a state.
        /// </summary>
        EnterBodySwap native; GameObject charge; CameraTargetParams.CameraParamsOverrideHandle transformCamera;
        bool transforming, completed, hadBuddha; float priorWalkPenalty;
        protected void BeginTransformation()
        {
            native = (EnterBodySwap)EntityStateCatalog.InstantiateState(typeof(EnterBodySwap));
            transforming = true; completed = false;
            // The prior walk penalty is saved so EndTransformation can put it back.
            if (characterMotor) { priorWalkPenalty = characterMotor.walkSpeedPenaltyCoefficient; characterMotor.walkSpeedPenaltyCoefficient = native.walkSpeedCoefficient; SmallHop(characterMotor, native.enterHopStrength); }
            StartAimMode(2, false);
            // The duration is baseDuration / animFireTime, so the animation's fire point
            // lines up with the end of the transformation.
            PlayAnimation(native.animLayer, native.animState, native.animParam, native.baseDuration / native.animFireTime);
            Util.PlaySound(native.enterSoundString, gameObject);
            if (native.cameraParams && cameraTargetParams) transformCamera = cameraTargetParams.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest { cameraParamsData = native.cameraParams.data }, native.cameraStartTime);
            var muzzle = FindModelChild(native.effectMuzzle) ?? characterBody.coreTransform;
            if (Plugin.TransformChargePrefab && muzzle) { charge = Instantiate(Plugin.TransformChargePrefab, muzzle.position, muzzle.rotation); charge.transform.SetParent(muzzle, true); var scale = charge.GetComponent<ScaleParticleSystemDuration>(); if (scale) scale.newDuration = native.baseDuration; }
            // Records whether Buddha was already set, so EndTransformation only clears a flag this
            // state added.
            hadBuddha = characterBody.bodyFlags.HasFlag(CharacterBody.BodyFlags.Buddha);
            characterBody.bodyFlags |= CharacterBody.BodyFlags.Buddha;
        }
        protected bool TickTransformation()
        {
            if (!transforming) return true;
            // The upward push fades linearly with age: at half of baseDuration it is half
            // strength, and at baseDuration it reaches zero. Only the authority drives movement.
            if (isAuthority && characterMotor) { characterMotor.moveDirection = inputBank.moveVector; characterMotor.velocity.y += native.antigravityStrength * GetDeltaTime() * (1 - Mathf.Clamp01(fixedAge / native.baseDuration)); }
            // Returns false on every tick until the full duration has elapsed.
            if (fixedAge < native.baseDuration) return false;
            // completed ensures the burst effect and exit hop happen once, even if this branch is
            // reached again.
            if (!completed) { completed = true; if (Plugin.TransformBurstPrefab) EffectManager.SimpleMuzzleFlash(Plugin.TransformBurstPrefab, gameObject, native.effectMuzzle, false); if (isAuthority && characterMotor) SmallHop(characterMotor, native.exitHopStrength); }
            EndTransformation(); return true;
        }
        protected void EndTransformation()
        {
            // The transforming flag makes repeated calls harmless, whether from TickTransformation
            // or OnExit.
            if (!transforming) return; transforming = false; if (charge) Destroy(charge);
            if (characterMotor) characterMotor.walkSpeedPenaltyCoefficient = priorWalkPenalty;
            if (transformCamera.isValid && cameraTargetParams) cameraTargetParams.RemoveParamsOverride(transformCamera, native.cameraEndTime);
            if (!hadBuddha) characterBody.bodyFlags &= ~CharacterBody.BodyFlags.Buddha;
        }
        public override void OnExit() { EndTransformation(); base.OnExit(); }
    }
    public sealed class ActivateEffigy : VanillaEffigyTransformation
    {
        public override void OnEnter()
        {
            base.OnEnter(); BeginTransformation();
            var controller = Plugin.Ensure(characterBody);
            // Only the server acts: it imbues the spirit when already manifested, otherwise summons
            // it.
            if (NetworkServer.active && controller) controller.InvokeServer(controller.Manifested ? Invocation.Infuse : Invocation.Summon);
        }
        public override void FixedUpdate()
        {
            // Once the transformation finishes, the authority returns the machine to its main
            // state.
            base.FixedUpdate(); if (TickTransformation() && isAuthority) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => (InterruptPriority)8;
    }
    public sealed class PeakEffigy : VanillaEffigyTransformation
    {
        /// <summary>
        /// The budget and visited set belong to one peak. visited holds each struck health
        /// component, so no target is hit twice. carried is handed to each Strike and replaced with
        /// its result.
        /// </summary>
        EffigyController controller; readonly PeakBudget budget = new PeakBudget(); HurtBox target;
        readonly HashSet<HealthComponent> visited = new HashSet<HealthComponent>();
        List<DebuffCarry> carried = new List<DebuffCarry>();
        public override void OnEnter()
        {
            base.OnEnter(); controller = Plugin.Ensure(characterBody);
            // The server spends the Conviction; where it refuses, the state goes back to main at once.
            if (!controller || (NetworkServer.active && !controller.InvokeServer(Invocation.Peak))) { controller = null; outer.SetNextStateToMain(); return; }
            // On a client the server call is skipped, but the controller still begins the peak
            // locally.
            controller.BeginPeak(); BeginTransformation();
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // On a client the flight is the server's: the authority re-forms once the server's PeakEnd
            // has ended the peak.
            if (controller && !controller.PeakActive && !NetworkServer.active && isAuthority) { outer.SetNextState(new ReformEffigy()); return; }
            // The native transformation plays through the windup before the flight starts.
            if (!controller || !TickTransformation() || fixedAge < Rules.PeakWindup || !NetworkServer.active) return;
            // A target is kept while it lives and is not yet struck; the first is sought within the
            // search range, each later one within the ricochet range.
            if (!target || !target.healthComponent || !target.healthComponent.alive || visited.Contains(target.healthComponent))
                target = controller.FindTarget(characterBody.corePosition, visited.Count == 0 ? Plugin.Options.SearchRange.Value : Plugin.Options.RicochetRange.Value, visited);
            // The peak ends when the budget is spent or no unvisited target is found in range.
            if (budget.Finished || !target) { controller.EndPeak(); outer.SetNextState(new ReformEffigy()); return; }
            var offset = target.transform.position - characterBody.corePosition; var direction = offset.normalized;
            // The step never carries the body past its target.
            var step = Mathf.Min(budget.LimitStep(Plugin.Options.PeakSpeed.Value * GetDeltaTime()), offset.magnitude);
            var position = transform.position + direction * step;
            // Moving through the motor keeps the character controller consistent. Without one, the
            // transform is moved directly.
            if (characterMotor) characterMotor.Motor.SetPosition(position); else transform.position = position;
            budget.RecordTravel(step);
            // Sends the new position and direction with the current stage on every flight tick.
            Wire.Send(controller, VisualEvent.PeakPosition, direction, transform.position, 0f, controller.Stage);
            // Contact means the centres are within the two bodies' summed radii. Until then,
            // flight continues next tick.
            if (Vector3.Distance(characterBody.corePosition, target.transform.position) > characterBody.radius + target.healthComponent.body.radius) return;
            carried = controller.Strike(target, controller.Stage, true, carried, out bool successful);
            // A target is marked visited even when the strike fails, so it is not retried. Only
            // successful strikes count against the budget.
            visited.Add(target.healthComponent);
            if (successful) budget.RecordStrike();
        }
        // Leaving the state any other way also ends the peak, so none stays active.
        public override void OnExit() { if (controller) controller.EndPeak(); base.OnExit(); }
        public override InterruptPriority GetMinimumInterruptPriority() => (InterruptPriority)8;
    }
    /// <summary>
    /// Entered when a peak ends, both on the server and on a client's authority.
    /// </summary>
    public sealed class ReformEffigy : VanillaEffigyTransformation
    {
        public override void OnEnter()
        {
            // The spirit re-forms out of the Acolyte while the native transformation plays again.
            base.OnEnter(); var controller = Plugin.Ensure(characterBody);
            // Holds the spirit's presentation for the same span this state lasts.
            if (controller) controller.HoldPresentation(Rules.PeakReform);
            BeginTransformation();
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate(); TickTransformation();
            // The state leaves after Rules.PeakReform whether or not the transformation has
            // finished; OnExit then ends it.
            if (fixedAge >= Rules.PeakReform && isAuthority) outer.SetNextStateToMain();
        }
    }
}
