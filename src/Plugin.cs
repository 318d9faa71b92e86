/*
 * Loads the plugin, applies the assembly's Harmony patches, and runs logging diagnostics that sort
 * MushroomZombie objects into those outside any loaded scene (counted as prefabs) and those in a
 * scene. Awake does one immediate scan, then starts three coroutines on the plugin's
 * MonoBehaviour. One does delayed rescans. One is a two-minute tracker that follows a single
 * off-scene "MushroomZombie_Player" object. One is an endless loop that clears a static _searched
 * flag on a type found by name whenever its _seed field is still null. LogZombieAwake is called
 * from the zombie Awake patch and adds one extra scan on its first non-null call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ZombieDagger.Version114;

[BepInPlugin("com.mivaro.peak.zombiedagger", "Ritual Dagger: Zombie Sacrifice", "1.1.5")]
public class ZombieDaggerPlugin : BaseUnityPlugin
{
    private void Awake()
    {
        // PatchAll with no argument scans this assembly for [HarmonyPatch] classes, so every
        // prefix and postfix in the patch file is active from here on.
        new Harmony("com.mivaro.peak.zombiedagger").PatchAll();
        Logger.LogInfo("[ZombieDaggerMod] Version 1.1.4 loaded.");
        ZombieDaggerDiagnostics.DumpZombieTemplates("Plugin.Awake");
        // The three coroutines run on this plugin's GameObject and continue independently of each
        // other.
        StartCoroutine(ZombieDaggerDiagnostics.DelayedScans());
        StartCoroutine(ZombieDaggerDiagnostics.TrackZombieTemplate());
        StartCoroutine(ZombieDaggerDiagnostics.RetryTfaTemplateLookup());
    }
}

/// <summary>
/// Apart from RetryTfaTemplateLookup, which writes to a static field, these members only read
/// objects and write logs.
/// </summary>
internal static class ZombieDaggerDiagnostics
{
    /// <summary>
    /// Set on the first LogZombieAwake call with a non-null zombie and never reset, so that scan
    /// runs once per process.
    /// </summary>
    private static bool firstAwakeScanDone;

    /// <summary>
    /// Both fields are read and written with a null instance, so they must be static. If the type
    /// or either field is missing, an error is logged and the coroutine ends at once.
    /// </summary>
    public static IEnumerator RetryTfaTemplateLookup()
    {
        Type cloudType = AccessTools.TypeByName("TrueFinalAscent.FinalAscentSporeCloud");

        if (cloudType == null)
        {
            Debug.LogError("[ZombieDaggerDiag] TFA spore cloud type not found. Retry workaround disabled.");
            yield break;
        }

        FieldInfo searchedField =
            AccessTools.Field(cloudType, "_searched");

        FieldInfo seedField =
            AccessTools.Field(cloudType, "_seed");

        if (
            searchedField == null ||
            seedField == null
        )
        {
            Debug.LogError(
                "[ZombieDaggerDiag] TFA fields _searched/_seed not found. Retry workaround disabled."
            );
            yield break;
        }

        Debug.Log(
            "[ZombieDaggerDiag] TFA template retry workaround started."
        );

        // There is no exit condition, so polling continues for the plugin's lifetime.
        while (true)
        {
            // A realtime wait keeps the 3-second interval independent of Time.timeScale.
            yield return new WaitForSecondsRealtime(3f);

            try
            {
                GameObject seed =
                    seedField.GetValue(null)
                    as GameObject;

                // The unboxing cast throws if the value is not a bool. The catch below logs that
                // and the loop carries on.
                bool searched =
                    (bool)searchedField.GetValue(null);

                // A non-null seed leaves the flag alone on this cycle.
                if (seed != null)
                {
                    continue;
                }

                // The flag is cleared only when it is true and the seed is null. While _searched
                // is still false, nothing is written.
                if (searched)
                {
                    searchedField.SetValue(
                        null,
                        false
                    );

                    Debug.Log(
                        "[ZombieDaggerDiag] TFA template was null; retry flag reset."
                    );
                }
            }
            catch (Exception ex)
            {
                // The error is logged every cycle in which it recurs. It does not stop the loop.
                Debug.LogError(
                    $"[ZombieDaggerDiag] TFA retry failed: {ex}"
                );
            }
        }
    }

    /// <summary>
    /// Each delay is waited after the previous scan, so the scans land about 10, 35 and 75 seconds
    /// after start.
    /// </summary>
    public static IEnumerator DelayedScans()
    {
        float[] delays = { 10f, 25f, 40f };

        foreach (float delay in delays)
        {
            yield return new WaitForSecondsRealtime(delay);
            DumpZombieTemplates($"Delayed scan after {delay} seconds");
        }
    }

    /// <summary>
    /// Takes 24 samples 5 seconds apart, about 120 real seconds in total. It locks onto the first
    /// off-scene object named MushroomZombie_Player, then reports whether that reference still
    /// exists and whether FindObjectsOfTypeAll still returns it.
    /// </summary>
    public static IEnumerator TrackZombieTemplate()
    {
        // These three values persist across samples. trackedId stays non-zero after the object is
        // destroyed, which is how a loss is detected below.
        MushroomZombie tracked = null;
        int trackedId = 0;
        string lastSnapshot = null;

        Debug.Log("[ZombieDaggerDiag] Template tracker started");

        for (int sample = 1; sample <= 24; sample++)
        {
            yield return new WaitForSecondsRealtime(5f);

            // FindObjectsOfTypeAll also returns inactive objects and objects not in any scene,
            // which is what makes off-scene instances countable.
            MushroomZombie[] zombies =
                Resources.FindObjectsOfTypeAll<MushroomZombie>();

            int total = 0;
            int prefabCount = 0;
            int playerNamedCount = 0;
            int playerInSceneCount = 0;
            bool trackedInResources = false;

            StringBuilder snapshot = new StringBuilder();

            foreach (MushroomZombie zombie in zombies)
            {
                if (zombie == null)
                {
                    continue;
                }

                total++;

                GameObject go =
                    zombie.gameObject;

                // An invalid scene means the object belongs to no loaded scene. Such objects are
                // counted as prefabs.
                bool sceneValid =
                    go.scene.IsValid();

                bool active =
                    go.activeInHierarchy;

                int id =
                    go.GetInstanceID();

                if (!sceneValid)
                {
                    prefabCount++;
                }

                if (
                    go.name ==
                    "MushroomZombie_Player"
                )
                {
                    playerNamedCount++;

                    if (sceneValid)
                    {
                        playerInSceneCount++;
                    }

                    // Only the first off-scene match is tracked. Unity's null check makes a
                    // destroyed tracked object count as null, so a new match can replace it here.
                    if (
                        !sceneValid &&
                        tracked == null
                    )
                    {
                        tracked = zombie;
                        trackedId = id;

                        Debug.Log(
                            $"[ZombieDaggerDiag] " +
                            $"TARGET ACQUIRED | " +
                            $"name={go.name} | " +
                            $"instanceId={id} | " +
                            $"active={active} | " +
                            $"sceneValid={sceneValid}"
                        );
                    }
                }

                // A destroyed tracked object compares equal to null, so it never sets
                // trackedInResources.
                if (
                    tracked != null &&
                    zombie == tracked
                )
                {
                    trackedInResources = true;
                }

                // The snapshot lists every object with its id and flags. Any change in count,
                // name, scene or active state therefore makes it differ from the previous sample.
                snapshot
                    .Append(go.name)
                    .Append("|id=")
                    .Append(id)
                    .Append("|sceneValid=")
                    .Append(sceneValid)
                    .Append("|active=")
                    .Append(active)
                    .Append(";");
            }

            // This uses Unity's overloaded null check, so a destroyed object reads as not alive
            // even though the C# reference is still held.
            bool referenceAlive =
                tracked != null;

            string currentSnapshot =
                snapshot.ToString();

            // lastSnapshot starts null, so sample 1 always logs the full list. Later samples log
            // the list only when it changed, and a shorter summary otherwise.
            if (currentSnapshot != lastSnapshot)
            {
                Debug.Log(
                    $"[ZombieDaggerDiag] " +
                    $"RESOURCE SNAPSHOT | " +
                    $"sample={sample} | " +
                    $"total={total} | " +
                    $"prefabs={prefabCount} | " +
                    $"targetNamed={playerNamedCount} | " +
                    $"targetInScene={playerInSceneCount} | " +
                    $"referenceAlive={referenceAlive} | " +
                    $"trackedInResources={trackedInResources} | " +
                    $"trackedInstanceId={(referenceAlive ? trackedId : 0)} | " +
                    $"objects={currentSnapshot}"
                );

                lastSnapshot = currentSnapshot;
            }
            else
            {
                Debug.Log(
                    $"[ZombieDaggerDiag] " +
                    $"Template check | " +
                    $"sample={sample} | " +
                    $"total={total} | " +
                    $"prefabs={prefabCount} | " +
                    $"targetNamed={playerNamedCount} | " +
                    $"targetInScene={playerInSceneCount} | " +
                    $"referenceAlive={referenceAlive} | " +
                    $"trackedInResources={trackedInResources} | " +
                    $"trackedInstanceId={(referenceAlive ? trackedId : 0)}"
                );
            }

            // If a destroyed target was replaced in the loop above by another off-scene match,
            // tracked is alive again and this branch is skipped. Resetting both values lets a new
            // target be acquired on the next sample.
            if (
                trackedId != 0 &&
                !referenceAlive
            )
            {
                Debug.LogWarning(
                    $"[ZombieDaggerDiag] " +
                    $"TRACKED TEMPLATE LOST | " +
                    $"previousInstanceId={trackedId} | " +
                    $"sample={sample}"
                );

                tracked = null;
                trackedId = 0;
            }
            else if (
                referenceAlive &&
                !trackedInResources
            )
            {
                // The reference is alive, but FindObjectsOfTypeAll did not return it in this
                // sample.
                Debug.LogWarning(
                    $"[ZombieDaggerDiag] " +
                    $"TRACKED TEMPLATE NOT IN RESOURCES | " +
                    $"instanceId={trackedId} | " +
                    $"sample={sample}"
                );
            }
        }

        Debug.Log("[ZombieDaggerDiag] Template tracker finished");
    }

    /// <summary>
    /// The per-instance log is wrapped so that an exception cannot escape into the Awake postfix. A
    /// null zombie returns before the first-call scan, so it never uses up that one scan.
    /// </summary>
    public static void LogZombieAwake(
        MushroomZombie zombie
    )
    {
        try
        {
            if (zombie == null)
            {
                Debug.LogWarning(
                    "[ZombieDaggerDiag] MushroomZombie.Awake: instance is null."
                );
                return;
            }

            GameObject go =
                zombie.gameObject;

            Debug.Log(
                $"[ZombieDaggerDiag] MushroomZombie.Awake | " +
                $"object={go.name} | " +
                $"sceneValid={go.scene.IsValid()} | " +
                $"active={go.activeInHierarchy} | " +
                $"instanceId={go.GetInstanceID()}"
            );
        }
        catch (Exception ex)
        {
            Debug.LogError(
                $"[ZombieDaggerDiag] Awake diagnostic error: {ex}"
            );
        }

        // This is reached after a successful log or a caught exception, but never for a null
        // zombie.
        if (!firstAwakeScanDone)
        {
            firstAwakeScanDone = true;
            DumpZombieTemplates("First MushroomZombie.Awake");
        }
    }

    /// <summary>
    /// acceptedByTFA in the log is only the off-scene test made here; nothing outside is queried.
    /// Exceptions are logged, not rethrown, so callers in Awake and in the coroutines keep running.
    /// </summary>
    public static void DumpZombieTemplates(string reason)
    {
        try
        {
            MushroomZombie[] zombies =
                Resources.FindObjectsOfTypeAll<MushroomZombie>();

            Debug.Log(
                $"[ZombieDaggerDiag] Template scan BEGIN | " +
                $"reason={reason} | " +
                $"count={zombies.Length}"
            );

            int acceptedCount = 0;

            foreach (MushroomZombie zombie in zombies)
            {
                if (zombie == null)
                {
                    continue;
                }

                GameObject go =
                    zombie.gameObject;

                bool sceneValid =
                    go.scene.IsValid();

                bool accepted =
                    !sceneValid;

                if (accepted)
                {
                    acceptedCount++;
                }

                Debug.Log(
                    $"[ZombieDaggerDiag] Candidate | " +
                    $"object={go.name} | " +
                    $"sceneValid={sceneValid} | " +
                    $"active={go.activeInHierarchy} | " +
                    $"instanceId={go.GetInstanceID()} | " +
                    $"acceptedByTFA={accepted}"
                );
            }

            Debug.Log(
                $"[ZombieDaggerDiag] Template scan END | " +
                $"reason={reason} | " +
                $"total={zombies.Length} | " +
                $"acceptedByTFA={acceptedCount}"
            );
        }
        catch (Exception ex)
        {
            Debug.LogError(
                $"[ZombieDaggerDiag] Template scan failed: {ex}"
            );
        }
    }
}
