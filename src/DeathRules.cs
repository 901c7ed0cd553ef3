/*
 * Holds the BepInEx settings for death penalties and works out the loss percentage for each skill.
 * The constructor binds a global setting, one per category, three advanced settings and one per
 * built-in skill. Along the way it moves values from older keys into the new ones through
 * TakeLegacy, which reads an old entry and then removes it. Discover adds entries at runtime for
 * skills not in the built-in table. LossFor looks up the skill's own entry, then its category,
 * then the global value, then the 5% default. Automatic saving is paused while entries are bound
 * in bulk, and the file is saved once afterwards.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SkillPenaltyFix
{
    internal sealed class DeathRules
    {
        internal bool BonusOverflowEnabled => allowBonusOverflow.Value;
        /// <summary>
        /// Is 100 when overflow is off, so the patched clamps behave like vanilla; otherwise it is
        /// the configured 100..120 value.
        /// </summary>
        internal float EffectiveCap => BonusOverflowEnabled
            ? maxEffectiveLevel.Value : 100f;

        private enum Category
        {
            Combat,
            Movement,
            Gathering,
            Crafting,
            Modded
        }

        /// <summary>
        /// Its keys decide which skills get entries under "Skill penalties" in the constructor. Any
        /// other skill type goes through Discover.
        /// </summary>
        private static readonly Dictionary<Skills.SkillType, Category> Vanilla = new Dictionary<Skills.SkillType, Category>
        {
            [Skills.SkillType.Swords] = Category.Combat,
            [Skills.SkillType.Knives] = Category.Combat,
            [Skills.SkillType.Clubs] = Category.Combat,
            [Skills.SkillType.Polearms] = Category.Combat,
            [Skills.SkillType.Spears] = Category.Combat,
            [Skills.SkillType.Axes] = Category.Combat,
            [Skills.SkillType.Bows] = Category.Combat,
            [Skills.SkillType.Crossbows] = Category.Combat,
            [Skills.SkillType.Blocking] = Category.Combat,
            [Skills.SkillType.Unarmed] = Category.Combat,
            [Skills.SkillType.ElementalMagic] = Category.Combat,
            [Skills.SkillType.BloodMagic] = Category.Combat,
            [Skills.SkillType.Run] = Category.Movement,
            [Skills.SkillType.Jump] = Category.Movement,
            [Skills.SkillType.Sneak] = Category.Movement,
            [Skills.SkillType.Swim] = Category.Movement,
            [Skills.SkillType.Dodge] = Category.Movement,
            [Skills.SkillType.Ride] = Category.Movement,
            [Skills.SkillType.WoodCutting] = Category.Gathering,
            [Skills.SkillType.Pickaxes] = Category.Gathering,
            [Skills.SkillType.Fishing] = Category.Gathering,
            [Skills.SkillType.Cooking] = Category.Crafting,
            [Skills.SkillType.Crafting] = Category.Crafting,
            [Skills.SkillType.Farming] = Category.Crafting
        };

        private readonly ConfigFile config;
        private readonly ConfigEntry<bool> protect100;
        private readonly ConfigEntry<bool> allowBonusOverflow;
        private readonly ConfigEntry<int> maxEffectiveLevel;
        private readonly ConfigEntry<float> globalLoss;
        /// <summary>
        /// Filled with an entry for every Category value, so the indexer in LossFor cannot miss.
        /// </summary>
        private readonly Dictionary<Category, ConfigEntry<string>> categoryLosses = new Dictionary<Category, ConfigEntry<string>>();
        private readonly Dictionary<Skills.SkillType, (Category Category, ConfigEntry<string> Loss)> skills = new Dictionary<Skills.SkillType, (Category, ConfigEntry<string>)>();

        /// <summary>
        /// Saving is turned off so that each Bind, Remove or Value change does not rewrite the
        /// file. The finally block restores the flag even if binding throws.
        /// </summary>
        internal DeathRules(ConfigFile config)
        {
            this.config = config;
            var saveOnConfigSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                // -1 means the old key was absent. Only an old value in 0..100 replaces the new
                // default.
                var legacyDefault = TakeLegacy("Death Penalty", "DefaultLossPercent", -1f);
                globalLoss = config.Bind("Death Penalty", "All skills", DefaultPenalty,
                    new ConfigDescription(
                        PenaltyHelp,
                        new AcceptableValueRange<float>(0f, 100f)));
                if (legacyDefault >= 0f && legacyDefault <= 100f)
                {
                    globalLoss.Value = legacyDefault;
                }

                foreach (Category category in Enum.GetValues(typeof(Category)))
                {
                    // Category entries are strings so that "Use global" is a valid value. Any text
                    // that does not parse to 0..100 falls through to the global value.
                    var loss = config.Bind("Category penalties", category.ToString(), UseGlobal,
                        PenaltyHelp + " Enter a number from 0 to 100, or 'Use global' "
                        + "to use All skills.");
                    var legacy = TakeLegacy("Categories", category.ToString(), -1f);
                    if (legacy >= 0f && legacy <= 100f)
                    {
                        loss.Value = legacy.ToString(CultureInfo.InvariantCulture);
                    }
                    categoryLosses.Add(category, loss);
                }

                // The old advanced values are read first, and an old value only overwrites the new
                // setting when it differs from the fallback, meaning it was really present.
                var protect = TakeLegacy("Advanced", "ProtectLevel100Skills", false);
                var overflow = TakeLegacy("Advanced", "AllowBonusEffectsAbove100", false);
                var cap = TakeLegacy("Advanced", "MaxEffectiveSkillLevel", 120);
                protect100 = config.Bind("Advanced", "Protect level 100 skills", false,
                    "Exempts skills whose trained level is at least 100. Temporary bonuses do not count.");
                allowBonusOverflow = config.Bind("Advanced", "Allow bonus effects above 100", false,
                    "Allows gear and status bonuses above 100 to improve supported skill effects. Training stops at 100.");
                maxEffectiveLevel = config.Bind("Advanced", "Max effective skill level", 120,
                    new ConfigDescription(
                        "Maximum skill used by supported effects when bonus effects above 100 are allowed.",
                        new AcceptableValueRange<int>(100, 120)));
                if (protect) protect100.Value = true;
                if (overflow) allowBonusOverflow.Value = true;
                if (cap != 120) maxEffectiveLevel.Value = cap;

                foreach (var mapping in Vanilla)
                {
                    // Three skills get display keys with spaces, and their old keys under "Skills"
                    // used the enum name, so the old value is read here and passed on as the
                    // fallback. For all other skills the keys are the same and BindSkill reads the
                    // old key itself, so the default is passed to avoid reading it twice.
                    string settingKey = mapping.Key == Skills.SkillType.BloodMagic ? "Blood Magic"
                        : mapping.Key == Skills.SkillType.ElementalMagic ? "Elemental Magic"
                        : mapping.Key == Skills.SkillType.WoodCutting ? "Wood Cutting"
                        : mapping.Key.ToString();
                    string enumKey = mapping.Key.ToString();
                    float legacyLoss = enumKey == settingKey
                        ? DefaultPenalty : TakeLegacy("Skills", enumKey, DefaultPenalty);
                    skills.Add(mapping.Key, (mapping.Value, BindSkill(
                        "Skill penalties", "Skills", settingKey,
                        $"Category: {mapping.Value}.", legacyLoss)));
                }
            }
            finally
            {
                config.SaveOnConfigSet = saveOnConfigSet;
            }

            if (saveOnConfigSet) config.Save();
        }

        /// <summary>
        /// Compares the trained level that the caller passes in. The caller uses m_level, so
        /// temporary bonuses are not counted.
        /// </summary>
        internal bool Protects(float trainedLevel)
        {
            return protect100.Value && trainedLevel >= 100f;
        }

        /// <summary>
        /// Skips null, None, 999 and skills that already have entries, so repeated calls are
        /// harmless. The config key is the skill's numeric value. The category comes from the
        /// description after "$skilldesc_", ignoring case: "$skilldesc_Foraging" gives Gathering,
        /// and unknown names give Modded. For the label, a localized "$skill_&lt;number&gt;" is
        /// used if it resolved (does not start with '$' or '['), then the description key, then the
        /// enum name or "Custom skill".
        /// </summary>
        internal void Discover(Skills.SkillDef definition, System.Func<string, string> localize = null)
        {
            if (definition == null || definition.m_skill == Skills.SkillType.None
                || (int)definition.m_skill == 999 || skills.ContainsKey(definition.m_skill))
            {
                return;
            }

            var key = ((int)definition.m_skill).ToString(CultureInfo.InvariantCulture);
            var description = definition.m_description ?? "";
            var descriptionKey = description.StartsWith("$skilldesc_", StringComparison.OrdinalIgnoreCase)
                ? description.Substring("$skilldesc_".Length) : "";
            Category category = descriptionKey.ToLowerInvariant() switch
            {
                "throwing" or "scythes" => Category.Combat,
                "foraging" => Category.Gathering,
                "jewelcrafting" => Category.Crafting,
                _ => Category.Modded
            };
            var name = localize?.Invoke("$skill_" + key);
            if (!string.IsNullOrWhiteSpace(name) && !name.StartsWith("$") && !name.StartsWith("["))
                descriptionKey = name;
            if (string.IsNullOrWhiteSpace(descriptionKey))
                descriptionKey = Enum.IsDefined(typeof(Skills.SkillType), definition.m_skill)
                    ? definition.m_skill.ToString() : "Custom skill";
            // Line breaks are removed because the label ends up in the config file description.
            descriptionKey = descriptionKey.Replace('\r', ' ').Replace('\n', ' ');

            var saveOnConfigSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                skills.Add(definition.m_skill, (category, BindSkill(
                    "Modded skill penalties", "Modded Skills", key,
                    $"{descriptionKey} (category: {category}).")));
            }
            finally
            {
                config.SaveOnConfigSet = saveOnConfigSet;
            }

            if (saveOnConfigSet) config.Save();
        }

        /// <summary>
        /// Example: Swords set to "Use category" fails to parse, so Combat is checked; if Combat is
        /// "Use global", the global value is returned. A skill with no entry uses the Modded
        /// category. A global value outside 0..100 gives 5.
        /// </summary>
        internal float LossFor(Skills.SkillType skill)
        {
            Category category = Category.Modded;
            if (skills.TryGetValue(skill, out var configured))
            {
                if (TryReadPercent(configured.Loss.Value, out var skillValue))
                {
                    return skillValue;
                }
                category = configured.Category;
            }

            if (TryReadPercent(categoryLosses[category].Value, out var categoryValue))
            {
                return categoryValue;
            }

            var global = globalLoss.Value;
            return global >= 0f && global <= 100f ? global : DefaultPenalty;
        }

        /// <summary>
        /// Trims whitespace and any trailing '%', so " 25% " reads as 25. The invariant culture
        /// means "2.5" reads the same in every locale. Null, text that does not parse and values
        /// outside 0..100 all return false.
        /// </summary>
        private static bool TryReadPercent(string value, out float percentage)
        {
            var normalized = value?.Trim().TrimEnd('%');
            return float.TryParse(
                normalized,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out percentage) && percentage >= 0f && percentage <= 100f;
        }

        /// <summary>
        /// Bind returns the stored value if the old key exists in the file, or the fallback if it
        /// does not. Remove then drops the old key so it is not written back.
        /// </summary>
        private T TakeLegacy<T>(string section, string key, T fallback)
        {
            var entry = config.Bind(section, key, fallback);
            config.Remove(entry.Definition);
            return entry.Value;
        }

        /// <summary>
        /// New entries default to "Use category". An old value is copied only when it is in 0..100
        /// and not 5, so a skill left at the old default keeps inheriting.
        /// </summary>
        private ConfigEntry<string> BindSkill(
            string section, string previousSection, string key, string description,
            float previousValue = DefaultPenalty)
        {
            var legacy = TakeLegacy(previousSection, key, previousValue);
            var entry = config.Bind(section, key, UseCategory,
                description + " " + PenaltyHelp
                + " Enter a number from 0 to 100, or 'Use category' to use the category setting.");
            if (legacy >= 0f && legacy <= 100f && legacy != DefaultPenalty)
            {
                entry.Value = legacy.ToString(CultureInfo.InvariantCulture);
            }
            return entry;
        }

        /// <summary>
        /// Also used as the final fallback in LossFor when the global value is out of range.
        /// </summary>
        private const float DefaultPenalty = 5f;
        private const string UseGlobal = "Use global";
        private const string UseCategory = "Use category";
        private const string PenaltyHelp =
            "Percentage lost on death. 0 disables loss. 100 removes all progression.";
    }
}
