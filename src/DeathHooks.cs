/*
 * Replaces the local player's vanilla death skill loss with the configured per-skill percentages.
 * In Player.OnDeath, the DeathSkillsReset global key check is redirected so that it is always
 * false, and the call to Skills.OnDeath is routed through ApplyOnDeath, which first registers new
 * skills with the plugin. In Skills.OnDeath, LowerAllSkills is redirected to ApplyConfiguredLoss,
 * which removes a configured percentage of each skill's progress but falls back to vanilla for any
 * Skills object other than the local player's. A SetLocalPlayer postfix at last priority also
 * registers the skills when the local player is set.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;

namespace SkillPenaltyFix
{
    internal static class DeathHooks
    {
        /// <summary>
        /// Gives the experience needed to go from a whole level to the next one, and is handed to
        /// Progression.Read and Encode. Level 0 needs 1^1.5*0.5+0.5 = 1; level 3 needs
        /// 4^1.5*0.5+0.5 = 4.5.
        /// </summary>
        private static readonly System.Func<float, float> Requirement =
            whole => Mathf.Pow(whole + 1f, 1.5f) * 0.5f + 0.5f;

        internal static void Install(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(Player), nameof(Player.OnDeath)),
                transpiler: new HarmonyMethod(typeof(DeathHooks), nameof(RewritePlayerDeath)));
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(Skills), nameof(Skills.OnDeath)),
                transpiler: new HarmonyMethod(typeof(DeathHooks), nameof(RewriteSkillDeath)));
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(Player), nameof(Player.SetLocalPlayer)),
                postfix: new HarmonyMethod(typeof(DeathHooks), nameof(DiscoverSkills))
                {
                    priority = Priority.Last,
                });
        }

        /// <summary>
        /// Returns false when there is no local player, so deaths before one exists take the
        /// vanilla path.
        /// </summary>
        internal static bool IsLocal(Skills skills)
        {
            return Player.m_localPlayer != null
                && Player.m_localPlayer.GetSkills() == skills;
        }

        private static void DiscoverSkills(Player __instance)
        {
            Plugin.Instance.Discover(__instance.GetSkills());
        }

        private static IEnumerable<CodeInstruction> RewritePlayerDeath(
            IEnumerable<CodeInstruction> instructions)
        {
            // Both replacements below change existing instructions in place. Each instance call
            // becomes a static call whose first parameter takes the instance already on the stack.
            var codes = instructions.ToList();
            var globalKey = AccessTools.DeclaredMethod(
                typeof(ZoneSystem), nameof(ZoneSystem.GetGlobalKey),
                new[] { typeof(GlobalKeys) });
            // Single throws unless exactly one GetGlobalKey(GlobalKeys) call is preceded by the
            // DeathSkillsReset constant, so a differently laid out OnDeath fails the patch.
            var resetGate = codes
                .Select((code, index) => new { code, index })
                .Single(entry =>
                    entry.index > 0
                    && entry.code.Calls(globalKey)
                    && codes[entry.index - 1].LoadsConstant((long)GlobalKeys.DeathSkillsReset)).code;

            var onDeath = AccessTools.DeclaredMethod(
                typeof(Skills), nameof(Skills.OnDeath));
            ReplaceCall(resetGate, nameof(IsSkillResetEnabled));
            ReplaceCall(
                codes.Single(code => code.Calls(onDeath)),
                nameof(ApplyOnDeath));
            return codes;
        }

        /// <summary>
        /// Returns false for DeathSkillsReset whatever the world setting is, so the reset branch in
        /// OnDeath is skipped and the configured loss applies instead.
        /// </summary>
        private static bool IsSkillResetEnabled(ZoneSystem zone, GlobalKeys key)
        {
            return key != GlobalKeys.DeathSkillsReset && zone.GetGlobalKey(key);
        }

        /// <summary>
        /// Discover runs before the original OnDeath, so skills added since spawning already have
        /// config entries when LossFor is asked about them.
        /// </summary>
        private static void ApplyOnDeath(Skills skills)
        {
            if (IsLocal(skills))
            {
                Plugin.Instance.Discover(skills);
                Plugin.Instance.SkillManager.Refresh();
            }
            skills.OnDeath();
        }

        /// <summary>
        /// LowerAllSkills(float) is an instance call, so the static ApplyConfiguredLoss(Skills,
        /// float) takes the same two stack values.
        /// </summary>
        private static IEnumerable<CodeInstruction> RewriteSkillDeath(
            IEnumerable<CodeInstruction> instructions)
        {
            var codes = instructions.ToList();
            var lower = AccessTools.DeclaredMethod(
                typeof(Skills), nameof(Skills.LowerAllSkills));
            ReplaceCall(
                codes.Single(code => code.Calls(lower)),
                nameof(ApplyConfiguredLoss));
            return codes;
        }

        private static void ReplaceCall(
            CodeInstruction instruction, string method)
        {
            instruction.opcode = OpCodes.Call;
            instruction.operand = AccessTools.DeclaredMethod(
                typeof(DeathHooks), method);
        }

        /// <summary>
        /// vanillaFactor is only used on the vanilla path. For the local player, a skill is skipped
        /// when it has no info, is protected, has a 0% loss, or has progress that is not positive
        /// or finite; the negated comparison also catches NaN.
        /// </summary>
        private static void ApplyConfiguredLoss(
            Skills skills, float vanillaFactor)
        {
            if (!IsLocal(skills))
            {
                skills.LowerAllSkills(vanillaFactor);
                return;
            }

            var rules = Plugin.Instance.Rules;
            var changed = false;
            foreach (var skill in skills.GetSkillList())
            {
                if (skill.m_info == null || rules.Protects(skill.m_level))
                {
                    continue;
                }

                var lossPercent = rules.LossFor(skill.m_info.m_skill);
                if (lossPercent == 0f)
                {
                    continue;
                }

                var progress = Progression.Read(
                    skill.m_level, skill.m_accumulator, Requirement);
                if (!(progress > 0d) || double.IsInfinity(progress))
                {
                    continue;
                }

                var after = Progression.Encode(
                    Progression.AfterPenalty(progress, lossPercent), Requirement);
                changed |= after.Level != skill.m_level
                    || after.Residual != skill.m_accumulator;
                skill.m_level = after.Level;
                skill.m_accumulator = after.Residual;
            }

            // The lowered-skills message is shown once per death, and only if at least one level
            // or accumulator actually changed.
            if (changed)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "$msg_skills_lowered");
            }
        }
    }
}
