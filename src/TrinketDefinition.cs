/*
 * Binds and holds one trinket's settings in its own config section, as a Passive and a Doubled
 * variant of each stat. The constructor binds every key once. Stats with a fixed effect field are
 * exposed as typed properties, while skill and per-damage-type entries live only in the name-keyed
 * dictionaries and are read through the Get methods. Defaults come from the dictionaries the
 * registry passes in, a value saved in the config file overrides them, and the effect manager
 * reads each entry's Value again on every Apply.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;

namespace TrinketModifiers
{
    /// <summary>
    /// One trinket's config entries, bound in its own section under "Passive.&lt;Key&gt;" and
    /// "Doubled.&lt;Key&gt;". A default comes from the registry's dictionaries when the key is there,
    /// else it is the neutral value (1 for a multiplier, 0 otherwise, "None" for a skill).
    /// </summary>
    internal sealed class TrinketDefinition
    {
        /// <summary>
        /// This list also sets the binding order: each name yields a Passive and a Doubled key such
        /// as Passive.BluntDamage, and GetDamage only finds names from this list.
        /// </summary>
        internal static readonly string[] DamageTypes = { "Blunt", "Slash", "Pierce", "Chop", "Pickaxe" };

        private readonly ConfigFile config;
        private readonly string section;
        /// <summary>
        /// Keyed by the full config key, for example Passive.Armor or Doubled.Skill1Bonus; a key
        /// that is absent falls back to the neutral value passed to Number or Text.
        /// </summary>
        private readonly Dictionary<string, float> numericDefaults;
        private readonly Dictionary<string, string> textDefaults;
        /// <summary>
        /// Case-insensitive, so GetDamage("blunt", false) still finds the entry bound as
        /// Passive.BluntDamage; binding the same key twice keeps only the later entry.
        /// </summary>
        private readonly Dictionary<string, ConfigEntry<float>> numbers = new Dictionary<string, ConfigEntry<float>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ConfigEntry<string>> texts = new Dictionary<string, ConfigEntry<string>>(StringComparer.OrdinalIgnoreCase);

        internal TrinketDefinition(ConfigFile config, string section, string displayName, string prefabName,
            Dictionary<string, float> numericDefaults, Dictionary<string, string> textDefaults,
            string passiveResistance, string doubledResistance, string[] prefabAliases)
        {
            // These four are assigned before the first Number or Text call, which reads all of
            // them; if a binding call came first, it would dereference null.
            this.config = config;
            this.section = section;
            this.numericDefaults = numericDefaults;
            this.textDefaults = textDefaults;
            DisplayName = displayName;
            PrefabName = prefabName;
            // A null alias list becomes empty, so callers can iterate it without a check.
            PrefabAliases = prefabAliases ?? new string[0];

            // Each Number call returns the entry for the property and also files it in numbers
            // under its key.
            PassiveHealthRegen = Number("Passive.HealthRegenMultiplier", 1f);
            DoubledHealthRegen = Number("Doubled.HealthRegenMultiplier", 1f);
            PassiveStaminaRegen = Number("Passive.StaminaRegenMultiplier", 1f);
            DoubledStaminaRegen = Number("Doubled.StaminaRegenMultiplier", 1f);
            PassiveEitrRegen = Number("Passive.EitrRegenMultiplier", 1f);
            DoubledEitrRegen = Number("Doubled.EitrRegenMultiplier", 1f);
            PassiveArmor = Number("Passive.Armor", 0f);
            DoubledArmor = Number("Doubled.Armor", 0f);
            PassiveSpeed = Number("Passive.Speed", 0f);
            DoubledSpeed = Number("Doubled.Speed", 0f);
            PassiveSwimSpeed = Number("Passive.SwimSpeed", 0f);
            DoubledSwimSpeed = Number("Doubled.SwimSpeed", 0f);
            PassiveJump = Number("Passive.Jump", 0f);
            DoubledJump = Number("Doubled.Jump", 0f);
            PassiveMaxCarryWeight = Number("Passive.MaxCarryWeight", 0f);
            DoubledMaxCarryWeight = Number("Doubled.MaxCarryWeight", 0f);
            PassiveTimedBlockBonus = Number("Passive.TimedBlockBonus", 0f);
            DoubledTimedBlockBonus = Number("Doubled.TimedBlockBonus", 0f);
            PassiveDamageModifier = Number("Passive.DamageModifier", 0f);
            DoubledDamageModifier = Number("Doubled.DamageModifier", 0f);
            PassiveFallDamage = Number("Passive.FallDamageMultiplier", 1f);
            DoubledFallDamage = Number("Doubled.FallDamageMultiplier", 1f);
            PassiveNoise = Number("Passive.NoiseMultiplier", 1f);
            DoubledNoise = Number("Doubled.NoiseMultiplier", 1f);
            PassiveStealth = Number("Passive.StealthMultiplier", 1f);
            DoubledStealth = Number("Doubled.StealthMultiplier", 1f);
            PassiveStagger = Number("Passive.StaggerMultiplier", 1f);
            DoubledStagger = Number("Doubled.StaggerMultiplier", 1f);
            PassiveRunStaminaUse = Number("Passive.RunStaminaUseMultiplier", 1f);
            DoubledRunStaminaUse = Number("Doubled.RunStaminaUseMultiplier", 1f);
            PassiveJumpStaminaUse = Number("Passive.JumpStaminaUseMultiplier", 1f);
            DoubledJumpStaminaUse = Number("Doubled.JumpStaminaUseMultiplier", 1f);
            PassiveAttackStaminaUse = Number("Passive.AttackStaminaUseMultiplier", 1f);
            DoubledAttackStaminaUse = Number("Doubled.AttackStaminaUseMultiplier", 1f);
            PassiveBlockStaminaUse = Number("Passive.BlockStaminaUseMultiplier", 1f);
            DoubledBlockStaminaUse = Number("Doubled.BlockStaminaUseMultiplier", 1f);
            PassiveDodgeStaminaUse = Number("Passive.DodgeStaminaUseMultiplier", 1f);
            DoubledDodgeStaminaUse = Number("Doubled.DodgeStaminaUseMultiplier", 1f);
            PassiveSwimStaminaUse = Number("Passive.SwimStaminaUseMultiplier", 1f);
            DoubledSwimStaminaUse = Number("Doubled.SwimStaminaUseMultiplier", 1f);
            PassiveHomeItemStaminaUse = Number("Passive.HomeItemStaminaUseMultiplier", 1f);
            DoubledHomeItemStaminaUse = Number("Doubled.HomeItemStaminaUseMultiplier", 1f);
            PassiveSneakStaminaUse = Number("Passive.SneakStaminaUseMultiplier", 1f);
            DoubledSneakStaminaUse = Number("Doubled.SneakStaminaUseMultiplier", 1f);
            // Resistance is bound directly, with its default taken from the constructor arguments
            // rather than textDefaults, and is kept out of the texts dictionary; Write parses it
            // and treats an unknown name as Normal.
            PassiveResistance = config.Bind(section, "Passive.Resistance", passiveResistance, "Blunt, Slash and Pierce resistance (HitData.DamageModifier).");
            DoubledResistance = config.Bind(section, "Doubled.Resistance", doubledResistance, "Blunt, Slash and Pierce resistance (HitData.DamageModifier).");
            // Duration has only a Doubled key; at 0 or below, the manager never enters the Doubled
            // state for this trinket.
            Duration = Number("Doubled.Duration", 0f);

            // These entries have no properties and are reached only through the Get methods, which
            // build the same keys, e.g. Doubled.Skill2 or Passive.ChopDamage.
            foreach (string state in new[] { "Passive.", "Doubled." })
            {
                Text(state + "Skill1", "None");
                Number(state + "Skill1Bonus", 0f);
                Text(state + "Skill2", "None");
                Number(state + "Skill2Bonus", 0f);
                Text(state + "RaiseSkill", "None");
                // The neutral value is 1 because this is a multiplier: Write subtracts 1, so 1.5
                // becomes a raise-skill modifier of 0.5.
                Number(state + "RaiseSkillBonus", 1f);
                foreach (string damageType in DamageTypes)
                {
                    Number(state + damageType + "Damage", 0f);
                }
            }
        }

        internal string DisplayName { get; }
        internal string PrefabName { get; }
        internal string[] PrefabAliases { get; }

        internal ConfigEntry<float> PassiveHealthRegen { get; }
        internal ConfigEntry<float> DoubledHealthRegen { get; }
        internal ConfigEntry<float> PassiveStaminaRegen { get; }
        internal ConfigEntry<float> DoubledStaminaRegen { get; }
        internal ConfigEntry<float> PassiveEitrRegen { get; }
        internal ConfigEntry<float> DoubledEitrRegen { get; }
        internal ConfigEntry<float> PassiveArmor { get; }
        internal ConfigEntry<float> DoubledArmor { get; }
        internal ConfigEntry<float> PassiveSpeed { get; }
        internal ConfigEntry<float> DoubledSpeed { get; }
        internal ConfigEntry<float> PassiveSwimSpeed { get; }
        internal ConfigEntry<float> DoubledSwimSpeed { get; }
        internal ConfigEntry<float> PassiveJump { get; }
        internal ConfigEntry<float> DoubledJump { get; }
        internal ConfigEntry<float> PassiveMaxCarryWeight { get; }
        internal ConfigEntry<float> DoubledMaxCarryWeight { get; }
        internal ConfigEntry<float> PassiveTimedBlockBonus { get; }
        internal ConfigEntry<float> DoubledTimedBlockBonus { get; }
        internal ConfigEntry<float> PassiveDamageModifier { get; }
        internal ConfigEntry<float> DoubledDamageModifier { get; }
        internal ConfigEntry<float> PassiveFallDamage { get; }
        internal ConfigEntry<float> DoubledFallDamage { get; }
        internal ConfigEntry<float> PassiveNoise { get; }
        internal ConfigEntry<float> DoubledNoise { get; }
        internal ConfigEntry<float> PassiveStealth { get; }
        internal ConfigEntry<float> DoubledStealth { get; }
        internal ConfigEntry<float> PassiveStagger { get; }
        internal ConfigEntry<float> DoubledStagger { get; }
        internal ConfigEntry<float> PassiveRunStaminaUse { get; }
        internal ConfigEntry<float> DoubledRunStaminaUse { get; }
        internal ConfigEntry<float> PassiveJumpStaminaUse { get; }
        internal ConfigEntry<float> DoubledJumpStaminaUse { get; }
        internal ConfigEntry<float> PassiveAttackStaminaUse { get; }
        internal ConfigEntry<float> DoubledAttackStaminaUse { get; }
        internal ConfigEntry<float> PassiveBlockStaminaUse { get; }
        internal ConfigEntry<float> DoubledBlockStaminaUse { get; }
        internal ConfigEntry<float> PassiveDodgeStaminaUse { get; }
        internal ConfigEntry<float> DoubledDodgeStaminaUse { get; }
        internal ConfigEntry<float> PassiveSwimStaminaUse { get; }
        internal ConfigEntry<float> DoubledSwimStaminaUse { get; }
        internal ConfigEntry<float> PassiveHomeItemStaminaUse { get; }
        internal ConfigEntry<float> DoubledHomeItemStaminaUse { get; }
        internal ConfigEntry<float> PassiveSneakStaminaUse { get; }
        internal ConfigEntry<float> DoubledSneakStaminaUse { get; }
        internal ConfigEntry<string> PassiveResistance { get; }
        internal ConfigEntry<string> DoubledResistance { get; }
        internal ConfigEntry<float> Duration { get; }

        /// <summary>
        /// Builds the key from the state and index, e.g. index 2 with doubled true reads
        /// Doubled.Skill2; only indices 1 and 2 are bound, and any other index throws
        /// KeyNotFoundException.
        /// </summary>
        internal string GetSkillName(int index, bool doubled)
        {
            return texts[State(doubled) + "Skill" + index].Value;
        }

        internal float GetSkillBonus(int index, bool doubled)
        {
            return numbers[State(doubled) + "Skill" + index + "Bonus"].Value;
        }

        internal string GetRaiseSkillName(bool doubled)
        {
            return texts[State(doubled) + "RaiseSkill"].Value;
        }

        internal float GetRaiseSkillBonus(bool doubled)
        {
            return numbers[State(doubled) + "RaiseSkillBonus"].Value;
        }

        /// <summary>
        /// damageType must be one of DamageTypes, in any case; Pickaxe with doubled false reads
        /// Passive.PickaxeDamage.
        /// </summary>
        internal float GetDamage(string damageType, bool doubled)
        {
            return numbers[State(doubled) + damageType + "Damage"].Value;
        }

        /// <summary>
        /// Gives the key prefix, trailing dot included, that the constructor used when binding.
        /// </summary>
        private static string State(bool doubled)
        {
            return doubled ? "Doubled." : "Passive.";
        }

        /// <summary>
        /// The default is the registry's value for the key when present, else neutral; a value
        /// saved in the file wins over both when Bind reads it. The description follows neutral,
        /// not the default actually used.
        /// </summary>
        private ConfigEntry<float> Number(string key, float neutral)
        {
            float value;
            ConfigEntry<float> entry = config.Bind(section, key,
                numericDefaults.TryGetValue(key, out value) ? value : neutral, Describe(key, neutral));
            numbers[key] = entry;
            return entry;
        }

        private void Text(string key, string neutral)
        {
            string value;
            // Skill names stay text here; Write turns them into Skills.SkillType with Parse, so a
            // misspelt name acts as None.
            texts[key] = config.Bind(section, key,
                textDefaults.TryGetValue(key, out value) ? value : neutral, "Skill name (Skills.SkillType), None for no skill.");
        }

        private static string Describe(string key, float neutral)
        {
            // This check comes first, since Duration's neutral value is 0 and would otherwise be
            // described as an added value.
            if (key.EndsWith("Duration", StringComparison.Ordinal))
            {
                return "Seconds the Doubled values last after the adrenaline bar fills; 0 turns doubling off.";
            }

            // Only the neutral argument decides: Passive.Armor (neutral 0) is described as an
            // added value and Passive.NoiseMultiplier (neutral 1) as a multiplier, whatever the
            // registry default.
            return neutral == 1f ? "Multiplier; 1 changes nothing." : "Added value; 0 changes nothing.";
        }
    }
}
