using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Regrove;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Regrove.Tests
{
    // One server for the whole run, as the mod keeps its state in statics: the stand-in world and
    // the plug-in loaded as BepInEx loads it, with everything printed kept in Log. Each test works
    // in a spot of its own.
    internal static class Host
    {
        public static readonly StringWriter Log = new StringWriter();
        public static readonly Vector3 East = new Vector3(1f, 0f, 0f);
        private static int spots;

        static Host()
        {
            // Output may come from threads other than the test's, so the writer is synchronized;
            // tests look for the plug-in's lines in Log.
            Console.SetOut(TextWriter.Synchronized(Log));
            // A new folder each run, so the settings file is always written fresh from the
            // defaults.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "regrove-tests-" + Guid.NewGuid());
            // Everything with z below 2000 is meadows, the rest swamp.
            DedicatedServer.Start(point => point.z < 2000f ? Heightmap.Biome.Meadows : Heightmap.Biome.Swamp);
            Chainloader.Start(typeof(Plugin).Assembly);
            // One second of frames so the plug-in finishes starting before the first test.
            Run(1f);
        }

        public static string ConfigPath => Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg");
        public static string ConfigText => File.ReadAllText(ConfigPath);

        public static void Run(float seconds, float frame = 0.1f)
        {
            // The 0.001 slack keeps float error in t from adding a frame: Run(0.3f) runs three 0.1
            // s frames.
            for (float t = 0f; t < seconds - 0.001f; t += frame) MonoBehaviour.RunFrame(frame);
        }

        public static bool RunUntil(Func<bool> done, float seconds)
        {
            // The seconds are a cap; it stops at the first half-second frame after done turns
            // true.
            for (float t = 0f; t < seconds && !done(); t += 0.5f) MonoBehaviour.RunFrame(0.5f);
            return done();
        }

        // A fresh spot, with what earlier tests left in the world taken away.
        public static Vector3 Spot()
        {
            // Copied with ToList first, as the removals change the sector lists being walked.
            foreach (ZDO zdo in ZDOMan.instance.m_objectsBySector.Where(s => s != null).SelectMany(s => s).ToList())
                Stumps.Remove(zdo);
            // Players from earlier tests would otherwise count as near.
            ZNet.instance.m_peers.Clear();
            int n = ++spots;
            // Spots are 640 m apart, ten to a row: spot 1 is (-2560, 0, -1600), spot 10 is (-3200,
            // 0, -960). z stays below 2000, in meadows, for spots up to 59.
            return new Vector3(640f * (n % 10) - 3200f, 0f, 640f * (n / 10) - 1600f);
        }

        public static ZDO Spawn(string prefab, Vector3 at) => ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode());

        // As the game fells a tree: the tree goes, and its stump stands where it stood.
        public static ZDO Fell(ZDO tree)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(tree.GetPrefab());
            ZDOMan.instance.DestroyZDO(tree);
            return Spawn(prefab.GetComponent<TreeBase>().m_stubPrefab.name, tree.GetPosition());
        }

        public static bool Exists(ZDO zdo) => ZDOMan.instance.GetZDO(zdo.m_uid) != null;

        // The objects of one prefab within a radius.
        public static List<ZDO> Near(Vector3 at, string prefab, float radius = 0.5f)
        {
            var found = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(1, 0), found);
            return found.Where(z => z.GetPrefab() == prefab.GetStableHashCode() && Utils.DistanceXZ(z.GetPosition(), at) <= radius).ToList();
        }

        public static int Stack(ZDO item)
        {
            var data = new ItemDrop.ItemData();
            ItemDrop.LoadFromZDO(data, item, -1);
            return data.m_stack;
        }

        public static ZNetPeer Player(Vector3 at)
        {
            // The uid differs per spot.
            var peer = new ZNetPeer { m_uid = 1000 + spots, m_refPos = at };
            ZNet.instance.m_peers.Add(peer);
            return peer;
        }

        // A setting changed as an admin would, in the settings file, once the mod has read it back;
        // put back when disposed.
        public static IDisposable Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            Change(entry, value);
            return new Undo(() => Change(entry, old));
        }

        private static void Change<T>(ConfigEntry<T> entry, T value)
        {
            // An unchanged value brings no reload, so Settle would wait out all its tries.
            if (EqualityComparer<T>.Default.Equals(entry.Value, value)) return;
            int reloads = Plugin.Reloads;
            entry.Value = value;
            Settle(reloads);
        }

        public static void Settle(int reloads)
        {
            // Stops at the first reload or after 100 tries, about 2 s of real time and 30 s of
            // game time.
            for (int i = 0; i < 100 && Plugin.Reloads == reloads; i++)
            {
                // The sleep gives the file change time to be noticed off the main thread; the
                // frames let the mod's delay pass.
                Thread.Sleep(20);
                Run(0.3f);
            }
        }

        private sealed class Undo(Action undo) : IDisposable
        {
            public void Dispose() => undo();
        }
    }
}
