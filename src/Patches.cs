/*
 * Harmony patches that pin every shield generator's radius to Net.Effective(), which is the
 * server's config on a synced client and the local config otherwise. StartPrefix sets the min and
 * max radius before Start runs. UpdateShieldPostfix sets them again, along with the private
 * m_radiusTarget, after each update. EffectAwakePostfix widens the dome effect's draw distance.
 * Each patch returns without changes when the effective config is disabled or the radius is zero
 * or below.
 */
using System.Reflection;
using HarmonyLib;

namespace ShieldBubble
{
    [HarmonyPatch]
    internal static class Patches
    {
        private static bool s_warned;
        /// <summary>
        /// Looked up once, when the type is initialised; it stays null if ShieldGenerator has no
        /// such field, and UpdateShieldPostfix checks for that.
        /// </summary>
        private static readonly FieldInfo s_radiusTargetField =
            AccessTools.Field(typeof(ShieldGenerator), "m_radiusTarget");

        private static void WarnRadiusFieldMissing()
        {
            if (s_warned) return;
            // The flag is set before logging, so the warning appears once per session however
            // often UpdateShield runs.
            s_warned = true;
            Plugin.Warn("[ShieldBubble] ShieldGenerator.m_radiusTarget field not found; UpdateShield postfix is inactive (API change?)");
        }

        // Apply the effective radius when a shield generator starts.
        [HarmonyPatch(typeof(ShieldGenerator), "Start")]
        [HarmonyPrefix]
        private static void StartPrefix(ShieldGenerator __instance)
        {
            var (radius, enabled) = Net.Effective();
            if (!enabled) return;
            if (radius <= 0f) return;
            // Mod server — Net.Effective() ensures clients match modded server settings
            __instance.m_minShieldRadius = radius;
            __instance.m_maxShieldRadius = radius;
            __instance.m_startStopSpeed = 5f;
        }

        // Keep the shield radius and its private target pinned to the effective radius after each update.
        [HarmonyPatch(typeof(ShieldGenerator), "UpdateShield")]
        [HarmonyPostfix]
        private static void UpdateShieldPostfix(ShieldGenerator __instance, ZNetView ___m_nview, float ___m_lastFuel)
        {
            var (radius, enabled) = Net.Effective();
            if (!enabled) return;
            if (radius <= 0f) return;
            if (___m_nview == null || !___m_nview.IsValid()) return;
            // Generators whose last recorded fuel is zero or below are not pinned.
            if (___m_lastFuel <= 0f) return;

            // Mod server — Net.Effective() ensures clients match modded server settings
            if (s_radiusTargetField == null)
            {
                WarnRadiusFieldMissing();
                return;
            }
            // Comparing first means a field is written only when its value differs from the
            // target.
            if (__instance.m_minShieldRadius != radius)
                __instance.m_minShieldRadius = radius;
            if (__instance.m_maxShieldRadius != radius)
                __instance.m_maxShieldRadius = radius;
            // Setting the private target by reflection as well stops the game's own update from
            // moving the radius toward a different target.
            s_radiusTargetField.SetValue(__instance, radius);
        }

        // Fix for mesh culling at large radii.
        [HarmonyPatch(typeof(ShieldDomeImageEffect), "Awake")]
        [HarmonyPostfix]
        private static void EffectAwakePostfix(ShieldDomeImageEffect __instance)
        {
            var (radius, enabled) = Net.Effective();
            if (!enabled) return;
            if (radius <= 0f) return;
            const float CullingFix = 50f;
            // For example, a radius of 100 gives 150, which is applied only if the current draw
            // distance is below 150; the distance is never lowered.
            float needed = radius + CullingFix;
            if (needed > __instance.m_drawDistance)
                __instance.m_drawDistance = needed;
        }
    }
}
