/*
 * The host for every test, set up once per test run as the loader and the game set it up: the
 * TrueFinalAscent add-on loaded, the plugin created on a GameObject, a room joined, the item
 * database loaded. A second plugin would patch everything twice, and the plugin keeps static
 * state, so the tests run one after another. The log is kept with the engine time of each line.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Host
{
    private sealed class LogWriter : StringWriter
    {
        public readonly List<(double time, string line)> Lines = new List<(double, string)>();

        public override void WriteLine(string value) => Lines.Add((Engine.Now, value));
    }

    private static readonly LogWriter Writer = new LogWriter();
    private static int lastViewId = 100;

    static Host()
    {
        System.Console.SetOut(Writer);
        Assembly.Load("TrueFinalAscent");
        new GameObject("BepInEx_Manager").AddComponent<ZombieDaggerPlugin>();
        PhotonNetwork.InRoom = true;
        Prefabs.LoadItemDatabase();
    }

    public static List<(double time, string line)> Log => Writer.Lines;

    /// <summary>The place in the log from which Since reads.</summary>
    public static int Mark => Writer.Lines.Count;

    public static string[] Since(int mark) => Writer.Lines.Skip(mark).Select(entry => entry.line).ToArray();

    public static int NewViewId() => ++lastViewId;
}
