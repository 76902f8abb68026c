/*
 * Hooks three game code paths with Harmony: the per-frame player update drives
 * TrinketEffectManager.Tick, the equipment status-effect update is followed by
 * RefreshAfterEquipmentStatusEffects, and save-related methods on Player and ZNet are wrapped by
 * BeforePlayerSave and AfterPlayerSave. Targets are resolved by name at runtime, preferring Player
 * and falling back to Character, and each Prepare lets Harmony skip a class whose target is
 * absent. Postfixes filter to Player because a target found on Character also runs for other
 * characters.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace TrinketModifiers
{
    [HarmonyPatch]
    internal static class PlayerUpdatePatch
    {
        /// <summary>
        /// Yields null when neither type has an Update method, which Prepare turns into a skipped
        /// patch instead of a patching error.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Player), "Update")
                ?? AccessTools.Method(typeof(Character), "Update");
        }

        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        [HarmonyPostfix]
        private static void Postfix(object __instance)
        {
            if (__instance is Player player)
            {
                TrinketEffectManager.Tick(player);
            }
        }
    }

    [HarmonyPatch]
    internal static class EquipmentStatusEffectsPatch
    {
        /// <summary>
        /// Uses the same Player-then-Character resolution as the update patch, so the manager
        /// refresh runs after the game's own equipment status-effect update has finished.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(
                    typeof(Player),
                    "UpdateEquipmentStatusEffects")
                ?? AccessTools.Method(
                    typeof(Character),
                    "UpdateEquipmentStatusEffects");
        }

        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        [HarmonyPostfix]
        private static void Postfix(object __instance)
        {
            if (__instance is Player player)
            {
                TrinketEffectManager.RefreshAfterEquipmentStatusEffects(player);
            }
        }
    }
    [HarmonyPatch]
    internal static class PlayerSaveDataPatch
    {
        private static readonly BindingFlags AnyInstance =
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic;

        private static readonly BindingFlags AnyStatic =
            BindingFlags.Static |
            BindingFlags.Public |
            BindingFlags.NonPublic;

        internal static bool IsAvailable => HasTargetMethods();

        /// <summary>
        /// Yields every Player instance method whose name passes IsPlayerSaveMethod, then every
        /// ZNet instance method named Save. This includes all overloads, and inherited public or
        /// protected methods too, because DeclaredOnly is not set. The HashSet stops a method
        /// reached twice from being returned, and so patched, twice.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var found = new HashSet<MethodBase>();

            foreach (var method in typeof(Player).GetMethods(AnyInstance))
            {
                if (!IsPlayerSaveMethod(method) || !found.Add(method))
                {
                    continue;
                }

                yield return method;
            }

            foreach (var method in typeof(ZNet).GetMethods(AnyInstance))
            {
                if (!string.Equals(method.Name, "Save", StringComparison.Ordinal) || !found.Add(method))
                {
                    continue;
                }

                yield return method;
            }
        }

        /// <summary>
        /// Stops at the first yielded method, so it only checks that at least one target exists;
        /// IsAvailable repeats this reflection scan on every read.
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

        private static bool IsPlayerSaveMethod(MethodInfo method)
        {
            return string.Equals(method.Name, "GetSaveData", StringComparison.Ordinal) ||
                string.Equals(method.Name, "SavePlayerData", StringComparison.Ordinal) ||
                string.Equals(method.Name, "SerializePlayerData", StringComparison.Ordinal) ||
                string.Equals(method.Name, "Save", StringComparison.Ordinal);
        }

        /// <summary>
        /// Uses a Player instance directly. For ZNet.Save it looks up the local player through the
        /// static m_localPlayer field, then a static localPlayer property. Returns null when none
        /// of these gives a Player, and the hooks below then do nothing.
        /// </summary>
        private static Player GetCurrentPlayer(object instance)
        {
            if (instance is Player player)
            {
                return player;
            }

            var localPlayerField = typeof(Player).GetField(
                "m_localPlayer",
                AnyStatic);

            if (localPlayerField?.GetValue(null) is Player fieldPlayer)
            {
                return fieldPlayer;
            }

            var localPlayerProperty = typeof(Player).GetProperty(
                "localPlayer",
                AnyStatic);

            return localPlayerProperty?.GetValue(null, null) as Player;
        }

        [HarmonyPrefix]
        private static void Prefix(object __instance)
        {
            var player = GetCurrentPlayer(__instance);

            if (player != null)
            {
                TrinketEffectManager.BeforePlayerSave(player);
            }
        }

        /// <summary>
        /// On normal completion Harmony runs both this postfix and the finalizer, so
        /// AfterPlayerSave is reached twice per successful save; when the save throws, only the
        /// finalizer reaches it.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(object __instance)
        {
            var player = GetCurrentPlayer(__instance);

            if (player != null)
            {
                TrinketEffectManager.AfterPlayerSave(player);
            }
        }

        /// <summary>
        /// Returning the captured exception lets it propagate, so a failing save still fails after
        /// AfterPlayerSave runs; a null exception means the save completed.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception Finalizer(object __instance, Exception __exception)
        {
            var player = GetCurrentPlayer(__instance);

            if (player != null)
            {
                TrinketEffectManager.AfterPlayerSave(player);
            }

            return __exception;
        }
    }
}
