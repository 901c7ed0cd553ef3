// The host's part, as the loader and the game would do it: loads the plugin, makes a local player
// with the skills given, and plays one death.
using BepInEx;
using SkillPenaltyFix;
using System;
using System.Globalization;

// Reads the command line into a new player's skills, then loads the plugin, makes that player the
// local one and prints every skill before and after one death. All parsing happens before the
// plugin loads, so a bad argument prints the usage line and exits with code 2 without touching the
// plugin. The --bonus option also prints each skill's factor, which is read after the load.
const string Usage = "usage: dotnet run --project example -- [--bonus N] [--reset-key] SKILL=LEVEL[:ACCUMULATOR] ...";
var player = new Player();
float? bonus = null;
try
{
    for (var i = 0; i < args.Length; i++)
    {
        // --bonus takes the next argument, so when it comes last args[++i] throws
        // IndexOutOfRangeException, which the catch below turns into the usage message.
        if (args[i] == "--bonus") bonus = float.Parse(args[++i], CultureInfo.InvariantCulture);
        else if (args[i] == "--reset-key") ZoneSystem.instance.m_globalKeys.Add(GlobalKeys.DeathSkillsReset);
        else
        {
            // Splitting on both '=' and ':' gives 2 parts for "Swords=40" and 3 for
            // "Swords=40:1.5"; any other count is a format error.
            var parts = args[i].Split('=', ':');
            if (parts.Length < 2 || parts.Length > 3 || !Enum.TryParse(parts[0], out Skills.SkillType type))
                throw new FormatException(args[i]);
            var definition = new Skills.SkillDef { m_skill = type };
            // The skill is both defined and learned; naming the same SKILL twice adds a second
            // definition but overwrites its data.
            player.m_skills.m_skills.Add(definition);
            player.m_skills.m_skillData[type] = new Skills.Skill
            {
                m_info = definition,
                m_level = float.Parse(parts[1], CultureInfo.InvariantCulture),
                m_accumulator = parts.Length == 3 ? float.Parse(parts[2], CultureInfo.InvariantCulture) : 0f,
            };
        }
    }
}
catch (Exception error) when (error is FormatException || error is IndexOutOfRangeException)
{
    Console.Error.WriteLine(Usage);
    return 2;
}

PluginLoader.Load<Plugin>();
// The tests show that only the local player takes the plugin's loss, so this must come before
// OnDeath.
player.SetLocalPlayer();
if (bonus.HasValue)
{
    player.m_skills.m_bonus = bonus.Value;
    foreach (var skill in player.m_skills.GetSkillList())
        Console.WriteLine($"{skill.m_info.m_skill}: factor {player.m_skills.GetSkillFactor(skill.m_info.m_skill)}");
}

Print("before death");
player.OnDeath();
Print("after death");
return 0;

void Print(string title)
{
    Console.WriteLine(title + ":");
    foreach (var skill in player.m_skills.GetSkillList())
        Console.WriteLine($"  {skill.m_info.m_skill}: level {skill.m_level}, accumulator {skill.m_accumulator}");
}
