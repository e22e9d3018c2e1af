/*
 * Drives a summoned spirit for one body while the skill `Plugin.Skill` sits in that body's
 * transform slot. On the server, `InvokeServer` spends the resource to summon it or raise its
 * stage through buffs, and `SacrificeUsed` queues a chain of strikes. `DrainAttacks` then runs
 * those chains, hops the spirit between enemies and damages them through `Strike`. Each step is
 * broadcast with `Wire.Send` as a sequenced visual event. `Receive` checks incoming events and
 * stores ritual, peak and hop state, which `LateUpdate` reads to place, scale and turn the visual
 * and its orbiting ghosts. `FixedUpdate` removes the component once the skill is gone or the body
 * dies, and `OnDestroy` clears the buffs and visuals.
 */
using System.Collections;
using System.Collections.Generic;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;

namespace AnimaEffigy;

public sealed class EffigyController : MonoBehaviour
{
    /// <summary>
    /// Reused by `FindTarget`, which resets every filter before each query.
    /// </summary>
    private readonly BullseyeSearch targetSearch = new BullseyeSearch();
    /// <summary>
    /// Kept at `Rules.OrbitGhostCount(Stage)` entries by `UpdateOrbitGhosts`.
    /// </summary>
    private readonly List<GameObject> orbitGhosts = new List<GameObject>();
    /// <summary>
    /// A negative value means no scale has been shown yet, so the first visible frame snaps to the
    /// target scale instead of growing from zero.
    /// </summary>
    private float displayedScale = -1f;
    private AcolyteFormController form;
    /// <summary>
    /// The ritual fields are filled by `Receive` for Summon and Infuse events and drive the ritual
    /// branch of `LateUpdate` until `ritualEnd`.
    /// </summary>
    private float ritualStart;
    private float ritualEnd;
    private bool ritualSummon;
    private Vector3 ritualOffset;
    private int ritualStage;
    private float presentationEnd;
    private Vector3 peakDirection;
    /// <summary>
    /// Client-side copies of manifest state and stage from accepted messages; `Manifested` and
    /// `Stage` consult them only when not the server.
    /// </summary>
    private bool networkManifested;
    private int networkStage;
    /// <summary>
    /// `outgoingSequence` numbers sent events, and `receivedSequence` is the last accepted one,
    /// compared through `Rules.NewerSequence`.
    /// </summary>
    private uint outgoingSequence;
    private uint receivedSequence;
    /// <summary>
    /// Smoothed hover centre and its `SmoothDamp` velocity; when `hoverInitialized` is false, the
    /// next `UpdateHover` snaps to the anchor.
    /// </summary>
    private Vector3 hoverCenter;
    private Vector3 hoverVelocity;
    private bool hoverInitialized;
    /// <summary>
    /// Cached yield instructions, so the coroutine does not allocate a new one on every wait.
    /// </summary>
    private static readonly WaitForFixedUpdate FixedTick = new WaitForFixedUpdate();
    private static readonly WaitForSeconds ChainPause = new WaitForSeconds(0.05f);
    /// <summary>
    /// One entry per queued chain, holding the stage at the moment the sacrifice was used.
    /// </summary>
    private readonly Queue<int> pending = new Queue<int>();
    /// <summary>
    /// Enemies already chosen in the current chain; cleared at the start of each chain so none is
    /// picked twice in one chain.
    /// </summary>
    private readonly HashSet<HealthComponent> passiveVisited =
        new HashSet<HealthComponent>();
    private readonly RecoveryLedger recoveryLedger = new RecoveryLedger();
    /// <summary>
    /// Handle of the running `DrainAttacks`; null means none, which lets `FixedUpdate` start one.
    /// </summary>
    private Coroutine attacks;
    private GameObject visual;
    private Vector3 spiritMeshCenter;
    /// <summary>
    /// The segment fields describe one hop received in a Segment event, traced by `HopPosition`
    /// over `segmentDuration` seconds.
    /// </summary>
    private bool segmentActive;
    private Vector3 segmentFrom;
    private Vector3 segmentTo;
    private float segmentStart;
    private float segmentDuration;
    private int segmentStage;
    private float segmentHeight;
    private float segmentSway;
    private Vector3 segmentSide;

    public CharacterBody Body { get; private set; }
    /// <summary>
    /// `FixedUpdate` destroys the component as soon as this turns false.
    /// </summary>
    public bool Equipped => Body && form &&
        form.transformSkillSlot && form.transformSkillSlot.skillDef == Plugin.Skill;
    public int RequiredConvictions => form ? form.maxSoul : 7;
    /// <summary>
    /// The server trusts only the buff, while a client also accepts `networkManifested`, which any
    /// accepted message sets.
    /// </summary>
    public bool Manifested => Body && Plugin.Manifested &&
        (Body.HasBuff(Plugin.Manifested) ||
         (!NetworkServer.active && networkManifested));
    /// <summary>
    /// On a client, takes the larger of the buff count and the last messaged stage, so whichever
    /// arrives first is shown; it is 0 without a body or an Infusion buff.
    /// </summary>
    public int Stage => Body && Plugin.Infusion
        ? Mathf.Max(Body.GetBuffCount(Plugin.Infusion),
            NetworkServer.active ? 0 : networkStage)
        : 0;
    public int Resource => form ? form.souls : 0;
    public bool PeakActive { get; private set; }

    /// <summary>
    /// Overwrites rather than extends, so a shorter later call can end the hold sooner.
    /// </summary>
    public void HoldPresentation(float duration) =>
        presentationEnd = Time.time + duration;
    /// <summary>
    /// Gates `InvokeServer` and pauses every step of `DrainAttacks`.
    /// </summary>
    public bool PresentationBusy => PeakActive || Time.time < ritualEnd ||
        Time.time < presentationEnd;
    public int PendingAttacks => pending.Count;
    /// <summary>
    /// Skips 0 on wrap-around (`uint.MaxValue` becomes 1), so a sent sequence never equals the
    /// initial `receivedSequence`.
    /// </summary>
    internal uint NextSequence()
    {
        outgoingSequence++;
        if (outgoingSequence == 0) outgoingSequence++;
        return outgoingSequence;
    }

    private void Awake()
    {
        Body = GetComponent<CharacterBody>();
        form = GetComponent<AcolyteFormController>();
    }

    /// <summary>
    /// Server only. Converts damage dealt into a heal of regainable health, delivered as an orb
    /// from the hit position to the body's own hurtbox.
    /// </summary>
    internal void RecoverFromDamage(DamageReport report)
    {
        if (!NetworkServer.active || !Equipped || !form || !Body.healthComponent || !Body.healthComponent.alive)
        {
            return;
        }

        float heal = Rules.RecoveryHealAmount(report.damageDealt,
            form.regainPercentOfDealtDamageEcho,
            Body.healthComponent.regainableHealth,
            form.inTransformation);
        // No orb is made for a zero heal or when the body has no hurtbox to aim at.
        if (heal <= 0f || !Body.mainHurtBox)
        {
            return;
        }

        OrbManager.instance.AddOrb(new RegainableHealthHealOrb
        {
            origin = report.damageInfo.position,
            target = Body.mainHurtBox,
            regainHealthAmount = heal,
        });
    }

    private void FixedUpdate()
    {
        // `Destroy(this)` removes only the component, and `OnDestroy` then strips the buffs and
        // visuals.
        if (!Equipped || !Body.healthComponent || !Body.healthComponent.alive)
        {
            Destroy(this);
            return;
        }

        if (NetworkServer.active)
        {
            // The ledger sees the pool before and after its own decay is spent, so what it tracks
            // stays in step with the pool. The native per-second percent is passed as a fraction.
            HealthComponent health = Body.healthComponent;
            recoveryLedger.Observe(health.regainableHealth);
            float decay = recoveryLedger.DecayAmount(health.fullHealth,
                Time.fixedDeltaTime,
                health.regainableHealthDepleteDisabledCounter > 0,
                HealthComponent.regainableHealthPercentReductionPerSecond / 100f);
            if (decay > 0f)
            {
                health.SpendRegainableHealthServer(decay);
                recoveryLedger.Observe(health.regainableHealth);
            }
        }

        // Starts at most one drain at a time, and only when the spirit is out and no presentation
        // is playing.
        if (NetworkServer.active && Manifested && pending.Count > 0 &&
            attacks == null && !PresentationBusy)
        {
            attacks = StartCoroutine(DrainAttacks());
        }
    }

    private Vector3 IdleForward
    {
        get
        {
            // Flattened to the horizontal; it falls back to world forward when the facing is
            // nearly vertical (squared length at most 0.001).
            Vector3 facing = Body.characterDirection
                ? Body.characterDirection.forward
                : Body.transform.forward;
            facing.y = 0f;
            return facing.sqrMagnitude > 0.001f
                ? facing.normalized
                : Vector3.forward;
        }
    }

    /// <summary>
    /// Above the core by `HoverHeight`, behind it by `FollowDistance`, and 1.25 units to the side
    /// along `Cross(up, forward)`, which is the body's right when forward is +Z.
    /// </summary>
    private Vector3 HoverAnchor => Body.corePosition +
        Vector3.up * Plugin.Options.HoverHeight.Value -
        IdleForward * Plugin.Options.FollowDistance.Value +
        Vector3.Cross(Vector3.up, IdleForward) * 1.25f;

    private Vector3 HoverOscillation
    {
        get
        {
            // The phase comes from `netId`, so spirits of different bodies do not bob in step. The
            // sway uses a fixed 1.15 rad/s frequency with its own offset.
            float phase = Body.netId.Value * 0.73f;
            float time = Time.time;
            return Vector3.up *
                (Mathf.Sin(time * Plugin.Options.BobSpeed.Value + phase) *
                 Plugin.Options.BobAmplitude.Value) +
                Vector3.Cross(Vector3.up, IdleForward) *
                (Mathf.Sin(time * 1.15f + phase + 0.7f) *
                 Plugin.Options.SwayAmplitude.Value);
        }
    }

    /// <summary>
    /// Before the first `UpdateHover`, the raw anchor stands in for the smoothed centre.
    /// </summary>
    private Vector3 IdlePosition => (hoverInitialized
        ? hoverCenter
        : HoverAnchor) + HoverOscillation;

    private void ResetHover()
    {
        hoverInitialized = false;
        hoverVelocity = Vector3.zero;
    }

    /// <summary>
    /// Eases the hover centre toward the anchor with `FollowLag` as smooth time, then clamps it to
    /// at most 8 units behind (64 is 8 squared). A 10-unit lag is cut to 8 and its velocity
    /// cleared.
    /// </summary>
    private void UpdateHover()
    {
        Vector3 anchor = HoverAnchor;
        if (!hoverInitialized)
        {
            hoverCenter = anchor;
            hoverVelocity = Vector3.zero;
            hoverInitialized = true;
        }

        hoverCenter = Vector3.SmoothDamp(hoverCenter, anchor, ref hoverVelocity,
            Plugin.Options.FollowLag.Value, float.PositiveInfinity, Time.deltaTime);
        Vector3 lag = hoverCenter - anchor;
        if (lag.sqrMagnitude > 64f)
        {
            hoverCenter = anchor + lag.normalized * 8f;
            hoverVelocity = Vector3.zero;
        }
    }

    private void LateUpdate()
    {
        // Hides the visual and ghosts without destroying them, so they can reappear when the
        // spirit is manifested again.
        if (!Equipped || !Manifested)
        {
            if (visual)
            {
                visual.SetActive(false);
            }

            foreach (GameObject ghost in orbitGhosts)
            {
                if (ghost)
                {
                    ghost.SetActive(false);
                }
            }

            return;
        }

        // Created once on first need. The combined bounds of mesh renderers only give the mesh
        // centre in the visual's local space, which the peak branch uses to centre the mesh on the
        // core.
        if (!visual && Plugin.VisualPrefab)
        {
            visual = Instantiate(Plugin.VisualPrefab);
            visual.name = "Anima Effigy (visual)";
            visual.SetActive(true);

            bool hasBounds = false;
            Bounds bounds = new Bounds();
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
                {
                    continue;
                }

                if (!hasBounds)
                {
                    bounds = renderer.bounds;
                    hasBounds = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            spiritMeshCenter = hasBounds
                ? visual.transform.InverseTransformPoint(bounds.center)
                : Vector3.zero;
            ResetHover();
        }

        if (!visual)
        {
            return;
        }

        visual.SetActive(true);
        // During a hop outside the peak, a segment carrying a higher stage than the known `Stage`
        // is shown at that stage's size.
        int shownStage = segmentActive && !PeakActive
            ? Mathf.Max(Stage, segmentStage)
            : Stage;
        float targetScale = Rules.VisualScale(Plugin.Options.BaseScale.Value,
            Plugin.Options.FullScale.Value, shownStage);
        if (displayedScale < 0f)
        {
            displayedScale = targetScale;
        }

        // Frame-rate-independent easing; at 60 fps the factor is about 0.08 of the remaining gap
        // per frame.
        displayedScale = Mathf.Lerp(displayedScale, targetScale,
            1f - Mathf.Exp(-5f * Time.deltaTime));
        visual.transform.localScale = Vector3.one * displayedScale;
        Vector3 visualForward = IdleForward;
        // Ritual, peak and hop poses set the rotation directly; only idle hovering turns smoothly.
        bool snapRotation = PeakActive || segmentActive ||
            Time.time < ritualEnd;
        if (Time.time < ritualEnd)
        {
            // The ritual spans RitualDuration, the duration sent by InvokeServer. Up to 30%
            // (about 0.19 s) the spirit rises to 8 units above the core; a summon appears there
            // already and grows from 8% to full scale. From 30% to 65% it sinks into the core,
            // shrinking to 8% of the previous stage's scale. After that it emerges to the hover
            // anchor at the new stage's scale.
            float ritualProgress = Mathf.Clamp01((Time.time - ritualStart) /
                Rules.RitualDuration);
            // Clamped at stage 0, so a summon at stage 0 uses the stage-0 scale for both.
            float previousScale = Rules.VisualScale(
                Plugin.Options.BaseScale.Value,
                Plugin.Options.FullScale.Value,
                Mathf.Max(0, ritualStage - 1));
            float currentScale = Rules.VisualScale(
                Plugin.Options.BaseScale.Value,
                Plugin.Options.FullScale.Value, ritualStage);
            Vector3 serverAnchor = Body.corePosition;
            Vector3 liftedAnchor = serverAnchor + Vector3.up * 8f;
            if (ritualProgress < 0.3f)
            {
                float t = Mathf.SmoothStep(0f, 1f, ritualProgress / 0.3f);
                visual.transform.position = ritualSummon
                    ? liftedAnchor
                    : Vector3.Lerp(serverAnchor + ritualOffset, liftedAnchor, t);
                // The spirit faces straight down while rising and sinking.
                visualForward = Vector3.down;
                displayedScale = ritualSummon
                    ? currentScale * Mathf.Lerp(0.08f, 1f, t)
                    : previousScale;
            }
            else if (ritualProgress < 0.65f)
            {
                float t = Mathf.SmoothStep(0f, 1f,
                    (ritualProgress - 0.3f) / 0.35f);
                visual.transform.position = Vector3.Lerp(liftedAnchor,
                    serverAnchor, t);
                visualForward = Vector3.down;
                displayedScale = Mathf.Lerp(previousScale,
                    previousScale * 0.08f, t);
            }
            else
            {
                float t = Mathf.SmoothStep(0f, 1f,
                    (ritualProgress - 0.65f) / 0.35f);
                visual.transform.position = Vector3.Lerp(serverAnchor,
                    HoverAnchor, t);
                // On emerging it faces outward from the core toward the hover anchor.
                visualForward = HoverAnchor - serverAnchor;
                displayedScale = Mathf.Lerp(currentScale * 0.08f,
                    currentScale, t);
                // Back-solves the hover centre so that `IdlePosition` equals this frame's
                // position, and idle hovering resumes without a jump when the ritual ends.
                hoverCenter = visual.transform.position - HoverOscillation;
                hoverInitialized = true;
                hoverVelocity = Vector3.zero;
            }
            // Needed because `displayedScale` was overwritten after the earlier scale assignment;
            // the next frame's lerp starts from this value.
            visual.transform.localScale = Vector3.one * displayedScale;
        }
        else if (PeakActive)
        {
            // Keeps the idle facing when the peak direction is near zero.
            if (peakDirection.sqrMagnitude > 0.1f)
            {
                visualForward = peakDirection;
            }

            Quaternion peakRotation =
                Util.QuaternionSafeLookRotation(visualForward);
            // Offsets by the rotated, scaled mesh centre, so the mesh's bounds centre rather than
            // its pivot sits on the core.
            visual.transform.position = Body.corePosition -
                peakRotation * (spiritMeshCenter * displayedScale);
        }
        else if (segmentActive)
        {
            // Facing follows the path tangent, estimated from points 0.015 of progress on either
            // side and clamped at the ends.
            float progress = Mathf.Clamp01((Time.time - segmentStart) /
                segmentDuration);
            visual.transform.position = HopPosition(progress);
            visualForward = HopPosition(Mathf.Min(1f, progress + 0.015f)) -
                HopPosition(Mathf.Max(0f, progress - 0.015f));
        }
        else
        {
            // Hover smoothing runs only in the idle branch; the other branches reset or reseed it.
            UpdateHover();
            visual.transform.position = IdlePosition;
        }

        if (visualForward.sqrMagnitude > 0.001f)
        {
            Quaternion target =
                Util.QuaternionSafeLookRotation(visualForward);
            // Idle turning uses the factor `1 - e^(-3·dt)`, slower than the scale easing.
            visual.transform.rotation = snapRotation
                ? target
                : Quaternion.Slerp(visual.transform.rotation, target,
                    1f - Mathf.Exp(-3f * Time.deltaTime));
        }

        UpdateOrbitGhosts();
    }

    private void UpdateOrbitGhosts()
    {
        // Trims surplus ghosts from the end of the list, and creates missing ones only while the
        // prefab exists.
        int needed = Rules.OrbitGhostCount(Stage);
        while (orbitGhosts.Count > needed)
        {
            int lastIndex = orbitGhosts.Count - 1;
            if (orbitGhosts[lastIndex])
            {
                Destroy(orbitGhosts[lastIndex]);
            }

            orbitGhosts.RemoveAt(lastIndex);
        }

        while (orbitGhosts.Count < needed && Plugin.OrbitGhostPrefab)
        {
            GameObject ghost = Instantiate(Plugin.OrbitGhostPrefab);
            ghost.name = "Effigy orbiting Haunt ghost";
            orbitGhosts.Add(ghost);
        }

        for (int index = 0; index < orbitGhosts.Count; index++)
        {
            GameObject ghost = orbitGhosts[index];
            if (!ghost)
            {
                continue;
            }

            ghost.SetActive(true);
            // Adding `index·π` puts two ghosts on opposite sides of the circle. `Sin(phase*2)`
            // bobs them 0.3 units twice per orbit, and the radius is at least 1.2 or twice the
            // spirit's scale.
            float phase = Time.time * 2.5f + index * Mathf.PI +
                Body.netId.Value * 0.73f;
            float radius = Mathf.Max(1.2f, displayedScale * 2f);
            Vector3 local = new Vector3(
                Mathf.Cos(phase) * radius,
                Mathf.Sin(phase * 2f) * 0.3f,
                Mathf.Sin(phase) * radius);
            // During the peak, the ghosts circle the body's core.
            ghost.transform.position = (PeakActive
                ? Body.corePosition
                : visual.transform.position) + local;
            ghost.transform.localScale = Vector3.one * 0.30f;
            // Faces along the circle's tangent, the derivative of `(cos, sin)`.
            ghost.transform.rotation = Util.QuaternionSafeLookRotation(
                new Vector3(-Mathf.Sin(phase), 0f, Mathf.Cos(phase)));
        }
    }

    /// <summary>
    /// Smoothstep along the straight line, plus an arc `4t(1−t)` that reaches `segmentHeight` at t
    /// = 0.5, plus a sideways sway `sin(πt)` that is zero at both ends. At t = 0.5 the spirit is at
    /// the midpoint with full height and full sway.
    /// </summary>
    private Vector3 HopPosition(float t)
    {
        float eased = t * t * (3f - 2f * t);
        return Vector3.Lerp(segmentFrom, segmentTo, eased) +
            Vector3.up * (4f * t * (1f - t) * segmentHeight) +
            segmentSide * (Mathf.Sin(t * Mathf.PI) * segmentSway);
    }

    public bool InvokeServer(Invocation requested)
    {
        if (!NetworkServer.active || !Equipped || PresentationBusy || !form)
        {
            return false;
        }

        // `TrySpendSouls` comes last in the condition, so a request that doesn't match the ready
        // invocation spends nothing.
        Invocation ready = Rules.ReadyInvocation(Manifested, Stage, Resource,
            RequiredConvictions);
        if (requested == Invocation.None || ready != requested ||
            !form.TrySpendSouls(RequiredConvictions))
        {
            return false;
        }

        if (requested == Invocation.Summon)
        {
            // A summon resets the stage to 0, and the event carries stage 0.
            Body.SetBuffCount(Plugin.Manifested.buffIndex, 1);
            Body.SetBuffCount(Plugin.Infusion.buffIndex, 0);
            Wire.Send(this, VisualEvent.Summon, Body.corePosition,
                IdlePosition, Rules.RitualDuration, 0);
        }
        else if (requested == Invocation.Infuse)
        {
            int nextStage = Stage + 1;
            // Uses the server's own visual position when it exists; `Receive` turns this into the
            // start offset of the infuse ritual.
            Vector3 previousCenter = visual
                ? visual.transform.position
                : IdlePosition;
            Body.SetBuffCount(Plugin.Infusion.buffIndex, nextStage);
            Wire.Send(this, VisualEvent.Infuse, previousCenter,
                Body.corePosition, Rules.RitualDuration,
                nextStage);
        }

        if (Plugin.Verbose)
        {
            Plugin.Trace($"Litany {requested}: owner={Body.netId}, stage={Stage}, Conviction={Resource}");
        }

        return true;
    }

    /// <summary>
    /// The stage is captured now, so a later stage change does not alter this queued chain.
    /// </summary>
    public void SacrificeUsed()
    {
        if (NetworkServer.active && Equipped && Manifested)
        {
            pending.Enqueue(Stage);
            if (Plugin.Verbose)
            {
                Plugin.Trace($"Sacrifice attack queued: owner={Body.netId}, stage={Stage}, queued={pending.Count}");
            }
        }
    }

    public void BeginPeak()
    {
        PeakActive = true;
        segmentActive = false;
        // Only sets local state; nothing is sent from here.
        peakDirection = Body.inputBank
            ? Body.inputBank.aimDirection
            : Body.transform.forward;
    }

    public void EndPeak()
    {
        if (!PeakActive)
        {
            return;
        }

        PeakActive = false;
        segmentActive = false;
        ResetHover();
        if (NetworkServer.active && Body)
        {
            // `To` carries the body's transform position, which clients apply to their copy of the
            // body when handling PeakEnd.
            Wire.Send(this, VisualEvent.PeakEnd, Body.corePosition,
                Body.transform.position, 0f, Stage);
            if (Manifested && Body.healthComponent &&
                Body.healthComponent.alive)
            {
                EffectManager.SpawnEffect(Plugin.ImpactPrefab,
                    new EffectData { origin = IdlePosition, scale = 1f }, true);
            }
        }
    }

    internal void Receive(EffigyMessage message)
    {
        // Drops stale or repeated sequences, stages above `Rules.MaxInfusions`, kinds above
        // PeakEnd, and any negative or non-finite duration or position.
        if (!Rules.NewerSequence(message.Sequence, receivedSequence) ||
            message.Stage > Rules.MaxInfusions ||
            message.Kind > VisualEvent.PeakEnd ||
            float.IsNaN(message.Duration) ||
            float.IsInfinity(message.Duration) || message.Duration < 0f ||
            !Finite(message.From) || !Finite(message.To))
        {
            return;
        }

        receivedSequence = message.Sequence;
        // On a client, any accepted event marks the spirit as manifested and adopts the event's
        // stage.
        if (!NetworkServer.active)
        {
            networkManifested = true;
            networkStage = message.Stage;
        }
        if (message.Kind == VisualEvent.PeakEnd)
        {
            PeakActive = false;
            segmentActive = false;
            ResetHover();
            if (!NetworkServer.active)
            {
                // Moves the body through the motor when there is one, so the motor's own position
                // agrees, and zeros its velocity.
                if (Body.characterMotor)
                {
                    Body.characterMotor.Motor.SetPosition(message.To);
                    Body.characterMotor.velocity = Vector3.zero;
                }
                else
                {
                    Body.transform.position = message.To;
                }
            }
            return;
        }

        if (message.Kind == VisualEvent.Summon ||
            message.Kind == VisualEvent.Infuse)
        {
            ritualStart = Time.time;
            ritualEnd = ritualStart + message.Duration;
            ritualSummon = message.Kind == VisualEvent.Summon;
            ritualStage = message.Stage;
            // The start offset is measured from the core. Within 1 unit of it, as with a summon
            // whose `From` is the core, the hover-anchor offset is used instead; either way it is
            // clamped to 4 units.
            ritualOffset = message.From - Body.corePosition;
            if (ritualOffset.sqrMagnitude < 1f)
            {
                ritualOffset = HoverAnchor - Body.corePosition;
            }
            ritualOffset = Vector3.ClampMagnitude(ritualOffset, 4f);
            segmentActive = false;
            ResetHover();
            return;
        }

        // Reform ends any peak or hop, and hovering restarts from the anchor.
        if (message.Kind == VisualEvent.Reform)
        {
            PeakActive = false;
            segmentActive = false;
            ResetHover();
            return;
        }

        if (message.Kind == VisualEvent.PeakPosition)
        {
            PeakActive = true;
            segmentActive = false;
            // For this kind, `From` carries the aim direction, not a position.
            peakDirection = message.From;
            if (!NetworkServer.active && Body.characterMotor)
            {
                Body.characterMotor.Motor.SetPosition(message.To);
                Body.characterMotor.velocity = Vector3.zero;
            }
            return;
        }

        // Every remaining kind is treated as a hop. Sway is 0.06 of the distance, capped at 1.2: a
        // 10-unit hop sways 0.6, and anything from 20 units up sways 1.2. The side is the zero
        // vector for a vertical or zero-length hop, which gives no sway.
        segmentFrom = message.From;
        segmentTo = message.To;
        float distance = Vector3.Distance(segmentFrom, segmentTo);
        segmentHeight = Rules.HopHeight(distance);
        segmentSway = Mathf.Min(1.2f,
            distance * 0.06f);
        segmentSide = Vector3.Cross(Vector3.up,
            segmentTo - segmentFrom).normalized;
        segmentStart = Time.time;
        // The 0.02 s floor keeps the progress division in `LateUpdate` finite.
        segmentDuration = Mathf.Max(0.02f, message.Duration);
        segmentStage = message.Stage;
        segmentActive = true;
    }

    private static bool Finite(Vector3 value) =>
        !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
        !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
        !float.IsNaN(value.z) && !float.IsInfinity(value.z);

    private IEnumerator DrainAttacks()
    {
        // The first step waits one frame before any chain runs.
        yield return null;
        while (pending.Count > 0 && Equipped && Manifested &&
               Body.healthComponent.alive)
        {
            while (PresentationBusy)
            {
                yield return FixedTick;
            }

            // The debuffs carried along start empty for each chain.
            int stage = pending.Dequeue();
            passiveVisited.Clear();
            List<DebuffCarry> carried = new List<DebuffCarry>();
            Vector3 from = IdlePosition;
            int strikes = Rules.PassiveStrikes(stage);
            for (int hit = 0; hit < strikes; hit++)
            {
                while (PresentationBusy)
                {
                    yield return FixedTick;
                    from = IdlePosition;
                }

                // The first target is searched from the spirit's idle position within
                // `SearchRange`; later ones from the previous hop's end within `RicochetRange`.
                HurtBox target = FindTarget(from, hit == 0
                        ? Plugin.Options.SearchRange.Value
                        : Plugin.Options.RicochetRange.Value, passiveVisited);
                if (!target)
                {
                    if (Plugin.Verbose)
                    {
                        Plugin.Trace($"Chain ended without next target: owner={Body.netId}, strike={hit}, stage={stage}");
                    }

                    break;
                }

                // Marked before the flight, so the next search skips it even if this strike does
                // not land.
                passiveVisited.Add(target.healthComponent);
                Vector3 to = target.transform.position;
                float duration = Rules.HopDuration(Vector3.Distance(from, to),
                    Plugin.Options.Speed.Value);
                Wire.Send(this, VisualEvent.Segment, from, to, duration, stage);
                float elapsed = 0f;
                // Flight time advances in fixed steps. If a presentation interrupts, the hop is
                // replanned from the idle position to the target's current position, its timer
                // restarts and a new segment is sent. A target that died during the pause ends the
                // flight, and the check below then skips the strike.
                while (elapsed < duration)
                {
                    if (PresentationBusy)
                    {
                        while (PresentationBusy)
                        {
                            yield return FixedTick;
                        }

                        from = IdlePosition;
                        if (!target || !target.healthComponent ||
                            !target.healthComponent.alive)
                        {
                            break;
                        }

                        to = target.transform.position;
                        duration = Rules.HopDuration(
                            Vector3.Distance(from, to),
                            Plugin.Options.Speed.Value);
                        elapsed = 0f;
                        Wire.Send(this, VisualEvent.Segment, from, to,
                            duration, stage);
                    }

                    elapsed += Time.fixedDeltaTime;
                    yield return FixedTick;
                }

                // Strikes only a live target that stayed within `3 + radius` of the aimed point (4
                // units for radius 1), with no world geometry between the hop's start and the
                // target.
                if (target && target.healthComponent &&
                    target.healthComponent.alive &&
                    Vector3.Distance(to, target.transform.position) <=
                        3f +
                        target.healthComponent.body.radius &&
                    !Physics.Linecast(from, target.transform.position,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    carried = Strike(target, stage, false, carried,
                        out _);
                }

                // The next hop starts from the aimed point even when this strike was skipped.
                from = to;
            }

            while (PresentationBusy)
            {
                yield return FixedTick;
            }

            // Returns the spirit to idle, then waits 0.05 s before the next queued chain.
            Wire.Send(this, VisualEvent.Reform, from, IdlePosition, 0f, stage);
            yield return ChainPause;
        }

        // Clearing the handle lets `FixedUpdate` start a new drain for later queue entries.
        attacks = null;
    }

    /// <summary>
    /// Returns the nearest live enemy of the body's team within range and line of sight, in any
    /// direction, that is not the body itself and not in `visited`; returns null when none
    /// qualifies.
    /// </summary>
    internal HurtBox FindTarget(Vector3 origin, float range,
        HashSet<HealthComponent> visited)
    {
        targetSearch.searchOrigin = origin;
        targetSearch.searchDirection = Vector3.forward;
        targetSearch.minDistanceFilter = 0f;
        targetSearch.maxDistanceFilter = range;
        targetSearch.maxAngleFilter = 180f;
        targetSearch.teamMaskFilter = TeamMask.GetEnemyTeams(Body.teamComponent.teamIndex);
        targetSearch.filterByDistinctEntity = true;
        targetSearch.filterByLoS = true;
        targetSearch.sortMode = BullseyeSearch.SortMode.Distance;
        targetSearch.viewer = Body;
        targetSearch.RefreshCandidates();
        foreach (HurtBox result in targetSearch.GetResults())
        {
            if (result && result.healthComponent && result.healthComponent.body &&
                result.healthComponent.alive &&
                result.healthComponent != Body.healthComponent &&
                !visited.Contains(result.healthComponent))
            {
                return result;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the debuff list to carry to the next strike. When nothing lands, `carried` comes
    /// back unchanged and `successful` stays false.
    /// </summary>
    internal List<DebuffCarry> Strike(HurtBox target, int stage,
        bool peak, List<DebuffCarry> carried, out bool successful)
    {
        successful = false;
        if (!NetworkServer.active || !target || !target.healthComponent ||
            !target.healthComponent.alive)
        {
            return carried;
        }

        HealthComponent victim = target.healthComponent;
        // The victim's timed debuffs as they were before the hit, at stage 2 or higher with the
        // option on.
        List<DebuffCarry> pocket = stage >= 2 &&
            Plugin.Options.CopyTimedDebuffs.Value
                ? Debuffs.Capture(victim.body)
                : new List<DebuffCarry>();
        float preDamageHealth = victim.combinedHealth;
        DamageInfo info = new DamageInfo
        {
            attacker = Body.gameObject,
            inflictor = Body.gameObject,
            position = target.transform.position,
            damage = Body.damage * (peak ? Plugin.Options.PeakDamage.Value : Plugin.Options.Damage.Value),
            crit = Util.CheckRoll(Body.crit, Body.master),
            procCoefficient = 1f,
            damageType = new DamageTypeCombo
            {
                damageSource = DamageSource.Special
            },
            force = Vector3.zero,
        };

        victim.TakeDamage(info);
        // Damage is measured as the drop in combined health. A rejected or zero hit ends here, so
        // it gives no procs, recovery or effect.
        float appliedDamage = Mathf.Max(0f, preDamageHealth - victim.combinedHealth);
        if (appliedDamage <= 0f || info.rejected)
        {
            return carried;
        }

        successful = true;
        if (Plugin.Verbose)
        {
            Plugin.Trace($"Effigy hit: owner={Body.netId}, victim={victim.body.name}, damage={appliedDamage:0.0}, peak={peak}, stage={stage}");
        }

        if (peak && victim.alive && (victim.body.isBoss || victim.body.isChampion))
        {
            // A peak hit on a boss or champion stuns it for 1 s by briefly allowing stuns;
            // `finally` restores the previous flag.
            SetStateOnHurt stateMachine = victim.GetComponent<SetStateOnHurt>();
            if (stateMachine)
            {
                bool originalStunState = stateMachine.canBeStunned;
                try
                {
                    stateMachine.canBeStunned = true;
                    stateMachine.SetStun(1f);
                }
                finally
                {
                    stateMachine.canBeStunned = originalStunState;
                }
            }
        }

        if (stage >= 2 && Plugin.Options.CopyTimedDebuffs.Value)
        {
            // A surviving victim receives the carried debuffs and is recaptured, so its own and
            // the carried debuffs move on together. For a dead victim, its pre-hit debuffs plus
            // the carried ones move on.
            if (victim.alive)
            {
                Debuffs.Apply(victim.body, carried);
                pocket = Debuffs.Capture(victim.body);
            }
            else
            {
                pocket.AddRange(carried);
            }
        }

        if (victim.alive && Rules.CanExecute(victim.healthFraction, stage,
            (victim.body.bodyFlags & CharacterBody.BodyFlags.ImmuneToExecutes) != 0,
            victim.body.isChampion, Plugin.Options.ExecuteChampions.Value))
        {
            victim.Suicide(Body.gameObject, Body.gameObject, info.damageType);
        }

        // Each landed strike grants regainable health. The ledger observes the pool first and then
        // records the amount actually granted.
        HealthComponent health = Body.healthComponent;
        recoveryLedger.Observe(health.regainableHealth);
        float recovery = health.GrantRegainableHealthServer(
            Rules.RecoveryAmount(health.fullHealth,
                Plugin.Options.Recovery.Value));
        recoveryLedger.Grant(recovery, health.regainableHealth);
        if (Plugin.Verbose)
        {
            Plugin.Trace($"Recovery granted={recovery:0.00}, tracked={recoveryLedger.Credit:0.00}, pool={health.regainableHealth:0.00}, nativeDecayBlocked={health.regainableHealthDepleteDisabledCounter > 0}");
        }

        // Hit events fire only after damage, debuffs and any execute have been applied.
        GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject);
        GlobalEventManager.instance.OnHitAll(info, victim.gameObject);
        EffectManager.SpawnEffect(Plugin.ImpactPrefab,
            new EffectData { origin = info.position, scale = 1f }, true);
        return pocket;
    }

    private void OnDestroy()
    {
        // Stops any running drain. On the server, both buffs are cleared, so the spirit stops
        // counting as manifested, and the ghosts and visual are destroyed.
        StopAllCoroutines();
        pending.Clear();
        attacks = null;
        if (NetworkServer.active && Body)
        {
            if (Plugin.Manifested)
            {
                Body.SetBuffCount(Plugin.Manifested.buffIndex, 0);
            }

            if (Plugin.Infusion)
            {
                Body.SetBuffCount(Plugin.Infusion.buffIndex, 0);
            }
        }

        foreach (GameObject ghost in orbitGhosts)
        {
            if (ghost)
            {
                Destroy(ghost);
            }
        }

        orbitGhosts.Clear();
        if (visual)
        {
            Destroy(visual);
        }
    }
}
