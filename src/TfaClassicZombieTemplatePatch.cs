/*
 * Supplies a fallback object when the spore cloud's Sleeper method returns null. The postfix
 * replaces the null result with one empty GameObject named MushroomZombie.
 */
using HarmonyLib;
using UnityEngine;

namespace ZombieDagger.Version114;

[HarmonyPatch]
internal static class TfaClassicZombieTemplatePatch
{
    /// <summary>
    /// Created once and kept across scene loads, so every null result gets the same object.
    /// </summary>
    private static GameObject classicSeed;

    private static System.Reflection.MethodBase TargetMethod()
    {
        var type = AccessTools.TypeByName("TrueFinalAscent.FinalAscentSporeCloud");
        return type == null ? null : AccessTools.Method(type, "Sleeper");
    }

    [HarmonyPostfix]
    private static void Postfix(ref GameObject __result)
    {
        if (__result != null) return;
        if (classicSeed == null)
        {
            classicSeed = new GameObject("MushroomZombie");
            Object.DontDestroyOnLoad(classicSeed);
            Debug.LogWarning("[ZombieDaggerMod] Using fallback network prefab name: " + classicSeed.name);
        }
        __result = classicSeed;
    }
}
