/*
 * Plug-in entry point: Awake keeps the logger, binds the doubling switch, has the registry bind
 * each trinket's settings, then applies the Harmony patches of this assembly and logs a warning
 * when the save or tooltip patch reports it is unavailable.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Reflection;

namespace TrinketModifiers
{
    [BepInPlugin(PluginGuid, "Trinket Modifiers", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal const string PluginGuid = "TrinketModifiers";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> DoublingOnAdrenaline;

        private void Awake()
        {
            Log = Logger;
            // Apply reads this every frame; false keeps every trinket on its Passive values
            // whatever its Duration.
            DoublingOnAdrenaline = Config.Bind("General", "DoublingOnAdrenaline", true,
                "Use the Doubled values for Duration seconds after the adrenaline bar fills.");
            TrinketConfigRegistry.Initialize(Config);
            new Harmony(PluginGuid).PatchAll(Assembly.GetExecutingAssembly());

            if (!PlayerSaveDataPatch.IsAvailable)
            {
                Log.LogWarning("No save method found; trinket effects may be written into saves.");
            }

            if (!TrinketTooltipPatch.IsAvailable)
            {
                Log.LogWarning("No ItemData.GetTooltip found; tooltips show the game's text.");
            }
        }
    }
}
