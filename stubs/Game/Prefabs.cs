/*
 * Stand-in for the game's prefabs, which cannot be had here: builds the player, the mushroom
 * zombie, the zombie template asset "MushroomZombie_Player", the ritual dagger (item 173) and the
 * petrified statue as plain objects, so that the example and the tests spawn the same things.
 * A network spawn creates its object inactive, sets the view, then activates it.
 */
using System;
using System.Linq;
using Peak;
using Photon.Pun;
using UnityEngine;

public static class Prefabs
{
    public const ushort RitualDaggerId = 173;
    private static int nextStatueViewId = 9001;

    public static Character Player(int viewId)
    {
        Character player = Spawn("Player", viewId, true, false);
        player.gameObject.SetActive(true);
        return player;
    }

    public static MushroomZombie Zombie(int viewId, bool isMine, MushroomZombie.State state = MushroomZombie.State.Chasing)
    {
        Character character = Spawn("MushroomZombie", viewId, isMine, true);
        MushroomZombie zombie = character.gameObject.AddComponent<MushroomZombie>();
        zombie.zombieEyeTexture = new Texture { name = "Zombie Eyes" };
        zombie._currentState = state;
        character.gameObject.SetActive(true);
        return zombie;
    }

    public static MushroomZombie ZombieTemplate() => Engine.CreateAsset("MushroomZombie_Player").AddComponent<MushroomZombie>();

    /// <summary>The game's item database, holding the dagger's prefab.</summary>
    public static void LoadItemDatabase()
    {
        ItemDatabase.Items[RitualDaggerId] = Dagger(Engine.CreateAsset("RitualDagger"), 0);
    }

    public static Item Dagger(int viewId) => Dagger(new GameObject("RitualDagger"), viewId);

    private static Item Dagger(GameObject root, int viewId)
    {
        PhotonView view = root.AddComponent<PhotonView>();
        view.ViewID = viewId;
        view.IsMine = true;
        Item item = root.AddComponent<Item>();
        item.itemID = RitualDaggerId;
        LootData loot = root.AddComponent<LootData>();
        loot.banInSolo = true;
        loot.spawnLocations = SpawnPool.Luggage;
        root.AddComponent<RitualDaggerFeedBehavior>();
        return item;
    }

    /// <summary>A statue with its own look, one Bodypart per type, a dagger, and its hat anchor off.</summary>
    internal static PetrifiedScout Statue()
    {
        var root = new GameObject("PetrifiedScout");
        root.SetActive(false);
        PhotonView view = root.AddComponent<PhotonView>();
        view.ViewID = nextStatueViewId++;
        view.IsMine = true;
        PetrifiedScout statue = root.AddComponent<PetrifiedScout>();
        Look(root, "Statue", 0).hatTransform.gameObject.SetActive(false);
        statue.daggerTransform = Child(root, "Dagger").transform;
        root.SetActive(true);
        return statue;
    }

    private static Character Spawn(string name, int viewId, bool isMine, bool isBot)
    {
        var root = new GameObject(name);
        root.SetActive(false);
        PhotonView view = root.AddComponent<PhotonView>();
        view.ViewID = viewId;
        view.IsMine = isMine;
        Character character = root.AddComponent<Character>();
        character.isBot = isBot;
        root.AddComponent<CharacterCustomization>().playerEyeTexture = new Texture { name = "Player Eyes" };
        root.AddComponent<CharacterInteractible>();
        Look(root, name, viewId);
        return character;
    }

    /// <summary>The customization objects, each with its own material, three hats with the first shown, and the bodyparts placed by offset.</summary>
    private static CustomizationRefs Look(GameObject root, string name, float offset)
    {
        GameObject holder = Child(root, "Customization");
        CustomizationRefs refs = holder.AddComponent<CustomizationRefs>();
        refs.mouthRenderer = Part(holder, name + " Mouth");
        refs.accessoryRenderer = Part(holder, name + " Accessory");
        refs.hatTransform = Child(holder, "HatAnchor").transform;
        refs.playerHats = new[] { 0, 1, 2 }.Select(i => Part(refs.hatTransform.gameObject, name + " Hat " + i)).ToArray();
        refs.playerHats[1].gameObject.SetActive(false);
        refs.playerHats[2].gameObject.SetActive(false);
        refs.hatShadowMeshFilter = Child(holder, "HatShadow").AddComponent<MeshFilter>();
        refs.EyeRenderers = new[] { Part(holder, name + " Eye L"), Part(holder, name + " Eye R") };
        refs.thirdEye = Part(holder, name + " Third Eye").gameObject;
        foreach (BodypartType type in Enum.GetValues<BodypartType>())
        {
            Bodypart part = Child(root, type.ToString()).AddComponent<Bodypart>();
            part.partType = type;
            part.transform.position = new Vector3(offset, (float)type, 0);
        }
        return refs;
    }

    /// <summary>A child object with a mesh and a renderer whose material carries a texture of the same name.</summary>
    private static Renderer Part(GameObject parent, string name)
    {
        GameObject part = Child(parent, name);
        part.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        Renderer renderer = part.AddComponent<Renderer>();
        renderer.sharedMaterial = new Material(name);
        renderer.sharedMaterial.SetTexture("_MainTex", new Texture { name = name });
        return renderer;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.parent = parent.transform;
        return child;
    }
}
