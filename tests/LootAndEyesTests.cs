/*
 * Covers the loot patch that puts the ritual dagger in the ancient luggage pool, the warning it
 * logs for each missing piece of loot data, a compile check of everything in the source folder,
 * and the eye textures a zombie keeps after a player data change. The loot tests change the global
 * item database and spawn weight tables. They therefore restore the dagger and repopulate in
 * finally, so later tests see the normal state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using UnityEngine;
using Xunit;

public class LootAndEyesTests
{
    /// <summary>
    /// Calls the postfix directly and requires it to log exactly one line, which it returns for
    /// comparison.
    /// </summary>
    private static string PatchWarning()
    {
        int mark = Host.Mark;
        RitualDaggerPoolDebugPatch.Postfix();
        return Assert.Single(Host.Since(mark));
    }

    /// <summary>
    /// Runs the customization refresh first, then reads the main texture from each eye renderer's
    /// material.
    /// </summary>
    private static Texture[] Eyes(Character character)
    {
        character.refs.customization.OnPlayerDataChange();
        return System.Array.ConvertAll(character.refs.customization.refs.EyeRenderers, eye => eye.material.GetTexture("_MainTex"));
    }

    [Fact]
    public void PopulatingTheLootPutsTheDaggerInAncientLuggageAtWeightFifteen()
    {
        Host.NewViewId();
        LootData loot = ItemDatabase.Items[Prefabs.RitualDaggerId].GetComponent<LootData>();
        // Populating a second time must not raise the weight or add entries: id 173 stays the
        // pool's only key, at weight 15.
        LootData.PopulateLootData();
        LootData.PopulateLootData();
        Assert.Equal(new Dictionary<ushort, int> { [173] = 15 }, LootData.AllSpawnWeightData[SpawnPool.LuggageAncient]);
        // The dagger's own LootData must also allow solo play and spawn in both luggage pools.
        Assert.False(loot.banInSolo);
        Assert.Equal(SpawnPool.Luggage | SpawnPool.LuggageAncient, loot.spawnLocations);
    }

    /// <summary>
    /// CallerFilePath is filled in at compile time with this test file's path, so src is found
    /// beside the tests whatever the working directory is.
    /// </summary>
    private static string SourceFolder([CallerFilePath] string testFile = "") => Path.Combine(Path.GetDirectoryName(testFile), "..", "src");

    [Fact]
    public void BothSourceVersionsOfTheLootPatchCompileTogether()
    {
        // Parses every .cs file in src and compiles them as one library against the runtime's
        // trusted platform assemblies; any error diagnostic fails the test.
        var trees = Directory.GetFiles(SourceFolder(), "*.cs").Select(file => CSharpSyntaxTree.ParseText(File.ReadAllText(file), path: file));
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
            .Select(assembly => MetadataReference.CreateFromFile(assembly));
        var compilation = CSharpCompilation.Create("BothVersions", trees, references, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        Assert.Empty(compilation.GetDiagnostics().Where(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error));
    }

    [Fact]
    public void EachMissingLootPieceLogsItsOwnWarningAndChangesNothingFurther()
    {
        Host.NewViewId();
        Item dagger = ItemDatabase.Items[Prefabs.RitualDaggerId];
        var ancient = new Dictionary<ushort, int>();
        try
        {
            // The four missing pieces are checked in turn: no item under the dagger id, an item
            // without LootData, null weight tables, and tables without the LuggageAncient pool.
            LootData.AllSpawnWeightData = new Dictionary<SpawnPool, Dictionary<ushort, int>> { [SpawnPool.LuggageAncient] = ancient };
            ItemDatabase.Items.Remove(Prefabs.RitualDaggerId);
            Assert.Equal("[Warning] [ZombieDaggerMod] RitualDagger ID 173 not found.", PatchWarning());
            ItemDatabase.Items[Prefabs.RitualDaggerId] = Engine.CreateAsset("Unlootable").AddComponent<Item>();
            Assert.Equal("[Warning] [ZombieDaggerMod] RitualDagger has no LootData.", PatchWarning());
            // The ancient pool is still empty after both item warnings, so the postfix stops
            // before it touches any pool.
            Assert.Empty(ancient);

            ItemDatabase.Items[Prefabs.RitualDaggerId] = dagger;
            LootData.AllSpawnWeightData = null;
            Assert.Equal("[Warning] [ZombieDaggerMod] Loot pools are not initialized.", PatchWarning());
            // The postfix leaves null tables null and does not create them.
            Assert.Null(LootData.AllSpawnWeightData);
            LootData.AllSpawnWeightData = new Dictionary<SpawnPool, Dictionary<ushort, int>> { [SpawnPool.Luggage] = ancient };
            Assert.Equal("[Warning] [ZombieDaggerMod] LuggageAncient pool not found.", PatchWarning());
            Assert.Empty(ancient);
            // Only the Luggage entry remains, so the missing LuggageAncient pool was not added
            // either.
            Assert.Single(LootData.AllSpawnWeightData);
        }
        finally
        {
            // Puts the real dagger back and repopulates, so the pools hold their normal entries
            // for the next test.
            ItemDatabase.Items[Prefabs.RitualDaggerId] = dagger;
            LootData.PopulateLootData();
        }
    }

    [Fact]
    public void APlayerDataChangeLeavesAZombieWithItsZombieEyes()
    {
        MushroomZombie zombie = Prefabs.Zombie(Host.NewViewId(), true);
        // After the refresh, both eye renderers of a zombie still show its zombieEyeTexture.
        Assert.Equal(new[] { zombie.zombieEyeTexture, zombie.zombieEyeTexture }, Eyes(zombie.GetComponent<Character>()));
    }

    [Fact]
    public void WithoutAZombieEyeTextureAndOnAPlayerThePlayersEyesStay()
    {
        MushroomZombie zombie = Prefabs.Zombie(Host.NewViewId(), true);
        // With the zombie eye texture cleared, the zombie's eyes fall back to the player eye
        // texture, and a plain player keeps that texture too.
        zombie.zombieEyeTexture = null;
        Character character = zombie.GetComponent<Character>();
        Texture playerEyes = character.refs.customization.playerEyeTexture;
        Assert.Equal(new[] { playerEyes, playerEyes }, Eyes(character));

        Character player = Prefabs.Player(Host.NewViewId());
        playerEyes = player.refs.customization.playerEyeTexture;
        Assert.Equal(new[] { playerEyes, playerEyes }, Eyes(player));
    }
}
