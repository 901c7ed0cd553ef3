using BepInEx.Configuration;

namespace SkillPenaltyFix
{
    internal sealed class SkillManager
    {
        private readonly ConfigFile config;

        internal SkillManager(ConfigFile config)
        {
            this.config = config;
        }

        /// <summary>
        /// Reads the settings file again, so a penalty edited while the game runs applies to the
        /// next death.
        /// </summary>
        internal void Refresh()
        {
            config.Reload();
        }
    }
}
