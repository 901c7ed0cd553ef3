/*
 * Drives the plugin through the stub game the way the game would. The static constructor deletes
 * the settings file and loads the plugin once for the whole class. Each test then writes settings
 * with Set, makes a local player and checks levels, accumulators, HUD messages, losses or factors.
 * The plugin and its file are shared, so test parallelization is off for the assembly, and tests
 * that turn on a setting others rely on turn it back off. Tests that read LossFor or skill factors
 * call SkillManager.Refresh after Set; the death tests do not.
 */
using BepInEx;
using BepInEx.Configuration;
using SkillPenaltyFix;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SkillPenaltyFix.Tests
{
    /// <summary>The jobs as the game reaches them: one plugin, loaded once, and the game's methods.</summary>
    public class PluginTests
    {
        private const string Settings = "BepInEx/config/SkillPenaltyFix.cfg";
        private const string Lowered = "$msg_skills_lowered";

        static PluginTests()
        {
            // Deleting first means the file checked by LoadWritesTheNewSettings holds only what
            // this load wrote.
            if (File.Exists(Settings)) File.Delete(Settings);
            PluginLoader.Load<Plugin>();
        }

        private static void Set(string section, string key, string value)
        {
            // This opens a second ConfigFile on the same path, so the plugin's own instance only
            // sees the change once it reads the file again. Bind alone would keep a value already
            // in the file, because the stored text overrides the default; setting Value replaces
            // it and saves at once. That save rewrites the whole file from a ConfigFile with one
            // bound key, so the other keys keep their values but lose their "##" description
            // lines.
            new ConfigFile(Settings, false).Bind(section, key, value).Value = value;
        }

        /// <summary>
        /// Each skill is defined with the description token "$skilldesc_throwing" and learned. The
        /// new player replaces the previous test's local player.
        /// </summary>
        private static Player LocalPlayer(params (Skills.SkillType Type, float Level, float Accumulator)[] skills)
        {
            var player = new Player();
            foreach (var (type, level, accumulator) in skills)
            {
                var definition = new Skills.SkillDef { m_skill = type, m_description = "$skilldesc_throwing" };
                player.m_skills.m_skills.Add(definition);
                player.m_skills.m_skillData[type] = new Skills.Skill { m_info = definition, m_level = level, m_accumulator = accumulator };
            }
            player.SetLocalPlayer();
            return player;
        }

        private static Skills.Skill Skill(Player player, Skills.SkillType type) => player.m_skills.m_skillData[type];

        [Fact]
        public void LoadWritesTheNewSettings()
        {
            var text = File.ReadAllText(Settings);
            Assert.Contains("[Death Penalty]", text);
            Assert.Contains("All skills = ", text);
            Assert.Contains("[Skill penalties]", text);
            Assert.Contains("Blood Magic = ", text);
        }

        [Fact]
        public void DeathLowersEachSkillByItsShareOfProgressAsTheFileSays()
        {
            Set("Skill penalties", "Swords", "10");
            Set("Skill penalties", "Run", "Use category");
            Set("Category penalties", "Movement", "100");
            var player = LocalPlayer((Skills.SkillType.Swords, 4f, 0f), (Skills.SkillType.Run, 30f, 5f));

            player.OnDeath();

            // Level 4 with no accumulator at 10% ends at level 3 with about 3.45 toward level 4.
            // The loss is taken from total progress, whereas 10% of the level number alone would
            // give 3.6.
            Assert.Equal(3f, Skill(player, Skills.SkillType.Swords).m_level);
            Assert.Equal(3.4488f, Skill(player, Skills.SkillType.Swords).m_accumulator, 3);
            // Run falls to its category, Movement, at 100%, so all progress goes: level 0 and
            // accumulator 0.
            Assert.Equal(0f, Skill(player, Skills.SkillType.Run).m_level);
            Assert.Equal(0f, Skill(player, Skills.SkillType.Run).m_accumulator);
            // One death gives one message, shown as the raw token because no translation is set.
            Assert.Equal(new[] { Lowered }, player.m_messages);
        }

        [Fact]
        public void LossFallsThroughSkillCategoryAndAllSkills()
        {
            Set("Death Penalty", "All skills", "7");
            Set("Category penalties", "Gathering", "Use global");
            Set("Category penalties", "Crafting", "30");
            // Surrounding spaces and a trailing percent sign are accepted.
            Set("Skill penalties", "Cooking", " 12.5% ");
            Set("Skill penalties", "Farming", "Use category");
            // "abc" does not parse, so Crafting falls through to its category value of 30.
            Set("Skill penalties", "Crafting", "abc");
            // 150 is rejected rather than held to 100. Fishing's category, Gathering, is set to
            // "Use global", so Fishing ends at the All skills value of 7.
            Set("Skill penalties", "Fishing", "150");
            Plugin.Instance.SkillManager.Refresh();
            var rules = Plugin.Instance.Rules;

            Assert.Equal(12.5f, rules.LossFor(Skills.SkillType.Cooking));
            Assert.Equal(30f, rules.LossFor(Skills.SkillType.Farming));
            Assert.Equal(30f, rules.LossFor(Skills.SkillType.Crafting));
            Assert.Equal(7f, rules.LossFor(Skills.SkillType.Fishing));
        }

        [Fact]
        public void ZeroPercentAndProtectedSkillsStayAndShowNoMessage()
        {
            Set("Skill penalties", "Pickaxes", "0");
            Set("Advanced", "Protect level 100 skills", "true");
            var player = LocalPlayer((Skills.SkillType.Pickaxes, 30f, 2f), (Skills.SkillType.Clubs, 100f, 0f));

            player.OnDeath();
            // Protection is turned off before the asserts, so a failure cannot leave it on for the
            // other tests.
            Set("Advanced", "Protect level 100 skills", "false");

            Assert.Equal(30f, Skill(player, Skills.SkillType.Pickaxes).m_level);
            Assert.Equal(2f, Skill(player, Skills.SkillType.Pickaxes).m_accumulator);
            Assert.Equal(100f, Skill(player, Skills.SkillType.Clubs).m_level);
            Assert.Empty(player.m_messages);
        }

        [Fact]
        public void AnotherPlayerTakesTheGamesOwnLoss()
        {
            // An empty local player is set so that `other` is not the local one.
            LocalPlayer();
            var other = new Player();
            other.m_skills.m_skillData[Skills.SkillType.Swords] = new Skills.Skill
            {
                m_info = new Skills.SkillDef { m_skill = Skills.SkillType.Swords }, m_level = 50f, m_accumulator = 3f,
            };

            other.OnDeath();

            // This is the stub game's own loss: 50 − 50 × 0.05 = 47.5, with the accumulator
            // cleared.
            Assert.Equal(47.5f, Skill(other, Skills.SkillType.Swords).m_level);
            Assert.Equal(0f, Skill(other, Skills.SkillType.Swords).m_accumulator);
        }

        [Fact]
        public void WorldSkillResetKeyStillAppliesTheConfiguredLoss()
        {
            Set("Skill penalties", "Knives", "10");
            var player = LocalPlayer((Skills.SkillType.Knives, 4f, 0f));
            // With this key set, the stub's Player.OnDeath would clear every skill. The test
            // expects the configured 10% instead, so 4 becomes 3.
            ZoneSystem.instance.m_globalKeys.Add(GlobalKeys.DeathSkillsReset);

            player.OnDeath();
            ZoneSystem.instance.m_globalKeys.Clear();

            Assert.Equal(3f, Skill(player, Skills.SkillType.Knives).m_level);
        }

        [Fact]
        public void ModdedSkillsAreBoundByNumberWithNameAndCategory()
        {
            Localization.instance.m_translations["skill_4001"] = "Throwing";
            // The two numbers are not named members of SkillType. Making the player local is what
            // brings them into the file, which is read on the next line.
            LocalPlayer(((Skills.SkillType)4001, 10f, 0f), ((Skills.SkillType)4002, 10f, 0f));
            // The file is read before Set, because Set rewrites it without description lines.
            var text = File.ReadAllText(Settings);
            Set("Category penalties", "Combat", "20");
            Plugin.Instance.SkillManager.Refresh();

            Assert.Contains("[Modded skill penalties]", text);
            Assert.Contains("## Throwing (category: Combat).", text);
            Assert.Contains("## throwing (category: Combat).", text);
            Assert.Contains("4001 = Use category", text);
            // 4001 is left at "Use category", so it takes Combat's 20.
            Assert.Equal(20f, Plugin.Instance.Rules.LossFor((Skills.SkillType)4001));
        }

        [Fact]
        public void BonusEffectsPassOneHundredOnlyWhenAllowed()
        {
            Set("Advanced", "Allow bonus effects above 100", "false");
            Plugin.Instance.SkillManager.Refresh();
            var player = LocalPlayer((Skills.SkillType.Sneak, 100f, 0f));
            var skills = player.m_skills;
            skills.m_bonus = 30f;
            // Level 100 plus bonus 30 gives 1.3, held to 1 while bonus effects above 100 are not
            // allowed.
            Assert.Equal(1f, skills.GetSkillFactor(Skills.SkillType.Sneak));

            Set("Advanced", "Allow bonus effects above 100", "true");
            Set("Advanced", "Max effective skill level", "120");
            Plugin.Instance.SkillManager.Refresh();
            // With a cap of 120, the 1.3 is held to 1.2.
            Assert.Equal(1.2f, skills.GetSkillFactor(Skills.SkillType.Sneak), 5);
            skills.m_bonus = 10f;
            // Bonus 10 gives (100 + 10) / 100 = 1.1, which is under the cap.
            Assert.Equal(1.1f, skills.GetSkillFactor(Skills.SkillType.Sneak), 5);
            skills.GetRandomSkillRange(out _, out var max, Skills.SkillType.Sneak);
            Assert.Equal(1.06f, max, 5);
            player.UpdateStealth();
            // Noise extrapolates past the Lerp's end: 1 + (0.1 − 1) × 1.1 = 0.01.
            Assert.Equal(0.01f, player.m_noise, 5);
            skills.m_bonus = 20f;
            player.UpdateStealth();
            Set("Advanced", "Allow bonus effects above 100", "false");
            Plugin.Instance.SkillManager.Refresh();

            // At factor 1.2 the same line would give 1 − 0.9 × 1.2 = −0.08, but the test expects 0
            // here.
            Assert.Equal(0f, player.m_noise);
        }
    }
}
