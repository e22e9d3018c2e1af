/*
 * Registers the Effigy skill as an extra Litany variant on the Acolyte's transform slot and loads
 * and trims the visual templates it uses. At start it patches with Harmony, hooks body start,
 * client start and stop, and game load, and supplies a content pack. The pack is built in
 * LoadStaticContentAsync and copied out in GenerateContentPackAsync. Ensure is the shared entry
 * point that gives an EffigyController to bodies that have the skill. The skill definition and the
 * Harmony postfixes rely on Ensure to reach that controller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace AnimaEffigy;

[BepInPlugin(Id, "Anima Effigy", Version)]
public sealed class Plugin : BaseUnityPlugin, IContentPackProvider
{
    /// <summary>
    /// Id also names the Harmony instance, the content pack and the network compatibility key, so
    /// changing it affects all three.
    /// </summary>
    public const string Id = "local.animaeffigy", Version = "1.0.1";
    /// <summary>
    /// Static state lets the skill definition and patches reach the single plugin instance.
    /// OnDestroy clears Instance only while it still points at this object.
    /// </summary>
    internal static Plugin Instance;
    internal static Settings Options;
    internal static EffigySkillDef Skill;
    internal static BuffDef Manifested, Infusion;
    internal static GameObject VisualPrefab, OrbitGhostPrefab, ImpactPrefab;
    internal static GameObject TransformChargePrefab, TransformBurstPrefab;

    private Harmony harmony;
    private readonly ContentPack content = new();
    /// <summary>
    /// Every Addressables handle is recorded before its status is checked, so OnDestroy can release
    /// handles even when loading threw partway through.
    /// </summary>
    private readonly List<AsyncOperationHandle<GameObject>> handles = new();
    /// <summary>
    /// Hidden parent of every cloned template; destroying it in OnDestroy also removes the prefabs
    /// stored in the static fields.
    /// </summary>
    private GameObject templates;
    private Texture2D iconTexture;
    private Sprite iconSprite;

    public string identifier => Id;

    void Awake()
    {
        Instance = this;
        Options = new Settings(Config);
        harmony = new Harmony(Id);
        harmony.PatchAll(typeof(Plugin).Assembly);
        ContentManager.collectContentPackProviders += AddProvider;
        CharacterBody.onBodyStartGlobal += OnBodyStart;
        NetworkManagerSystem.onStartClientGlobal += Wire.OnStartClient;
        RoR2Application.onLoad += AdvertiseNetworkVersion;
        NetworkManagerSystem.onStopClientGlobal += Wire.OnStopClient;
        if (Verbose) Trace($"Anima Effigy {Version}: native Litany slot; Sacrifice retained; Conviction stored as AcolyteSoul.");
    }

    static void AdvertiseNetworkVersion()
    {
        // The key is built as "id;version". The Contains check stops a repeated onLoad from adding
        // a second entry.
        const string key = Id + ";" + Version;
        if (!NetworkModCompatibilityHelper.networkModList.Contains(key))
            NetworkModCompatibilityHelper.networkModList = NetworkModCompatibilityHelper.networkModList.Concat(new[] { key });
    }

    void AddProvider(ContentManager.AddContentPackProviderDelegate add) => add(this);

    /// <summary>
    /// Each Addressables handle is yielded so the coroutine waits for it to finish. Only after that
    /// does it check status and build templates, buffs and the skill from the results.
    /// </summary>
    public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
    {
        // The identifier is set through reflection, which makes it equal to the plugin Id before
        // the pack is copied out.
        AccessTools.Property(typeof(ContentPack), nameof(ContentPack.identifier)).SetValue(content, Id);
        var spirit = Addressables.LoadAssetAsync<GameObject>("RoR2/Junk_DLC4/WightProjectile/WightProjectileGhost.prefab");
        handles.Add(spirit);
        yield return spirit;
        var ghost = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC4/Acolyte/HauntWightGhost.prefab");
        handles.Add(ghost);
        yield return ghost;
        // The ghost is checked as soon as it loads. The other three loads are checked together
        // after the body prefab finishes.
        if (ghost.Status != AsyncOperationStatus.Succeeded) throw new InvalidOperationException("Anima Effigy: Haunt ghost visual failed to load.");
        var impact = Addressables.LoadAssetAsync<GameObject>("RoR2/Junk_DLC4/WightProjectile/WightHit.prefab");
        handles.Add(impact);
        yield return impact;
        var acolyteBody = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC4/Acolyte/AcolyteBody.prefab");
        handles.Add(acolyteBody);
        yield return acolyteBody;
        if (spirit.Status != AsyncOperationStatus.Succeeded || impact.Status != AsyncOperationStatus.Succeeded || acolyteBody.Status != AsyncOperationStatus.Succeeded)
            throw new InvalidOperationException("Anima Effigy: required installed-game Addressables failed to load.");
        var charge = Addressables.LoadAssetAsync<GameObject>("a9702ea9b4efdcd46956371f32712917");
        handles.Add(charge);
        yield return charge;
        var burst = Addressables.LoadAssetAsync<GameObject>("66372c622519d5441a5c23734ffbe925");
        handles.Add(burst);
        yield return burst;
        if (charge.Status != AsyncOperationStatus.Succeeded || burst.Status != AsyncOperationStatus.Succeeded)
            throw new InvalidOperationException("Anima Effigy: native transformation VFX failed to load.");
        templates = new GameObject("AnimaEffigyTemplates");
        // The parent is deactivated before any clone is parented to it, so templates never run or
        // render in the scene.
        templates.SetActive(false);
        DontDestroyOnLoad(templates);
        TransformChargePrefab = CloneTransformationEffect(charge.Result, "AnimaEffigyTransformCharge");
        TransformBurstPrefab = CloneTransformationEffect(burst.Result, "AnimaEffigyTransformBurst");
        VisualPrefab = Instantiate(spirit.Result, templates.transform);
        VisualPrefab.name = "AnimaEffigyVisual";
        VisualPrefab.SetActive(false);
        // Keep only the flicker light behaviour and strip colliders and rigidbodies.
        foreach (var m in VisualPrefab.GetComponentsInChildren<MonoBehaviour>(true))
            if (m.GetType().Name != "FlickerLight") DestroyImmediate(m);
        foreach (var particles in VisualPrefab.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particles.main;
            // With Hierarchy scaling, particles follow the scale of the transforms above them, so
            // resizing the template root resizes its particles.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        }
        foreach (var collider in VisualPrefab.GetComponentsInChildren<Collider>(true)) DestroyImmediate(collider);
        foreach (var r in VisualPrefab.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(r);
        OrbitGhostPrefab = Instantiate(ghost.Result, templates.transform);
        OrbitGhostPrefab.name = "AnimaEffigyOrbitHauntGhost";
        OrbitGhostPrefab.SetActive(false);
        foreach (var m in OrbitGhostPrefab.GetComponentsInChildren<MonoBehaviour>(true))
            if (m.GetType().Name != "FlickerLight") DestroyImmediate(m);
        foreach (var collider in OrbitGhostPrefab.GetComponentsInChildren<Collider>(true)) DestroyImmediate(collider);
        foreach (var r in OrbitGhostPrefab.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(r);
        foreach (var particles in OrbitGhostPrefab.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particles.main;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        }
        ImpactPrefab = Instantiate(impact.Result, templates.transform);
        ImpactPrefab.name = "AnimaEffigyImpact";
        // ImpactPrefab is active itself but stays hidden because its parent is inactive. Copies
        // spawned outside the parent start active.
        ImpactPrefab.SetActive(true);

        var acolyte = acolyteBody.Result.GetComponent<AcolyteFormController>();
        // Loading fails hard if the Acolyte body lacks the form controller, the transform slot or
        // that slot's family, because the new variant has nowhere to go.
        if (!acolyte || !acolyte.transformSkillSlot || !acolyte.transformSkillSlot.skillFamily)
            throw new InvalidOperationException("Acolyte Litany/transformation skill family missing.");
        // Unhiding the slot lets players pick the Effigy variant in character select.
        acolyte.transformSkillSlot.hideInCharacterSelect = false;
        var family = acolyte.transformSkillSlot.skillFamily;
        // The family's default skill supplies the cooldown and stock values copied below.
        var native = family.defaultSkillDef;
        Manifested = ScriptableObject.CreateInstance<BuffDef>();
        Manifested.name = "AnimaEffigyManifested";
        Manifested.isHidden = true;
        Manifested.canStack = false;
        Manifested.isDebuff = false;
        Manifested.buffColor = new Color(0.4f, 1f, 0.3f);
        Infusion = ScriptableObject.CreateInstance<BuffDef>();
        Infusion.name = "AnimaEffigyInfusion";
        Infusion.isHidden = true;
        // Only Infusion can stack; Manifested is a single on/off flag. Both are hidden from the
        // buff bar.
        Infusion.canStack = true;
        Infusion.isDebuff = false;
        Infusion.buffColor = new Color(0.6f, 1f, 0.4f);
        Skill = ScriptableObject.CreateInstance<EffigySkillDef>();
        Skill.name = "AnimaEffigy";
        Skill.skillName = "AnimaEffigy";
        Skill.skillNameToken = "ANIMA_EFFIGY_NAME";
        Skill.skillDescriptionToken = "ANIMA_EFFIGY_DESCRIPTION";
        using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("AnimaEffigy.icon.png"))
        {
            if (stream == null) throw new InvalidOperationException("Embedded Effigy icon missing.");
            var png = new byte[stream.Length];
            // Stream.Read may return fewer bytes than asked, so the loop reads until the buffer is
            // full. A zero return means the resource ended early.
            for (var offset = 0; offset < png.Length;)
            {
                var read = stream.Read(png, offset, png.Length - offset);
                if (read == 0) throw new InvalidOperationException("Incomplete Effigy icon.");
                offset += read;
            }
            // The 2x2 size is only a starting size; LoadImage replaces it with the PNG's real
            // dimensions.
            iconTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(iconTexture, png)) throw new InvalidOperationException("Effigy icon decode failed.");
        }
        // The rect covers the whole decoded texture with a centred pivot. The same sprite serves
        // the skill and both buffs.
        iconSprite = Sprite.Create(iconTexture, new Rect(0f, 0f, iconTexture.width, iconTexture.height), new Vector2(0.5f, 0.5f));
        Skill.icon = iconSprite;
        Manifested.iconSprite = Skill.icon;
        Infusion.iconSprite = Skill.icon;
        Skill.activationState = new SerializableEntityStateType(typeof(ActivateEffigy));
        Skill.activationStateMachineName = "Body";
        Skill.interruptPriority = InterruptPriority.PrioritySkill;
        // Cooldown and stock values come from the native default, so picking Effigy keeps the
        // slot's usual charge count and recharge time.
        Skill.baseRechargeInterval = native.baseRechargeInterval;
        Skill.baseMaxStock = native.baseMaxStock;
        Skill.rechargeStock = native.rechargeStock;
        Skill.requiredStock = native.requiredStock;
        Skill.stockToConsume = native.stockToConsume;
        Skill.fullRestockOnAssign = native.fullRestockOnAssign;
        Skill.mustKeyPress = true;
        // The cooldown starts when the activation state ends, not when the key is pressed.
        Skill.beginSkillCooldownOnSkillEnd = true;
        Skill.cancelSprintingOnActivation = true;
        Skill.keywordTokens = new[] { "KEYWORD_ANIMA_IMBUE", "KEYWORD_ANIMA_LASH_OUT" };
        content.skillDefs.Add(Skill);
        content.buffDefs.Add(Manifested, Infusion);
        // All three Effigy states are registered so they can be resolved when sent over the
        // network.
        content.entityStateTypes.Add(typeof(ActivateEffigy), typeof(PeakEffigy), typeof(ReformEffigy));
        // Only the impact and burst prefabs get EffectDefs; the charge template is not registered
        // as an effect.
        content.effectDefs.Add(new EffectDef(ImpactPrefab), new EffectDef(TransformBurstPrefab));
        var variants = family.variants;
        // The array grows by one and the new variant goes last, so existing variant indices stay
        // the same.
        Array.Resize(ref variants, variants.Length + 1);
        variants[variants.Length - 1] = new SkillFamily.Variant
        {
            skillDef = Skill,
            viewableNode = new ViewablesCatalog.Node(Skill.skillNameToken, false, null)
        };
        family.variants = variants;
        if (Verbose) Trace("Registered Anima Effigy in AcolyteTransformationSkillFamily (Litany); native Sacrifice special unchanged.");
        args.ReportProgress(1f);
        yield break;
    }

    GameObject CloneTransformationEffect(GameObject source, string name)
    {
        var copy = Instantiate(source, templates.transform);
        copy.name = name;
        // The copy is scaled up by 1.5. Turning off applyScale stops spawned effects from
        // overriding that prefab scale.
        copy.transform.localScale *= 1.5f;
        var effect = copy.GetComponent<EffectComponent>();
        if (effect) effect.applyScale = false;
        foreach (var particles in copy.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particles.main;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        }
        copy.SetActive(true);
        return copy;
    }

    public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
    {
        // Copies the pack filled during static loading into the output the content manager
        // gathers.
        ContentPack.Copy(content, args.output);
        args.ReportProgress(1f);
        yield break;
    }

    public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
    {
        args.ReportProgress(1f);
        yield break;
    }

    /// <summary>
    /// Returns null unless the skill is loaded and the body is an Acolyte whose transform slot
    /// holds Effigy. Otherwise it returns the existing controller or adds one, so repeated calls
    /// never stack controllers.
    /// </summary>
    internal static EffigyController Ensure(CharacterBody body)
    {
        if (!body || !Skill) return null;
        var acolyte = body.GetComponent<AcolyteFormController>();
        if (!acolyte || !acolyte.transformSkillSlot || acolyte.transformSkillSlot.skillDef != Skill) return null;
        return body.GetComponent<EffigyController>() ?? body.gameObject.AddComponent<EffigyController>();
    }

    /// <summary>
    /// Runs for every body that starts, so an Effigy Acolyte gets its controller before it first
    /// casts.
    /// </summary>
    static void OnBodyStart(CharacterBody body) => Ensure(body);

    internal static bool Verbose => Instance && Options != null && Options.AggressiveLogging.Value;
    /// <summary>
    /// Trace repeats the Verbose test instead of reading Verbose, so both gate on the same
    /// configuration option.
    /// </summary>
    internal static void Trace(string message) { if (Instance && Options != null && Options.AggressiveLogging.Value) Instance.Logger.LogInfo(message); }

    void OnDestroy()
    {
        CharacterBody.onBodyStartGlobal -= OnBodyStart;
        ContentManager.collectContentPackProviders -= AddProvider;
        NetworkManagerSystem.onStartClientGlobal -= Wire.OnStartClient;
        RoR2Application.onLoad -= AdvertiseNetworkVersion;
        NetworkManagerSystem.onStopClientGlobal -= Wire.OnStopClient;
        // OnStopClient is called directly because removing the handler does not run it for a
        // client that is still connected.
        Wire.OnStopClient();
        // Unpatching by Id removes only this plugin's Harmony patches.
        harmony?.UnpatchAll(Id);
        if (templates) Destroy(templates);
        if (iconSprite) Destroy(iconSprite);
        if (iconTexture) Destroy(iconTexture);
        // IsValid skips handles that were already released or never became valid.
        foreach (var handle in handles) if (handle.IsValid()) Addressables.Release(handle);
        if (Instance == this) Instance = null;
    }
}

/// <summary>
/// Skill definition whose state, readiness and controller lifetime depend on the body's
/// EffigyController. At Stage MaxInfusions or more while manifested it enters PeakEffigy instead of
/// ActivateEffigy. Taking it off the transform slot removes the controller.
/// </summary>
public sealed class EffigySkillDef : SkillDef
{
    /// <summary>
    /// Kept as a field because GetActivationState returns its state by reference.
    /// </summary>
    private SerializableEntityStateType peakState = new SerializableEntityStateType(typeof(PeakEffigy));

    public override ref SerializableEntityStateType GetActivationState(GenericSkill slot)
    {
        var controller = Plugin.Ensure(slot.characterBody);
        if (controller && controller.Manifested && controller.Stage >= Rules.MaxInfusions) return ref peakState;
        return ref activationState;
    }

    public override BaseSkillInstanceData OnAssigned(GenericSkill slot)
    {
        Plugin.Ensure(slot.characterBody);
        return base.OnAssigned(slot);
    }

    public override void OnUnassigned(GenericSkill slot)
    {
        var controller = slot.characterBody ? slot.characterBody.GetComponent<EffigyController>() : null;
        var acolyte = slot.characterBody ? slot.characterBody.GetComponent<AcolyteFormController>() : null;
        // The controller is destroyed only when the slot losing the skill is the Acolyte's
        // transform slot.
        if (controller && acolyte && slot == acolyte.transformSkillSlot) UnityEngine.Object.Destroy(controller);
        base.OnUnassigned(slot);
    }

    public override bool IsReady(GenericSkill slot)
    {
        if (!base.IsReady(slot)) return false;
        var controller = Plugin.Ensure(slot.characterBody);
        // Besides the base cooldown and stock check, the controller must exist and not be busy,
        // and Rules must return an invocation. For example, Resource 2 against RequiredConvictions
        // 3 gives None, so the skill is not ready.
        return controller && !controller.PresentationBusy && Rules.ReadyInvocation(controller.Manifested, controller.Stage,
            controller.Resource, controller.RequiredConvictions) != Invocation.None;
    }
}

[HarmonyPatch(typeof(Language), nameof(Language.GetLocalizedStringByToken))]
static class LanguagePatch
{
    /// <summary>
    /// __0 is the requested token. Returning false skips the original lookup and keeps the text set
    /// here; any other token returns true and goes through the normal lookup.
    /// </summary>
    static bool Prefix(string __0, ref string __result)
    {
        switch (__0)
        {
            case "ANIMA_EFFIGY_NAME": __result = "Anima Effigy"; return false;
            case "KEYWORD_ANIMA_IMBUE":
                __result = "<style=cKeywordName>Imbue</style><style=cSub>Each stack increases its strength by <style=cIsDamage>100%</style> and allows it to ricochet an additional time. Stacks up to three times. At max stacks, it causes the spirit to carry you while it <style=cIsDamage>lashes out</style>.</style>"; return false;
            case "KEYWORD_ANIMA_LASH_OUT":
                __result = "<style=cKeywordName>Lash Out</style><style=cSub>Ram an enemy dealing <style=cIsDamage>300% damage</style> and granting you <style=cIsHealing>Recoverable Health</style> for <style=cIsHealing>15% of your max health</style>.</style>"; return false;
            case "ANIMA_EFFIGY_DESCRIPTION": __result = "Summon an anima spirit or <style=cIsUtility>imbue</style> it. Every <style=cIsUtility>Sacrifice</style> causes the spirit to <style=cIsDamage>lash out</style>."; return false;
            default: return true;
        }
    }
}

[HarmonyPatch(typeof(EntityStates.Acolyte.Weapon.Sacrifice), nameof(EntityStates.Acolyte.Weapon.Sacrifice.OnEnter))]
static class SacrificeUsePatch
{
    static void Postfix(EntityStates.Acolyte.Weapon.Sacrifice __instance)
    {
        // Runs on the server only, after Sacrifice has entered. Ensure may attach the controller
        // here if the body has none yet.
        if (!NetworkServer.active) return;
        var controller = Plugin.Ensure(__instance.outer.GetComponent<CharacterBody>());
        if (controller) controller.SacrificeUsed();
    }
}

[HarmonyPatch(typeof(AcolyteFormController), nameof(AcolyteFormController.OnDamageDealtServer))]
static class DamageRecoveryPatch
{
    static void Postfix(AcolyteFormController __instance, DamageReport __0)
    {
        // Unlike the Sacrifice patch, this one does not call Ensure; it recovers only through a
        // controller that already exists.
        if (!NetworkServer.active || !__instance.characterBody) return;
        var controller = __instance.characterBody.GetComponent<EffigyController>();
        if (controller) controller.RecoverFromDamage(__0);
    }
}
