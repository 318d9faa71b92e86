/*
 * Harmony patches and a networked component that let the ritual dagger kill a MushroomZombie as a
 * sacrifice. The dagger's loot data is adjusted so it can spawn in the LuggageAncient pool, and
 * zombies are made interactible and given a ZombieSacrificeNetwork component. When the dagger's
 * FeederAction hits a zombie, the master calls ProcessSacrifice directly, while other clients send
 * up to five RPC requests. The master marks the view ID on all clients, then calls Die and
 * DestroyZombie. That shared static ID set makes the DestroyZombie prefix spawn a statue on the
 * master and makes the RPC_SpawnSkelly prefix suppress the skeleton on every client that received
 * the marker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ZombieDagger.Version114;

/// <summary>
/// Runs after every PopulateLootData call, so the edits are reapplied whenever the pools are
/// rebuilt.
/// </summary>
[HarmonyPatch(typeof(LootData), "PopulateLootData")]
public static class RitualDaggerPoolDebugPatch
{
    /// <summary>
    /// The ID is used both for the ItemDatabase lookup and as the pool dictionary key. The weight
    /// is the value written under it.
    /// </summary>
    private const ushort RitualDaggerId = 173;
    private const int RitualDaggerWeight = 15;

    [HarmonyPostfix]
    public static void Postfix()
    {
        try
        {
            Item dagger;

            if (
                !ItemDatabase.TryGetItem(
                    RitualDaggerId,
                    out dagger
                ) ||
                dagger == null
            )
            {
                Debug.LogWarning(
                    "[ZombieDaggerMod] RitualDagger ID 173 not found."
                );

                return;
            }

            LootData data =
                dagger.GetComponent<LootData>();

            if (data == null)
            {
                Debug.LogWarning(
                    "[ZombieDaggerMod] RitualDagger has no LootData."
                );

                return;
            }

            // These two item edits happen before the pool checks, so they persist even if the pool
            // lookup below fails.
            data.banInSolo = false;
            // Bitwise OR adds the pool flag without clearing any spawn locations already set.
            data.spawnLocations |= SpawnPool.LuggageAncient;

            if (LootData.AllSpawnWeightData == null)
            {
                Debug.LogWarning(
                    "[ZombieDaggerMod] Loot pools are not initialized."
                );

                return;
            }

            Dictionary<ushort, int> luggageAncient;

            if (
                !LootData.AllSpawnWeightData.TryGetValue(
                    SpawnPool.LuggageAncient,
                    out luggageAncient
                ) ||
                luggageAncient == null
            )
            {
                Debug.LogWarning(
                    "[ZombieDaggerMod] LuggageAncient pool not found."
                );

                return;
            }

            // The indexer inserts or overwrites, so repeated calls keep a single entry with weight
            // 15 instead of adding duplicates.
            luggageAncient[RitualDaggerId] = RitualDaggerWeight;

            Debug.Log(
                "[ZombieDaggerMod] RitualDagger spawn patched. " +
                $"| ID={RitualDaggerId} " +
                $"| Pool=LuggageAncient " +
                $"| Weight={RitualDaggerWeight} " +
                $"| banInSolo={data.banInSolo} " +
                $"| spawnLocations={data.spawnLocations}"
            );
        }
        catch (Exception ex)
        {
            Debug.LogError(
                $"[ZombieDaggerMod] RitualDagger spawn patch failed: {ex}"
            );
        }
    }
}

/// <summary>
/// On every MushroomZombie Awake, logs diagnostics, clears sacrifice markers left for the same view
/// ID, then attaches the network component.
/// </summary>
[HarmonyPatch(typeof(MushroomZombie), "Awake")]
public static class ZombieNetworkSetupPatch
{
    [HarmonyPostfix]
    public static void Postfix(MushroomZombie __instance)
    {
        ZombieDaggerDiagnostics.LogZombieAwake(__instance);

        if (__instance == null) return;

        // This must run before the markers are read for this zombie. A ViewID still in
        // DaggerSacrificeIds would make ProcessSacrifice return early and block this zombie's
        // skeleton.
        ZombieSacrificeNetwork.ClearStaleStateForNewZombie(__instance);
        ZombieSacrificeNetwork.EnsureInstalled(__instance);
    }
}

/// <summary>
/// After player data changes, re-applies zombie eyes to a zombie found on the same object or on a
/// parent.
/// </summary>
[HarmonyPatch(typeof(CharacterCustomization), "OnPlayerDataChange")]
public static class ZombieEyesSyncPatch
{
    [HarmonyPostfix]
    public static void Postfix(CharacterCustomization __instance)
    {
        if (__instance == null) return;

        MushroomZombie zombie =
            __instance.GetComponent<MushroomZombie>();

        if (zombie == null)
            zombie =
                __instance.GetComponentInParent<MushroomZombie>();

        if (zombie == null) return;

        try
        {
            // Both members are reached through reflection. If either name is missing, the patch
            // silently does nothing.
            FieldInfo eyeTextureField =
                AccessTools.Field(
                    typeof(MushroomZombie),
                    "zombieEyeTexture"
                );

            MethodInfo setEyesMethod =
                AccessTools.Method(
                    typeof(MushroomZombie),
                    "SetZombieEyes"
                );

            if (
                eyeTextureField == null ||
                setEyesMethod == null
            )
                return;

            Texture eyeTexture =
                eyeTextureField.GetValue(zombie) as Texture;

            // SetZombieEyes is skipped until the zombie has an eye texture.
            if (eyeTexture == null)
                return;

            // Reflection wraps exceptions thrown inside SetZombieEyes in a
            // TargetInvocationException, which the catch logs as a warning.
            setEyesMethod.Invoke(zombie, null);
        }
        catch (Exception e)
        {
            Debug.LogWarning(
                "[ZombieDaggerMod] Could not update zombie eyes: " + e
            );
        }
    }
}

/// <summary>
/// Sets IsInteractible to true for any living character that carries MushroomZombie, whatever the
/// original result. It also makes sure the network component exists.
/// </summary>
[HarmonyPatch(typeof(CharacterInteractible), "IsInteractible")]
public static class MushroomZombieInteractionPatch
{
    [HarmonyPostfix]
    public static void Postfix(
        CharacterInteractible __instance,
        Character interactor,
        ref bool __result
    )
    {
        if (__instance == null || interactor == null)
            return;

        Character target =
            __instance.character;

        // A dead target keeps the original result.
        if (
            target == null ||
            target.data.dead
        )
            return;

        MushroomZombie zombie =
            target.GetComponent<MushroomZombie>();

        if (zombie == null) return;

        __result = true;

        ZombieSacrificeNetwork.EnsureInstalled(zombie);
    }
}

/// <summary>
/// Looks for the zombie on the fed character, then its parents, then its children including
/// inactive ones.
/// </summary>
[HarmonyPatch(typeof(Peak.RitualDaggerFeedBehavior), "FeederAction")]
public static class RitualDaggerZombieFeedPatch
{
    [HarmonyPostfix]
    public static void Postfix(Character feeder, Character fedCharacter)
    {
        if (fedCharacter == null)
        {
            Debug.LogWarning("[ZombieDaggerMod] FeederAction: fedCharacter is null.");
            return;
        }

        MushroomZombie zombie = fedCharacter.GetComponent<MushroomZombie>();
        if (zombie == null) zombie = fedCharacter.GetComponentInParent<MushroomZombie>();
        if (zombie == null) zombie = fedCharacter.GetComponentInChildren<MushroomZombie>(true);

        if (zombie == null)
        {
            Debug.Log("[ZombieDaggerMod] FeederAction executed, but MushroomZombie was not found on the target hierarchy. Target=" + fedCharacter.name);
            return;
        }

        if (zombie.photonView == null)
        {
            Debug.LogWarning("[ZombieDaggerMod] MushroomZombie has no PhotonView.");
            return;
        }

        Debug.Log("[ZombieDaggerMod] Ritual Dagger target found. Target=" + zombie.name + ", ViewID=" + zombie.photonView.ViewID + ", IsMasterClient=" + PhotonNetwork.IsMasterClient);

        // The component is ensured again so the GetComponent below finds it even if no Awake
        // postfix added it. AddComponent takes effect immediately.
        ZombieSacrificeNetwork.EnsureInstalled(zombie);
        ZombieSacrificeNetwork network = zombie.GetComponent<ZombieSacrificeNetwork>();

        if (network == null)
        {
            Debug.LogError("[ZombieDaggerMod] ZombieSacrificeNetwork was not installed.");
            return;
        }

        // The master applies the sacrifice itself, while every other client asks the master over
        // RPC.
        if (PhotonNetwork.IsMasterClient) ZombieSacrificeNetwork.ProcessSacrifice(zombie);
        else network.RequestSacrifice();
    }
}

/// <summary>
/// Per-zombie component that carries the sacrifice RPCs, which PUN delivers through the zombie's
/// PhotonView on the same GameObject. The static sets are shared by all zombies and keyed by
/// ViewID.
/// </summary>
public class ZombieSacrificeNetwork : MonoBehaviour
{
    private MushroomZombie zombie;
    /// <summary>
    /// Holds IDs that are partway through ProcessSacrifice on this client, so a call made while Die
    /// or DestroyZombie runs returns early.
    /// </summary>
    private static readonly HashSet<int> Processing = new HashSet<int>();
    /// <summary>
    /// IDs killed by the dagger. The master adds them directly, and every client adds them through
    /// RPC_MarkDaggerSacrifice. An ID is removed when a new living zombie with that ID wakes, or
    /// locally when a sacrifice throws.
    /// </summary>
    private static readonly HashSet<int> DaggerSacrificeIds = new HashSet<int>();
    /// <summary>
    /// Per-component flag that keeps a second retry coroutine from starting while one is running.
    /// </summary>
    private bool requestRunning = false;
    private const int MaxRequestAttempts = 5;
    /// <summary>
    /// With 5 attempts, waits of 0.75 s follow attempts 1 to 4, so the last request goes out about
    /// 3 s after the first.
    /// </summary>
    private const float RetryDelaySeconds = 0.75f;
    private void Awake() { zombie = GetComponent<MushroomZombie>(); }

    public static void EnsureInstalled(MushroomZombie target)
    {
        if (target == null) return;
        if (target.GetComponent<ZombieSacrificeNetwork>() == null) target.gameObject.AddComponent<ZombieSacrificeNetwork>();
    }

    public static void ClearStaleStateForNewZombie(MushroomZombie target)
    {
        if (target == null || target.photonView == null) return;
        // A zombie already in the Dead state keeps its markers.
        if (target._currentState == MushroomZombie.State.Dead) return;

        int id = target.photonView.ViewID;
        bool hadMarker = DaggerSacrificeIds.Remove(id);
        Processing.Remove(id);
        if (hadMarker) Debug.Log("[ZombieDaggerMod] Cleared stale sacrifice state. ID=" + id);
        ZombieDestroyPatch.ClearStatueState(id);
    }

    /// <summary>
    /// Ignored while a request is already running. It also needs a PhotonView and an active room.
    /// </summary>
    public void RequestSacrifice()
    {
        if (requestRunning) return;
        if (zombie == null) zombie = GetComponent<MushroomZombie>();
        if (zombie == null || zombie.photonView == null) { Debug.LogWarning("[ZombieDaggerMod] Cannot request sacrifice: no PhotonView."); return; }
        if (!PhotonNetwork.InRoom) { Debug.LogWarning("[ZombieDaggerMod] Cannot request sacrifice outside a room."); return; }
        StartCoroutine(RetrySacrificeRequest());
    }

    /// <summary>
    /// Each attempt rechecks the zombie and the room, and if this client has become master it
    /// processes locally and stops. Once DestroyZombie removes the zombie, the null check ends the
    /// loop. Requests that arrive after the first one return early in ProcessSacrifice because the
    /// ID is already marked.
    /// </summary>
    private IEnumerator RetrySacrificeRequest()
    {
        requestRunning = true;

        try
        {
            for (int attempt = 1; attempt <= MaxRequestAttempts; attempt++)
            {
                if (zombie == null || zombie.photonView == null) break;
                if (!PhotonNetwork.InRoom) break;

                if (PhotonNetwork.IsMasterClient)
                {
                    ProcessSacrifice(zombie);
                    break;
                }

                int viewId = zombie.photonView.ViewID;
                Debug.Log("[ZombieDaggerMod] Sacrifice request attempt " + attempt + "/" + MaxRequestAttempts + ", ViewID=" + viewId);
                zombie.photonView.RPC("RPC_RequestZombieSacrifice", RpcTarget.MasterClient);

                if (attempt < MaxRequestAttempts) yield return new WaitForSecondsRealtime(RetryDelaySeconds);
            }
        }
        finally
        {
            // Clears the flag whenever the loop ends, including through a break, so a later
            // request can start.
            requestRunning = false;
        }
    }

    /// <summary>
    /// Every receiving client runs this, but only the master acts, and all real checks live in
    /// ProcessSacrifice.
    /// </summary>
    [PunRPC]
    public void RPC_RequestZombieSacrifice()
    {
        if (!PhotonNetwork.IsMasterClient) return;
        if (zombie == null) zombie = GetComponent<MushroomZombie>();
        ProcessSacrifice(zombie);
    }

    public static bool WasKilledByDagger(int viewId)
    {
        return DaggerSacrificeIds.Contains(viewId);
    }

    /// <summary>
    /// Master-only, and the host must own the view. The ID is added to both sets and the marker RPC
    /// is sent before Die and DestroyZombie run, so the DestroyZombie prefix already sees the
    /// marker.
    /// </summary>
    public static void ProcessSacrifice(MushroomZombie target)
    {
        if (!PhotonNetwork.IsMasterClient || target == null || target.photonView == null) return;

        int id = target.photonView.ViewID;
        // Duplicate calls, including retried RPCs for the same zombie, stop here.
        if (Processing.Contains(id) || DaggerSacrificeIds.Contains(id)) return;
        if (!target.photonView.IsMine) { Debug.LogWarning("[ZombieDaggerMod] Host does not own zombie. ID=" + id); return; }
        if (target._currentState == MushroomZombie.State.Dead) return;

        ZombieSacrificeNetwork handler = target.GetComponent<ZombieSacrificeNetwork>();
        // Die is invoked through reflection; a missing method aborts before any state is changed.
        MethodInfo die = AccessTools.Method(typeof(MushroomZombie), "Die");
        if (handler == null || die == null) { Debug.LogError("[ZombieDaggerMod] Cannot process sacrifice. Handler or Die method is missing. ID=" + id); return; }

        Processing.Add(id);
        DaggerSacrificeIds.Add(id);
        Debug.Log("[ZombieDaggerMod] Marking dagger sacrifice for all clients. ID=" + id);

        try
        {
            // AllViaServer also delivers the RPC back to the master, which adds the ID again; the
            // set ignores the duplicate.
            target.photonView.RPC("RPC_MarkDaggerSacrifice", RpcTarget.AllViaServer, id);
            die.Invoke(target, null);
            target.DestroyZombie();
        }
        catch (Exception ex)
        {
            // Only the local marker is removed, so this client can attempt the sacrifice again.
            DaggerSacrificeIds.Remove(id);
            Debug.LogError("[ZombieDaggerMod] Sacrifice failed. ID=" + id + ", Error=" + ex);
        }
        finally
        {
            // Processing covers only this call, while DaggerSacrificeIds keeps blocking repeats
            // afterwards.
            Processing.Remove(id);
        }
    }

    /// <summary>
    /// Received by every client including the master. This is what lets non-master clients block
    /// the skeleton in PreventZombieSkeletonPatch.
    /// </summary>
    [PunRPC]
    public void RPC_MarkDaggerSacrifice(int viewId)
    {
        DaggerSacrificeIds.Add(viewId);
        Debug.Log("[ZombieDaggerMod] Dagger sacrifice marker received. ID=" + viewId);
    }
}

/// <summary>
/// Spawns a statue once per dagger-killed ID, and only on the master that owns the view and only
/// after the zombie is Dead. Every path returns true, so the original DestroyZombie always runs.
/// </summary>
[HarmonyPatch(typeof(MushroomZombie), "DestroyZombie")]
public static class ZombieDestroyPatch
{
    /// <summary>
    /// IDs that already have a statue. A failed attempt removes its ID so a later call can try
    /// again.
    /// </summary>
    private static readonly HashSet<int> StatueCreated = new HashSet<int>();

    public static void ClearStatueState(int id)
    {
        StatueCreated.Remove(id);
    }

    [HarmonyPrefix]
    public static bool Prefix(MushroomZombie __instance)
    {
        if (__instance == null || __instance.photonView == null) return true;

        int id = __instance.photonView.ViewID;

        if (!ZombieSacrificeNetwork.WasKilledByDagger(id)) return true;
        if (!PhotonNetwork.IsMasterClient || !__instance.photonView.IsMine || __instance._currentState != MushroomZombie.State.Dead) return true;
        // HashSet.Add returns false when the ID is already present, so a second DestroyZombie call
        // spawns no second statue.
        if (!StatueCreated.Add(id)) return true;

        try
        {
            Character character = __instance.GetComponent<Character>();
            if (character == null) { StatueCreated.Remove(id); return true; }
            character.SpawnStatue(true); Debug.Log("[ZombieDaggerMod] Dagger statue spawned. ID=" + id);
        }
        catch (Exception e) { StatueCreated.Remove(id); Debug.LogError("[ZombieDaggerMod] Statue creation failed: " + e); }
        return true;
    }
}

/// <summary>
/// Returning false skips the original RPC_SpawnSkelly on any client holding the marker. Clients
/// without the marker run it as usual.
/// </summary>
[HarmonyPatch(typeof(MushroomZombie), "RPC_SpawnSkelly")]
public static class PreventZombieSkeletonPatch
{
    [HarmonyPrefix]
    public static bool Prefix(MushroomZombie __instance)
    {
        if (__instance == null || __instance.photonView == null) return true;
        int id = __instance.photonView.ViewID;
        if (ZombieSacrificeNetwork.WasKilledByDagger(id))
        {
            Debug.Log("[ZombieDaggerMod] Skeleton blocked for dagger sacrifice. ID=" + id);
            return false;
        }
        return true;
    }
}

/// <summary>
/// Runs after every Update each frame, so a third eye switched on earlier in the frame is hidden
/// again before rendering.
/// </summary>
public class ZombieStatueThirdEyeSuppressor : MonoBehaviour
{
    private void LateUpdate()
    {
        // Inactive children are searched as well, and the search is repeated every frame.
        CustomizationRefs[] refs = GetComponentsInChildren<CustomizationRefs>(true);

        foreach (CustomizationRefs custom in refs)
        {
            if (custom == null || custom.thirdEye == null) continue;

            // SetActive is called only when the object is active, but its renderers are disabled
            // every frame regardless.
            if (custom.thirdEye.activeSelf) custom.thirdEye.SetActive(false);

            Renderer[] renderers = custom.thirdEye.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers) if (renderer != null) renderer.enabled = false;
        }
    }
}
