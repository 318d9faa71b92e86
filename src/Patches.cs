/*
 * Hooks the game's statue-spawn RPC so that a statue made from a mushroom zombie takes on that
 * zombie's cosmetics and pose. Postfix resolves the killed character from its Photon view ID. It
 * then runs the mouth, accessory, hat and eye copy helpers over every CustomizationRefs under the
 * statue, and moves each statue Bodypart onto the matching zombie bodypart. A second patch turns a
 * null result from another add-on's Sleeper lookup into one persistent placeholder GameObject. A
 * nested helper keeps retrying, every two real-time seconds, to patch a third add-on's
 * IsCrisisZombie so that zombies recorded as dagger kills answer false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Runs after every call of the statue RPC, but Postfix returns early unless the killed character
/// carries a MushroomZombie component, so ordinary statues stay as the game built them.
/// </summary>
[HarmonyPatch(typeof(PetrifiedScout), "RPC_SpawnPetrifiedScout")]
public static class PetrifiedScoutZombiePosePatch
{
    /// <summary>
    /// Returns null when any link from character to customization refs is missing, so one null
    /// check in each caller covers the whole chain.
    /// </summary>
    private static CustomizationRefs GetZombieRefs(Character character)
    {
        if (character == null || character.refs == null || character.refs.customization == null) return null;
        return character.refs.customization.refs;
    }

    /// <summary>
    /// Reading the .material accessor gives each renderer its own material instance, so the copied
    /// properties land on the statue alone and not on objects sharing the original material. Errors
    /// are logged and swallowed so one bad renderer does not stop the other copies.
    /// </summary>
    private static void CopyRendererMaterial(Renderer source, Renderer destination)
    {
        if (source == null || destination == null) return;
        try
        {
            Material sourceMaterial = source.material;
            Material destinationMaterial = destination.material;
            if (sourceMaterial == null || destinationMaterial == null) return;
            destinationMaterial.CopyPropertiesFromMaterial(sourceMaterial);
            destinationMaterial.renderQueue = sourceMaterial.renderQueue;
        }
        catch (Exception ex) { Debug.LogWarning("[ZombieDaggerMod] Renderer material copy failed: " + ex); }
    }

    private static void CopyMeshObject(GameObject source, GameObject destination)
    {
        if (source == null || destination == null) return;
        destination.SetActive(source.activeSelf);
        destination.transform.localPosition = source.transform.localPosition;
        destination.transform.localRotation = source.transform.localRotation;
        destination.transform.localScale = source.transform.localScale;

        MeshFilter[] sourceFilters = source.GetComponentsInChildren<MeshFilter>(true);
        MeshFilter[] destinationFilters = destination.GetComponentsInChildren<MeshFilter>(true);
        int filterCount = Math.Min(sourceFilters.Length, destinationFilters.Length);
        for (int i = 0; i < filterCount; i++)
        {
            if (sourceFilters[i] == null || destinationFilters[i] == null) continue;
            destinationFilters[i].sharedMesh = sourceFilters[i].sharedMesh;
        }

        Renderer[] sourceRenderers = source.GetComponentsInChildren<Renderer>(true);
        Renderer[] destinationRenderers = destination.GetComponentsInChildren<Renderer>(true);
        int rendererCount = Math.Min(sourceRenderers.Length, destinationRenderers.Length);
        for (int i = 0; i < rendererCount; i++)
        {
            if (sourceRenderers[i] == null || destinationRenderers[i] == null) continue;
            destinationRenderers[i].sharedMaterials = sourceRenderers[i].sharedMaterials;
            destinationRenderers[i].enabled = sourceRenderers[i].enabled;
        }
    }

    private static GameObject GetGameObject(object value)
    {
        GameObject gameObject = value as GameObject;
        if (gameObject != null) return gameObject;
        Component component = value as Component;
        return component != null ? component.gameObject : null;
    }

    /// <summary>
    /// Finds the first source hat whose object is active in the hierarchy and shows only the
    /// destination hat at that same index. With no active source hat the index stays -1 and every
    /// destination hat is hidden; matching is purely by position in the two arrays.
    /// </summary>
    private static void CopyHats(CustomizationRefs source, CustomizationRefs destination)
    {
        if (source == null || destination == null) return;
        if (source.playerHats == null || destination.playerHats == null) return;
        int activeHatIndex = -1;
        for (int i = 0; i < source.playerHats.Length; i++)
        {
            Renderer hat = source.playerHats[i];
            if (hat != null && hat.gameObject.activeInHierarchy) { activeHatIndex = i; break; }
        }
        for (int i = 0; i < destination.playerHats.Length; i++)
        {
            Renderer hat = destination.playerHats[i];
            if (hat != null) hat.gameObject.SetActive(i == activeHatIndex);
        }
        // The bounds check covers a destination with fewer hats than the source, for example
        // source index 5 against four destination hats, which skips the shadow step. Otherwise the
        // shadow mesh takes the shown hat's mesh, world position, rotation and local scale.
        if (activeHatIndex >= 0 && activeHatIndex < destination.playerHats.Length && destination.hatShadowMeshFilter != null)
        {
            Renderer hat = destination.playerHats[activeHatIndex];
            if (hat != null)
            {
                MeshFilter filter = hat.GetComponent<MeshFilter>();
                if (filter != null)
                {
                    destination.hatShadowMeshFilter.sharedMesh = filter.sharedMesh;
                    destination.hatShadowMeshFilter.transform.SetPositionAndRotation(filter.transform.position, filter.transform.rotation);
                    destination.hatShadowMeshFilter.transform.localScale = filter.transform.localScale;
                }
            }
        }
        // The hat anchor is switched on in every case, even when no hat ends up shown.
        if (destination.hatTransform != null) destination.hatTransform.gameObject.SetActive(true);
    }

    /// <summary>
    /// Applies the copy to every CustomizationRefs under the statue, inactive ones included,
    /// because the statue may hold more than one.
    /// </summary>
    private static void CopyZombieCosmetics(Character sourceCharacter, PetrifiedScout statue)
    {
        CustomizationRefs source = GetZombieRefs(sourceCharacter);
        if (source == null || statue == null) return;
        CustomizationRefs[] statueRefs = statue.GetComponentsInChildren<CustomizationRefs>(true);
        foreach (CustomizationRefs destination in statueRefs)
        {
            if (destination == null) continue;
            CopyRendererMaterial(source.mouthRenderer, destination.mouthRenderer);
            CopyRendererMaterial(source.accessoryRenderer, destination.accessoryRenderer);
            CopyHats(source, destination);
        }
    }

    /// <summary>
    /// Eyes are paired by index up to the shorter array; three source eyes against two statue eyes
    /// copies only indices 0 and 1.
    /// </summary>
    private static void CopyZombieEyesToStatue(Character sourceCharacter, PetrifiedScout statue)
    {
        CustomizationRefs source = GetZombieRefs(sourceCharacter);
        if (source == null || statue == null || source.EyeRenderers == null) return;
        CustomizationRefs[] statueRefs = statue.GetComponentsInChildren<CustomizationRefs>(true);
        foreach (CustomizationRefs destination in statueRefs)
        {
            if (destination == null || destination.EyeRenderers == null) continue;
            int count = Math.Min(source.EyeRenderers.Length, destination.EyeRenderers.Length);
            for (int i = 0; i < count; i++) CopyRendererMaterial(source.EyeRenderers[i], destination.EyeRenderers[i]);
        }
    }

    [HarmonyPostfix]
    public static void Postfix(PetrifiedScout __instance, int characterID, bool killedByDagger)
    {
        if (__instance == null) return;
        Character killedCharacter = null;
        // Players are searched first; if no player has this view ID, bot characters are scanned
        // for it, so a character outside the player lookup can still be matched.
        if (!Character.GetCharacterWithPhotonID(characterID, out killedCharacter))
        {
            foreach (Character botCharacter in Character.AllBotCharacters)
            {
                if (botCharacter == null || botCharacter.photonView == null) continue;
                if (botCharacter.photonView.ViewID == characterID) { killedCharacter = botCharacter; break; }
            }
        }
        if (killedCharacter == null || killedCharacter.GetComponent<MushroomZombie>() == null) return;
        try
        {
            // The suppressor is added at most once, so a repeated RPC on the same statue does not
            // stack components.
            if (__instance.GetComponent<ZombieStatueThirdEyeSuppressor>() == null)
            {
                __instance.gameObject.AddComponent<ZombieStatueThirdEyeSuppressor>();
            }
            // The private spawnedFromCharacter field is set by reflection to the zombie; if the
            // field cannot be found, this step is silently skipped.
            FieldInfo spawnedFrom = AccessTools.Field(typeof(PetrifiedScout), "spawnedFromCharacter");
            if (spawnedFrom != null) spawnedFrom.SetValue(__instance, killedCharacter);
            CopyZombieCosmetics(killedCharacter, __instance);
            CopyZombieEyesToStatue(killedCharacter, __instance);
            // GetBodypart is looked up by reflection and called once per statue part with that
            // part's type. Parts with no match keep their default placement. World position and
            // rotation are copied, so the statue freezes the zombie's pose as it stands when the
            // RPC runs.
            MethodInfo getBodypart = AccessTools.Method(typeof(Character), "GetBodypart");
            if (getBodypart != null)
            {
                Bodypart[] statueBodyparts = __instance.GetComponentsInChildren<Bodypart>(true);
                foreach (Bodypart statueBodypart in statueBodyparts)
                {
                    if (statueBodypart == null) continue;
                    Bodypart originalBodypart = getBodypart.Invoke(killedCharacter, new object[] { statueBodypart.partType }) as Bodypart;
                    if (originalBodypart == null) continue;
                    statueBodypart.transform.SetPositionAndRotation(originalBodypart.transform.position, originalBodypart.transform.rotation);
                }
            }
            // The dagger stays visible only when the RPC reports a dagger kill.
            if (__instance.daggerTransform != null) __instance.daggerTransform.gameObject.SetActive(killedByDagger);
            Debug.Log("[ZombieDaggerMod] Zombie statue initialized with original zombie cosmetics. ViewID=" + characterID);
        }
        catch (Exception ex) { Debug.LogError("[ZombieDaggerMod] NPC statue Postfix failed: " + ex); }
    }
}

/// <summary>
/// No target is named in the attribute; Harmony asks TargetMethod, which resolves the other
/// add-on's spore-cloud type and its Sleeper method by name.
/// </summary>
[HarmonyPatch]
internal static class TfaClassicZombieTemplatePatch
{
    /// <summary>
    /// Created on the first null result and kept across scene loads, so every later null result is
    /// replaced by this same object.
    /// </summary>
    private static GameObject classicSeed;

    private static MethodBase TargetMethod()
    {
        Type sporeType = AccessTools.TypeByName("TrueFinalAscent.FinalAscentSporeCloud");
        return sporeType == null ? null : AccessTools.Method(sporeType, "Sleeper");
    }

    [HarmonyPostfix]
    private static void Postfix(ref GameObject __result)
    {
        // A non-null result from the original method is kept; only null is replaced.
        if (__result != null) return;
        if (classicSeed == null)
        {
            // The object has no components; its name is what the warning reports as the network
            // prefab name.
            classicSeed = new GameObject("MushroomZombie");
            UnityEngine.Object.DontDestroyOnLoad(classicSeed);
            Debug.LogWarning("[ZombieDaggerMod] Using fallback network prefab name: " + classicSeed.name);
        }
        __result = classicSeed;
    }

    internal static class ZombieCrisisCompatibility
    {
        /// <summary>
        /// Becomes true only after a successful patch; it ends the retry loop and makes Install
        /// return at once.
        /// </summary>
        private static bool installed;
        /// <summary>
        /// A separate Harmony instance, so this patch is applied under its own ID rather than
        /// through attribute scanning.
        /// </summary>
        private static readonly Harmony HarmonyInstance = new Harmony("com.mivaro.peak.zombiedagger.zombiecrisis");

        /// <summary>
        /// Written as an iterator for a Unity coroutine. It tries Install at once and then every
        /// two real-time seconds, unaffected by time scale, until it succeeds, so the other add-on
        /// may load later.
        /// </summary>
        public static IEnumerator RetryInstall()
        {
            while (!installed)
            {
                if (Install()) yield break;
                yield return new WaitForSecondsRealtime(2f);
            }
        }

        private static bool Install()
        {
            if (installed) return true;
            try
            {
                Type pluginType = AccessTools.TypeByName("ZombieCrisis.ZombieCrisisPlugin");
                if (pluginType == null) return false;
                // Matches only the overload taking a single MushroomZombie parameter.
                MethodInfo isCrisisZombie = AccessTools.Method(pluginType, "IsCrisisZombie", new Type[] { typeof(MushroomZombie) });
                if (isCrisisZombie == null)
                {
                    Debug.LogWarning("[ZombieDaggerMod] Zombie Crisis found, but IsCrisisZombie method was not found.");
                    // Returning false keeps the retry going, so this warning repeats every two
                    // seconds for as long as the method stays missing.
                    return false;
                }
                MethodInfo postfix = AccessTools.Method(typeof(ZombieCrisisCompatibility), "IsCrisisZombiePostfix");
                HarmonyInstance.Patch(isCrisisZombie, postfix: new HarmonyMethod(postfix));
                installed = true;
                Debug.Log("[ZombieDaggerMod] Zombie Crisis compatibility installed.");
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions also return false, so the coroutine keeps retrying after a failed
                // patch.
                Debug.LogError("[ZombieDaggerMod] Zombie Crisis compatibility failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Can only turn the result to false, and only for a zombie whose view ID
        /// ZombieSacrificeNetwork reports as a dagger kill. Every other zombie keeps the original
        /// answer.
        /// </summary>
        private static void IsCrisisZombiePostfix(MushroomZombie zombie, ref bool __result)
        {
            if (zombie == null || zombie.photonView == null) return;
            if (!ZombieSacrificeNetwork.WasKilledByDagger(zombie.photonView.ViewID)) return;
            __result = false;
        }
    }
}
