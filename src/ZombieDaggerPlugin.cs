/*
 * BepInEx entry point. On Awake it applies every Harmony patch in this assembly, then starts the
 * compatibility retry and the diagnostic coroutines on this plugin object.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

[BepInPlugin("com.mivaro.peak.zombiedagger", "Ritual Dagger: Zombie Sacrifice", "1.1.5")]
public class ZombieDaggerPlugin : BaseUnityPlugin
{
    private void Awake()
    {
        var harmony = new Harmony("com.mivaro.peak.zombiedagger");
        harmony.PatchAll();

        StartCoroutine(TfaClassicZombieTemplatePatch.ZombieCrisisCompatibility.RetryInstall());

        Logger.LogInfo("[ZombieDaggerMod] Version 1.1.5 loaded.");
        // This immediate scan records the templates present at load; the coroutines after it
        // repeat the scan later.
        ZombieDaggerDiagnostics.DumpZombieTemplates("Plugin.Awake");
        StartCoroutine(ZombieDaggerDiagnostics.DelayedScans());
        StartCoroutine(ZombieDaggerDiagnostics.TrackZombieTemplate());
        StartCoroutine(ZombieDaggerDiagnostics.RetryTfaTemplateLookup());
    }
}
