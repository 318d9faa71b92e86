/*
 * Harmony postfix on LootData.PopulateLootData that makes the item with ID 173 spawn in the
 * LuggageAncient pool. It runs after the original has finished, changes the item's own LootData
 * flags, then writes a weight straight into the pool dictionary. Each step that cannot find its
 * target logs a warning and returns, and any changes already made stay in place.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(LootData), "PopulateLootData")]
public static class RitualDaggerPoolDebugPatch
{
    const ushort RitualDaggerId = 173;
    /// <summary>
    /// Relative weight. The chance it gives depends on the other weights in LuggageAncient.
    /// </summary>
    const int RitualDaggerWeight = 15;

    [HarmonyPostfix]
    public static void Postfix()
    {
        try
        {
            if (!ItemDatabase.TryGetItem(RitualDaggerId, out Item dagger) ||
                dagger == null)
            {
                Debug.LogWarning("[ZombieDaggerMod] RitualDagger ID 173 not found.");
                return;
            }

            var loot = dagger.GetComponent<LootData>();

            if (loot == null)
            {
                Debug.LogWarning("[ZombieDaggerMod] RitualDagger has no LootData.");
                return;
            }

            // The OR adds LuggageAncient to the item's spawn flags and keeps any locations it
            // already had.
            loot.banInSolo = false;
            loot.spawnLocations |= SpawnPool.LuggageAncient;

            if (LootData.AllSpawnWeightData == null)
            {
                Debug.LogWarning("[ZombieDaggerMod] Loot pools are not initialized.");
                return;
            }

            if (!LootData.AllSpawnWeightData.TryGetValue(
                    SpawnPool.LuggageAncient,
                    out var pool) || pool == null)
            {
                Debug.LogWarning("[ZombieDaggerMod] LuggageAncient pool not found.");
                return;
            }

            // Indexer assignment adds the entry or overwrites it, so repeated postfix runs leave
            // one entry with weight 15.
            pool[RitualDaggerId] = RitualDaggerWeight;

            Debug.Log(
                "[ZombieDaggerMod] RitualDagger spawn patched. | ID=" + RitualDaggerId +
                " | Pool=LuggageAncient | Weight=" + RitualDaggerWeight +
                " | banInSolo=" + loot.banInSolo +
                " | spawnLocations=" + loot.spawnLocations);
        }
        catch (System.Exception ex)
        {
            Debug.LogError(
                "[ZombieDaggerMod] RitualDagger spawn patch failed: " + ex);
        }
    }
}
