/*
 * Checks the statue spawned when a zombie is killed with the dagger. It copies the zombie's mouth,
 * accessory and eye textures with their render queues, the shown hat and its shadow mesh, the full
 * bodypart pose and the source character, and it shows the dagger. Further tests show that hats
 * and eyes are copied only into slots the statue has, that the statue's third eye is forced hidden
 * on every step, and that a player's statue keeps the game's own look.
 */
using System.Linq;
using HarmonyLib;
using Peak;
using UnityEngine;
using Xunit;

public class StatueTests
{
    /// <summary>
    /// Includes inactive children when searching for the customization refs.
    /// </summary>
    private static CustomizationRefs Look(Component owner) => owner.GetComponentInChildren<CustomizationRefs>(true);

    private static string MainTexture(Renderer renderer) => renderer.material.GetTexture("_MainTex").name;

    private static PetrifiedScout NewestStatue() => Resources.FindObjectsOfTypeAll<PetrifiedScout>().Last();

    /// <summary>
    /// Reads the private field by reflection to check which character the statue was spawned from.
    /// </summary>
    private static object SpawnedFrom(PetrifiedScout statue) => AccessTools.Field(typeof(PetrifiedScout), "spawnedFromCharacter").GetValue(statue);

    [Fact]
    public void ADaggerStatueTakesTheZombiesLookPoseAndDagger()
    {
        MushroomZombie zombie = Prefabs.Zombie(Host.NewViewId(), true);
        Character character = zombie.GetComponent<Character>();
        CustomizationRefs look = Look(zombie);
        // The unusual render queues 2451 to 2453 make the copied materials recognisable on the
        // statue.
        look.mouthRenderer.sharedMaterial.renderQueue = 2451;
        look.accessoryRenderer.sharedMaterial.renderQueue = 2452;
        look.EyeRenderers[0].material.renderQueue = 2453;
        // Hat 0 hidden and hat 1 shown, so of the statue's three hats only index 1 may be active.
        look.playerHats[0].gameObject.SetActive(false);
        look.playerHats[1].gameObject.SetActive(true);
        // Moves the head to an unusual place before the pose is captured, so every part's world
        // position and rotation must match this changed pose.
        character.GetBodypart(BodypartType.Head).transform.SetPositionAndRotation(new Vector3(4, 5, 6), new Quaternion(0, 1, 0, 0));
        var pose = character.GetComponentsInChildren<Bodypart>().ToDictionary(part => part.partType, part => (part.transform.position, part.transform.rotation));

        Prefabs.Dagger(Host.NewViewId()).GetComponent<RitualDaggerFeedBehavior>().FeederAction(Prefabs.Player(Host.NewViewId()), character);
        // The statue appears only after one step, as with any feed.
        Engine.Step();

        PetrifiedScout statue = NewestStatue();
        CustomizationRefs statueLook = Look(statue);
        Assert.Equal("MushroomZombie Mouth", MainTexture(statueLook.mouthRenderer));
        Assert.Equal(2451, statueLook.mouthRenderer.material.renderQueue);
        Assert.Equal("MushroomZombie Accessory", MainTexture(statueLook.accessoryRenderer));
        Assert.Equal(2452, statueLook.accessoryRenderer.material.renderQueue);
        Assert.Equal(new[] { "Zombie Eyes", "Zombie Eyes" }, statueLook.EyeRenderers.Select(MainTexture));
        Assert.Equal(2453, statueLook.EyeRenderers[0].material.renderQueue);
        Assert.Equal(new[] { false, true, false }, statueLook.playerHats.Select(hat => hat.gameObject.activeSelf));
        MeshFilter shownHat = statueLook.playerHats[1].GetComponent<MeshFilter>();
        // The shadow mesh filter takes the shown hat's mesh and its whole transform.
        Assert.Same(shownHat.sharedMesh, statueLook.hatShadowMeshFilter.sharedMesh);
        Assert.Equal(shownHat.transform.position, statueLook.hatShadowMeshFilter.transform.position);
        Assert.Equal(shownHat.transform.rotation, statueLook.hatShadowMeshFilter.transform.rotation);
        Assert.Equal(shownHat.transform.localScale, statueLook.hatShadowMeshFilter.transform.localScale);
        Assert.True(statueLook.hatTransform.gameObject.activeSelf);
        foreach (Bodypart part in statue.GetComponentsInChildren<Bodypart>(true))
        {
            Assert.Equal(pose[part.partType], (part.transform.position, part.transform.rotation));
        }
        Assert.Same(character, SpawnedFrom(statue));
        Assert.True(statue.daggerTransform.gameObject.activeSelf);
    }

    [Fact]
    public void HatsAndEyesAreCopiedOnlyWhereTheStatueHasThem()
    {
        MushroomZombie bareHeaded = Prefabs.Zombie(Host.NewViewId(), true);
        Look(bareHeaded).playerHats[0].gameObject.SetActive(false);
        // With no hat active on the zombie, none of the statue's hats is active, yet the hat
        // transform itself stays active.
        bareHeaded.GetComponent<Character>().SpawnStatue(true);
        CustomizationRefs statueLook = Look(NewestStatue());
        Assert.All(statueLook.playerHats, hat => Assert.False(hat.gameObject.activeSelf));
        Assert.True(statueLook.hatTransform.gameObject.activeSelf);

        MushroomZombie odd = Prefabs.Zombie(Host.NewViewId(), true);
        CustomizationRefs look = Look(odd);
        look.playerHats[0].gameObject.SetActive(false);
        // The only active hat is a fourth one at index 3, which the statue has no slot for.
        // Nothing is shown, and the shadow mesh stays null.
        Renderer fourthHat = new GameObject("Hat 3").AddComponent<Renderer>();
        fourthHat.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        look.playerHats = look.playerHats.Append(fourthHat).ToArray();
        // With a single zombie eye, the statue's first eye takes the zombie texture and the second
        // keeps its own Statue Eye R texture.
        look.EyeRenderers = look.EyeRenderers.Take(1).ToArray();
        odd.GetComponent<Character>().SpawnStatue(true);
        statueLook = Look(NewestStatue());
        Assert.All(statueLook.playerHats, hat => Assert.False(hat.gameObject.activeSelf));
        Assert.Null(statueLook.hatShadowMeshFilter.sharedMesh);
        Assert.Equal(new[] { "Zombie Eyes", "Statue Eye R" }, statueLook.EyeRenderers.Select(MainTexture));
    }

    [Fact]
    public void TheStatuesThirdEyeStaysHiddenEveryFrame()
    {
        Prefabs.Zombie(Host.NewViewId(), true).GetComponent<Character>().SpawnStatue(true);
        CustomizationRefs look = Look(NewestStatue());
        Renderer thirdEye = look.thirdEye.GetComponent<Renderer>();
        // After one step the third eye is inactive and its renderer disabled, and turning both
        // back on is undone by the next step.
        Engine.Step();
        Assert.False(look.thirdEye.activeSelf);
        Assert.False(thirdEye.enabled);
        look.thirdEye.SetActive(true);
        thirdEye.enabled = true;
        Engine.Step();
        Assert.False(look.thirdEye.activeSelf);
        Assert.False(thirdEye.enabled);
    }

    [Fact]
    public void APlayersStatueStaysAsTheGameMadeItAndOnlyADaggerKillShowsTheDagger()
    {
        Character player = Prefabs.Player(Host.NewViewId());
        player.SpawnStatue(true);
        PetrifiedScout statue = NewestStatue();
        // A player's statue gets no suppressor and keeps the game's Statue Mouth texture; spawning
        // it with true shows the dagger.
        Assert.Null(statue.GetComponent<ZombieStatueThirdEyeSuppressor>());
        Assert.Equal("Statue Mouth", MainTexture(Look(statue).mouthRenderer));
        Assert.True(statue.daggerTransform.gameObject.activeSelf);
        Assert.Same(player, SpawnedFrom(statue));

        // Spawning a zombie's statue with false leaves its dagger hidden.
        Prefabs.Zombie(Host.NewViewId(), true).GetComponent<Character>().SpawnStatue(false);
        Assert.False(NewestStatue().daggerTransform.gameObject.activeSelf);
    }
}
