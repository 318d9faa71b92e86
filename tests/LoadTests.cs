/*
 * Confirms what the plugin does as soon as the host creates it: every listed game method carries a
 * patch under the plugin's Harmony id, and the version line, the first template scan, the tracker
 * start and the template retry start all appear in the log at engine time zero.
 */
using System.Reflection;
using HarmonyLib;
using Peak;
using TrueFinalAscent;
using Xunit;

public class LoadTests
{
    [Fact]
    public void TheLoadedPluginPatchesEveryTargetAndStartsItsWork()
    {
        Host.NewViewId();
        MethodBase[] targets =
        {
            AccessTools.Method(typeof(LootData), "PopulateLootData"),
            AccessTools.Method(typeof(MushroomZombie), "Awake"),
            AccessTools.Method(typeof(CharacterCustomization), "OnPlayerDataChange"),
            AccessTools.Method(typeof(CharacterInteractible), "IsInteractible"),
            AccessTools.Method(typeof(RitualDaggerFeedBehavior), "FeederAction"),
            AccessTools.Method(typeof(MushroomZombie), "DestroyZombie"),
            AccessTools.Method(typeof(MushroomZombie), "RPC_SpawnSkelly"),
            AccessTools.Method(typeof(PetrifiedScout), "RPC_SpawnPetrifiedScout"),
            AccessTools.Method(typeof(FinalAscentSporeCloud), "Sleeper"),
        };
        // GetPatchInfo lists the owners by Harmony id, so this fails as soon as any single target
        // is left unpatched.
        foreach (MethodBase target in targets)
        {
            Assert.Contains("com.mivaro.peak.zombiedagger", Harmony.GetPatchInfo(target).Owners);
        }
        // Lines stamped with time zero were logged while the host's static constructor created the
        // plugin, before any engine time passed.
        string[] atLoad = Host.Log.FindAll(entry => entry.time == 0).ConvertAll(entry => entry.line).ToArray();
        Assert.Contains("[Info: Ritual Dagger: Zombie Sacrifice] [ZombieDaggerMod] Version 1.1.5 loaded.", atLoad);
        Assert.Contains(atLoad, line => line.StartsWith("[ZombieDaggerDiag] Template scan BEGIN | reason=Plugin.Awake"));
        Assert.Contains("[ZombieDaggerDiag] Template tracker started", atLoad);
        Assert.Contains("[ZombieDaggerDiag] TFA template retry workaround started.", atLoad);
    }
}
