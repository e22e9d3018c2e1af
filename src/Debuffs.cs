using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace AnimaEffigy
{
    /// <summary>absolute-time carry record for one timed debuff, so the remaining duration / stacks
    /// of each instance survive a move to another body.</summary>
    internal readonly struct DebuffCarry
    {
        internal readonly BuffIndex Index;
        internal readonly float Expires; // Time.fixedTime at which this instance wears off
        internal DebuffCarry(BuffIndex index, float expires) { Index = index; Expires = expires; }
    }

    internal static class Debuffs
    {
        static readonly Dictionary<BuffDef, bool> DotBuffs
            = new Dictionary<BuffDef, bool>();

        // every damage-over-time buff in the game — its Dot's own buff and any timedBuff a Dot
        // carries as its terminal — is left out of a carry; each buff def is resolved against the
        // whole catalog once and cached
        static bool IsDotBuff(BuffDef def)
        {
            if (DotBuffs.TryGetValue(def, out bool cached)) return cached;
            // Caches false results too, so each def is scanned only once.
            return DotBuffs[def] = ScanDotBuff(def);
        }

        static bool ScanDotBuff(BuffDef def)
        {
            if (DotController.GetDotDefIndex(def) != DotController.DotIndex.None) return true;
            for (int i = 0; i < 14; i++)
                if (DotController.GetDotDef((DotController.DotIndex)i)?.terminalTimedBuff == def) return true;
            return false;
        }

        internal static List<DebuffCarry> Capture(CharacterBody source)
        {
            List<DebuffCarry> captured = new List<DebuffCarry>();
            // A missing or destroyed source gives an empty list, never null.
            if (!source) return captured;

            source.CacheBuffs(out _, out List<CharacterBody.TimedBuff> buffs);
            Dictionary<BuffIndex, int> seen = new Dictionary<BuffIndex, int>();
            // longest-remaining first, so the per-buff cap keeps the strongest instances
            buffs.Sort((a, b) => b.timer.CompareTo(a.timer));
            for (int i = 0; i < buffs.Count; i++)
            {
                CharacterBody.TimedBuff b = buffs[i];
                BuffDef def = BuffCatalog.GetBuffDef(b.buffIndex);
                // A timer at or below zero has no time left to carry.
                if (!def || !def.isDebuff || b.timer <= 0f || IsDotBuff(def)) continue;
                seen.TryGetValue(b.buffIndex, out int count);
                // Stacking debuffs keep at most 8 instances and others keep 1. The same cap
                // applies in Apply.
                int cap = def.canStack ? 8 : 1;
                if (count >= cap) continue;
                // Stores the absolute wear-off time so any delay before Apply is taken off. A
                // timer of 5 at fixedTime 100 gives 105; applied at 102, that leaves 3 seconds.
                captured.Add(new DebuffCarry(b.buffIndex, Time.fixedTime + b.timer));
                seen[b.buffIndex] = count + 1;
            }
            return captured;
        }

        internal static void Apply(CharacterBody target, List<DebuffCarry> carried)
        {
            if (!target || carried == null || carried.Count == 0) return;
            Dictionary<BuffIndex, int> applied = new Dictionary<BuffIndex, int>();
            // longest-remaining first, so if the body can hold only part of a carry it keeps
            // the debuffs that had the most time left on the old body
            List<DebuffCarry> order = new List<DebuffCarry>(carried);
            order.Sort((a, b) => b.Expires.CompareTo(a.Expires));
            for (int i = 0; i < order.Count; i++)
            {
                DebuffCarry d = order[i];
                float seconds = d.Expires - Time.fixedTime;
                // Instances that wore off between capture and apply are dropped.
                if (seconds <= 0f) continue;
                BuffDef def = BuffCatalog.GetBuffDef(d.Index);
                if (!def) continue;
                applied.TryGetValue(d.Index, out int count);
                // recreate the stack count this body had — AddTimedBuff adds one instance; a
                // non-stacking buff only gets its timer raised when the carried one lasts longer
                if (count >= (def.canStack ? 8 : 1)) continue;
                count++;
                applied[d.Index] = count;
                // Instances the target already holds count toward the carried stacks, so a carry
                // only tops the target up to the count and never adds on top.
                if (target.GetBuffCount(d.Index) < count) target.AddTimedBuff(def, seconds);
                else if (!def.canStack)
                {
                    target.CacheBuffs(out _, out List<CharacterBody.TimedBuff> buffs);
                    float held = 0f;
                    foreach (CharacterBody.TimedBuff b in buffs)
                        if (b.buffIndex == d.Index) held = Mathf.Max(held, b.timer);
                    if (seconds > held) target.AddTimedBuff(def, seconds);
                }
            }
        }
    }
}
