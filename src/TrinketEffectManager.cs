/*
 * Keeps each player's trinket effect in step with config. Tick and
 * RefreshAfterEquipmentStatusEffects both run Apply, which finds the definition of the equipped
 * trinket, swaps effects when it changes, picks Passive or Doubled values and writes them into the
 * SE_Stats held by the player's SEMan. BeforePlayerSave strips the effect and sets a flag that
 * makes Apply return early until AfterPlayerSave clears it and applies again; an AfterPlayerSave
 * without a preceding BeforePlayerSave does nothing. Per-player state sits in a weak table keyed
 * by Player, and effect templates sit in a static dictionary keyed by definition.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TrinketModifiers
{
    /// <summary>
    /// Keeps one status effect on each player for the equipped trinket's definition, rewritten
    /// every frame from the current config values: Passive values, or Doubled values for Duration
    /// seconds after the game's full-adrenaline effect shows up.
    /// </summary>
    internal static class TrinketEffectManager
    {
        /// <summary>
        /// Read by reflection in Apply; anything other than an ItemData stored there counts as no
        /// trinket.
        /// </summary>
        private static readonly FieldInfo TrinketItemField = AccessTools.Field(typeof(Humanoid), "m_trinketItem");
        /// <summary>
        /// One template per definition, created on first use and never removed here; its name,
        /// built from PrefabName, gives the hash that finds the live effect in SEMan.
        /// </summary>
        private static readonly Dictionary<TrinketDefinition, SE_Stats> Effects = new Dictionary<TrinketDefinition, SE_Stats>();
        /// <summary>
        /// Per-player state that lives only as long as its Player; GetOrCreateValue makes a fresh
        /// PlayerState on first access.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, PlayerState> States = new ConditionalWeakTable<Player, PlayerState>();

        private sealed class PlayerState
        {
            internal TrinketDefinition Definition;
            /// <summary>
            /// float.MinValue means no window: Time.time is never less than it, so doubled stays
            /// false.
            /// </summary>
            internal float DoubledUntil = float.MinValue;
            /// <summary>
            /// True between BeforePlayerSave and AfterPlayerSave; Apply does nothing while it is
            /// set.
            /// </summary>
            internal bool Saving;
        }

        internal static void Tick(Player player)
        {
            Apply(player);
        }

        internal static void RefreshAfterEquipmentStatusEffects(Player player)
        {
            Apply(player);
        }

        internal static void BeforePlayerSave(Player player)
        {
            PlayerState state = States.GetOrCreateValue(player);
            // The effect is removed but Definition is kept, so the Apply run by AfterPlayerSave
            // sees no change of trinket and only re-adds the effect.
            RemoveEffect(player, state.Definition);
            state.Saving = true;
        }

        /// <summary>Only the first call after BeforePlayerSave puts the effect back.</summary>
        internal static void AfterPlayerSave(Player player)
        {
            PlayerState state = States.GetOrCreateValue(player);
            if (state.Saving)
            {
                state.Saving = false;
                Apply(player);
            }
        }

        private static void Apply(Player player)
        {
            PlayerState state = States.GetOrCreateValue(player);
            // Stops Tick or an equipment refresh from putting the effect back while a save is in
            // progress.
            if (state.Saving)
            {
                return;
            }

            ItemDrop.ItemData item = TrinketItemField.GetValue(player) as ItemDrop.ItemData;
            TrinketDefinition definition = item == null || item.m_dropPrefab == null
                ? null
                : TrinketConfigRegistry.FindByPrefab(item.m_dropPrefab.name, item.m_shared.m_name);

            // Covers equip, unequip and swap, null included: the old effect is removed and the
            // doubling window resets, so a new trinket never inherits a running window.
            if (definition != state.Definition)
            {
                RemoveEffect(player, state.Definition);
                state.Definition = definition;
                state.DoubledUntil = float.MinValue;
            }

            if (definition == null)
            {
                return;
            }

            SEMan seman = player.GetSEMan();
            bool doubled = false;
            // With doubling off, or Duration at 0 or below, Passive values are written and the
            // full-adrenaline effect is left alone.
            if (Plugin.DoublingOnAdrenaline.Value && definition.Duration.Value > 0f)
            {
                StatusEffect fullAdrenaline = item.m_shared.m_fullAdrenalineSE;
                // The game's full-adrenaline effect is consumed: it is removed and the window
                // restarts from now. For example, at Time.time 100 with Duration 20, Doubled
                // values apply while the time is below 120.
                if (fullAdrenaline != null && seman.HaveStatusEffect(fullAdrenaline.NameHash()))
                {
                    seman.RemoveStatusEffect(fullAdrenaline.NameHash());
                    state.DoubledUntil = Time.time + definition.Duration.Value;
                }

                doubled = Time.time < state.DoubledUntil;
            }

            SE_Stats template = GetEffect(definition);
            // An effect already in SEMan, found by the template's name hash, is reused; otherwise
            // the template is added. Write then targets whatever SEMan returned.
            SE_Stats active = (seman.GetStatusEffect(template.NameHash()) ?? seman.AddStatusEffect(template)) as SE_Stats;
            Write(active, definition, doubled);
        }

        private static SE_Stats GetEffect(TrinketDefinition definition)
        {
            SE_Stats effect;
            if (!Effects.TryGetValue(definition, out effect))
            {
                effect = ScriptableObject.CreateInstance<SE_Stats>();
                effect.name = "SE_TrinketModifiers_" + definition.PrefabName;
                effect.m_name = definition.DisplayName;
                Effects[definition] = effect;
            }

            return effect;
        }

        private static void RemoveEffect(Player player, TrinketDefinition definition)
        {
            if (definition != null)
            {
                player.GetSEMan().RemoveStatusEffect(GetEffect(definition).NameHash());
            }
        }

        /// <summary>
        /// Effect fields that are multipliers take the config value as is, while modifier fields
        /// take the value minus 1: a NoiseMultiplier of 1.2 writes m_noiseModifier 0.2, and a
        /// DamageModifier of 0.1 writes m_damageModifier 1.1.
        /// </summary>
        private static void Write(SE_Stats effect, TrinketDefinition definition, bool doubled)
        {
            effect.m_healthRegenMultiplier = (doubled ? definition.DoubledHealthRegen : definition.PassiveHealthRegen).Value;
            effect.m_staminaRegenMultiplier = (doubled ? definition.DoubledStaminaRegen : definition.PassiveStaminaRegen).Value;
            effect.m_eitrRegenMultiplier = (doubled ? definition.DoubledEitrRegen : definition.PassiveEitrRegen).Value;
            effect.m_addArmor = (doubled ? definition.DoubledArmor : definition.PassiveArmor).Value;
            effect.m_speedModifier = (doubled ? definition.DoubledSpeed : definition.PassiveSpeed).Value;
            effect.m_swimSpeedModifier = (doubled ? definition.DoubledSwimSpeed : definition.PassiveSwimSpeed).Value;
            effect.m_jumpModifier = new Vector3(0f, (doubled ? definition.DoubledJump : definition.PassiveJump).Value, 0f);
            effect.m_addMaxCarryWeight = (doubled ? definition.DoubledMaxCarryWeight : definition.PassiveMaxCarryWeight).Value;
            effect.m_timedBlockBonus = (doubled ? definition.DoubledTimedBlockBonus : definition.PassiveTimedBlockBonus).Value;
            effect.m_fallDamageModifier = (doubled ? definition.DoubledFallDamage : definition.PassiveFallDamage).Value - 1f;
            effect.m_noiseModifier = (doubled ? definition.DoubledNoise : definition.PassiveNoise).Value - 1f;
            effect.m_stealthModifier = (doubled ? definition.DoubledStealth : definition.PassiveStealth).Value - 1f;
            effect.m_staggerModifier = (doubled ? definition.DoubledStagger : definition.PassiveStagger).Value - 1f;
            effect.m_runStaminaDrainModifier = (doubled ? definition.DoubledRunStaminaUse : definition.PassiveRunStaminaUse).Value - 1f;
            effect.m_jumpStaminaUseModifier = (doubled ? definition.DoubledJumpStaminaUse : definition.PassiveJumpStaminaUse).Value - 1f;
            effect.m_attackStaminaUseModifier = (doubled ? definition.DoubledAttackStaminaUse : definition.PassiveAttackStaminaUse).Value - 1f;
            effect.m_blockStaminaUseModifier = (doubled ? definition.DoubledBlockStaminaUse : definition.PassiveBlockStaminaUse).Value - 1f;
            effect.m_dodgeStaminaUseModifier = (doubled ? definition.DoubledDodgeStaminaUse : definition.PassiveDodgeStaminaUse).Value - 1f;
            effect.m_swimStaminaUseModifier = (doubled ? definition.DoubledSwimStaminaUse : definition.PassiveSwimStaminaUse).Value - 1f;
            effect.m_homeItemStaminaUseModifier = (doubled ? definition.DoubledHomeItemStaminaUse : definition.PassiveHomeItemStaminaUse).Value - 1f;
            effect.m_sneakStaminaUseModifier = (doubled ? definition.DoubledSneakStaminaUse : definition.PassiveSneakStaminaUse).Value - 1f;
            effect.m_damageModifier = 1f + (doubled ? definition.DoubledDamageModifier : definition.PassiveDamageModifier).Value;
            effect.m_modifyAttackSkill = Skills.SkillType.All;

            // A new list each time: the clone in SEMan shares the template's list otherwise.
            HitData.DamageModifier resistance = Parse((doubled ? definition.DoubledResistance : definition.PassiveResistance).Value, HitData.DamageModifier.Normal);
            effect.m_mods = new List<HitData.DamageModPair>();
            // Normal leaves the list empty; any other modifier is applied equally to Blunt, Slash
            // and Pierce.
            if (resistance != HitData.DamageModifier.Normal)
            {
                foreach (HitData.DamageType type in new[] { HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce })
                {
                    effect.m_mods.Add(new HitData.DamageModPair { m_type = type, m_modifier = resistance });
                }
            }

            // Each skill text goes through Parse, so a name that is not a SkillType gives None.
            effect.m_skillLevel = Parse(definition.GetSkillName(1, doubled), Skills.SkillType.None);
            effect.m_skillLevelModifier = definition.GetSkillBonus(1, doubled);
            effect.m_skillLevel2 = Parse(definition.GetSkillName(2, doubled), Skills.SkillType.None);
            effect.m_skillLevelModifier2 = definition.GetSkillBonus(2, doubled);
            effect.m_raiseSkill = Parse(definition.GetRaiseSkillName(doubled), Skills.SkillType.None);
            effect.m_raiseSkillModifier = definition.GetRaiseSkillBonus(doubled) - 1f;

            // A new struct on each call holds the five per-type values from config, written
            // unchanged.
            HitData.DamageTypes damage = new HitData.DamageTypes();
            damage.m_blunt = definition.GetDamage("Blunt", doubled);
            damage.m_slash = definition.GetDamage("Slash", doubled);
            damage.m_pierce = definition.GetDamage("Pierce", doubled);
            damage.m_chop = definition.GetDamage("Chop", doubled);
            damage.m_pickaxe = definition.GetDamage("Pickaxe", doubled);
            effect.m_percentigeDamageModifiers = damage;
        }

        /// <summary>A text that names no value of the enum gives the fallback.</summary>
        private static T Parse<T>(string text, T fallback) where T : struct
        {
            T value;
            // Matching ignores case; IsDefined then rejects text that TryParse accepts but that
            // names no member, such as "999", so that text also gives the fallback.
            return Enum.TryParse(text, true, out value) && Enum.IsDefined(typeof(T), value) ? value : fallback;
        }
    }
}
