using System;
using System.Collections.Generic;
using UnityEngine;

namespace Regrove
{
    // What grows where.
    //
    // Trees and their stumps are told apart by their components: a tree carries the
    // tree component and the stump it turns into, and the plant component of a
    // sapling names the trees it grows into.
    internal static class Trees
    {
        // The trees each stump can come from.
        public static readonly Dictionary<int, List<int>> Stumps = new Dictionary<int, List<int>>();

        // And back again, the other way.
        public static readonly Dictionary<int, int> StumpOf = new Dictionary<int, int>();

        // The sapling a tree regrows from, wherever one has been found.
        public static readonly Dictionary<int, int> SaplingOf = new Dictionary<int, int>();
        /// <summary>
        /// Every sapling some tree regrows from, used to count regrowing saplings.
        /// </summary>
        public static readonly HashSet<int> Saplings = new HashSet<int>();

        /// <summary>
        /// Ward prefab to its radius. Pieces holds every prefab with a Piece component.
        /// </summary>
        public static readonly Dictionary<int, float> WardRadius = new Dictionary<int, float>();
        public static readonly HashSet<int> Pieces = new HashSet<int>();

        // The special wood a log, or a stump whose tree breaks into such logs, drops
        // instead of the generic one.
        public static readonly Dictionary<int, int> SpecialWood = new Dictionary<int, int>();

        // What a stump's own drop table gives when it is broken.
        public static readonly Dictionary<int, DropTable> StumpDrops = new Dictionary<int, DropTable>();

        public static readonly int Wood = StringExtensionMethods.GetStableHashCode("Wood");

        // Which trees the exclusion setting names, worked out once per tree.
        private static readonly Dictionary<int, bool> excluded = new Dictionary<int, bool>();

        // A tree that no sapling names is matched by its name to the tree of its
        // family that one does.
        private static readonly (string, string)[] families =
        {
            ("birch", "Birch1"),
            ("fir", "FirTree"),
            ("pine", "Pinetree_01"),
        };

        /// <summary>
        /// Set only at the end of Load, after every table is filled. Load does nothing once it is
        /// set.
        /// </summary>
        public static bool Ready { get; private set; }

        public static void Load()
        {
            ZNetScene scene = ZNetScene.instance;
            // Returns early while prefabs are not registered; the caller retries.
            if (Ready || scene == null || scene.m_prefabs == null || scene.m_prefabs.Count == 0)
                return;

            // Grown prefab to the first sapling that names it.
            Dictionary<int, int> grownFrom = new Dictionary<int, int>();
            Dictionary<int, GameObject> logOf = new Dictionary<int, GameObject>();

            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null) continue;
                // Keys are hashes of prefab names, the same value a ZDO holds as its prefab.
                int hash = StringExtensionMethods.GetStableHashCode(prefab.name);

                PrivateArea area = prefab.GetComponent<PrivateArea>();
                if (area != null) WardRadius[hash] = area.m_radius;

                if (prefab.GetComponent<Piece>() != null) Pieces.Add(hash);

                TreeBase tree = prefab.GetComponentInChildren<TreeBase>(true);
                // A tree component without a stump does not make the prefab a tree. It is checked
                // as a log or a plant instead.
                if (tree != null && tree.m_stubPrefab != null)
                {
                    int stump = StringExtensionMethods.GetStableHashCode(tree.m_stubPrefab.name);
                    StumpOf[hash] = stump;

                    // The log the tree falls as, followed down later.
                    if (tree.m_logPrefab != null) logOf[hash] = tree.m_logPrefab;

                    DropOnDestroyed drops = tree.m_stubPrefab.GetComponent<DropOnDestroyed>();
                    if (drops != null) StumpDrops[stump] = drops.m_dropWhenDestroyed;

                    List<int> candidates;
                    // A stump shared by several trees lists each of them.
                    if (!Stumps.TryGetValue(stump, out candidates)) Stumps[stump] = candidates = new List<int>();
                    candidates.Add(hash);
                    continue;
                }

                TreeLog log = prefab.GetComponent<TreeLog>();
                if (log != null)
                {
                    int wood = SpecialIn(log.m_dropWhenDestroyed);
                    if (wood != 0) SpecialWood[hash] = wood;
                    continue;
                }

                Plant plant = prefab.GetComponentInChildren<Plant>(true);
                if (plant?.m_grownPrefabs != null)
                    foreach (GameObject grown in plant.m_grownPrefabs)
                    {
                        if (grown == null) continue;
                        int grownHash = StringExtensionMethods.GetStableHashCode(grown.name);
                        // When several saplings name the same tree, the first one wins.
                        if (!grownFrom.ContainsKey(grownHash)) grownFrom[grownHash] = hash;
                    }
            }

            foreach (int tree in StumpOf.Keys)
            {
                int sapling;
                if (grownFrom.TryGetValue(tree, out sapling) || Family(Name(tree), grownFrom, out sapling))
                {
                    SaplingOf[tree] = sapling;
                    Saplings.Add(sapling);
                }
            }

            // The special wood of each tree's stump: the first log down the chain of
            // logs the tree breaks into that drops one.
            foreach (KeyValuePair<int, GameObject> pair in logOf)
            {
                // Always found, as only trees enter logOf.
                int stump = StumpOf[pair.Key];
                // When trees share a stump, the first tree that yields a special wood sets it.
                if (SpecialWood.ContainsKey(stump)) continue;

                // Ends at a log with no sub-log, or at a prefab without a log component.
                for (GameObject step = pair.Value; step != null;)
                {
                    int special;
                    if (SpecialWood.TryGetValue(StringExtensionMethods.GetStableHashCode(step.name), out special))
                    {
                        SpecialWood[stump] = special;
                        break;
                    }
                    step = step.GetComponent<TreeLog>()?.m_subLogPrefab;
                }
            }

            List<string> named = new List<string>();
            foreach (var pair in SpecialWood) named.Add(Name(pair.Key) + " -> " + Name(pair.Value));
            ZLog.Log($"Regrove: special wood: {string.Join(", ", named)}");

            // Every stump with the trees it comes from and their saplings.
            foreach (var pair in Stumps)
            {
                List<string> trees = new List<string>();
                foreach (int tree in pair.Value)
                    trees.Add(SaplingOf.TryGetValue(tree, out int sapling)
                        ? Name(tree) + " -> " + Name(sapling) + " (" + Describe(scene.GetPrefab(sapling).GetComponentInChildren<Plant>(true)) + ")"
                        : Name(tree) + " (no sapling)");
                ZLog.Log($"Regrove: {Name(pair.Key)}: {string.Join(", ", trees)}");
            }
            Ready = true;
        }

        /// <summary>
        /// The first drop, other than plain wood, whose name holds wood, log or bark in any case; 0
        /// when there is none.
        /// </summary>
        private static int SpecialIn(DropTable table)
        {
            if (table?.m_drops == null) return 0;
            foreach (DropTable.DropData drop in table.m_drops)
            {
                if (drop.m_item == null) continue;
                string name = drop.m_item.name.ToLowerInvariant();
                if (name == "wood") continue;
                if (name.Contains("wood") || name.Contains("log") || name.Contains("bark"))
                    return StringExtensionMethods.GetStableHashCode(drop.m_item.name);
            }
            return 0;
        }

        /// <summary>
        /// Patterns are comma-separated and trimmed, and they match the start of the prefab name in
        /// any case, so "Birch" excludes "Birch1". Empty entries match nothing. The answer is
        /// cached until SettingsChanged.
        /// </summary>
        public static bool Excluded(int tree)
        {
            bool excluded;
            if (Trees.excluded.TryGetValue(tree, out excluded)) return excluded;

            excluded = false;
            string name = Name(tree);
            foreach (string pattern in Plugin.ExcludeTrees.Value.Split(','))
            {
                string p = pattern.Trim();
                if (p.Length <= 0 || !name.StartsWith(p, StringComparison.OrdinalIgnoreCase)) continue;

                excluded = true;
                break;
            }
            Trees.excluded[tree] = excluded;
            return excluded;
        }

        // Called when the settings change, so the exclusions are worked out again.
        public static void SettingsChanged() => excluded.Clear();

        // The sapling of a tree's family, found from the tree's name by the table
        // above.
        private static bool Family(string tree, Dictionary<int, int> grownFrom, out int sapling)
        {
            sapling = 0;
            string key = tree.ToLowerInvariant();
            // The first prefix the lowercased name contains decides, in table order. If that
            // family's tree has no sapling, later entries are not tried.
            foreach ((string prefix, string progenitor) in families)
                if (key.Contains(prefix)) return grownFrom.TryGetValue(StringExtensionMethods.GetStableHashCode(progenitor), out sapling);

            return false;
        }

        private static string Describe(Plant plant)
        {
            // Times are stored in seconds, so 3000 s shows as 50.
            return $"{plant.m_biome}; grows in {plant.m_growTime / 60f:F0}-{plant.m_growTimeMax / 60f:F0} min, needs {plant.m_growRadius:0.#} m of room";
        }

        public static string Name(int prefab)
        {
            GameObject o = ZNetScene.instance?.GetPrefab(prefab);
            // Unity's bool test also fails on a destroyed object; the hash is shown instead.
            return o ? o.name : prefab.ToString();
        }
    }
}
