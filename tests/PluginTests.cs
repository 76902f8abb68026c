/*
 * Xunit tests that load the plug-in once through a shared fixture, then drive a fresh Player stub
 * by equipping trinkets, adding adrenaline and calling its private Update through reflection after
 * moving Time.time forward. The assertions read the single SE_Stats effect on the player, the text
 * of the config file, save output and tooltips. State shared across tests includes the fixture's
 * config, the static registry definitions, Player.m_localPlayer and Plugin.DoublingOnAdrenaline.
 * Tests that switch doubling off rely on the constructor to turn it back on, and the one test that
 * edits definition values restores them in a finally block.
 */
using BepInEx;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace TrinketModifiers.Tests
{
    /// <summary>Loads the plug-in once, as the example host does, over a config file that sets one value.</summary>
    public sealed class PluginFixture
    {
        public PluginFixture()
        {
            // A GUID in "N" format makes a new folder for each run, so the tests never read a
            // config file from an earlier run; the path is set before the plug-in is created
            // below, and the file test shows the plug-in writes its config there.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "TrinketModifiersTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Paths.ConfigPath);
            ConfigFile = Path.Combine(Paths.ConfigPath, "TrinketModifiers.cfg");
            // Only one value is seeded; the first test asserts that the file then holds all 15
            // trinket sections plus General, and still carries this 33.
            File.WriteAllText(ConfigFile, "[Iron Brooch]\nPassive.Armor = 33\n");
            Localization.instance = new Localization();
            // Gives the "$test_description" token set by Trinket a known text, so the tooltip
            // tests can tell whether the description was replaced.
            Localization.instance.AddWord("test_description", "Original text.");
            // Needed before the plug-in loads, because the save test calls ZNet.instance.Save.
            ZNet.instance = new GameObject("ZNet").AddComponent<ZNet>();
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        public string ConfigFile { get; }
    }

    public class PluginTests : IClassFixture<PluginFixture>
    {
        /// <summary>
        /// Update is private, so it is found by reflection once and invoked from Frame.
        /// </summary>
        private static readonly MethodInfo UpdateMethod = typeof(Player).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);
        private readonly PluginFixture fixture;
        /// <summary>
        /// xunit builds a new test class instance for each test, so each test gets a new Player
        /// with an empty SEMan.
        /// </summary>
        private readonly Player player = new GameObject("Player").AddComponent<Player>();

        public PluginTests(PluginFixture fixture)
        {
            this.fixture = fixture;
            Player.m_localPlayer = player;
            // Reset for every test, because two tests switch doubling off and never switch it
            // back.
            Plugin.DoublingOnAdrenaline.Value = true;
        }

        /// <summary>
        /// With m_maxAdrenaline at 10, a single AddAdrenaline(10f) fills the bar (10 &gt;= 10), and
        /// the full-adrenaline effect is named after the prefab so its hash differs from trinket to
        /// trinket.
        /// </summary>
        private static ItemDrop.ItemData Trinket(string prefab, string name = "$item_test")
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData { m_dropPrefab = new GameObject(prefab) };
            item.m_shared.m_name = name;
            item.m_shared.m_description = "$test_description";
            item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Trinket;
            item.m_shared.m_maxAdrenaline = 10f;
            item.m_shared.m_fullAdrenalineSE = ScriptableObject.CreateInstance<StatusEffect>();
            item.m_shared.m_fullAdrenalineSE.name = "SE_Full_" + prefab;
            return item;
        }

        /// <summary>
        /// Time moves first so that Update sees the new clock; the default step is 0.1 seconds.
        /// </summary>
        private void Frame(float seconds = 0.1f)
        {
            Time.time += seconds;
            UpdateMethod.Invoke(player, null);
        }

        private SE_Stats Effect()
        {
            // SingleOrDefault throws if two SE_Stats are active, so each call also checks that at
            // most one trinket effect exists.
            return player.GetSEMan().GetStatusEffects().OfType<SE_Stats>().SingleOrDefault();
        }

        [Fact]
        public void Config_FileHoldsEveryTrinketAndTheEditedValueReachesTheEffect()
        {
            string text = File.ReadAllText(fixture.ConfigFile);
            Assert.Equal(15, TrinketConfigRegistry.All.Count);
            Assert.All(TrinketConfigRegistry.All, definition => Assert.Contains("[" + definition.DisplayName + "]\n", text));
            Assert.Contains("[General]\n\n## Use the Doubled values for Duration seconds after the adrenaline bar fills.\nDoublingOnAdrenaline = True\n", text);
            Assert.Contains("Doubled.Duration = 50", text);

            // 33 is the value seeded in the fixture's file, not a default, so the check proves the
            // edited file reaches the effect.
            player.EquipItem(Trinket("TrinketIronHealth"));
            Frame();
            Assert.Equal(33f, Effect().m_addArmor);
        }

        [Fact]
        public void PassiveEffects_FollowTheConfigAndTheEquippedTrinket()
        {
            player.EquipItem(Trinket("TrinketIronHealth"));
            ItemDrop.ItemData wolfSight = Trinket("TrinketSilverDamage");
            // EquipItem unequips the Iron Brooch first, so Effect() finds only Wolf Sight's stats.
            player.EquipItem(wolfSight);
            SE_Stats effect = Effect();
            Assert.Equal("Wolf Sight", effect.m_name);
            Assert.Equal(Skills.SkillType.Bows, effect.m_skillLevel);
            Assert.Equal(20f, effect.m_skillLevelModifier);
            Assert.Equal(Skills.SkillType.Sneak, effect.m_skillLevel2);
            Assert.Equal(0.15f, effect.m_percentigeDamageModifiers.m_pierce);
            Assert.Empty(effect.m_mods);

            TrinketDefinition definition = TrinketConfigRegistry.FindByPrefab("TrinketSilverDamage");
            // The definitions are shared by all tests, so these values go back to their defaults
            // in finally; the Frame shows the edits take hold on the next Update without
            // re-equipping.
            definition.PassiveRunStaminaUse.Value = 0.5f;
            definition.PassiveMaxCarryWeight.Value = 50f;
            try
            {
                Frame();
                Assert.Equal(-0.5f, Effect().m_runStaminaDrainModifier);
                Assert.Equal(50f, Effect().m_addMaxCarryWeight);
            }
            finally
            {
                definition.PassiveRunStaminaUse.Value = 1f;
                definition.PassiveMaxCarryWeight.Value = 0f;
            }

            player.UnequipItem(wolfSight);
            Assert.Null(Effect());
            // The item has the Trinket type and gets equipped, but no status effect of any kind is
            // added for it.
            player.EquipItem(Trinket("NotATrinket", "Rusty Nail"));
            Frame();
            Assert.Empty(player.GetSEMan().GetStatusEffects());
        }

        [Fact]
        public void Doubling_LastsForTheDurationAfterTheBarFillsAndOnlyWhileEnabled()
        {
            ItemDrop.ItemData crystalHeart = Trinket("TrinketSilverResist");
            int fullAdrenaline = crystalHeart.m_shared.m_fullAdrenalineSE.NameHash();
            player.EquipItem(crystalHeart);
            Assert.All(Effect().m_mods, pair => Assert.Equal(HitData.DamageModifier.SlightlyResistant, pair.m_modifier));

            // Fills the bar exactly; with doubling on, the game's full-adrenaline effect is then
            // absent and the three modifiers rise from SlightlyResistant to Resistant.
            player.AddAdrenaline(10f);
            Frame();
            Assert.False(player.GetSEMan().HaveStatusEffect(fullAdrenaline));
            Assert.Equal(new[] { HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce }, Effect().m_mods.Select(pair => pair.m_type));
            Assert.All(Effect().m_mods, pair => Assert.Equal(HitData.DamageModifier.Resistant, pair.m_modifier));

            // A 51-second step takes the clock past the doubling window, and the modifiers fall
            // back to SlightlyResistant.
            Frame(51f);
            Assert.All(Effect().m_mods, pair => Assert.Equal(HitData.DamageModifier.SlightlyResistant, pair.m_modifier));

            // With doubling off, filling the bar leaves the game's own full-adrenaline effect in
            // place and the modifiers unchanged.
            Plugin.DoublingOnAdrenaline.Value = false;
            player.AddAdrenaline(10f);
            Frame();
            Assert.True(player.GetSEMan().HaveStatusEffect(fullAdrenaline));
            Assert.All(Effect().m_mods, pair => Assert.Equal(HitData.DamageModifier.SlightlyResistant, pair.m_modifier));
        }

        [Fact]
        public void Saves_WriteNoTrinketEffectAndPutItBackEvenWhenTheSaveThrows()
        {
            player.EquipItem(Trinket("TrinketIronHealth"));
            ZPackage package = new ZPackage();
            // The saved text must not name the plug-in's effect, yet the effect is still active
            // after saving, both for Player.Save and for ZNet.Save.
            player.Save(package);
            Assert.DoesNotContain("SE_TrinketModifiers", package.ReadString());
            Assert.NotNull(Effect());

            ZNet.instance.Save(false);
            Assert.DoesNotContain("SE_TrinketModifiers", ZNet.instance.m_savedPackage.ReadString());
            Assert.NotNull(Effect());

            // A null package makes the stub's Save throw, and the effect must be active again
            // afterwards.
            Assert.Throws<NullReferenceException>(() => player.Save(null));
            Assert.NotNull(Effect());
        }

        [Fact]
        public void Tooltip_ShowsTheConfiguredEffectsInPlaceOfTheDescription()
        {
            ItemDrop.ItemData ironBrooch = Trinket("TrinketIronHealth");
            string tooltip = ironBrooch.GetTooltip();
            Assert.DoesNotContain("Original text.", tooltip);
            // +33 armor comes from the seeded file; the doubled lines show +20 armor and a
            // 30-second duration.
            Assert.Contains("Configured passive effects:</color>\n+33 armor.", tooltip);
            Assert.Contains("When adrenaline is doubled:</color>\n+20 armor.\nDuration: 30 seconds.", tooltip);

            Plugin.DoublingOnAdrenaline.Value = false;
            Assert.DoesNotContain("When adrenaline is doubled", ironBrooch.GetTooltip());
            // An item with no matching definition keeps its localized description.
            Assert.Equal("Original text.", Trinket("NotATrinket", "Rusty Nail").GetTooltip());
        }

        [Fact]
        public void Lookup_MatchesPrefabAliasAndDecoratedDisplayName()
        {
            // Lookups match a prefab name in any letter case, an item name token, and a display
            // name with a " (Clone)" suffix; a name that matches none of these gives null.
            Assert.Equal("Iron Brooch", TrinketConfigRegistry.FindByPrefab("trinketironhealth").DisplayName);
            Assert.Equal("Witch Crown", TrinketConfigRegistry.FindByPrefab("Unknown", "$item_witchcrown").DisplayName);
            Assert.Equal("Iron Brooch", TrinketConfigRegistry.FindByPrefab("Iron Brooch (Clone)").DisplayName);
            Assert.Null(TrinketConfigRegistry.FindByPrefab("Unknown", "Nothing either"));
        }
    }
}
