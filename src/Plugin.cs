/*
 * Entry point for the plugin. On Awake it publishes itself as Instance, builds the death-loss
 * rules and the skill manager from one config file, and installs the death and bonus-effect
 * Harmony patches. Discover passes each skill definition, together with the game's localizer, on
 * to the rules.
 */
using BepInEx;
using HarmonyLib;

namespace SkillPenaltyFix
{
    [BepInPlugin(nameof(SkillPenaltyFix), nameof(SkillPenaltyFix), "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static Plugin Instance { get; private set; }

        internal DeathRules Rules { get; private set; }

        internal SkillManager SkillManager { get; private set; }

        private void Awake()
        {
            Instance = this;
            Rules = new DeathRules(Config);
            SkillManager = new SkillManager(Config);
            var harmony = new Harmony(nameof(SkillPenaltyFix));
            DeathHooks.Install(harmony);
            BonusEffects.Install(harmony);
        }

        internal void Discover(Skills skills)
        {
            foreach (var definition in skills.m_skills)
            {
                Rules.Discover(definition, Localization.instance.Localize);
            }
        }
    }
}
