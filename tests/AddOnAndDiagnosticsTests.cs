/*
 * Checks three behaviours of the plugin that play out over engine time: the spore cloud's
 * placeholder and its template retry, the late patch of the Zombie Crisis add-on, and the template
 * diagnostics with their scan schedule and tracker. Each test reads the shared host log. Most take
 * a mark just before the step they watch, but the schedule test reads the whole run with the time
 * each line was written. Because the log and the clock are shared by every test, times such as 10,
 * 35 and 75 seconds are measured from the start of the run.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using TrueFinalAscent;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class AddOnAndDiagnosticsTests
{
    /// <summary>
    /// Reads the private static search flag by reflection. It stays false for a while after a
    /// template appears and turns true after further running.
    /// </summary>
    private static bool Searched => (bool)AccessTools.Field(typeof(FinalAscentSporeCloud), "_searched").GetValue(null);

    /// <summary>
    /// Returns the engine time of each scan-begin line for one reason. The trailing " |" in the
    /// prefix stops a reason from matching a longer reason that starts with the same text.
    /// </summary>
    private static double[] ScanTimes(string reason) =>
        Host.Log.Where(entry => entry.line.StartsWith("[ZombieDaggerDiag] Template scan BEGIN | reason=" + reason + " |")).Select(entry => entry.time).ToArray();

    [Fact]
    public void TheSporeCloudGetsOnePlaceholderUntilTheRetryFindsATemplate()
    {
        Host.NewViewId();
        // With no template present, Sleeper hands back a placeholder named MushroomZombie, and a
        // second call must return that same object rather than a new one.
        GameObject placeholder = FinalAscentSporeCloud.Sleeper();
        Assert.Equal("MushroomZombie", placeholder.name);
        Assert.Same(placeholder, FinalAscentSporeCloud.Sleeper());

        MushroomZombie template = Prefabs.ZombieTemplate();
        try
        {
            // Once a template exists, three seconds are not enough to set the search flag, yet
            // Sleeper already returns the template; three more seconds set the flag.
            Engine.Run(3);
            Assert.False(Searched);
            Assert.Same(template.gameObject, FinalAscentSporeCloud.Sleeper());
            Engine.Run(3);
            Assert.True(Searched);
        }
        finally
        {
            // Destroying the template and stepping once keeps later tests from finding it.
            Object.Destroy(template.gameObject);
            Engine.Step();
        }
    }

    [Fact]
    public void ZombieCrisisIsPatchedWithinTwoSecondsOfLoadingAndSparesDaggerKills()
    {
        Host.NewViewId();
        // Four seconds in, no compatibility line has been logged, because the add-on assembly is
        // not loaded yet.
        Engine.Run(4);
        Assert.DoesNotContain(Host.Log, entry => entry.line.Contains("Zombie Crisis compatibility"));

        int mark = Host.Mark;
        // Loading the add-on assembly here is what lets the patch happen, and the test allows two
        // seconds of engine time for it.
        MethodInfo isCrisisZombie = Assembly.Load("ZombieCrisis").GetType("ZombieCrisis.ZombieCrisisPlugin").GetMethod("IsCrisisZombie");
        Engine.Run(2);
        Assert.Contains("[ZombieDaggerMod] Zombie Crisis compatibility installed.", Host.Since(mark));
        Assert.Contains("com.mivaro.peak.zombiedagger.zombiecrisis", Harmony.GetPatchInfo(isCrisisZombie).Owners);

        MushroomZombie daggerKill = Prefabs.Zombie(Host.NewViewId(), false);
        // Marks one zombie as a dagger kill over the network. The patched method must then drop it
        // from the crisis, while an unmarked living zombie still counts.
        daggerKill.photonView.RPC("RPC_MarkDaggerSacrifice", RpcTarget.AllViaServer, daggerKill.photonView.ViewID);
        Assert.False((bool)isCrisisZombie.Invoke(null, new object[] { daggerKill }));
        Assert.True((bool)isCrisisZombie.Invoke(null, new object[] { Prefabs.Zombie(Host.NewViewId(), false) }));
    }

    [Fact]
    public void DiagnosticsScanOnScheduleAndTrackTheTemplateUntilItIsLost()
    {
        Prefabs.Zombie(Host.NewViewId(), true);
        MushroomZombie template = Prefabs.ZombieTemplate();
        int id = template.gameObject.GetInstanceID();
        int mark = Host.Mark;
        Engine.Run(5);
        // The acquired line carries the template's instance id, and the lost warning is matched by
        // the same id after the template is destroyed.
        Assert.Contains(Host.Since(mark), line => line.StartsWith("[ZombieDaggerDiag] TARGET ACQUIRED | name=MushroomZombie_Player | instanceId=" + id + " |"));
        Object.Destroy(template.gameObject);
        mark = Host.Mark;
        Engine.Run(5);
        Assert.Contains(Host.Since(mark), line => line.StartsWith("[Warning] [ZombieDaggerDiag] TRACKED TEMPLATE LOST | previousInstanceId=" + id + " |"));
        // Runs on to at least 121 seconds of engine time so that every scheduled scan and tracker
        // sample has happened; Math.Max passes zero if earlier tests already went past that time.
        Engine.Run(Math.Max(0, 121 - Engine.Now));

        Assert.Equal(new[] { 0.0 }, ScanTimes("Plugin.Awake"));
        // The delays chain from one scan to the next: 10, then 10 + 25 = 35, then 35 + 40 = 75,
        // and each reason appears exactly once.
        Assert.Equal(new[] { 10.0, 35.0, 75.0 }, new[] { "10", "25", "40" }.Select(delay => ScanTimes("Delayed scan after " + delay + " seconds").Single()));
        int firstAwake = Host.Log.FindIndex(entry => entry.line.StartsWith("[ZombieDaggerDiag] MushroomZombie.Awake |"));
        // The first zombie Awake must start a scan on the very next log line, and only once in the
        // whole run.
        Assert.StartsWith("[ZombieDaggerDiag] Template scan BEGIN | reason=First MushroomZombie.Awake |", Host.Log[firstAwake + 1].line);
        Assert.Single(ScanTimes("First MushroomZombie.Awake"));
        // Every scan that begins also logs its end.
        Assert.Equal(Host.Log.Count(entry => entry.line.StartsWith("[ZombieDaggerDiag] Template scan BEGIN")), Host.Log.Count(entry => entry.line.StartsWith("[ZombieDaggerDiag] Template scan END")));
        // Counts the periodic sample lines, leaving out any line that mentions TEMPLATE. Exactly
        // 24 are expected, the last numbered 24, and the tracker logs its finish once.
        string[] samples = Host.Log.Select(entry => entry.line).Where(line => line.Contains("| sample=") && !line.Contains("TEMPLATE")).ToArray();
        Assert.Equal(24, samples.Length);
        Assert.Contains("| sample=24 |", samples.Last());
        Assert.Single(Host.Log, entry => entry.line == "[ZombieDaggerDiag] Template tracker finished");
    }
}
