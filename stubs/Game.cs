// Stand-in for the game's own assembly: skills, the player, world keys, the HUD and localization,
// with a plain effect, computed from a skill factor, in each method that the plugin's Lerp rewrite
// targets. The numbers are this stand-in's own, not the game's.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Axes, Bows, Crossbows, Blocking, Unarmed,
        ElementalMagic, BloodMagic, Run, Jump, Sneak, Swim, Dodge, Ride, WoodCutting, Pickaxes,
        Fishing, Cooking, Crafting, Farming
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public string m_description;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
    }

    private static readonly System.Random Dice = new System.Random();

    /// <summary>The skills that can be learned.</summary>
    public List<SkillDef> m_skills = new List<SkillDef>();
    /// <summary>The learned skills.</summary>
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    /// <summary>Temporary levels from gear and status effects, added for every skill's factor.</summary>
    public float m_bonus;

    public List<Skill> GetSkillList() => m_skillData.Values.ToList();

    public float GetSkillFactor(SkillType type)
    {
        var level = m_skillData.TryGetValue(type, out var skill) ? skill.m_level : 0f;
        return Mathf.Clamp01((level + m_bonus) / 100f);
    }

    public void GetRandomSkillRange(out float min, out float max, SkillType type)
    {
        float factor = GetSkillFactor(type);
        min = Mathf.Clamp01(0.25f + factor * 0.5f);
        max = Mathf.Clamp01(0.5f + factor * 0.5f);
    }

    public float GetRandomSkillFactor(SkillType type)
    {
        float factor = GetSkillFactor(type);
        float low = Mathf.Clamp01(0.25f + factor * 0.5f);
        float high = Mathf.Clamp01(0.5f + factor * 0.5f);
        return low + (high - low) * (float)Dice.NextDouble();
    }

    public void OnDeath() => LowerAllSkills(0.05f);

    /// <summary>The game's own loss: each level loses level times factor.</summary>
    public void LowerAllSkills(float factor)
    {
        foreach (var skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * factor;
            skill.m_accumulator = 0f;
        }
    }
}

public class Humanoid : MonoBehaviour
{
    /// <summary>
    /// Skills is created here with new, which this stub's empty MonoBehaviour allows; in Unity, a
    /// MonoBehaviour is meant to be added to a GameObject with AddComponent, and creating one with
    /// new only logs a warning and gives an object that is not attached to anything.
    /// </summary>
    public Skills m_skills = new Skills();

    public Skills GetSkills() => m_skills;

    public float GetAttackDrawPercentage() => Mathf.Lerp(0.1f, 1f, m_skills.GetSkillFactor(Skills.SkillType.Bows));
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    /// <summary>The messages shown on this stand-in's HUD.</summary>
    public List<string> m_messages = new List<string>();
    public float m_runStamina, m_swimStamina, m_sneakStamina, m_noise;

    public void SetLocalPlayer() => m_localPlayer = this;

    public void Message(MessageHud.MessageType type, string text)
    {
        m_messages.Add(text);
        Console.WriteLine($"{type}: {text}");
    }

    public void OnDeath()
    {
        if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathSkillsReset)) m_skills.m_skillData.Clear();
        else m_skills.OnDeath();
    }

    public void CheckRun() => m_runStamina = Mathf.Lerp(10f, 5f, m_skills.GetSkillFactor(Skills.SkillType.Run));

    public void OnSwimming() => m_swimStamina = Mathf.Lerp(10f, 5f, m_skills.GetSkillFactor(Skills.SkillType.Swim));

    public float GetDodgeStaminaUse() => Mathf.Lerp(10f, 5f, m_skills.GetSkillFactor(Skills.SkillType.Dodge));

    public void OnSneaking() => m_sneakStamina = Mathf.Lerp(10f, 5f, m_skills.GetSkillFactor(Skills.SkillType.Sneak));

    public void UpdateStealth() => m_noise = Mathf.Lerp(1f, 0.1f, m_skills.GetSkillFactor(Skills.SkillType.Sneak));

    internal static float LocalFactor(Skills.SkillType type) => m_localPlayer.GetSkills().GetSkillFactor(type);
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public float GetWeaponLoadingTime() => Mathf.Lerp(4f, 2f, Player.LocalFactor(Skills.SkillType.Crossbows));
    }
}

public class Attack
{
    public float m_spread, m_speed, m_accuracy, m_meleeStamina;

    public void FireProjectileBurst()
    {
        var factor = Player.LocalFactor(Skills.SkillType.Bows);
        m_spread = Mathf.Lerp(20f, 2f, factor);
        m_speed = Mathf.Lerp(10f, 40f, factor);
        m_accuracy = Mathf.Lerp(0.5f, 1f, factor);
    }

    public void DoMeleeAttack() => m_meleeStamina = Mathf.Lerp(20f, 10f, Player.LocalFactor(Skills.SkillType.Swords));
}

public class FishingFloat : MonoBehaviour
{
    public float m_pull, m_reelSpeed, m_staminaUse;

    public void FixedUpdate()
    {
        var factor = Player.LocalFactor(Skills.SkillType.Fishing);
        m_pull = Mathf.Lerp(1f, 0.5f, factor);
        m_reelSpeed = Mathf.Lerp(1f, 2f, factor);
        m_staminaUse = Mathf.Lerp(10f, 5f, factor);
    }
}

public class Piece : MonoBehaviour
{
    public float m_health, m_comfort;

    public void Awake() => m_health = Mathf.Lerp(100f, 150f, Player.LocalFactor(Skills.SkillType.Crafting));

    public void OnPlaced() => m_comfort = Mathf.Lerp(1f, 2f, Player.LocalFactor(Skills.SkillType.Crafting));
}

public enum GlobalKeys
{
    DeathSkillsReset = 22
}

public class ZoneSystem : MonoBehaviour
{
    /// <summary>
    /// The shared ZoneSystem is also created here with new, so it exists as soon as the class is
    /// used; in Unity, a MonoBehaviour is not meant to be created this way.
    /// </summary>
    public static ZoneSystem instance = new ZoneSystem();
    /// <summary>The world keys that are set.</summary>
    public HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft
    }
}

public class Localization
{
    public static Localization instance = new Localization();
    /// <summary>Translations by token, without the leading "$".</summary>
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>"$token" gives its translation, or "[token]" when there is none.</summary>
    public string Localize(string text)
    {
        if (!text.StartsWith('$')) return text;
        var token = text.Substring(1);
        return m_translations.TryGetValue(token, out var translation) ? translation : $"[{token}]";
    }
}
