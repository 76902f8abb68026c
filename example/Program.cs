// Example host: does what BepInEx and the game do, through the stand-ins in stubs/, and prints the
// plug-in's effect after each step.
using BepInEx;
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using TrinketModifiers;
using UnityEngine;

// With no arguments, the prefab is TrinketBronzeStamina and the item name becomes
// $item_trinketbronzestamina; Apply passes both to the registry lookup.
string prefab = args.Length > 0 ? args[0] : "TrinketBronzeStamina";
string itemName = args.Length > 1 ? args[1] : "$item_" + prefab.ToLowerInvariant();

// This must be set before the plug-in is created, because the BaseUnityPlugin constructor builds
// its ConfigFile from this path.
Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
// AddComponent runs Awake, so the config is bound and the Harmony patches are in place before the
// player exists.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Console.WriteLine("Config: " + Path.Combine(Paths.ConfigPath, "TrinketModifiers.cfg"));

Localization.instance = new Localization();
Localization.instance.AddWord("example_trinket_description", "The game's own description.");
ZNet.instance = new GameObject("ZNet").AddComponent<ZNet>();
Player player = new GameObject("Player").AddComponent<Player>();
Player.m_localPlayer = player;
StatusEffect fullAdrenaline = ScriptableObject.CreateInstance<StatusEffect>();
fullAdrenaline.name = "SE_FullAdrenaline";
ItemDrop.ItemData item = new ItemDrop.ItemData { m_dropPrefab = new GameObject(prefab) };
item.m_shared.m_name = itemName;
item.m_shared.m_description = "$example_trinket_description";
item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Trinket;
item.m_shared.m_maxAdrenaline = 100f;
item.m_shared.m_fullAdrenalineSE = fullAdrenaline;
// Update is non-public, so Frame calls it through reflection as the engine's per-frame call.
MethodInfo update = typeof(Player).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);

void Frame(float seconds)
{
    // The clock moves before Update, so Apply compares the new time with the end of the doubling
    // window.
    Time.time += seconds;
    update.Invoke(player, null);
}

void Show(string step)
{
    Console.WriteLine();
    Console.WriteLine(step);
    var effects = player.GetSEMan().GetStatusEffects().Where(effect => effect.name != fullAdrenaline.name).ToList();
    if (effects.Count == 0)
    {
        Console.WriteLine("  no effect of the plug-in");
    }

    // A fresh SE_Stats is the baseline: a field prints only when its described value differs from
    // this one's, and m_name is skipped because the header line shows it.
    SE_Stats neutral = ScriptableObject.CreateInstance<SE_Stats>();
    foreach (StatusEffect effect in effects)
    {
        Console.WriteLine("  " + effect.name + " (" + effect.m_name + ")");
        foreach (FieldInfo field in typeof(SE_Stats).GetFields())
        {
            string value = Describe(field.GetValue(effect));
            if (field.Name != "m_name" && value != Describe(field.GetValue(neutral)))
            {
                Console.WriteLine("    " + field.Name + " = " + value);
            }
        }
    }
}

string Describe(object value)
{
    // A string is enumerable too, so it is excluded to print as text; other lists print element by
    // element in brackets.
    if (value is IEnumerable list && !(value is string))
    {
        return "[" + string.Join(", ", list.Cast<object>().Select(Describe)) + "]";
    }

    // Structs that are neither primitive nor enum are expanded field by field, e.g. the jump
    // modifier as {x 0, y 2, z 0} when Jump is 2.
    if (value != null && value.GetType().IsValueType && !value.GetType().IsPrimitive && !value.GetType().IsEnum)
    {
        return "{" + string.Join(", ", value.GetType().GetFields().Select(f => f.Name + " " + Describe(f.GetValue(value)))) + "}";
    }

    return Convert.ToString(value, CultureInfo.InvariantCulture);
}

player.EquipItem(item);
Frame(1f);
Show("1. After EquipItem:");
if (player.GetSEMan().GetStatusEffects().Count == 0)
{
    Console.WriteLine("  nothing matched " + prefab + " / " + itemName);
}

player.AddAdrenaline(100f);
Frame(1f);
Show("2. After the adrenaline bar fills and a frame:");
Console.WriteLine("  game's full-adrenaline effect still active: " + player.GetSEMan().HaveStatusEffect(fullAdrenaline.NameHash()));

// This frame ends the window opened in step 2 unless Duration is over 3600 seconds, so Passive
// values should show again.
Frame(3600f);
Show("3. An hour later, past the Duration:");

Console.WriteLine();
Console.WriteLine("4. GetTooltip():");
Console.WriteLine(item.GetTooltip());

ZPackage package = new ZPackage();
player.Save(package);
// Show runs straight after each save with no Frame in between, so it lists what the save hooks
// left on the player.
Show("5. Player.Save wrote [" + package.ReadString() + "]; active right after:");
ZNet.instance.Save(false);
Show("   ZNet.Save wrote [" + ZNet.instance.m_savedPackage.ReadString() + "]; active right after:");

// No Frame follows, so any change comes from the unequip call itself.
player.UnequipItem(item);
Show("6. After UnequipItem:");
