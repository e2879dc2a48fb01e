// Test helper: one world for the whole run, started through the example's own start, with what the
// console prints caught for the test that typed it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Vorehalla.Tests.ByName", "Vorehalla.Tests")]

namespace Vorehalla.Tests
{
    /// <summary>The test classes in the order of their names, so that every run of the suite takes the same steps
    /// in the one world, with the same rolls (xunit would take them in another order each run).</summary>
    public class ByName : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
    }

    internal static class Game
    {
        private static readonly object Gate = new object();
        private static bool _started;

        /// <summary>What the plug-in's start printed.</summary>
        public static string StartLog { get; private set; } = "";

        public static Player Me
        {
            get { Start(); return Player.m_localPlayer; }
        }

        public static void Start()
        {
            // The lock makes the start run only once, even when two threads call it.
            lock (Gate)
            {
                if (_started) return;
                // Set before the start runs, so a start that throws is not tried again; later
                // tests go on in that world.
                _started = true;
                // A fresh folder for each run, so no files are left over from an earlier run.
                string root = Path.Combine(Path.GetTempPath(), "vorehalla-tests-" + Guid.NewGuid().ToString("N"));
                UnityEngine.Random.InitState(1);   // the AI's rolls the same in every run of the suite
                StartLog = Caught(() => Example.Host.Start(root));
            }
        }

        /// <summary>Runs input lines as the example reads them and returns all that was printed.</summary>
        public static string Type(params string[] lines)
        {
            Start();
            // The lines run in order, and the output of all of them comes back as one string.
            return Caught(() => { foreach (var line in lines) Example.Host.Line(line); });
        }

        private static string Caught(Action run)
        {
            var was = System.Console.Out;
            var into = new StringWriter();
            System.Console.SetOut(into);
            // Console.Out is restored even if run throws; then nothing caught is echoed or
            // returned.
            try { run(); }
            finally { System.Console.SetOut(was); }
            // Echoed to the real console as well, so the test runner's output still shows it.
            was.Write(into.ToString());
            return into.ToString();
        }

        /// <summary>Puts the nearest creature of that prefab a step in front of the player, in swallowing reach.</summary>
        public static Character InReach(string prefab)
        {
            Character found = null;
            foreach (var c in Character.GetAllCharacters())
                if (Utils.GetPrefabName(c.gameObject) == prefab) found = c;
            Transform me = Me.transform;
            found.transform.position = me.position + me.forward * 1.5f;
            return found;
        }

        /// <summary>Runs the test on a cleared world and puts the player back as it was, out of any stomach.</summary>
        public static void Kept(Action test)
        {
            var me = Me;
            Vector3 at = me.transform.position;
            Quaternion facing = me.transform.rotation;
            Type("wait 5");   // past any respite left from an earlier escape
            Clear();          // and without what the world spawned meanwhile
            try { test(); }
            finally
            {
                Clear();
                Type("vorehalla_room remove");
                me.SetHealth(me.GetMaxHealth());
                Back(at, facing);
                Type("wait 5");   // past the respite after the release
            }
        }

        /// <summary>Puts the player back on the spot and makes that the way out of a stomach again: the way out of the last
        /// swallow (up in a hand, out at sea) is kept, and `vorehalla_gut out` takes it too.</summary>
        public static void Back(Vector3 at, Quaternion facing)
        {
            Me.TeleportTo(at, facing, false);
            Type("vorehalla_gut", "wait 1", "vorehalla_gut out", "wait 0.1");   // out once the entry's pin is over
        }

        /// <summary>Destroys every character but the local player, gets the player up whole if something
        /// killed it, and lets a frame carry it out.</summary>
        public static void Clear()
        {
            Start();
            foreach (var c in Character.GetAllCharacters().ToArray())
                if (c != Player.m_localPlayer) ZNetScene.instance.Destroy(c.gameObject);
            // m_dead is cleared first, so a player something killed gets up with full health.
            Me.m_dead = false;
            Me.SetHealth(Me.GetMaxHealth());
            // Unity's Object.Destroy only takes effect at the end of the frame, so a frame is
            // stepped to finish it.
            Frames.Step();
        }
    }
}
