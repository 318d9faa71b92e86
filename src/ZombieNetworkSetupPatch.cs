/*
 * Lets a ritual dagger sacrifice a living mushroom zombie in a Photon room and makes its death
 * leave a statue instead of a skeleton. The feed postfix finds the zombie behind the fed character
 * and asks its ZombieSacrificeNetwork component for a sacrifice. A non-owner keeps sending an RPC
 * through the server until the owner acts. The owner marks the ViewID on every client, then calls
 * Die and DestroyZombie. The DestroyZombie prefix spawns one statue per ViewID, and the
 * RPC_SpawnSkelly prefix skips the skeleton on each client that holds the mark. Marks live in
 * static sets keyed by ViewID.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;

[HarmonyPatch(typeof(MushroomZombie), "Awake")]
public static class ZombieNetworkSetupPatch
{
    [HarmonyPostfix]
    public static void Postfix(MushroomZombie __instance)
    {
        // Diagnostics run before the null check, so a null instance is still logged.
        ZombieDaggerDiagnostics.LogZombieAwake(__instance);

        if (__instance == null) return;

        // Runs on every Awake: a ViewID left in the static sets by an earlier sacrificed zombie
        // would otherwise make this new zombie look already sacrificed and suppress its skeleton.
        ZombieSacrificeNetwork.ClearStaleStateForNewZombie(__instance);
        ZombieSacrificeNetwork.EnsureInstalled(__instance);
    }
}

/// <summary>
/// After player data changes on a customization that belongs to a mushroom zombie, this calls the
/// private SetZombieEyes again through reflection. It does nothing unless zombieEyeTexture is
/// already set, and a reflection failure is only logged as a warning.
/// </summary>
[HarmonyPatch(typeof(CharacterCustomization), "OnPlayerDataChange")]
public static class ZombieEyesSyncPatch
{
    [HarmonyPostfix]
    public static void Postfix(CharacterCustomization __instance)
    {
        if (__instance == null) return;
        // The MushroomZombie may sit on the customization's own object or on a parent, so both are
        // checked.
        MushroomZombie zombie =
            __instance.GetComponent<MushroomZombie>();
        if (zombie == null)
            zombie = __instance.GetComponentInParent<MushroomZombie>();
        if (zombie == null) return;
        try
        {
            FieldInfo eyeField = AccessTools.Field(
                typeof(MushroomZombie),
                "zombieEyeTexture");
            MethodInfo setEyes = AccessTools.Method(
                typeof(MushroomZombie),
                "SetZombieEyes");
            if (eyeField == null || setEyes == null) return;
            Texture eye =
                eyeField.GetValue(zombie) as Texture;
            if (eye == null) return;
            setEyes.Invoke(zombie, null);
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning(
                "[ZombieDaggerMod] Could not update zombie eyes: " + ex);
        }
    }
}

/// <summary>
/// Makes every living character that carries MushroomZombie interactible for any interactor,
/// overriding the original result. It also makes sure the sacrifice handler exists before an
/// interaction starts.
/// </summary>
[HarmonyPatch(typeof(CharacterInteractible), "IsInteractible")]
public static class MushroomZombieInteractionPatch
{
    [HarmonyPostfix]
    public static void Postfix(
        CharacterInteractible __instance,
        Character interactor,
        ref bool __result)
    {
        if (__instance == null || interactor == null) return;
        Character target = __instance.character;
        // Dead targets and characters without MushroomZombie keep the original result.
        if (target == null || target.data.dead) return;
        MushroomZombie zombie = target.GetComponent<MushroomZombie>();
        if (zombie == null) return;
        __result = true;
        ZombieSacrificeNetwork.EnsureInstalled(zombie);
    }
}

/// <summary>
/// Runs after the dagger's FeederAction and starts a sacrifice when the fed character belongs to a
/// mushroom zombie.
/// </summary>
[HarmonyPatch(typeof(RitualDaggerFeedBehavior), "FeederAction")]
public static class RitualDaggerZombieFeedPatch
{
    [HarmonyPostfix]
    public static void Postfix(
        RitualDaggerFeedBehavior __instance,
        Character feeder,
        Character fedCharacter,
        bool __runOriginal)
    {
        if (__instance == null || fedCharacter == null) return;
        // When the original did not run, this sends the buff RPC to all clients for the fed
        // character and consumes the dagger. Both steps need the dagger's and the fed character's
        // PhotonViews.
        if (!__runOriginal)
        {
            if (__instance.photonView != null && fedCharacter.photonView != null)
            {
                __instance.photonView.RPC(
                    "RPC_RitualDaggerBuff",
                    RpcTarget.All,
                    fedCharacter.photonView.ViewID);
                // The private item field is read first; an Item on the same object is the
                // fallback.
                FieldInfo itemField = AccessTools.Field(
                    typeof(RitualDaggerFeedBehavior),
                    "item");
                Item item = itemField != null ?
                    itemField.GetValue(__instance) as Item : null;
                if (item == null)
                    item = __instance.GetComponent<Item>();
                if (item != null)
                {
                    item.StartCoroutine(
                        item.ConsumeDelayed(false));
                }
            }
        }
        // Searches the fed character's own object first, then its parents, then its children
        // including inactive ones.
        MushroomZombie zombie =
            fedCharacter.GetComponent<MushroomZombie>();
        if (zombie == null)
            zombie = fedCharacter.GetComponentInParent<MushroomZombie>();
        if (zombie == null)
            zombie = fedCharacter.GetComponentInChildren<MushroomZombie>(true);
        if (zombie == null ||
            zombie.photonView == null)
        {
            return;
        }
        // The coroutine runs on the zombie, so Unity stops it if the zombie's object is destroyed
        // or deactivated first.
        zombie.StartCoroutine(
            DelayedSacrifice(zombie));
    }

    private static IEnumerator DelayedSacrifice(MushroomZombie zombie)
    {
        // Waits one frame, then checks again that the zombie and its PhotonView still exist.
        yield return null;

        if (zombie == null || zombie.photonView == null) yield break;

        ZombieSacrificeNetwork.EnsureInstalled(zombie);

        var handler = zombie.GetComponent<ZombieSacrificeNetwork>();
        if (handler == null) yield break;

        handler.RequestSacrifice();
    }
}

/// <summary>
/// One per zombie object, added on demand by EnsureInstalled. It sits next to the zombie's
/// PhotonView, so PUN can deliver the two RPCs below to it. The static sets are shared by all
/// zombies and keyed by ViewID.
/// </summary>
public class ZombieSacrificeNetwork : MonoBehaviour
{
    private MushroomZombie zombie;
    /// <summary>
    /// Stops a second retry loop from starting while one runs on this zombie. The finally block
    /// clears it when the loop ends, including early breaks.
    /// </summary>
    private bool requestRunning;

    private const int MaxRequestAttempts = 5;
    private const float RetryDelaySeconds = 0.75f;

    /// <summary>
    /// ViewIDs whose sacrifice is running on this client; stops re-entry while Die and
    /// DestroyZombie execute.
    /// </summary>
    private static readonly HashSet<int> Processing =
    new HashSet<int>();

    /// <summary>
    /// ViewIDs this client knows to be dagger kills. The owner fills it directly, other clients
    /// through RPC_MarkDaggerSacrifice, and the destroy and skeleton prefixes read it.
    /// </summary>
    private static readonly HashSet<int> DaggerSacrificeIds =
        new HashSet<int>();

    private void Awake()
    {
        zombie = GetComponent<MushroomZombie>();
    }

    /// <summary>
    /// Adds the handler only if the object has none, so the several callers can call it repeatedly.
    /// </summary>
    public static void EnsureInstalled(MushroomZombie target)
    {
        if (target == null) return;

        if (target.GetComponent<ZombieSacrificeNetwork>() == null)
        {
            target.gameObject.AddComponent<ZombieSacrificeNetwork>();
        }
    }

    /// <summary>
    /// Dead zombies are left alone, so a sacrifice in progress keeps its marks. For a living zombie
    /// its ViewID is removed from both sets and from the statue guard.
    /// </summary>
    public static void ClearStaleStateForNewZombie(MushroomZombie target)
    {
        if (target == null || target.photonView == null) return;

        if (target._currentState == MushroomZombie.State.Dead) return;

        int viewId = target.photonView.ViewID;

        bool wasMarked = DaggerSacrificeIds.Remove(viewId);
        Processing.Remove(viewId);

        if (wasMarked)
        {
            Debug.Log(
                "[ZombieDaggerMod] Cleared stale sacrifice state. ID=" + viewId);
        }

        ZombieDestroyPatch.ClearStatueState(viewId);
    }

    /// <summary>
    /// Checks that there is a view and a room, then starts the retry loop. Calls made while a loop
    /// is running are dropped.
    /// </summary>
    public void RequestSacrifice()
    {
        if (requestRunning) return;

        if (zombie == null)
            zombie = GetComponent<MushroomZombie>();

        if (zombie == null || zombie.photonView == null)
        {
            Debug.LogWarning(
                "[ZombieDaggerMod] Cannot request sacrifice: no PhotonView.");
            return;
        }

        if (!PhotonNetwork.InRoom)
        {
            Debug.LogWarning(
                "[ZombieDaggerMod] Cannot request sacrifice outside a room.");
            return;
        }

        StartCoroutine(RetrySacrificeRequest());
    }

    /// <summary>
    /// The owner sacrifices at once and stops. A non-owner sends the request through the server up
    /// to 5 times, 0.75 s apart, so the last send comes about 3 s after the first. It stops early
    /// once the marker RPC has added the ViewID locally, or when the room or zombie is gone.
    /// </summary>
    private IEnumerator RetrySacrificeRequest()
    {
        requestRunning = true;

        try
        {
            for (int attempt = 1;
                 attempt <= MaxRequestAttempts;
                 attempt++)
            {
                if (zombie == null || zombie.photonView == null)
                {
                    break;
                }

                if (!PhotonNetwork.InRoom)
                {
                    break;
                }

                if (WasKilledByDagger(zombie.photonView.ViewID))
                {
                    break;
                }

                if (zombie.photonView.IsMine)
                {
                    ProcessSacrifice(zombie);
                    break;
                }

                zombie.photonView.RPC(
                    "RPC_RequestZombieSacrifice",
                    RpcTarget.AllViaServer);

                // No wait follows the fifth attempt, so the loop ends right after its last send.
                if (attempt < MaxRequestAttempts)
                {
                    yield return new WaitForSecondsRealtime(RetryDelaySeconds);
                }
            }
        }
        finally
        {
            requestRunning = false;
        }
    }

    [PunRPC]
    public void RPC_RequestZombieSacrifice()
    {
        if (zombie == null)
            zombie = GetComponent<MushroomZombie>();

        if (zombie == null || zombie.photonView == null) return;
        if (!zombie.photonView.IsMine) return;

        ProcessSacrifice(zombie);
    }

    public static bool WasKilledByDagger(int viewId)
    {
        return DaggerSacrificeIds.Contains(viewId);
    }

    /// <summary>
    /// Acts only on the owner, and only for a zombie that is not dead, not marked and not already
    /// being processed.
    /// </summary>
    public static void ProcessSacrifice(MushroomZombie target)
    {
        if (target == null || target.photonView == null) return;

        int id = target.photonView.ViewID;

        if (Processing.Contains(id)) return;
        if (DaggerSacrificeIds.Contains(id)) return;
        if (!target.photonView.IsMine) return;

        if (target._currentState == MushroomZombie.State.Dead)
            return;

        var handler =
            target.GetComponent<ZombieSacrificeNetwork>();

        var dieMethod = AccessTools.Method(
            typeof(MushroomZombie),
            "Die");

        if (handler == null || dieMethod == null)
        {
            Debug.LogError(
                "[ZombieDaggerMod] Cannot process sacrifice. Handler or Die method is missing. ID="
                + id);
            return;
        }

        // Both marks are set before Die and DestroyZombie run, so the local DestroyZombie and
        // RPC_SpawnSkelly prefixes already see this ViewID as a dagger kill.
        Processing.Add(id);
        DaggerSacrificeIds.Add(id);

        try
        {
            // AllViaServer also sends the marker back to this client, where the ID is already in
            // the set.
            target.photonView.RPC(
                "RPC_MarkDaggerSacrifice",
                RpcTarget.AllViaServer,
                id
            );

            // Die is private, so it is called through reflection. DestroyZombie follows, and its
            // prefix spawns a statue only if the zombie is in the Dead state by then.
            dieMethod.Invoke(target, null);
            target.DestroyZombie();
        }
        catch (System.Exception ex)
        {
            // Only the local dagger mark is removed here, which lets this client attempt the
            // sacrifice again.
            DaggerSacrificeIds.Remove(id);

            Debug.LogError(
                "[ZombieDaggerMod] Sacrifice failed. ID="
                + id +
                ", Error=" + ex
            );
        }
        finally
        {
            Processing.Remove(id);
        }
    }

    /// <summary>
    /// Receives the owner's marker. The ViewID comes as a parameter, not from this object's view.
    /// </summary>
    [PunRPC]
    public void RPC_MarkDaggerSacrifice(int viewId)
    {
        DaggerSacrificeIds.Add(viewId);

        Debug.Log(
            "[ZombieDaggerMod] Dagger sacrifice marker received. ID=" + viewId);
    }
}


/// <summary>
/// Spawns a statue for a dagger-killed zombie before the original DestroyZombie runs, and always
/// lets the original continue.
/// </summary>
[HarmonyPatch(typeof(MushroomZombie), "DestroyZombie")]
public static class ZombieDestroyPatch
{
    /// <summary>
    /// ViewIDs that already got a statue; an entry is removed when a new living zombie wakes with
    /// that ID.
    /// </summary>
    private static readonly HashSet<int> StatueCreated =
        new HashSet<int>();

    public static void ClearStatueState(int id)
    {
        StatueCreated.Remove(id);
    }

    // Runs before the original DestroyZombie.
    [HarmonyPrefix]
    public static bool Prefix(MushroomZombie __instance)
    {
        if (__instance == null ||
            __instance.photonView == null)
        {
            return true;
        }

        int id = __instance.photonView.ViewID;

        if (!ZombieSacrificeNetwork.WasKilledByDagger(id))
            return true;

        // Only the owner spawns the statue, and only once the zombie is in the Dead state, so
        // other clients and earlier calls fall through.
        if (!__instance.photonView.IsMine ||
            __instance._currentState != MushroomZombie.State.Dead)
            return true;

        // Add returns false for an ID already present, so a second DestroyZombie call for the same
        // zombie spawns no second statue.
        if (!StatueCreated.Add(id))
            return true;

        try
        {
            var character =
                __instance.GetComponent<Character>();

            if (character == null)
            {
                // Removing the ID when the Character is missing, or after an exception, lets a
                // later DestroyZombie call try again.
                StatueCreated.Remove(id);
                return true;
            }

            character.SpawnStatue(true);

            Debug.Log(
                "[ZombieDaggerMod] Dagger statue spawned. ID=" + id
            );
        }
        catch (System.Exception ex)
        {
            StatueCreated.Remove(id);

            Debug.LogError(
                "[ZombieDaggerMod] Statue creation failed: " +
                ex
            );
        }

        // Let the original DestroyZombie continue.
        return true;
    }
}

/// <summary>
/// Skips RPC_SpawnSkelly on each client whose set marks this ViewID as a dagger kill. Other zombies
/// spawn their skeleton as before.
/// </summary>
[HarmonyPatch(typeof(MushroomZombie), "RPC_SpawnSkelly")]
public static class PreventZombieSkeletonPatch
{
    [HarmonyPrefix]
    public static bool Prefix(MushroomZombie __instance)
    {
        if (__instance == null ||
            __instance.photonView == null)
        {
            return true;
        }

        int id = __instance.photonView.ViewID;

        if (ZombieSacrificeNetwork.WasKilledByDagger(id))
        {
            Debug.Log(
                "[ZombieDaggerMod] Skeleton blocked for dagger sacrifice. ID="
                + id
            );

            return false;
        }

        return true;
    }
}

/// <summary>
/// In every LateUpdate, hides the thirdEye object of each CustomizationRefs below this object,
/// inactive ones included, and disables all renderers under it. Because LateUpdate comes after
/// Update, this undoes anything that turned them back on earlier in the same frame.
/// </summary>
public class ZombieStatueThirdEyeSuppressor : MonoBehaviour
{
    private void LateUpdate()
    {
        var refs = GetComponentsInChildren<CustomizationRefs>(true);

        foreach (var r in refs)
        {
            if (r == null || r.thirdEye == null)
            {
                continue;
            }

            if (r.thirdEye.activeSelf)
                r.thirdEye.SetActive(false);

            var renderers =
                r.thirdEye.GetComponentsInChildren<Renderer>(true);

            foreach (var renderer in renderers)
            {
                if (renderer != null)
                    renderer.enabled = false;
            }
        }
    }
}
