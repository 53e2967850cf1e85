using System.Collections.Generic;
using UnityEngine;

namespace Regrove
{
    // With the special-wood-only setting on, the generic wood that a log or stump
    // of a special-wood tree breaks into nearby is replaced by that special wood,
    // and a removed stump drops its special wood instead of the generic one.
    internal static class Wood
    {
        // How long after something is broken the wood around it is watched.
        private const float WATCH = 3f;

        /// <summary>
        /// A place where something with special wood broke.
        /// </summary>
        private struct Watch
        {
            public Vector3 pos;
            public float radius;
            public float until;
            public int special;
            public HashSet<ZDOID> before;
        }

        private static readonly List<Watch> watches = new List<Watch>();
        private static readonly List<ZDO> near = new List<ZDO>();
        private static float next;

        // Starts a watch where an object with special wood was broken. The wood
        // already lying there is remembered, so only what appears afterwards is
        // replaced.
        public static void Broken(ZDO zdo)
        {
            int special;
            // Nothing is watched with the setting off, or for an object without special wood.
            if (!Plugin.SpecialWoodOnly.Value || !Trees.SpecialWood.TryGetValue(zdo.GetPrefab(), out special)) return;

            Vector3 pos = zdo.GetPosition();
            // Stumps are watched within 2.5 m, anything else within 4 m.
            float radius = Trees.Stumps.ContainsKey(zdo.GetPrefab()) ? 2.5f : 4f;
            HashSet<ZDOID> before = new HashSet<ZDOID>();

            Find(pos);
            foreach (ZDO other in near)
            {
                if (other.GetPrefab() == Trees.Wood) before.Add(other.m_uid);
            }

            watches.Add(new Watch { pos = pos, radius = radius, until = Time.time + WATCH, special = special, before = before });
        }

        // Ten times a second: new generic wood within a watch's radius is removed
        // and dropped again, in the same amount, as the special wood.
        public static void Update()
        {
            // Runs at most every 0.1 s, so a watch gets about 30 passes.
            if (watches.Count == 0 || Time.time < next) return;
            next = Time.time + 0.1f;

            for (int i = watches.Count - 1; i >= 0; --i)
            {
                Watch w = watches[i];

                Find(w.pos);
                foreach (ZDO zdo in near)
                {
                    // The special wood dropped here is never plain wood, since SpecialIn skips it,
                    // so it is not replaced again.
                    if (zdo.GetPrefab() != Trees.Wood || w.before.Contains(zdo.m_uid)) continue;
                    if (Utils.DistanceXZ(zdo.GetPosition(), w.pos) > w.radius) continue;

                    // Read before the drop is removed.
                    int stack = Stack(zdo);
                    Vector3 pos = zdo.GetPosition();

                    // Removed as the mod's own, so the destroy patch ignores it.
                    Stumps.Remove(zdo);
                    Drop(w.special, stack, pos);
                }

                // Dropped only after this pass, so the last pass still runs.
                if (Time.time > w.until)
                    watches.RemoveAt(i);
            }
        }

        // What a stump's own drop table gives, dropped where the stump stood, with
        // generic wood turned into the stump's special wood when the setting is on.
        public static void StumpDrops(int stump, Vector3 pos)
        {
            DropTable table;
            if (!Trees.StumpDrops.TryGetValue(stump, out table)) return;

            int special;
            Trees.SpecialWood.TryGetValue(stump, out special);

            Dictionary<int, int> counts = new Dictionary<int, int>();
            foreach (GameObject drop in table.GetDropList())
            {
                int item = StringExtensionMethods.GetStableHashCode(drop.name);
                if (item == Trees.Wood && special != 0 && Plugin.SpecialWoodOnly.Value)
                    item = special;

                // Equal items are merged: three wood entries become one drop of 3.
                int n;
                counts.TryGetValue(item, out n);
                counts[item] = n + 1;
            }

            foreach (KeyValuePair<int, int> pair in counts)
                Drop(pair.Key, pair.Value, pos + Vector3.up * 0.5f);
        }

        private static void Find(Vector3 pos)
        {
            near.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0, true), near, null);
        }

        // The stack size stored on a dropped item.
        private static int Stack(ZDO zdo)
        {
            ItemDrop prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab())?.GetComponent<ItemDrop>();
            // Not an item, so it counts as 1.
            if (prefab == null) return 1;

            ItemDrop.ItemData item = prefab.m_itemData.Clone();
            item.m_stack = 1;
            // The stored stack replaces the 1 when the drop has one; at least 1 comes back.
            ItemDrop.LoadFromZDO(item, zdo, -1);
            return Mathf.Max(1, item.m_stack);
        }

        // Spawned as item drops of at most a full stack each, with a random heading.
        internal static void Drop(int item, int stack, Vector3 pos)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(item);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            ZNetView view = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            if (drop == null || view == null) return;

            // For example, 120 with a maximum of 50 drops 50, 50 and 20. The maximum is at least
            // 1, so the loop ends.
            int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            while (stack > 0)
            {
                ItemDrop.ItemData part = drop.m_itemData.Clone();
                part.m_stack = Mathf.Min(stack, max);
                part.m_dropPrefab = prefab;
                stack -= part.m_stack;

                ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, item);
                zdo.Persistent = view.m_persistent;
                zdo.Type = view.m_type;
                zdo.Distant = view.m_distant;
                zdo.SetPrefab(item);

                zdo.SetRotation(Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                ItemDrop.SaveToZDO(part, zdo, -1);
            }
        }
    }
}
