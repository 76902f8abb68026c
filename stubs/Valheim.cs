// Stand-in for Valheim's own classes, a game that can't be had here: only the members the plug-in
// and its example host call, with the game's names and defaults, so that the plug-in's code runs.
// Methods that Harmony patches are kept from inlining so a direct call can't skip a patch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Character : MonoBehaviour
{
    protected SEMan m_seman = new SEMan();

    public SEMan GetSEMan()
    {
        return m_seman;
    }
}

public class Humanoid : Character
{
    protected ItemDrop.ItemData m_trinketItem;
    private HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();

    /// <summary>
    /// Equips only trinkets, swapping out the current one, and returns false for any other type,
    /// whereas the game's Humanoid.EquipItem also equips weapons, armour and other gear.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trinket)
        {
            return false;
        }

        UnequipItem(m_trinketItem, false);
        m_trinketItem = item;
        item.m_equipped = true;
        UpdateEquipmentStatusEffects();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item != m_trinketItem)
        {
            return;
        }

        m_trinketItem = null;
        item.m_equipped = false;
        UpdateEquipmentStatusEffects();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEquipmentStatusEffects()
    {
        HashSet<StatusEffect> current = new HashSet<StatusEffect>();
        if (m_trinketItem != null && m_trinketItem.m_shared.m_equipStatusEffect != null)
        {
            current.Add(m_trinketItem.m_shared.m_equipStatusEffect);
        }

        foreach (StatusEffect effect in m_equipmentStatusEffects)
        {
            if (!current.Contains(effect))
            {
                m_seman.RemoveStatusEffect(effect.NameHash());
            }
        }

        foreach (StatusEffect effect in current)
        {
            if (!m_equipmentStatusEffects.Contains(effect))
            {
                m_seman.AddStatusEffect(effect);
            }
        }

        m_equipmentStatusEffects = current;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private float m_adrenaline;

    /// <summary>Empty here; the host calls it every frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    public void AddAdrenaline(float value)
    {
        m_adrenaline += value;
        if (m_trinketItem != null && m_adrenaline >= m_trinketItem.m_shared.m_maxAdrenaline)
        {
            if (m_trinketItem.m_shared.m_fullAdrenalineSE != null)
            {
                m_seman.AddStatusEffect(m_trinketItem.m_shared.m_fullAdrenalineSE, true);
            }

            m_adrenaline = 0f;
        }
    }

    /// <summary>
    /// Writes just the comma-joined names of the active status effects as one string, whereas the
    /// game's Player.Save writes the whole player state.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_seman.GetStatusEffectNames());
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>What the last Save wrote, kept for reading.</summary>
    public ZPackage m_savedPackage;

    /// <summary>
    /// Writes only the local player's status effect names into a new package, whereas the game's
    /// ZNet.Save saves the world and its players.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(bool sync)
    {
        m_savedPackage = new ZPackage();
        m_savedPackage.Write(Player.m_localPlayer == null ? string.Empty : Player.m_localPlayer.GetSEMan().GetStatusEffectNames());
    }
}

public class ZPackage
{
    private readonly Queue<string> m_strings = new Queue<string>();

    public void Write(string value)
    {
        m_strings.Enqueue(value);
    }

    public string ReadString()
    {
        return m_strings.Dequeue();
    }
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    /// <summary>Adds a clone of the effect, as the game does, or returns the one already active.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect active = GetStatusEffect(statusEffect.NameHash());
        if (active != null)
        {
            return active;
        }

        StatusEffect clone = statusEffect.Clone();
        m_statusEffects.Add(clone);
        return clone;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        return m_statusEffects.RemoveAll(effect => effect.NameHash() == nameHash) > 0;
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return GetStatusEffect(nameHash) != null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_statusEffects.Find(effect => effect.NameHash() == nameHash);
    }

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    internal string GetStatusEffectNames()
    {
        return string.Join(",", m_statusEffects.ConvertAll(effect => effect.name).ToArray());
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = string.Empty;
    public float m_ttl;

    public int NameHash()
    {
        return (name ?? string.Empty).GetHashCode();
    }

    public StatusEffect Clone()
    {
        return (StatusEffect)MemberwiseClone();
    }
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_addArmor;
    public float m_speedModifier;
    public float m_swimSpeedModifier;
    public Vector3 m_jumpModifier;
    public float m_fallDamageModifier;
    public float m_noiseModifier;
    public float m_stealthModifier;
    public float m_addMaxCarryWeight;
    public float m_timedBlockBonus;
    public float m_staggerModifier;
    public float m_damageModifier = 1f;
    public Skills.SkillType m_modifyAttackSkill;
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_attackStaminaUseModifier;
    public float m_blockStaminaUseModifier;
    public float m_dodgeStaminaUseModifier;
    public float m_swimStaminaUseModifier;
    public float m_homeItemStaminaUseModifier;
    public float m_sneakStaminaUseModifier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier;
    public Skills.SkillType m_skillLevel2;
    public float m_skillLevelModifier2;
    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;
    public HitData.DamageTypes m_percentigeDamageModifiers;
}

public class HitData
{
    public enum DamageType { Blunt, Slash, Pierce, Chop, Pickaxe, Fire, Frost, Lightning, Poison, Spirit }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageTypes
    {
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
    }
}

public class Skills
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes,
        WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Dodge, Ride, All
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public bool m_equipped;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip(int stackOverride = -1)
        {
            return Localization.instance == null ? m_shared.m_description : Localization.instance.Localize(m_shared.m_description);
        }

        public enum ItemType { None = 0, Trinket = 24 }

        public class SharedData
        {
            public string m_name = string.Empty;
            public string m_description = string.Empty;
            public ItemType m_itemType;
            public StatusEffect m_equipStatusEffect;
            public float m_maxAdrenaline;
            public StatusEffect m_fullAdrenalineSE;
        }
    }
}

public class Localization
{
    public static Localization instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    /// <summary>Replaces each $token whose word is known.</summary>
    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", match => m_words.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
    }

    public void AddWord(string key, string value)
    {
        m_words[key] = value;
    }
}
