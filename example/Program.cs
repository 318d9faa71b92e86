/*
 * The example host: plays the mod loader's and the game's part and no more. It loads the
 * TrueFinalAscent add-on, creates the plugin as the loader does, then runs engine frames and does
 * what the game does, while the stand-ins print the log to the console.
 */
using System;
using System.Linq;
using System.Reflection;
using Peak;
using Photon.Pun;
using TrueFinalAscent;
using UnityEngine;

// The game has the TrueFinalAscent add-on loaded before the loader creates this plugin.
Assembly.Load("TrueFinalAscent");
new GameObject("BepInEx_Manager").AddComponent<ZombieDaggerPlugin>();
Engine.Run(1);

PhotonNetwork.InRoom = true;
Prefabs.LoadItemDatabase();
LootData.PopulateLootData();

Console.WriteLine("Spore cloud template before any exists: " + FinalAscentSporeCloud.Sleeper().name);
Prefabs.ZombieTemplate();
Engine.Run(5);

MushroomZombie zombie = Prefabs.Zombie(1001, true);
Character zombieCharacter = zombie.GetComponent<Character>();
CustomizationRefs zombieLook = zombieCharacter.refs.customization.refs;
zombieLook.playerHats[0].gameObject.SetActive(false);
zombieLook.playerHats[2].gameObject.SetActive(true);
Character player = Prefabs.Player(1);
Item dagger = Prefabs.Dagger(2001);
dagger.transform.parent = player.GetBodypart(BodypartType.Hand_R).transform;
Console.WriteLine("Player can interact with the zombie: " + zombie.GetComponent<CharacterInteractible>().IsInteractible(player));
dagger.GetComponent<RitualDaggerFeedBehavior>().FeederAction(player, zombieCharacter);
Engine.Step();

PetrifiedScout statue = Resources.FindObjectsOfTypeAll<PetrifiedScout>().Single();
CustomizationRefs statueLook = statue.GetComponentInChildren<CustomizationRefs>(true);
Console.WriteLine(
    "Statue: mouth=" + statueLook.mouthRenderer.material.GetTexture("_MainTex").name +
    " | eyes=" + statueLook.EyeRenderers[0].material.GetTexture("_MainTex").name +
    " | shown hat=" + Array.FindIndex(statueLook.playerHats, hat => hat.gameObject.activeSelf) +
    " | head at " + statue.GetComponentsInChildren<Bodypart>().First(part => part.partType == BodypartType.Head).transform.position +
    " | dagger shown=" + statue.daggerTransform.gameObject.activeSelf +
    " | third eye shown=" + statueLook.thirdEye.activeSelf);
Console.WriteLine(
    "Zombie gone=" + (zombie == null) + " | dagger used up=" + (dagger == null) +
    " | skeletons=" + Resources.FindObjectsOfTypeAll<GameObject>().Count(o => o.name == "Skelly"));

Engine.Run(5);
Console.WriteLine("Spore cloud template once one exists: " + FinalAscentSporeCloud.Sleeper().name);
Assembly.Load("ZombieCrisis");
Engine.Run(125 - Engine.Now);
Console.WriteLine("Example finished at engine time " + Engine.Now + " s.");
