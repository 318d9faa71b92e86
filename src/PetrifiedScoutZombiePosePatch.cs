/*
 * Takes over the statue spawn RPC when the dead character is a mushroom zombie. The prefix finds
 * the victim by Photon view ID, copies its eye textures and body part poses onto the statue, and
 * skips the original method. For any other victim, or a null statue, the original runs.
 */
using System;
using BepInEx;
using Photon.Pun;
using HarmonyLib;
using Peak;
using UnityEngine;

namespace ZombieDagger.Version114;

[HarmonyPatch(typeof(PetrifiedScout), "RPC_SpawnPetrifiedScout")]
public static class PetrifiedScoutZombiePosePatch
{
    /// <summary>
    /// Copies the main texture of each eye renderer from the victim's customization onto the
    /// statue's, pairing the renderers by index. Errors are logged and not thrown, so the prefix
    /// keeps going.
    /// </summary>
    private static void CopyZombieEyesToStatue(Character sourceCharacter, PetrifiedScout statue)
    {
        if (sourceCharacter == null || statue == null) return;
        try
        {
            var sourceRefs = sourceCharacter.refs.customization.refs;
            if (sourceRefs == null || sourceRefs.EyeRenderers == null) return;
            var targets = statue.GetComponentsInChildren<CustomizationRefs>(true);
            if (targets == null || targets.Length == 0) { Debug.LogWarning("[ZombieDaggerMod] No statue eye renderers found."); return; }
            int copied = 0;
            foreach (var target in targets)
            {
                if (target == null || target.EyeRenderers == null) continue;
                // Only indices present on both sides are paired. For example, two source eyes and
                // three target eyes copy indices 0 and 1.
                int count = Math.Min(sourceRefs.EyeRenderers.Length, target.EyeRenderers.Length);
                for (int i = 0; i < count; i++)
                {
                    var sourceEye = sourceRefs.EyeRenderers[i];
                    var targetEye = target.EyeRenderers[i];
                    if (sourceEye == null || targetEye == null) continue;
                    var tex = sourceEye.material.GetTexture("_MainTex");
                    if (tex == null) continue;
                    targetEye.material.SetTexture("_MainTex", tex);
                    copied++;
                }
            }
            Debug.Log("[ZombieDaggerMod] Zombie eye textures copied: " + copied);
        }
        catch (Exception ex) { Debug.LogWarning("[ZombieDaggerMod] Could not copy zombie eyes to statue: " + ex); }
    }
    /// <summary>
    /// Returning false makes Harmony skip the original spawn, and returning true lets it run.
    /// </summary>
    [HarmonyPrefix]
    public static bool Prefix(PetrifiedScout __instance, int characterID, bool killedByDagger)
    {
        if (__instance == null) return true;
        // The suppressor is added before the victim check, so every statue gets one, zombie or
        // not, and never a second.
        if (__instance.GetComponent<ZombieStatueThirdEyeSuppressor>() == null) __instance.gameObject.AddComponent<ZombieStatueThirdEyeSuppressor>();
        Character victim = null;
        // If the player lookup fails, bots are searched by view ID instead.
        if (!Character.GetCharacterWithPhotonID(characterID, out victim))
        {
            foreach (var c in Character.AllBotCharacters)
            {
                if (c == null || c.photonView == null) continue;
                if (c.photonView.ViewID == characterID) { victim = c; break; }
            }
        }
        if (victim == null || victim.GetComponent<MushroomZombie>() == null) return true;
        try
        {
            // Sets the private field by reflection so the statue records the zombie as its source.
            // This is skipped if the field isn't found.
            var scoutVictimField = AccessTools.Field(typeof(PetrifiedScout), "spawnedFromCharacter");
            if (scoutVictimField != null) scoutVictimField.SetValue(__instance, victim);
            CopyZombieEyesToStatue(victim, __instance);
            var getBodypart = AccessTools.Method(typeof(Character), "GetBodypart");
            if (getBodypart == null) return false;
            // Inactive parts are included. Each part takes the world position and rotation of the
            // victim's part of the same type, and parts the victim lacks are left as they are.
            foreach (var targetPart in __instance.GetComponentsInChildren<Bodypart>(true))
            {
                if (targetPart == null) continue;
                var sourcePart = getBodypart.Invoke(victim, new object[] { targetPart.partType }) as Bodypart;
                if (sourcePart == null) continue;
                targetPart.transform.SetPositionAndRotation(sourcePart.transform.position, sourcePart.transform.rotation);
            }
            if (__instance.daggerTransform != null) __instance.daggerTransform.gameObject.SetActive(killedByDagger);
            return false;
        }
        catch (Exception ex) { Debug.LogError("[ZombieDaggerMod] NPC statue setup failed: " + ex); return false; }
    }
}
