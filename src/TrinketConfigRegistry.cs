/*
 * Builds one process-wide list of trinket definitions from a BepInEx ConfigFile and resolves game
 * identifiers to those definitions. Initialize must run before any lookup. It adds fifteen
 * definitions through Create, whose numeric and text defaults come from Pair and Text entries
 * collected into case-insensitive dictionaries, and then saves the config once. FindByPrefab tries
 * the prefab name and then the item name. Both go through FindByIdentifier, which walks the list
 * in order and returns the first definition whose prefab name, normalized alias or normalized
 * display name matches.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;

namespace TrinketModifiers
{
    internal static class TrinketConfigRegistry
    {
        /// <summary>
        /// List order matters, because FindByIdentifier returns the first definition that matches
        /// any of its rules.
        /// </summary>
        private static readonly List<TrinketDefinition> Definitions = new List<TrinketDefinition>();

        /// <summary>
        /// Read-only view of the shared list; it stays empty until Initialize runs.
        /// </summary>
        internal static IReadOnlyList<TrinketDefinition> All => Definitions;

        internal static void Initialize(ConfigFile config)
        {
            // Makes Initialize run only once, so repeated calls add no duplicates and any config
            // passed to a later call is ignored.
            if (Definitions.Count > 0)
            {
                return;
            }

            // Numeric keys are split into "Passive." and "Doubled." groups, and skill names are
            // given as text defaults under matching SkillN keys; TrinketDefinition decides how
            // these are read.
            Definitions.Add(Create(config, "Bracelets of the Brave", "TrinketBlackDamageHealth",
                Defaults(
                    Pair("Passive.Skill1Bonus", 20f), Pair("Passive.BluntDamage", 0.15f),
                    Pair("Doubled.Skill1Bonus", 40f), Pair("Doubled.BluntDamage", 0.3f), Pair("Doubled.Duration", 60f)),
                TextDefaults(Text("Passive.Skill1", "Clubs"), Text("Doubled.Skill1", "Clubs"))));
            Definitions.Add(Create(config, "Brimstone", "TrinketFlametalStaminaHealth",
                Defaults(Pair("Passive.BluntDamage", 0.15f), Pair("Passive.SlashDamage", 0.15f), Pair("Passive.PierceDamage", 0.15f), Pair("Passive.ChopDamage", 0.15f), Pair("Passive.PickaxeDamage", 0.15f),
                    Pair("Doubled.BluntDamage", 0.3f), Pair("Doubled.SlashDamage", 0.3f), Pair("Doubled.PierceDamage", 0.3f), Pair("Doubled.ChopDamage", 0.3f), Pair("Doubled.PickaxeDamage", 0.3f), Pair("Doubled.Duration", 60f)),
                TextDefaults()));
            Definitions.Add(Create(config, "Bronze Pendant", "TrinketBronzeStamina",
                Defaults(Pair("Passive.StaminaRegenMultiplier", 1.25f), Pair("Doubled.StaminaRegenMultiplier", 1.5f), Pair("Doubled.Duration", 60f)),
                TextDefaults()));
            // Crystal Heart sets only a duration and passes its passive and doubled resistance
            // strings instead of using the "Normal" defaults.
            Definitions.Add(Create(config, "Crystal Heart", "TrinketSilverResist",
                Defaults(Pair("Doubled.Duration", 50f)), TextDefaults(), "SlightlyResistant", "Resistant"));
            Definitions.Add(Create(config, "Evasion Mantle", "TrinketBlackStamina",
                Defaults(Pair("Passive.BlockStaminaUseMultiplier", 0.5f), Pair("Passive.TimedBlockBonus", 0.5f), Pair("Passive.Skill1Bonus", 20f),
                    Pair("Doubled.BlockStaminaUseMultiplier", 0f), Pair("Doubled.TimedBlockBonus", 1f), Pair("Doubled.Skill1Bonus", 40f), Pair("Doubled.Duration", 120f)),
                TextDefaults(Text("Passive.Skill1", "Dodge"), Text("Doubled.Skill1", "Dodge"))));
            Definitions.Add(Create(config, "Fins of Destiny", "TrinketChitinSwim",
                Defaults(Pair("Passive.SwimSpeed", 0.5f), Pair("Passive.SwimStaminaUseMultiplier", 0.4f),
                    Pair("Doubled.SwimSpeed", 1f), Pair("Doubled.SwimStaminaUseMultiplier", 0.4f), Pair("Doubled.Duration", 120f)),
                TextDefaults()));
            Definitions.Add(Create(config, "Heart of the Forest", "TrinketBronzeHealth",
                Defaults(Pair("Passive.HealthRegenMultiplier", 1.25f), Pair("Doubled.HealthRegenMultiplier", 1.5f), Pair("Doubled.Duration", 60f)),
                TextDefaults()));
            Definitions.Add(Create(config, "Iron Brooch", "TrinketIronHealth",
                Defaults(Pair("Passive.Armor", 10f), Pair("Doubled.Armor", 20f), Pair("Doubled.Duration", 30f)),
                TextDefaults()));
            Definitions.Add(Create(config, "Jormundling", "TrinketFlametalEitr",
                Defaults(Pair("Passive.Skill1Bonus", 20f), Pair("Passive.Skill2Bonus", 20f), Pair("Doubled.Skill1Bonus", 40f), Pair("Doubled.Skill2Bonus", 40f), Pair("Doubled.Duration", 60f)),
                TextDefaults(Text("Passive.Skill1", "ElementalMagic"), Text("Passive.Skill2", "BloodMagic"), Text("Doubled.Skill1", "ElementalMagic"), Text("Doubled.Skill2", "BloodMagic"))));
            Definitions.Add(Create(config, "Nimble Anklet", "TrinketIronStamina",
                Defaults(Pair("Passive.Speed", 0.1f), Pair("Doubled.Speed", 0.2f), Pair("Doubled.Duration", 30f)),
                TextDefaults()));
            // Neckstabber has no "Doubled." keys and supplies aliases so that other spellings
            // resolve to it; for example "$item_neckstabber" normalizes to "itemneckstabber".
            Definitions.Add(Create(config, "Neckstabber", "TrinketBloodGoldHealth",
                Defaults(Pair("Passive.HealthRegenMultiplier", 1.2f), Pair("Passive.RunStaminaUseMultiplier", 0.75f), Pair("Passive.AttackStaminaUseMultiplier", 0.75f)),
                TextDefaults(), "Normal", "Normal", new[] { "TrinketNeckstabber", "Neckstabber", "$item_neckstabber", "$item_trinketneckstabber" }));
            Definitions.Add(Create(config, "Pulsating Earrings", "TrinketCarapaceEitr",
                Defaults(Pair("Passive.EitrRegenMultiplier", 1.25f), Pair("Doubled.EitrRegenMultiplier", 1.5f), Pair("Doubled.Duration", 60f)),
                TextDefaults()));
            Definitions.Add(Create(config, "Resounding Shackle", "TrinketScaleStaminaDamage",
                Defaults(Pair("Passive.SlashDamage", 0.2f), Pair("Doubled.SlashDamage", 0.33f), Pair("Doubled.Duration", 60f)),
                TextDefaults()));
            Definitions.Add(Create(config, "Wolf Sight", "TrinketSilverDamage",
                Defaults(Pair("Passive.Skill1Bonus", 20f), Pair("Passive.Skill2Bonus", 20f), Pair("Passive.PierceDamage", 0.15f),
                    Pair("Doubled.Skill1Bonus", 40f), Pair("Doubled.Skill2Bonus", 40f), Pair("Doubled.PierceDamage", 0.3f), Pair("Doubled.Duration", 30f)),
                TextDefaults(Text("Passive.Skill1", "Bows"), Text("Passive.Skill2", "Sneak"), Text("Doubled.Skill1", "Bows"), Text("Doubled.Skill2", "Sneak"))));
            Definitions.Add(Create(config, "Witch Crown", "TrinketBloodGoldStamina",
                Defaults(Pair("Passive.HealthRegenMultiplier", 1.33f), Pair("Passive.StaminaRegenMultiplier", 1.33f), Pair("Passive.EitrRegenMultiplier", 1.33f)),
                TextDefaults(), "Normal", "Normal", new[] { "TrinketWitchCrown", "WitchCrown", "$item_witchcrown", "$item_trinketwitchcrown" }));
            // Saves once, after every definition has been built from the config.
            config.Save();
        }

        /// <summary>
        /// Tries the prefab name first; the item name is used only when it is non-empty and the
        /// prefab lookup found nothing. Returns null when neither matches.
        /// </summary>
        internal static TrinketDefinition FindByPrefab(string prefabName, string itemName = null)
        {
            TrinketDefinition match = FindByIdentifier(prefabName);
            if (match != null)
            {
                return match;
            }

            return itemName == null || itemName.Length == 0
                ? null
                : FindByIdentifier(itemName);
        }

        /// <summary>
        /// Each definition is checked against three rules in turn before moving on, so a later
        /// definition with an exact prefab match can lose to an earlier one whose display name is
        /// contained in the identifier. Example: "TrinketNeckstabber" fails every rule for the
        /// first ten definitions, then matches Neckstabber's alias, since both normalize to
        /// "trinketneckstabber".
        /// </summary>
        private static TrinketDefinition FindByIdentifier(string identifier)
        {
            string normalized = NormalizeIdentifier(identifier);

            foreach (TrinketDefinition definition in Definitions)
            {
                // This comparison uses the raw identifier, ignoring case only, so punctuation must
                // match the prefab name exactly.
                if (string.Equals(definition.PrefabName, identifier, StringComparison.OrdinalIgnoreCase))
                {
                    return definition;
                }

                foreach (string alias in definition.PrefabAliases)
                {
                    // Both sides are normalized, so "$item_witchcrown" and "ItemWitchCrown"
                    // compare equal.
                    if (string.Equals(normalized, NormalizeIdentifier(alias), StringComparison.Ordinal))
                    {
                        return definition;
                    }
                }

                // Substring rule: "IronBrooch(Clone)" normalizes to "ironbroochclone", which
                // contains "ironbrooch" and so matches Iron Brooch.
                string normalizedDisplayName = NormalizeIdentifier(definition.DisplayName);
                // The length check is needed because every string contains the empty string, and
                // an empty display name would otherwise match any identifier.
                if (normalizedDisplayName.Length > 0 && normalized.Contains(normalizedDisplayName))
                {
                    return definition;
                }
            }

            return null;
        }

        /// <summary>
        /// Keeps only letters and digits and lowercases them with the invariant culture; null or
        /// empty input gives an empty string. Example: "$item_trinketwitchcrown" becomes
        /// "itemtrinketwitchcrown".
        /// </summary>
        private static string NormalizeIdentifier(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // Filtering can only drop characters, so a buffer the size of the input is always
            // large enough, and count marks the used part.
            char[] chars = new char[value.Length];
            int count = 0;
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c))
                {
                    chars[count++] = char.ToLowerInvariant(c);
                }
            }

            return new string(chars, 0, count);
        }

        /// <summary>
        /// The section name also serves as the display name, so renaming a section changes
        /// display-name matching as well.
        /// </summary>
        private static TrinketDefinition Create(ConfigFile config, string section, string prefabName,
            Dictionary<string, float> numericDefaults, Dictionary<string, string> textDefaults,
            string passiveResistance = "Normal", string doubledResistance = "Normal", string[] prefabAliases = null)
        {
            return new TrinketDefinition(config, section, section, prefabName, numericDefaults, textDefaults,
                passiveResistance, doubledResistance, prefabAliases);
        }

        /// <summary>
        /// The dictionary ignores key case, and when a key repeats the last value wins.
        /// </summary>
        private static Dictionary<string, float> Defaults(params KeyValuePair<string, float>[] values)
        {
            Dictionary<string, float> result = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, float> pair in values)
            {
                result[pair.Key] = pair.Value;
            }

            return result;
        }

        /// <summary>
        /// Same rules as Defaults, for string-valued settings such as skill names.
        /// </summary>
        private static Dictionary<string, string> TextDefaults(params KeyValuePair<string, string>[] values)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> pair in values)
            {
                result[pair.Key] = pair.Value;
            }

            return result;
        }

        private static KeyValuePair<string, float> Pair(string key, float value)
        {
            return new KeyValuePair<string, float>(key, value);
        }

        private static KeyValuePair<string, string> Text(string key, string value)
        {
            return new KeyValuePair<string, string>(key, value);
        }
    }
}
