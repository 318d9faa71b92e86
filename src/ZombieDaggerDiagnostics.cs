/*
 * Logs Unity diagnostics about MushroomZombie objects so the state of zombie templates can be
 * followed over time. Scans use Resources.FindObjectsOfTypeAll, which also returns loaded objects
 * that are in no scene, and they treat an object without a valid scene as a template. The plugin
 * starts three of these coroutines at load. LogZombieAwake is fed from the MushroomZombie.Awake
 * patch and adds one extra scan on the first zombie. RetryTfaTemplateLookup is the only part that
 * writes anything: through reflection it clears the static _searched flag of
 * TrueFinalAscent.FinalAscentSporeCloud whenever that type's static _seed is still null.
 */
using System;
using System.Collections;
using UnityEngine;

internal static class ZombieDaggerDiagnostics
{
    /// <summary>
    /// Set by the first LogZombieAwake call, so the full template scan on Awake runs only once
    /// while the plugin is loaded.
    /// </summary>
    private static bool firstAwakeScanDone;

    /// <summary>
    /// Every 3 real-time seconds, with no end, this resets _searched to false while _seed is still
    /// null, so the searched state does not stay set when no template was stored. Both fields are
    /// read as statics by passing null as the target. If the type or either field is missing, it
    /// logs once and stops.
    /// </summary>
    public static IEnumerator RetryTfaTemplateLookup()
    {
        var cloudType = HarmonyLib.AccessTools.TypeByName("TrueFinalAscent.FinalAscentSporeCloud");

        if (cloudType == null)
        {
            Debug.LogError("[ZombieDaggerDiag] TFA spore cloud type not found. Retry workaround disabled.");
            yield break;
        }

        var searchedField = HarmonyLib.AccessTools.Field(cloudType, "_searched");
        var seedField = HarmonyLib.AccessTools.Field(cloudType, "_seed");

        if (searchedField == null || seedField == null)
        {
            Debug.LogError("[ZombieDaggerDiag] TFA fields _searched/_seed not found. Retry workaround disabled.");
            yield break;
        }

        Debug.Log("[ZombieDaggerDiag] TFA template retry workaround started.");

        while (true)
        {
            // WaitForSecondsRealtime ignores Time.timeScale, so the 3-second cadence holds even
            // when the game is paused or slowed.
            yield return new WaitForSecondsRealtime(3f);

            try
            {
                // The cast to bool throws if _searched holds another type. The catch logs that,
                // and the loop goes on at the next tick.
                var seed = seedField.GetValue(null) as GameObject;
                bool searched = (bool)searchedField.GetValue(null);

                if (seed == null && searched)
                {
                    searchedField.SetValue(null, false);
                    Debug.Log("[ZombieDaggerDiag] TFA template was null; retry flag reset.");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[ZombieDaggerDiag] TFA retry failed: " + ex);
            }
        }
    }
    public static IEnumerator DelayedScans()
    {
        // The delays run one after another, not from the start, so the scans land about 10, 35 and
        // 75 seconds after the coroutine begins.
        float[] delays = { 10f, 25f, 40f };

        foreach (var delay in delays)
        {
            yield return new WaitForSecondsRealtime(delay);
            DumpZombieTemplates("Delayed scan after " + delay + " seconds");
        }
    }
    /// <summary>
    /// Logs where a newly woken zombie lives, then runs a full template scan on the very first call
    /// only. A null instance returns before that point, so it does not use up the one-time scan.
    /// </summary>
    public static void LogZombieAwake(MushroomZombie zombie)
    {
        try
        {
            if (zombie == null)
            {
                Debug.LogWarning("[ZombieDaggerDiag] MushroomZombie.Awake: instance is null.");
                return;
            }

            var go = zombie.gameObject;

            Debug.Log(
                "[ZombieDaggerDiag] MushroomZombie.Awake | object=" + go.name +
                " | sceneValid=" + go.scene.IsValid() +
                " | active=" + go.activeInHierarchy +
                " | instanceId=" + go.GetInstanceID());
        }
        catch (Exception ex)
        {
            Debug.LogError("[ZombieDaggerDiag] Awake diagnostic error: " + ex);
        }

        if (!firstAwakeScanDone)
        {
            firstAwakeScanDone = true;
            DumpZombieTemplates("First MushroomZombie.Awake");
        }
    }

    /// <summary>
    /// Logs one line per MushroomZombie found anywhere in memory, between BEGIN and END lines that
    /// carry the same reason. Any exception is logged and swallowed, so a failed scan never breaks
    /// its caller, which may be the plugin Awake or a zombie Awake.
    /// </summary>
    public static void DumpZombieTemplates(string reason)
    {
        try
        {
            var all = Resources.FindObjectsOfTypeAll<MushroomZombie>();

            Debug.Log(
                "[ZombieDaggerDiag] Template scan BEGIN | reason=" + reason +
                " | count=" + all.Length);

            int accepted = 0;

            foreach (var candidate in all)
            {
                // Destroyed Unity objects compare equal to null, so they are skipped here but
                // still counted in total, which is all.Length.
                if (candidate == null)
                {
                    continue;
                }

                var go = candidate.gameObject;

                bool sceneValid = go.scene.IsValid();
                // An object with no valid scene counts as accepted. For example, 5 candidates of
                // which 2 are scene instances give acceptedByTFA=3.
                bool acceptedByTfa = !sceneValid;

                if (acceptedByTfa)
                {
                    accepted++;
                }

                Debug.Log(
                    "[ZombieDaggerDiag] Candidate | object=" + go.name +
                    " | sceneValid=" + sceneValid +
                    " | active=" + go.activeInHierarchy +
                    " | instanceId=" + go.GetInstanceID() +
                    " | acceptedByTFA=" + acceptedByTfa);
            }

            Debug.Log(
                "[ZombieDaggerDiag] Template scan END | reason=" + reason +
                " | total=" + all.Length +
                " | acceptedByTFA=" + accepted);
        }
        catch (Exception ex)
        {
            Debug.LogError("[ZombieDaggerDiag] Template scan failed: " + ex);
        }
    }

    /// <summary>
    /// Samples every 5 real-time seconds, 24 times, so it ends after about two minutes. It latches
    /// onto the first out-of-scene object named MushroomZombie_Player and reports when that object
    /// disappears.
    /// </summary>
    public static IEnumerator TrackZombieTemplate()
    {
        MushroomZombie referenceZombie = null;
        int referenceId = 0;
        // Holds the previous object list, so the long RESOURCE SNAPSHOT line is logged only when
        // the objects or their state change. Otherwise a shorter Template check line is written.
        string lastSnapshot = null;

        Debug.Log("[ZombieDaggerDiag] Template tracker started");

        for (int sample = 1; sample <= 24; sample++)
        {
            yield return new WaitForSecondsRealtime(5f);

            var items = Resources.FindObjectsOfTypeAll<MushroomZombie>();

            int total = 0;
            int prefabs = 0;
            int targetNamed = 0;
            int targetInScene = 0;
            bool foundTrackedInResources = false;

            var snapshot = new System.Text.StringBuilder();

            foreach (var item in items)
            {
                if (item == null)
                {
                    continue;
                }

                total++;

                var go = item.gameObject;
                bool sceneValid = go.scene.IsValid();
                bool active = go.activeInHierarchy;
                int id = go.GetInstanceID();

                if (!sceneValid)
                {
                    prefabs++;
                }

                bool isTarget = go.name == "MushroomZombie_Player";

                if (isTarget)
                {
                    targetNamed++;

                    if (sceneValid)
                    {
                        targetInScene++;
                    }

                    // Only a template, never a scene instance, can become the reference, and only
                    // while none is held. Later matches are counted but not tracked.
                    if (!sceneValid && referenceZombie == null)
                    {
                        referenceZombie = item;
                        referenceId = id;

                        Debug.Log(
                            "[ZombieDaggerDiag] TARGET ACQUIRED | name=" + go.name +
                            " | instanceId=" + id +
                            " | active=" + active +
                            " | sceneValid=" + sceneValid);
                    }
                }

                // True only when the held reference is among the objects this scan returned.
                if (referenceZombie != null && item == referenceZombie)
                {
                    foundTrackedInResources = true;
                }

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

            // Unity's overloaded null check makes this false once the tracked object has been
            // destroyed, even though the C# reference is still held.
            bool referenceAlive = referenceZombie != null;
            string snapshotText = snapshot.ToString();

            if (snapshotText != lastSnapshot)
            {
                Debug.Log(
                    "[ZombieDaggerDiag] RESOURCE SNAPSHOT" +
                    " | sample=" + sample +
                    " | total=" + total +
                    " | prefabs=" + prefabs +
                    " | targetNamed=" + targetNamed +
                    " | targetInScene=" + targetInScene +
                    " | referenceAlive=" + referenceAlive +
                    " | trackedInResources=" + foundTrackedInResources +
                    " | trackedInstanceId=" + (referenceAlive ? referenceId : 0) +
                    " | objects=" + snapshotText);

                lastSnapshot = snapshotText;
            }
            else
            {
                Debug.Log(
                    "[ZombieDaggerDiag] Template check" +
                    " | sample=" + sample +
                    " | total=" + total +
                    " | prefabs=" + prefabs +
                    " | targetNamed=" + targetNamed +
                    " | targetInScene=" + targetInScene +
                    " | referenceAlive=" + referenceAlive +
                    " | trackedInResources=" + foundTrackedInResources +
                    " | trackedInstanceId=" + (referenceAlive ? referenceId : 0));
            }

            // The object completely disappeared from Resources.
            if (referenceId != 0 && !referenceAlive)
            {
                Debug.LogWarning(
                    "[ZombieDaggerDiag] TRACKED TEMPLATE LOST | previousInstanceId=" +
                    referenceId + " | sample=" + sample);

                // Dropping both values lets the next sample acquire a new template with the same
                // name.
                referenceZombie = null;
                referenceId = 0;
            }
            else if (referenceAlive && !foundTrackedInResources)
            {
                // Here the tracked object is still alive but absent from this scan. The reference
                // is kept, so later samples show whether it comes back.
                Debug.LogWarning(
                    "[ZombieDaggerDiag] TRACKED TEMPLATE NOT IN RESOURCES | instanceId=" +
                    referenceId + " | sample=" + sample);
            }
        }

        Debug.Log("[ZombieDaggerDiag] Template tracker finished");
    }
    
}
