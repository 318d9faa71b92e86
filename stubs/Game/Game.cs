/*
 * Stand-in for the game's own assembly, which cannot be had here. It holds the members that the
 * plugin calls, each doing a plain version of the game's work: characters and their look, the
 * mushroom zombie's death and skeleton, the petrified statue, feeding the ritual dagger, items and
 * loot tables. Methods that the plugin patches are kept out of inlining so that the patches hold.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum BodypartType { Hip, Torso, Head, Hand_R }

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
}

public class CharacterRefs
{
    public CharacterCustomization customization;
}

public class CharacterData
{
    public bool dead;
}

public class Character : MonoBehaviourPun
{
    public static readonly List<Character> AllCharacters = new List<Character>();
    /// <summary>Characters the game runs itself, such as mushroom zombies.</summary>
    public static readonly List<Character> AllBotCharacters = new List<Character>();

    public bool isBot;
    public CharacterRefs refs = new CharacterRefs();
    public CharacterData data = new CharacterData();

    private void Awake()
    {
        refs.customization = GetComponentInChildren<CharacterCustomization>(true);
        (isBot ? AllBotCharacters : AllCharacters).Add(this);
    }

    /// <summary>Looks among the players only.</summary>
    public static bool GetCharacterWithPhotonID(int id, out Character character)
    {
        character = AllCharacters.Find(c => c && c.photonView.ViewID == id);
        return character != null;
    }

    public Bodypart GetBodypart(BodypartType type) =>
        Array.Find(GetComponentsInChildren<Bodypart>(true), part => part.partType == type);

    /// <summary>Builds a statue and tells every client, through the statue's view, whom it stands for.</summary>
    public void SpawnStatue(bool killedByDagger)
    {
        PetrifiedScout statue = Prefabs.Statue();
        statue.photonView.RPC("RPC_SpawnPetrifiedScout", RpcTarget.All, photonView.ViewID, killedByDagger);
    }
}

public class CustomizationRefs : MonoBehaviour
{
    public Renderer mouthRenderer;
    public Renderer accessoryRenderer;
    public Renderer[] playerHats;
    public MeshFilter hatShadowMeshFilter;
    public Transform hatTransform;
    public Renderer[] EyeRenderers;
    public GameObject thirdEye;
}

public class CharacterCustomization : MonoBehaviour
{
    public CustomizationRefs refs;
    public Texture playerEyeTexture;

    private void Awake()
    {
        refs = GetComponentInChildren<CustomizationRefs>(true);
    }

    /// <summary>Re-applies the player's look, which puts the player's eye texture back on the eyes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerDataChange()
    {
        foreach (Renderer eye in refs.EyeRenderers) eye.material.SetTexture("_MainTex", playerEyeTexture);
    }
}

public class MushroomZombie : MonoBehaviourPun
{
    public enum State { Chasing, Dead }

    public State _currentState;
    public Texture zombieEyeTexture;
    private Character character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        character = GetComponent<Character>();
        if (zombieEyeTexture) SetZombieEyes();
    }

    private void Die()
    {
        _currentState = State.Dead;
        character.data.dead = true;
    }

    private void SetZombieEyes()
    {
        foreach (Renderer eye in character.refs.customization.refs.EyeRenderers) eye.material.SetTexture("_MainTex", zombieEyeTexture);
    }

    /// <summary>Leaves a skeleton on every client, then removes the zombie.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyZombie()
    {
        photonView.RPC("RPC_SpawnSkelly", RpcTarget.All);
        Destroy(gameObject);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SpawnSkelly()
    {
        new GameObject("Skelly").transform.position = transform.position;
    }
}

public class PetrifiedScout : MonoBehaviourPun
{
    public Transform daggerTransform;
    private Character spawnedFromCharacter;

    /// <summary>The game's own setup: the statue stands for the player with this view ID.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SpawnPetrifiedScout(int characterID, bool killedByDagger)
    {
        if (Character.GetCharacterWithPhotonID(characterID, out Character character)) spawnedFromCharacter = character;
    }
}

public class CharacterInteractible : MonoBehaviour
{
    public Character character;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    /// <summary>The game lets players interact with players only.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInteractible(Character interactor) => !character.isBot;
}

public class Item : MonoBehaviour
{
    public ushort itemID;

    /// <summary>Removes the used item after a frame.</summary>
    public IEnumerator ConsumeDelayed(bool ignoreActions)
    {
        yield return null;
        Destroy(gameObject);
    }
}

public static class ItemDatabase
{
    public static readonly Dictionary<ushort, Item> Items = new Dictionary<ushort, Item>();

    public static bool TryGetItem(ushort itemID, out Item item) => Items.TryGetValue(itemID, out item);
}

[Flags]
public enum SpawnPool { None = 0, Luggage = 1, LuggageAncient = 4 }

public class LootData : MonoBehaviour
{
    public static Dictionary<SpawnPool, Dictionary<ushort, int>> AllSpawnWeightData;

    public bool banInSolo;
    public SpawnPool spawnLocations;
    public int spawnWeight = 10;

    /// <summary>Fills one weight table per pool with every database item that may spawn there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PopulateLootData()
    {
        AllSpawnWeightData = new Dictionary<SpawnPool, Dictionary<ushort, int>>();
        foreach (SpawnPool pool in Enum.GetValues<SpawnPool>())
        {
            if (pool == SpawnPool.None) continue;
            var weights = AllSpawnWeightData[pool] = new Dictionary<ushort, int>();
            foreach (Item item in ItemDatabase.Items.Values)
            {
                LootData loot = item.GetComponent<LootData>();
                if (loot != null && (loot.spawnLocations & pool) != 0) weights[item.itemID] = loot.spawnWeight;
            }
        }
    }
}

namespace Peak
{
    public class RitualDaggerFeedBehavior : MonoBehaviourPun
    {
        private Item item;

        private void Awake()
        {
            item = GetComponent<Item>();
        }

        /// <summary>Buffs the fed character on every client, then uses the dagger up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FeederAction(Character feeder, Character fedCharacter)
        {
            photonView.RPC("RPC_RitualDaggerBuff", RpcTarget.All, fedCharacter.photonView.ViewID);
            item.StartCoroutine(item.ConsumeDelayed(false));
        }

        [PunRPC]
        public void RPC_RitualDaggerBuff(int viewID)
        {
            Debug.Log("Ritual dagger buff for character " + viewID);
        }
    }
}
