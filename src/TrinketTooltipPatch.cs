/*
 * Rewrites item inspection tooltips for trinkets that have a TrinketConfigRegistry entry, found
 * from the drop prefab name and the item name. BuildConfiguredDescription turns the current config
 * values into a passive section and an optional adrenaline-doubled section through AppendEffects
 * and the Add* formatters. ReplaceVanillaDescription then swaps that text in for the item's own
 * description. When the description can't be located, lines about run stamina or resistance are
 * stripped and the configured text is appended instead. Reflection reads the description field and
 * calls the game's localizer, and the input text is kept whenever a lookup fails.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace TrinketModifiers
{
    /// <summary>
    /// Replaces a configured trinket's base description in Valheim's inspection
    /// tooltip.  Stat values are read from the active configuration entries, so
    /// the displayed effects follow the current config values.
    /// </summary>
    [HarmonyPatch]
    internal static class TrinketTooltipPatch
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        internal static bool IsAvailable => HasTargetMethods();

        /// <summary>
        /// Yields every instance overload of ItemData.GetTooltip that returns string, so each
        /// overload gets the same postfix.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var method in typeof(ItemDrop.ItemData).GetMethods(AnyInstance))
            {
                if (string.Equals(method.Name, "GetTooltip", StringComparison.Ordinal) &&
                    method.ReturnType == typeof(string))
                {
                    yield return method;
                }
            }
        }

        /// <summary>
        /// Returns true as soon as one overload is found; IsAvailable repeats this reflection scan
        /// on each access.
        /// </summary>
        private static bool HasTargetMethods()
        {
            foreach (var unused in TargetMethods())
            {
                return true;
            }

            return false;
        }

        private static bool Prepare()
        {
            return HasTargetMethods();
        }

        [HarmonyPostfix]
        private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
        {
            // Items without a drop prefab have no prefab name to match, so their tooltip is left
            // as the game built it.
            if (__instance == null ||
                __instance.m_dropPrefab == null)
            {
                return;
            }

            // When m_shared is null, an empty name is passed to the lookup alongside the prefab
            // name.
            string itemName = __instance.m_shared == null
                ? string.Empty
                : __instance.m_shared.m_name;

            var definition = TrinketConfigRegistry.FindByPrefab(
                __instance.m_dropPrefab.name,
                itemName);

            if (definition == null)
            {
                return;
            }

            // Both steps finish before __result is assigned, so if either throws, the tooltip
            // keeps the game's text and only a warning is logged.
            try
            {
                string description = BuildConfiguredDescription(
                    definition,
                    Plugin.DoublingOnAdrenaline.Value);

                // A null tooltip is treated as empty so the substring searches have a string to
                // work on.
                __result = ReplaceVanillaDescription(
                    __instance,
                    __result ?? string.Empty,
                    description);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning(
                    "Could not update item tooltip for '" +
                    definition.PrefabName + "': " +
                    exception.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Builds the normal section first. The doubled section is built only when the flag is set,
        /// and printed only if it produced at least one line. A trinket whose passive values are
        /// all neutral shows the header followed by "None". TrimEnd drops the trailing newline left
        /// by the last AppendLine or by "None\n".
        /// </summary>
        private static string BuildConfiguredDescription(
            TrinketDefinition definition,
            bool includeDoubledSection)
        {
            var result = new StringBuilder();
            var normal = new StringBuilder();
            var doubled = new StringBuilder();

            AppendEffects(normal, definition, false);

            if (includeDoubledSection)
            {
                AppendEffects(doubled, definition, true);
            }

            result.AppendLine("<color=#D9B56D>Configured passive effects:</color>");
            result.Append(normal.Length == 0 ? "None\n" : normal.ToString());

            if (doubled.Length > 0)
            {
                result.AppendLine();
                result.AppendLine("<color=#D9B56D>When adrenaline is doubled:</color>");
                result.Append(doubled);
            }

            return result.ToString().TrimEnd('\r', '\n');
        }

        /// <summary>
        /// Reads each value from the Doubled or Passive config entry according to the flag, and
        /// emits the same list of lines in a fixed order for both sections. Each formatter omits
        /// values that have no effect, so only changed stats appear.
        /// </summary>
        private static void AppendEffects(
            StringBuilder output,
            TrinketDefinition definition,
            bool doubled)
        {
            float healthRegen = doubled
                ? definition.DoubledHealthRegen.Value
                : definition.PassiveHealthRegen.Value;

            float staminaRegen = doubled
                ? definition.DoubledStaminaRegen.Value
                : definition.PassiveStaminaRegen.Value;

            float eitrRegen = doubled
                ? definition.DoubledEitrRegen.Value
                : definition.PassiveEitrRegen.Value;

            float armor = doubled
                ? definition.DoubledArmor.Value
                : definition.PassiveArmor.Value;

            float speed = doubled
                ? definition.DoubledSpeed.Value
                : definition.PassiveSpeed.Value;

            float swimSpeed = doubled
                ? definition.DoubledSwimSpeed.Value
                : definition.PassiveSwimSpeed.Value;

            float jump = doubled
                ? definition.DoubledJump.Value
                : definition.PassiveJump.Value;

            float fallDamage = doubled
                ? definition.DoubledFallDamage.Value
                : definition.PassiveFallDamage.Value;

            float noise = doubled
                ? definition.DoubledNoise.Value
                : definition.PassiveNoise.Value;

            float stealth = doubled
                ? definition.DoubledStealth.Value
                : definition.PassiveStealth.Value;

            float maxCarry = doubled
                ? definition.DoubledMaxCarryWeight.Value
                : definition.PassiveMaxCarryWeight.Value;

            float timedBlock = doubled
                ? definition.DoubledTimedBlockBonus.Value
                : definition.PassiveTimedBlockBonus.Value;

            float stagger = doubled
                ? definition.DoubledStagger.Value
                : definition.PassiveStagger.Value;

            float damageModifier = doubled
                ? definition.DoubledDamageModifier.Value
                : definition.PassiveDamageModifier.Value;

            string resistance = doubled
                ? definition.DoubledResistance.Value
                : definition.PassiveResistance.Value;

            // Regeneration, fall damage, noise, stealth and stagger are factors around 1. Speed,
            // swim speed and general damage are fractions around 0. Armor, carry weight and timed
            // block are flat amounts. Each one goes through the formatter matching that scale.
            AddMultiplier(output, "health regeneration", healthRegen);
            AddMultiplier(output, "stamina regeneration", staminaRegen);
            AddMultiplier(output, "eitr regeneration", eitrRegen);
            AddFlat(output, "armor", armor);
            AddPercent(output, "movement speed", speed);
            AddPercent(output, "swim speed", swimSpeed);
            AddValue(output, "jump modifier", jump);
            AddMultiplier(output, "fall damage", fallDamage);
            AddMultiplier(output, "noise", noise);
            AddMultiplier(output, "stealth effectiveness", stealth);
            AddMultiplier(output, "stagger", stagger);
            AddFlat(output, "maximum carry weight", maxCarry);
            AddFlat(output, "timed-block bonus", timedBlock);
            AddPercent(output, "general damage", damageModifier);

            AddStaminaMultiplier(
                output,
                "run",
                doubled ? definition.DoubledRunStaminaUse.Value : definition.PassiveRunStaminaUse.Value);
            AddStaminaMultiplier(
                output,
                "jump",
                doubled ? definition.DoubledJumpStaminaUse.Value : definition.PassiveJumpStaminaUse.Value);
            AddStaminaMultiplier(
                output,
                "attack",
                doubled ? definition.DoubledAttackStaminaUse.Value : definition.PassiveAttackStaminaUse.Value);
            AddStaminaMultiplier(
                output,
                "block",
                doubled ? definition.DoubledBlockStaminaUse.Value : definition.PassiveBlockStaminaUse.Value);
            AddStaminaMultiplier(
                output,
                "dodge",
                doubled ? definition.DoubledDodgeStaminaUse.Value : definition.PassiveDodgeStaminaUse.Value);
            AddStaminaMultiplier(
                output,
                "swim",
                doubled ? definition.DoubledSwimStaminaUse.Value : definition.PassiveSwimStaminaUse.Value);
            AddStaminaMultiplier(
                output,
                "home-item",
                doubled ? definition.DoubledHomeItemStaminaUse.Value : definition.PassiveHomeItemStaminaUse.Value);
            AddStaminaMultiplier(
                output,
                "sneak",
                doubled ? definition.DoubledSneakStaminaUse.Value : definition.PassiveSneakStaminaUse.Value);

            // A blank value or "Normal", compared without case, prints nothing; any other text is
            // shown verbatim as the resistance level.
            if (!string.IsNullOrWhiteSpace(resistance) &&
                !string.Equals(resistance, "Normal", StringComparison.OrdinalIgnoreCase))
            {
                output.AppendLine("Damage resistance: " + resistance + " to Blunt, Slash, and Pierce.");
            }

            // Both skill slots follow the same rule: a slot is skipped when its name is "None" or
            // its bonus is within 0.0001 of zero.
            AddSkill(
                output,
                definition.GetSkillName(1, doubled),
                definition.GetSkillBonus(1, doubled));

            AddSkill(
                output,
                definition.GetSkillName(2, doubled),
                definition.GetSkillBonus(2, doubled));

            string raiseSkill = definition.GetRaiseSkillName(doubled);

            // The gain is a factor, so a bonus of 1.5 for skill Run prints "+50% Run skill gain."
            if (!string.Equals(raiseSkill, "None", StringComparison.OrdinalIgnoreCase))
            {
                AddMultiplier(
                    output,
                    raiseSkill + " skill gain",
                    definition.GetRaiseSkillBonus(doubled));
            }

            // Prints one line per entry of TrinketDefinition.DamageTypes; each value is a
            // fraction, so 0.1 prints "+10%" followed by the type and "damage."
            foreach (var damageType in TrinketDefinition.DamageTypes)
            {
                AddPercent(
                    output,
                    damageType + " damage",
                    definition.GetDamage(damageType, doubled));
            }

            // Duration is listed only under the doubled heading, and only when it is above 0.0001
            // seconds.
            if (doubled && definition.Duration.Value > 0.0001f)
            {
                output.AppendLine("Duration: " + Format(definition.Duration.Value) + " seconds.");
            }
        }

        /// <summary>
        /// Value 15 with skill Run gives "+15 Run skill."; a negative value carries its own minus
        /// sign from Format, so only non-negative values get an explicit "+".
        /// </summary>
        private static void AddSkill(
            StringBuilder output,
            string skill,
            float value)
        {
            if (string.Equals(skill, "None", StringComparison.OrdinalIgnoreCase) ||
                Math.Abs(value) <= 0.0001f)
            {
                return;
            }

            output.AppendLine(
                (value >= 0f ? "+" : string.Empty) +
                Format(value) +
                " " + skill + " skill.");
        }

        /// <summary>
        /// 20 gives "+20 armor." and -12.5 gives "-12.5 armor.".
        /// </summary>
        private static void AddFlat(
            StringBuilder output,
            string label,
            float value)
        {
            if (Math.Abs(value) <= 0.0001f)
            {
                return;
            }

            output.AppendLine(
                (value >= 0f ? "+" : string.Empty) +
                Format(value) +
                " " + label + ".");
        }

        /// <summary>
        /// Prints the number without a sign prefix, so -0.2 gives "jump modifier: -0.2.".
        /// </summary>
        private static void AddValue(
            StringBuilder output,
            string label,
            float value)
        {
            if (Math.Abs(value) <= 0.0001f)
            {
                return;
            }

            output.AppendLine(label + ": " + Format(value) + ".");
        }

        /// <summary>
        /// Treats the value as a fraction scaled by 100, so 0.1 gives "+10% movement speed." and
        /// -0.05 gives "-5% movement speed.".
        /// </summary>
        private static void AddPercent(
            StringBuilder output,
            string label,
            float value)
        {
            if (Math.Abs(value) <= 0.0001f)
            {
                return;
            }

            output.AppendLine(
                (value >= 0f ? "+" : string.Empty) +
                Format(value * 100f) +
                "% " + label + ".");
        }

        /// <summary>
        /// Treats the value as a factor where 1 is neutral: 1.25 gives "+25% health regeneration."
        /// and 0.5 gives "-50% health regeneration.". Values within 0.0001 of 1 print nothing.
        /// </summary>
        private static void AddMultiplier(
            StringBuilder output,
            string label,
            float value)
        {
            if (Math.Abs(value - 1f) <= 0.0001f)
            {
                return;
            }

            float percent = (value - 1f) * 100f;

            output.AppendLine(
                (percent >= 0f ? "+" : string.Empty) +
                Format(percent) +
                "% " + label + ".");
        }

        /// <summary>
        /// Uses the same factor rule with stamina wording. For 0.8, (0.8 - 1) * 100 comes out near
        /// -19.9999 in float arithmetic, which Format rounds to "-20% run stamina cost.".
        /// </summary>
        private static void AddStaminaMultiplier(
            StringBuilder output,
            string action,
            float value)
        {
            if (Math.Abs(value - 1f) <= 0.0001f)
            {
                return;
            }

            float percent = (value - 1f) * 100f;

            output.AppendLine(
                (percent >= 0f ? "+" : string.Empty) +
                Format(percent) +
                "% " + action + " stamina cost.");
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator whatever the game locale. "0.##"
        /// rounds to at most two decimals and drops trailing zeros, so 2 gives "2", 1.5 gives "1.5"
        /// and 0.333 gives "0.33".
        /// </summary>
        private static string Format(float value)
        {
            return value.ToString(
                "0.##",
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Looks for the localized description text first, then the raw m_description string, as a
        /// substring of the tooltip, and replaces every occurrence found. If the description is
        /// blank or neither form appears, it appends the configured text after stripping inherited
        /// effect lines.
        /// </summary>
        private static string ReplaceVanillaDescription(
            ItemDrop.ItemData item,
            string tooltip,
            string configuredDescription)
        {
            string raw = GetRawDescription(item);

            if (string.IsNullOrWhiteSpace(raw))
            {
                return AppendConfiguredDescription(
                    RemoveInheritedEffectLines(tooltip),
                    configuredDescription);
            }

            string localized = Localize(raw);

            // A null or empty localization result is skipped, because string.Replace throws on an
            // empty search string; the raw text, known to be non-blank here, is tried next.
            if (!string.IsNullOrEmpty(localized) &&
                tooltip.IndexOf(localized, StringComparison.Ordinal) >= 0)
            {
                return tooltip.Replace(localized, configuredDescription);
            }

            if (tooltip.IndexOf(raw, StringComparison.Ordinal) >= 0)
            {
                return tooltip.Replace(raw, configuredDescription);
            }

            return AppendConfiguredDescription(
                RemoveInheritedEffectLines(tooltip),
                configuredDescription);
        }

        private static string AppendConfiguredDescription(
            string tooltip,
            string configuredDescription)
        {
            // A blank tooltip yields only the configured text; otherwise trailing whitespace is
            // trimmed and one blank line separates the two.
            if (string.IsNullOrWhiteSpace(tooltip))
            {
                return configuredDescription;
            }

            return tooltip.TrimEnd() + "\n\n" + configuredDescription;
        }

        /// <summary>
        /// Normalizes CRLF to LF before splitting so lines carry no trailing \r, then rejoins them
        /// with LF. Any line that matches IsInheritedEffectLine is dropped, wherever it sits in the
        /// tooltip.
        /// </summary>
        private static string RemoveInheritedEffectLines(string tooltip)
        {
            if (string.IsNullOrEmpty(tooltip))
            {
                return tooltip;
            }

            string[] lines = tooltip.Replace("\r\n", "\n").Split('\n');
            List<string> kept = new List<string>();

            foreach (string line in lines)
            {
                if (!IsInheritedEffectLine(line))
                {
                    kept.Add(line);
                }
            }

            return string.Join("\n", kept).TrimEnd();
        }

        /// <summary>
        /// Runs case-insensitive substring tests, so any line containing one of these phrases
        /// anywhere matches.
        /// </summary>
        private static bool IsInheritedEffectLine(string line)
        {
            return line.IndexOf("run stamina", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("resistant", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("resistance", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("slightly weak", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("very weak", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Reads m_description by reflection from the shared data's runtime type; a missing field,
        /// a non-string value or null all give an empty string.
        /// </summary>
        private static string GetRawDescription(ItemDrop.ItemData item)
        {
            object shared = item.m_shared;

            if (shared == null)
            {
                return string.Empty;
            }

            FieldInfo field = shared.GetType().GetField(
                "m_description",
                AnyInstance);

            string value = field?.GetValue(shared) as string;
            return value ?? string.Empty;
        }

        /// <summary>
        /// Looks up a type named Localization in the game assembly, its static instance field, and
        /// an instance Localize method that takes and returns a single string. It invokes the first
        /// such method found. If any lookup fails or the call throws, the original text is returned
        /// unchanged.
        /// </summary>
        private static string Localize(string text)
        {
            Type localization = typeof(Player).Assembly.GetType("Localization");

            if (localization == null)
            {
                return text;
            }

            FieldInfo instance = localization.GetField(
                "instance",
                AnyStatic);

            object localizer = instance?.GetValue(null);

            if (localizer == null)
            {
                return text;
            }

            foreach (MethodInfo method in localization.GetMethods(AnyInstance))
            {
                if (!string.Equals(method.Name, "Localize", StringComparison.Ordinal) ||
                    method.ReturnType != typeof(string))
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();

                if (parameters.Length != 1 ||
                    parameters[0].ParameterType != typeof(string))
                {
                    continue;
                }

                try
                {
                    return (string)method.Invoke(localizer, new object[] { text });
                }
                catch
                {
                    return text;
                }
            }

            return text;
        }
    }
}
