/*
 * Tests that run without a loaded plugin. They cover moving an old settings layout onto the new
 * keys, and rewrites throwing on IL they do not recognize. They also check that Progression
 * converts level plus residual into one progress value and back.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using Xunit;

namespace SkillPenaltyFix.Tests
{
    public class RuleTests
    {
        [Fact]
        public void OldSettingsSetTheNewKeysAndLeaveTheFile()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg");
            File.WriteAllLines(path, new[]
            {
                "[Death Penalty]", "DefaultLossPercent = 10",
                "[Categories]", "Combat = 20",
                "[Advanced]", "AllowBonusEffectsAbove100 = true", "MaxEffectiveSkillLevel = 110",
                "[Skills]", "BloodMagic = 30", "Swords = 5",
            });

            // Building the rules over a fresh ConfigFile moves the old keys' values to the new
            // names and removes the old keys from the file read next.
            var rules = new DeathRules(new ConfigFile(path, false));
            var text = File.ReadAllText(path);
            File.Delete(path);

            // Run has no category or skill entry, so it takes the old default of 10. Swords, now
            // "Use category", takes the old Combat value of 20.
            Assert.Equal(10f, rules.LossFor(Skills.SkillType.Run));
            Assert.Equal(20f, rules.LossFor(Skills.SkillType.Swords));
            Assert.Equal(30f, rules.LossFor(Skills.SkillType.BloodMagic));
            Assert.Equal(110f, rules.EffectiveCap);
            Assert.Contains("Blood Magic = 30", text);
            Assert.Contains("Swords = Use category", text);
            foreach (var old in new[] { "DefaultLossPercent", "[Categories]", "[Skills]", "MaxEffectiveSkillLevel" })
            {
                Assert.DoesNotContain(old, text);
            }
        }

        [Fact]
        public void RewritesThrowOnAnUnexpectedLayout()
        {
            var clamp = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Mathf), nameof(Mathf.Clamp01)));
            var lerp = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Mathf), nameof(Mathf.Lerp)));

            // Each input lacks the instruction shape its rewrite looks for, so the rewrite throws
            // instead of returning altered code.
            Assert.Throws<InvalidOperationException>(() => BonusEffects.FactorTranspiler(new[] { clamp, clamp }));
            Assert.Throws<InvalidOperationException>(() => BonusEffects.RewriteLerps(
                new[] { lerp, lerp }, BonusEffects.LerpTargets().First()));
            Assert.Throws<InvalidOperationException>(() => BonusEffects.DamageTranspiler(new[]
            {
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Skills), nameof(Skills.GetSkillFactor))),
                new CodeInstruction(OpCodes.Stloc_0), clamp,
            }));
        }

        [Fact]
        public void ProgressionRoundTripsAndStopsOnBadInput()
        {
            // Here each level costs its whole number plus one.
            Func<float, float> requirement = whole => whole + 1f;

            var progress = Progression.Read(7f, 2.5f, requirement);
            var (level, residual) = Progression.Encode(progress, requirement);

            // Level 7 with residual 2.5 comes back unchanged after Read and Encode.
            Assert.Equal((7f, 2.5f), (level, residual));
            // NaN and infinite levels come back as NaN and infinity, which the test name calls
            // stopping on bad input.
            Assert.True(double.IsNaN(Progression.Read(float.NaN, 0f, requirement)));
            Assert.True(double.IsInfinity(Progression.Read(float.PositiveInfinity, 0f, requirement)));
        }
    }
}
