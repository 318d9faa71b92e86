/*
 * Follows a dagger sacrifice from the feed action to the statue. The owner of the zombie's view
 * sacrifices it at once, while a non-owner sends repeated requests until a mark arrives. The mark
 * kept per view id decides whether destroying a zombie leaves a statue or a skeleton. Other tests
 * cover a patch that skips the original feed action, a view id reused by a new zombie, which
 * characters can be interacted with, and that only the owner spawns the statue. Tests pass true to
 * Prefabs.Zombie for a locally owned zombie and false for a remote one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;
using Xunit;

public class SacrificeTests
{
    /// <summary>Stands for the owner's side of the network: records when a sacrifice request arrives.</summary>
    private class RequestCounter : MonoBehaviour
    {
        /// <summary>
        /// Keeps the engine time of each arrival, so that both the number of requests and their
        /// spacing can be checked.
        /// </summary>
        public readonly List<double> times = new List<double>();

        /// <summary>
        /// Uses the same RPC name as the sacrifice handler. Attached to the zombie's object, it
        /// receives every request sent through that view.
        /// </summary>
        [PunRPC]
        public void RPC_RequestZombieSacrifice() => times.Add(Engine.Now);
    }

    /// <summary>
    /// Die is not public, so it is fetched by reflection and invoked to kill a zombie without a
    /// sacrifice.
    /// </summary>
    private static readonly MethodInfo Die = AccessTools.Method(typeof(MushroomZombie), "Die");

    /// <summary>
    /// The search also finds inactive objects, so tests compare counts taken before and after an
    /// action rather than absolute numbers.
    /// </summary>
    private static int Statues => Resources.FindObjectsOfTypeAll<PetrifiedScout>().Length;

    private static int Skeletons => Resources.FindObjectsOfTypeAll<GameObject>().Count(o => o.name == "Skelly");

    /// <summary>
    /// Each feed uses a fresh dagger and a fresh feeding player, each with a new view id.
    /// </summary>
    private static void Feed(MushroomZombie zombie) =>
        Prefabs.Dagger(Host.NewViewId()).GetComponent<RitualDaggerFeedBehavior>()
            .FeederAction(Prefabs.Player(Host.NewViewId()), zombie.GetComponent<Character>());

    /// <summary>
    /// A Harmony prefix that returns false makes the original method skip its body.
    /// </summary>
    private static bool SkipOriginal() => false;

    [Fact]
    public void FeedingTheDaggerToAnOwnedZombieLeavesOneStatueAndNoSkeleton()
    {
        MushroomZombie zombie = Prefabs.Zombie(Host.NewViewId(), true);
        int id = zombie.photonView.ViewID, statues = Statues, skeletons = Skeletons;
        // The mark is not set during the feed call itself. One engine step later the zombie is
        // marked, dead and destroyed, with one statue added and no skeleton.
        Feed(zombie);
        Assert.False(ZombieSacrificeNetwork.WasKilledByDagger(id));
        Engine.Step();
        Assert.True(ZombieSacrificeNetwork.WasKilledByDagger(id));
        Assert.Equal(MushroomZombie.State.Dead, zombie._currentState);
        // Unity's overloaded == reports a destroyed object as null.
        Assert.True(zombie == null);
        Assert.Equal(statues + 1, Statues);
        Assert.Equal(skeletons, Skeletons);
    }

    [Fact]
    public void ANonOwnerRequestsFiveTimesUntilTheMarkArrivesAndNotOutsideARoom()
    {
        MushroomZombie zombie = Prefabs.Zombie(Host.NewViewId(), false);
        RequestCounter requests = zombie.gameObject.AddComponent<RequestCounter>();
        Feed(zombie);
        // Requests leave at 0, 0.75, 1.5, 2.25 and 3.0 seconds, and then stop even though five
        // seconds pass, so five is the cap. The zombie is still alive because no mark came back.
        Engine.Run(5);
        Assert.Equal(5, requests.times.Count);
        Assert.All(requests.times.Zip(requests.times.Skip(1)), pair => Assert.Equal(0.75, pair.Second - pair.First));
        Assert.True(zombie != null);

        MushroomZombie marked = Prefabs.Zombie(Host.NewViewId(), false);
        RequestCounter markedRequests = marked.gameObject.AddComponent<RequestCounter>();
        marked.GetComponent<ZombieSacrificeNetwork>().RequestSacrifice();
        Engine.Run(0.75);
        // The mark arrives after the second request at 0.75 s and stops the retries: three more
        // seconds leave the count at 2.
        marked.photonView.RPC("RPC_MarkDaggerSacrifice", RpcTarget.AllViaServer, marked.photonView.ViewID);
        Engine.Run(3);
        Assert.Equal(2, markedRequests.times.Count);

        MushroomZombie outside = Prefabs.Zombie(Host.NewViewId(), false);
        RequestCounter outsideRequests = outside.gameObject.AddComponent<RequestCounter>();
        // Outside a room a request only logs a warning and sends nothing; finally restores InRoom
        // for the later tests.
        PhotonNetwork.InRoom = false;
        try
        {
            int mark = Host.Mark;
            outside.GetComponent<ZombieSacrificeNetwork>().RequestSacrifice();
            Engine.Run(1);
            Assert.Contains("[Warning] [ZombieDaggerMod] Cannot request sacrifice outside a room.", Host.Since(mark));
            Assert.Empty(outsideRequests.times);
        }
        finally { PhotonNetwork.InRoom = true; }
    }

    [Fact]
    public void WhenAnotherPatchSkipsFeederActionThePostfixBuffsAndUsesUpTheDagger()
    {
        var other = new Harmony("tests.skip-feeder-action");
        // A second Harmony instance with its own id adds the skipping prefix, and UnpatchAll on
        // that id in finally removes only that prefix, leaving the plugin's patches in place.
        other.Patch(AccessTools.Method(typeof(RitualDaggerFeedBehavior), "FeederAction"), prefix: new HarmonyMethod(typeof(SacrificeTests), nameof(SkipOriginal)));
        try
        {
            Character fed = Prefabs.Player(Host.NewViewId());
            Item dagger = Prefabs.Dagger(Host.NewViewId());
            int mark = Host.Mark;
            dagger.GetComponent<RitualDaggerFeedBehavior>().FeederAction(Prefabs.Player(Host.NewViewId()), fed);
            Engine.Step();
            // Although the original method body is skipped, the buff line is logged exactly once,
            // and the dagger is used up after one step.
            Assert.Single(Host.Since(mark), line => line == "Ritual dagger buff for character " + fed.photonView.ViewID);
            Assert.True(dagger == null);
        }
        finally { other.UnpatchAll(other.Id); }
    }

    [Fact]
    public void ARequestSacrificesTheZombieAtItsOwnerOnly()
    {
        MushroomZombie owned = Prefabs.Zombie(Host.NewViewId(), true);
        // The request handler acts only where the view is owned. The owned zombie is marked and
        // dead without an engine step, while the remote one stays unmarked and chasing.
        owned.photonView.RPC("RPC_RequestZombieSacrifice", RpcTarget.AllViaServer);
        Assert.True(ZombieSacrificeNetwork.WasKilledByDagger(owned.photonView.ViewID));
        Assert.Equal(MushroomZombie.State.Dead, owned._currentState);

        MushroomZombie remote = Prefabs.Zombie(Host.NewViewId(), false);
        remote.photonView.RPC("RPC_RequestZombieSacrifice", RpcTarget.AllViaServer);
        Assert.False(ZombieSacrificeNetwork.WasKilledByDagger(remote.photonView.ViewID));
        Assert.Equal(MushroomZombie.State.Chasing, remote._currentState);
    }

    [Fact]
    public void ALivingZombieThatReusesASacrificedViewIdStartsUnmarked()
    {
        int id = Host.NewViewId();
        // Sacrifices a zombie and steps so it is destroyed, leaving its view id marked.
        ZombieSacrificeNetwork.ProcessSacrifice(Prefabs.Zombie(id, true));
        Engine.Step();
        int statues = Statues, skeletons = Skeletons;

        MushroomZombie reused = Prefabs.Zombie(id, true);
        // A living zombie created with that same id starts unmarked, so destroying it leaves a
        // skeleton rather than a statue.
        Assert.False(ZombieSacrificeNetwork.WasKilledByDagger(id));
        Assert.NotNull(reused.GetComponent<ZombieSacrificeNetwork>());
        reused.DestroyZombie();
        Assert.Equal(skeletons + 1, Skeletons);
        Engine.Step();
        // Sacrificing yet another zombie on that id still yields exactly one new statue.
        ZombieSacrificeNetwork.ProcessSacrifice(Prefabs.Zombie(id, true));
        Assert.Equal(statues + 1, Statues);

        int deadId = Host.NewViewId();
        Prefabs.Zombie(deadId, false).photonView.RPC("RPC_MarkDaggerSacrifice", RpcTarget.AllViaServer, deadId);
        // A zombie created already dead under a marked id leaves the mark in place.
        Prefabs.Zombie(deadId, false, MushroomZombie.State.Dead);
        Assert.True(ZombieSacrificeNetwork.WasKilledByDagger(deadId));
    }

    [Fact]
    public void OnlyALivingZombieBecomesInteractibleAndGetsTheHandler()
    {
        Character player = Prefabs.Player(Host.NewViewId());
        MushroomZombie zombie = Prefabs.Zombie(Host.NewViewId(), true);
        // Removes the handler; the interactibility check must add it back to a living zombie.
        Object.Destroy(zombie.GetComponent<ZombieSacrificeNetwork>());
        Engine.Step();
        Assert.True(zombie.GetComponent<CharacterInteractible>().IsInteractible(player));
        Assert.NotNull(zombie.GetComponent<ZombieSacrificeNetwork>());

        MushroomZombie dead = Prefabs.Zombie(Host.NewViewId(), true);
        Die.Invoke(dead, null);
        // A dead zombie and a bot are both refused as interaction targets.
        Assert.False(dead.GetComponent<CharacterInteractible>().IsInteractible(player));
        Character bot = Prefabs.Player(Host.NewViewId());
        bot.isBot = true;
        Assert.False(bot.GetComponent<CharacterInteractible>().IsInteractible(player));
    }

    [Fact]
    public void OnlyTheOwnerOfADaggerKillSpawnsAStatueAndOnlyOnce()
    {
        MushroomZombie zombie = Prefabs.Zombie(Host.NewViewId(), true);
        int statues = Statues, skeletons = Skeletons;
        // Sacrificing and then destroying an owned zombie adds exactly one statue, not two.
        ZombieSacrificeNetwork.ProcessSacrifice(zombie);
        zombie.DestroyZombie();
        Assert.Equal(statues + 1, Statues);

        // Destroying an unmarked zombie adds a skeleton and no statue.
        Prefabs.Zombie(Host.NewViewId(), true).DestroyZombie();
        Assert.Equal(statues + 1, Statues);
        Assert.Equal(skeletons + 1, Skeletons);

        MushroomZombie remote = Prefabs.Zombie(Host.NewViewId(), false);
        // A marked remote zombie killed with Die and then destroyed spawns neither a statue nor a
        // skeleton here.
        remote.photonView.RPC("RPC_MarkDaggerSacrifice", RpcTarget.AllViaServer, remote.photonView.ViewID);
        Die.Invoke(remote, null);
        remote.DestroyZombie();
        Assert.Equal(statues + 1, Statues);
        Assert.Equal(skeletons + 1, Skeletons);
    }
}
