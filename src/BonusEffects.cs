/*
 * Rewrites several game skill methods at the IL level so that skill bonuses above level 100 can
 * keep improving effects. Install patches GetSkillFactor so its factor is clamped to the
 * configured cap instead of 1, and patches the two random damage methods so a bonus is added on
 * top of their clamped value. It also patches each method listed in LerpTargets so chosen
 * Mathf.Lerp calls go to SkillLerp, which can extrapolate past t = 1. Each transpiler first counts
 * the calls it expects and throws if the layout differs. The replacement helpers read
 * Plugin.Instance.Rules on every call, so changed settings apply without repatching.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace SkillPenaltyFix
{
    internal static class BonusEffects
    {
        /// <summary>
        /// One HarmonyMethod for LerpTranspiler is shared by every lerp target, because the
        /// transpiler finds its own target from the method being patched. Resolve throws
        /// MissingMethodException when a type or method is not found, which stops the remaining
        /// patches.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(Skills), nameof(Skills.GetSkillFactor)),
                transpiler: new HarmonyMethod(typeof(BonusEffects), nameof(FactorTranspiler)));

            var damage = new HarmonyMethod(
                typeof(BonusEffects), nameof(DamageTranspiler));
            harmony.Patch(
                AccessTools.Method(typeof(Skills), nameof(Skills.GetRandomSkillRange)),
                transpiler: damage);
            harmony.Patch(
                AccessTools.Method(typeof(Skills), nameof(Skills.GetRandomSkillFactor)),
                transpiler: damage);

            var lerp = new HarmonyMethod(typeof(BonusEffects), nameof(LerpTranspiler));
            foreach (var target in LerpTargets())
            {
                harmony.Patch(target.Resolve(), transpiler: lerp);
            }
        }

        /// <summary>
        /// Each entry gives a full type name (nested types use '+'), a method name, how many Lerp
        /// calls the method must contain, and the zero-based positions of the calls to rewrite. For
        /// example, FishingFloat.FixedUpdate has 3 calls and rewrites all of them, while
        /// Attack.FireProjectileBurst has 3 and rewrites only the third. This iterator runs again
        /// inside LerpTranspiler, so Install and the transpiler always see the same list.
        /// </summary>
        internal static IEnumerable<LerpTarget> LerpTargets()
        {
            yield return new LerpTarget("Humanoid", "GetAttackDrawPercentage", 1, 0);
            yield return new LerpTarget("Player", "CheckRun", 1, 0);
            yield return new LerpTarget("Player", "OnSwimming", 1, 0);
            yield return new LerpTarget("Player", "GetDodgeStaminaUse", 1, 0);
            yield return new LerpTarget("Player", "OnSneaking", 1, 0);
            yield return new LerpTarget("Player", "UpdateStealth", 1, 0);
            yield return new LerpTarget("ItemDrop+ItemData", "GetWeaponLoadingTime", 1, 0);
            yield return new LerpTarget("Attack", "FireProjectileBurst", 3, 2);
            yield return new LerpTarget("Attack", "DoMeleeAttack", 1, 0);
            yield return new LerpTarget("FishingFloat", "FixedUpdate", 3, 0, 1, 2);
            yield return new LerpTarget("Piece", "Awake", 1, 0);
            yield return new LerpTarget("Piece", "OnPlaced", 1, 0);
        }

        /// <summary>
        /// Replaces Clamp01 in GetSkillFactor. With overflow off the cap is 100, so the upper bound
        /// is 1, as with Clamp01. With a cap of 120, a factor of 1.15 is kept, 1.3 becomes 1.2, and
        /// negative values become 0.
        /// </summary>
        internal static float ClampFactor(float factor)
        {
            return Mathf.Clamp(factor, 0f, Plugin.Instance.Rules.EffectiveCap / 100f);
        }

        /// <summary>
        /// Takes the same arguments as Mathf.Lerp, so a call can be swapped without changing the
        /// stack. For t &lt;= 1, or with overflow off, it matches Lerp, which clamps t to 0..1.
        /// Above 1 it extrapolates and floors at 0. With a=10, b=5, t=1.2: 10 + (5-10)*1.2 = 4.
        /// With a=10, b=0, t=1.2 the result is -2, which becomes 0.
        /// </summary>
        internal static float SkillLerp(float a, float b, float t)
        {
            if (!Plugin.Instance.Rules.BonusOverflowEnabled || t <= 1f)
            {
                return Mathf.Lerp(a, b, t);
            }

            return Mathf.Max(0f, Mathf.LerpUnclamped(a, b, t));
        }

        /// <summary>
        /// Needs exactly one Clamp01 call. It changes that instruction object in place, so any
        /// labels or exception blocks attached to it stay valid.
        /// </summary>
        internal static IEnumerable<CodeInstruction> FactorTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var values = instructions.ToList();
            var clamp = AccessTools.Method(typeof(Mathf), nameof(Mathf.Clamp01));
            if (values.Count(code => code.Calls(clamp)) != 1)
            {
                throw new InvalidOperationException(
                    "Skills.GetSkillFactor no longer contains exactly one Clamp01.");
            }

            foreach (var instruction in values.Where(code => code.Calls(clamp)))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(
                    typeof(BonusEffects), nameof(ClampFactor));
            }

            return values;
        }

        /// <summary>
        /// Finds the target by the declaring type's full name and the method name. Single throws if
        /// no entry matches or if more than one does.
        /// </summary>
        internal static IEnumerable<CodeInstruction> LerpTranspiler(
            IEnumerable<CodeInstruction> instructions,
            MethodBase __originalMethod)
        {
            var target = LerpTargets().Single(
                t => t.TypeName == __originalMethod.DeclaringType?.FullName
                && t.MethodName == __originalMethod.Name);
            return RewriteLerps(instructions, target);
        }

        /// <summary>
        /// Counts every Lerp call and compares the count with ExpectedCount. It then numbers the
        /// calls in order and rewrites only the listed positions. With indices {2}, the first two
        /// calls stay as vanilla Lerp.
        /// </summary>
        internal static IEnumerable<CodeInstruction> RewriteLerps(
            IEnumerable<CodeInstruction> instructions,
            LerpTarget target)
        {
            var values = instructions.ToList();
            var lerp = AccessTools.Method(typeof(Mathf), nameof(Mathf.Lerp));
            if (values.Count(code => code.Calls(lerp)) != target.ExpectedCount)
            {
                throw new InvalidOperationException(
                    "Unexpected skill interpolation layout in "
                    + target.TypeName + "." + target.MethodName + ".");
            }

            var ordinal = 0;
            foreach (var instruction in values.Where(code => code.Calls(lerp)))
            {
                if (target.Indices.Contains(ordinal))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(
                        typeof(BonusEffects), nameof(SkillLerp));
                }
                ordinal++;
            }

            return values;
        }

        /// <summary>
        /// Describes one method to patch and which of its Lerp calls to redirect. The same data is
        /// used both to resolve the method and to check its layout.
        /// </summary>
        internal sealed class LerpTarget
        {
            internal readonly string TypeName;
            internal readonly string MethodName;
            internal readonly int ExpectedCount;
            internal readonly int[] Indices;

            internal LerpTarget(
                string type, string name, int count, params int[] indices)
            {
                TypeName = type;
                MethodName = name;
                ExpectedCount = count;
                Indices = indices;
            }

            internal MethodInfo Resolve()
            {
                return AccessTools.Method(
                    AccessTools.TypeByName(TypeName), MethodName)
                    ?? throw new MissingMethodException(TypeName, MethodName);
            }
        }

        /// <summary>
        /// value is what the original code was about to clamp, and factor is the skill factor read
        /// from local 0. The bonus is 0.6 times the part of the capped factor above 1. Example with
        /// cap 120: factor 1.1 gives a bonus of 0.06, so value 0.9 becomes 0.96; factor 1.3 is
        /// capped at 1.2, giving 0.12. With overflow off the result is plain Clamp01, and otherwise
        /// it can exceed 1.
        /// </summary>
        internal static float ClampDamage(float value, float factor)
        {
            var bonus = Plugin.Instance.Rules.BonusOverflowEnabled
                ? 0.6f * Mathf.Max(0f, Mathf.Min(
                    factor,
                    Plugin.Instance.Rules.EffectiveCap / 100f) - 1f)
                : 0f;
            return Mathf.Clamp01(value) + bonus;
        }

        /// <summary>
        /// Requires GetSkillFactor to be called exactly once with its result stored straight into
        /// local 0, and requires exactly two Clamp01 calls. Each Clamp01 call becomes ldloc.0
        /// followed by a call to ClampDamage, so the value on the stack becomes the first argument
        /// and the stored factor the second.
        /// </summary>
        internal static IEnumerable<CodeInstruction> DamageTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var values = instructions.ToList();
            var factor = AccessTools.Method(
                typeof(Skills), nameof(Skills.GetSkillFactor));
            var clamp = AccessTools.Method(
                typeof(Mathf), nameof(Mathf.Clamp01));
            var assignment = values.FindIndex(code => code.Calls(factor));
            if (assignment < 0 || assignment + 1 >= values.Count
                || values[assignment + 1].opcode != OpCodes.Stloc_0
                || values.Count(code => code.Calls(factor)) != 1
                || values.Count(code => code.Calls(clamp)) != 2)
            {
                throw new InvalidOperationException(
                    "Unexpected random skill damage layout.");
            }

            var rewritten = new List<CodeInstruction>();
            foreach (var code in values)
            {
                if (!code.Calls(clamp))
                {
                    rewritten.Add(code);
                    continue;
                }

                // Copying the original instruction keeps its labels and blocks on the first of the
                // two new instructions, so branches that pointed at the clamp now land on the load
                // of the factor.
                var replacement = new CodeInstruction(code);
                replacement.opcode = OpCodes.Ldloc_0;
                replacement.operand = null;
                rewritten.Add(replacement);
                rewritten.Add(new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(BonusEffects), nameof(ClampDamage))));
            }

            return rewritten;
        }
    }
}
