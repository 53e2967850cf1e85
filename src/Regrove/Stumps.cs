using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace Regrove
{
    // Keeps the tree cycle going on the server. When a tree is felled, its stump is
    // watched for and remembered with the tree it came from; the stump may then be
    // removed after a delay and replaced by a sapling. Stumps that stand long enough
    // are turned into a sapling or a tree by the periodic sweep.
    //
    // Which tree a stump came from is stored on the stump's own data, so it survives
    // a restart.
    internal static class Stumps
    {
        /// <summary>
        /// Keys on a stump's data: SeenHash holds the world time in ticks when the sweep first saw
        /// it, and TreeHash the prefab hash of the tree it was felled from.
        /// </summary>
        internal static readonly int SeenHash = StringExtensionMethods.GetStableHashCode("regrove_seen");
        private static readonly int TreeHash = StringExtensionMethods.GetStableHashCode("regrove_tree");
        /// <summary>
        /// PlantedHash marks saplings this mod planted. OursHash is the same key Sow writes when it
        /// edits a sapling's plant fields.
        /// </summary>
        private static readonly int PlantedHash = StringExtensionMethods.GetStableHashCode("regrove_planted");
        private static readonly int OursHash = StringExtensionMethods.GetStableHashCode("HasFieldsPlant");

        // How long the stump of a felled tree is looked for after the fall.
        private const float FALL_WATCH = 15f;

        /// <summary>
        /// A broken stump waiting for its sapling. The stump is gone by then, so its prefab, place
        /// and turn are kept here; tree is 0 when unknown.
        /// </summary>
        private struct Pending
        {
            public float at;
            public int stump;
            public int tree;
            public Vector3 pos;
            public Quaternion rot;
        }

        /// <summary>
        /// A felled tree whose stump is still being looked for. next starts at 0, so the first
        /// search happens on the next frame.
        /// </summary>
        private struct Felled
        {
            public float until;
            public float next;
            public int tree;
            public int stump;
            public Vector3 pos;
        }

        /// <summary>
        /// A stump due to be removed after its tree was felled.
        /// </summary>
        private struct Removal
        {
            public float at;
            public ZDOID id;
            public int tree;
        }

        private static readonly List<Pending> pending = new List<Pending>();
        private static readonly List<Felled> felled = new List<Felled>();
        private static readonly List<Removal> removals = new List<Removal>();
        /// <summary>
        /// Ids this mod destroys itself. The destroy patch takes each one out as it skips it.
        /// </summary>
        private static readonly HashSet<ZDOID> ours = new HashSet<ZDOID>();
        /// <summary>
        /// Stump id to tree, held in memory until the sweep writes it onto the stump. An entry the
        /// sweep has not reached yet is lost on a restart.
        /// </summary>
        private static readonly Dictionary<ZDOID, int> treeOf = new Dictionary<ZDOID, int>();
        /// <summary>
        /// Shared result of FindNear, replaced on every call. Nothing that fills it may be called
        /// while it is being walked.
        /// </summary>
        private static readonly List<ZDO> near = new List<ZDO>();
        /// <summary>
        /// Ids of stumps found old enough during the current round.
        /// </summary>
        private static readonly List<ZDOID> due = new List<ZDOID>();

        // The sweep keeps where it got to between frames, so a full pass over the
        // world is spread over several frames.
        private static int sector = -1;
        /// <summary>
        /// Position within the current sector. The counters below feed the round's log line.
        /// </summary>
        private static int index;
        private static int seen;
        private static int stamped;
        private static int busy;
        private static int growing;
        private static int sweeps;
        private static readonly Stopwatch clock = new Stopwatch();
        private static double roundMs;
        private static double slowestMs;
        private static int roundFrames;

        // The first sweep comes a minute after start.
        private static float nextSweep = 60f;

        // How many objects the sweep looks at in one frame.
        private const int SWEEP_BUDGET = 2000;

        private static bool Active
        {
            get
            {
                return Plugin.Enabled.Value
                    && !Plugin.blocked
                    && ZNet.instance != null && ZNet.instance.IsServer()
                    && ZDOMan.instance != null && ZNetScene.instance != null;
            }
        }

        // Timed, so the cost of a round can be reported.
        public static void Update()
        {
            // Nothing runs or expires while inactive; the queues just wait.
            if (!Active) return;
            clock.Restart();
            Tick();
            double ms = clock.Elapsed.TotalMilliseconds;
            // roundMs and roundFrames sum over the whole round and are reset when the next one
            // starts.
            roundMs += ms;
            roundFrames++;
            if (ms > slowestMs) slowestMs = ms;
        }

        private static void Tick()
        {
            // Prefabs may not be registered yet, so loading is retried every frame until it
            // succeeds.
            if (!Trees.Ready)
            {
                Trees.Load();
                if (!Trees.Ready) return;
                if (EnvMan.instance != null)
                    ZLog.Log($"Regrove: an in-game day is {EnvMan.instance.m_dayLengthSec / 60} minutes");
            }

            // The sapling in place of a stump that was broken, once its time has come,
            // unless the tree is excluded or the spot is protected.
            for (int i = pending.Count - 1; i >= 0; --i)
            {
                Pending p = pending[i];
                if (Time.time < p.at) continue;
                // Taken off the list before the checks, so an excluded tree or a protected spot
                // drops it for good rather than retrying.
                pending.RemoveAt(i);

                int tree = TreeFor(p.stump, p.tree, p.pos);
                if (Trees.Excluded(tree) || Protected(p.pos)) continue;
                Sow(tree, p.pos, p.rot);
            }

            Wood.Update();
            Signs.Update();
            WatchFelled();
            RemoveStumps();

            Sweep();
        }

        // ---- falls --------------------------------------------------------------

        // After a tree is felled, its stump appears near where the tree stood. It is
        // looked for a few times a second until found or the watch runs out, and
        // remembered with the tree it came from.
        private static void WatchFelled()
        {
            for (int i = felled.Count - 1; i >= 0; --i)
            {
                Felled f = felled[i];

                // A stump not found within FALL_WATCH seconds is never remembered, and the fall
                // leaves nothing behind.
                if (Time.time > f.until)
                {
                    felled.RemoveAt(i);
                    continue;
                }
                if (Time.time < f.next) continue;

                // Searched at most twice a second. The change is written back because Felled is a
                // struct copy.
                f.next = Time.time + 0.5f;
                felled[i] = f;

                FindNear(f.pos);
                foreach (ZDO zdo in near)
                {
                    // The stump must be the prefab this tree turns into and within 0.5 m of the
                    // trunk on the ground plane.
                    if (zdo.GetPrefab() != f.stump || Utils.DistanceXZ(zdo.GetPosition(), f.pos) > 0.5f)
                        continue;
                    // A stump already claimed by an earlier fall keeps its tree.
                    if (treeOf.ContainsKey(zdo.m_uid)) continue;

                    // Remembered in memory here; the sweep writes it onto the stump.
                    treeOf[zdo.m_uid] = f.tree;

                    if (Plugin.RemoveOnFell.Value)
                        removals.Add(new Removal { at = Time.time + Plugin.SaplingDelay.Value, id = zdo.m_uid, tree = f.tree });
                    // Removing here is sound only because the foreach is left at once.
                    felled.RemoveAt(i);
                    break;
                }
            }
        }

        private static void RemoveStumps()
        {
            for (int i = removals.Count - 1; i >= 0; --i)
            {
                Removal r = removals[i];
                if (Time.time < r.at) continue;
                removals.RemoveAt(i);

                // Looked up again: it may have been broken in the meantime.
                ZDO zdo = ZDOMan.instance.GetZDO(r.id);
                // Gone already, for example broken by a player; the destroy patch has handled that
                // case.
                if (zdo == null) continue;

                Vector3 pos = zdo.GetPosition();
                // Range(0, 100) gives 0 to 99, so a chance of 0 never sows and 100 always does.
                if (!Protected(pos) && UnityEngine.Random.Range(0, 100) < Plugin.SaplingChance.Value)
                    Sow(r.tree, pos, zdo.GetRotation());

                // What a player would get out of breaking the stump.
                Wood.StumpDrops(zdo.GetPrefab(), pos);
                // Marked as the mod's own, so this removal does not queue a second sapling through
                // the destroy patch.
                Remove(zdo);
            }
        }

        // ---- the round ----------------------------------------------------------

        // Every stump is stamped with the time it was first seen. Once it has stood
        // long enough, and its id picks it, it is replaced by a sapling or a tree at
        // the end of the round, up to a limit per round.
        private static void Sweep()
        {
            // A regrow age of 0 or less turns the sweep off, stamping included.
            if (Plugin.RegrowDays.Value <= 0f) return;

            List<ZDO>[] sectors = ZDOMan.instance.m_objectsBySector;
            if (sectors == null) return;

            // A negative sector means no round is running. A new one starts once nextSweep passes
            // and clears the counters.
            if (sector < 0)
            {
                if (Time.time < nextSweep) return;
                sector = 0; index = 0;
                growing = busy = stamped = seen = 0;
                due.Clear();
                roundMs = slowestMs = 0;
                roundFrames = 0;
            }

            // World time in ticks, the same scale SeenHash is stored in, so ages carry across
            // restarts.
            long now = ZNet.instance.GetTime().Ticks;
            long grown = RegrowAge();
            // At most SWEEP_BUDGET objects per frame across all sectors; empty or finished sectors
            // cost nothing.
            int budget = SWEEP_BUDGET;
            while (sector < sectors.Length && budget > 0)
            {
                List<ZDO> list = sectors[sector];
                // Comparing against the current count also covers a list that shrank since the
                // last frame.
                if (list == null || index >= list.Count) { sector++; index = 0; continue; }

                // For example, index 500 in a list of 3000 with the full budget gives end 2500 and
                // leaves no budget for this frame.
                int end = Mathf.Min(list.Count, index + budget);
                budget -= end - index;

                while (index < end)
                {
                    ZDO zdo = list[index];
                    int prefab = zdo.GetPrefab();

                    if (Trees.Saplings.Contains(prefab) && IsOurs(zdo)) growing++;

                    if (Trees.Stumps.ContainsKey(prefab))
                    {
                        seen++;
                        // Skipped without a stamp, and its remembered tree stays in memory.
                        if (Busy(zdo))
                        {
                            // A stump owned by a connected player is left alone
                            // until the next round.
                            busy++;
                        }
                        else
                        {
                            int tree;
                            if (treeOf.TryGetValue(zdo.m_uid, out tree))
                            {
                                // From here the tree is on the stump's data and survives a
                                // restart.
                                zdo.Set(TreeHash, tree);
                                treeOf.Remove(zdo.m_uid);
                            }

                            long at = zdo.GetLong(SeenHash, 0);
                            // The round that stamps a stump never also marks it due. Its age
                            // counts from this first sighting, not from the fall.
                            if (at == 0)
                            {
                                zdo.Set(SeenHash, now);
                                stamped++;
                            }
                            else if (now - at >= grown && due.Count < Plugin.MaxPerRound.Value && WillRegrow(zdo))
                            {
                                // Stumps beyond MaxPerRound are not added but keep their stamp, so
                                // they can be due in a later round.
                                due.Add(zdo.m_uid);
                            }
                        }
                    }

                    index++;
                }
            }

            // The round is not finished; it carries on next frame from sector and index.
            if (sector < sectors.Length) return;

            // The round is done; what it found is handled now.
            sector = -1;
            // The next round starts RoundMinutes after this one ended, not after it began.
            nextSweep = Time.time + Plugin.RoundMinutes.Value * 60f;

            bool asTree = Plugin.RegrowAs.Value == Plugin.Regrowth.Tree;
            int grew = 0, skipped = 0;
            foreach (ZDOID id in due)
            {
                // Looked up again: between being found and the end of the round it may have been
                // destroyed or taken by a player.
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null || Busy(zdo)) continue;

                Vector3 pos = zdo.GetPosition();
                // TreeHash reads 0 when nothing was stored, and TreeFor then works the tree out
                // itself.
                int tree = TreeFor(zdo.GetPrefab(), zdo.GetInt(TreeHash, 0), pos);

                // Nothing is created for an excluded tree or a protected spot.
                bool done = !Trees.Excluded(tree) && !Protected(pos)
                    && (asTree ? Grow(tree, zdo) : Sow(tree, pos, zdo.GetRotation()));

                if (!done)
                {
                    // Kept, and stamped afresh so it waits a full period again.
                    zdo.Set(SeenHash, now);
                    skipped++;
                }
                else
                {
                    // The stump is removed only once its replacement exists.
                    Remove(zdo);
                    grew++;
                }
            }

            // Logged whenever anything was due, and after the first round, since sweeps++ is 0
            // only then. The current frame is not in roundMs yet, so its time and one frame are
            // added in the message.
            if (due.Count > 0 || sweeps++ == 0)
                ZLog.Log(string.Format("Regrove: {0} stumps standing ({1} new, {2} near players), {3} turned into {4}, {5} kept (near a base or path, left alone, or nothing grows there); {6} saplings regrowing; round took {7:0} ms over {8} frames, slowest frame {9:0.00} ms",
                    seen, stamped, busy, grew, asTree ? "trees" : "saplings", skipped, growing,
                    roundMs + clock.Elapsed.TotalMilliseconds, roundFrames + 1, Math.Max(slowestMs, clock.Elapsed.TotalMilliseconds)));
            due.Clear();
        }

        // Owned by a connected player other than the server.
        private static bool Busy(ZDO zdo)
        {
            // An object with no owner is never busy.
            if (!zdo.HasOwner()) return false;
            long owner = zdo.GetOwner();
            // An owner whose peer has disconnected no longer counts.
            return owner != ZDOMan.GetSessionID() && ZNet.instance.GetPeer(owner) != null;
        }

        // Which stumps regrow is decided from their id alone, so the choice is the
        // same every round and needs no storage.
        internal static bool WillRegrow(ZDO stump)
        {
            int chance = Plugin.RegrowChance.Value;
            // A chance of 0 or less never regrows, as key % 100 is never below 0.
            if (chance >= 100) return true;

            // Multiplication binds tighter than xor. With a chance of 30, ids whose key % 100
            // falls in 0 to 29 regrow, about three in ten.
            ulong key = stump.m_uid.ID * 2654435761u ^ (uint)stump.m_uid.UserID * 40503u;
            return (long)(key % 100) < chance;
        }

        // The day length defaults to 1800 seconds while it is unknown.
        internal static long RegrowAge()
        {
            // For example, 2.5 days of 1800 s gives 2.5 × 1.8e10 = 4.5e10 ticks, which is 75
            // minutes.
            long oneDay = (EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800L) * TimeSpan.TicksPerSecond;
            return (long)(Plugin.RegrowDays.Value * oneDay);
        }

        // A sapling this mod planted, or one carrying edited plant fields.
        internal static bool IsOurs(ZDO sapling)
        {
            return sapling.GetBool(PlantedHash) || sapling.GetBool(OursHash);
        }

        // The tree a stump was felled from.
        internal static int TreeOf(ZDO stump)
        {
            int tree;
            // Memory first, as the sweep may not have written it onto the stump yet; 0 when
            // neither holds it.
            if (!treeOf.TryGetValue(stump.m_uid, out tree)) tree = stump.GetInt(TreeHash);
            return TreeFor(stump.GetPrefab(), tree, stump.GetPosition());
        }

        // ---- the object being removed and the replacement ----------------------

        // Marked as this mod's own first, so the destroy patch below ignores it. The
        // server takes ownership so the destroy goes through.
        internal static void Remove(ZDO zdo)
        {
            ours.Add(zdo.m_uid);
            // The memory entry would otherwise outlive the stump.
            treeOf.Remove(zdo.m_uid);
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        // Everything in the sector of a point and its neighbours.
        private static void FindNear(Vector3 pos)
        {
            near.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0, true), near, null);
        }

        // Worked ground, an enabled ward in range, or a player-built piece within
        // the protected radius.
        internal static bool Protected(Vector3 pos)
        {
            if (Plugin.ProtectGround.Value && Ground.Worked(pos)) return true;

            bool ward = Plugin.ProtectWards.Value;
            float area = Plugin.ProtectRadius.Value;
            // With both protections off, no search is made.
            if (!ward && area <= 0f) return false;

            FindNear(pos);
            foreach (ZDO zdo in near)
            {
                int prefab = zdo.GetPrefab();
                float distance = Utils.DistanceXZ(zdo.GetPosition(), pos);

                float radius;
                // A ward counts only while enabled and within its own radius.
                if (ward && Trees.WardRadius.TryGetValue(prefab, out radius)
                    && distance <= radius
                    && zdo.GetBool(ZDOVars.s_enabled)) return true;

                // A piece counts only with a creator stored.
                if (area > 0f && distance <= area
                    && Trees.Pieces.Contains(prefab)
                    && zdo.GetLong(ZDOVars.s_creator) != 0) return true;
            }
            return false;
        }

        // The tree that grows out of a stump: what was remembered when there was
        // one, the only tree the stump belongs to, else the one most common nearby.
        private static int TreeFor(int stump, int known, Vector3 pos)
        {
            // stump must be a key of Trees.Stumps, or this lookup throws.
            List<int> candidates = Trees.Stumps[stump];
            // A remembered tree is used only if it can grow from this stump.
            if (known != 0 && candidates.Contains(known)) return known;
            if (candidates.Count == 1) return candidates[0];

            FindNear(pos);
            Dictionary<int, int> votes = new Dictionary<int, int>();
            // With no candidate tree nearby, the first one listed wins. Ties go to the tree
            // counted first, as only a higher count replaces it.
            int best = candidates[0], bestVotes = 0;
            foreach (ZDO zdo in near)
            {
                int prefab = zdo.GetPrefab();
                if (!candidates.Contains(prefab)) continue;

                int n;
                votes.TryGetValue(prefab, out n);
                votes[prefab] = ++n;
                if (n > bestVotes) { best = prefab; bestVotes = n; }
            }
            return best;
        }

        // Plants the sapling of a tree. False when the tree has no sapling, or the
        // biome is not one the sapling grows in.
        private static bool Sow(int tree, Vector3 pos, Quaternion rot)
        {
            int sapling;
            if (!Trees.SaplingOf.TryGetValue(tree, out sapling)) return false;

            GameObject prefab = ZNetScene.instance.GetPrefab(sapling);
            Plant plant = prefab != null ? prefab.GetComponentInChildren<Plant>(true) : null;
            if (plant == null) return false;

            // The biome test is bitwise, so a sapling for several biomes passes in any of them. It
            // is skipped when there is no world generator.
            if (WorldGenerator.instance != null
                && (WorldGenerator.instance.GetBiome(pos) & plant.m_biome) == Heightmap.Biome.None)
                return false;

            ZDO zdo = Create(sapling, pos, rot);
            if (zdo == null)
                return false;

            // Growth counts from now.
            zdo.Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
            // Taken from the id, so the same sapling always gets the same seed.
            zdo.Set(ZDOVars.s_seed, (int)(zdo.m_uid.ID + zdo.m_uid.UserID));
            // Lets IsOurs count it even when no plant field is edited.
            zdo.Set(PlantedHash, true);

            // The plant's requirements are relaxed and its grow time scaled through
            // fields stored on the sapling itself.
            float grow = Mathf.Max(0f, Plugin.GrowTime.Value);
            bool plantEdited = false;
            // Each field is written only when it differs from the prefab, so a sapling that needs
            // no change carries no fields.
            if (plant.m_growRadius != 0f)
            {
                zdo.Set("Plant.m_growRadius", 0f);
                plantEdited = true;
            }
            if (plant.m_needCultivatedGround)
            {
                zdo.Set("Plant.m_needCultivatedGround", false);
                plantEdited = true;
            }
            if (plant.m_destroyIfCantGrow)
            {
                zdo.Set("Plant.m_destroyIfCantGrow", false);
                plantEdited = true;
            }
            if (!plant.m_tolerateCold)
            {
                zdo.Set("Plant.m_tolerateCold", true);
                plantEdited = true;
            }
            // Below 0 counts as 0, and 1 leaves the grow time alone. For example, 0.5 with 3000 to
            // 5000 s gives 1500 to 2500 s.
            if (grow != 1f)
            {
                zdo.Set("Plant.m_growTime", plant.m_growTime * grow);
                zdo.Set("Plant.m_growTimeMax", plant.m_growTimeMax * grow);
                plantEdited = true;
            }

            if (plantEdited)
            {
                // Flags that stored fields exist; HasFieldsPlant is also what IsOurs reads.
                zdo.Set("HasFields", true);
                zdo.Set("HasFieldsPlant", true);
            }
            return true;
        }

        // The tree itself, in the scale of the stump it takes the place of.
        private static bool Grow(int tree, ZDO stump)
        {
            ZDO zdo = Create(tree, stump.GetPosition(), stump.GetRotation());
            if (zdo == null) return false;

            // Vector3.zero means there is no scale vector. Only then is the single scale value
            // copied; with neither, the tree keeps its prefab scale.
            Vector3 scale = stump.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            if (scale != Vector3.zero)
            {
                zdo.Set(ZDOVars.s_scaleHash, scale);
            }
            else
            {
                float scalar;
                if (stump.GetFloat(ZDOVars.s_scaleScalarHash, out scalar))
                    zdo.Set(ZDOVars.s_scaleScalarHash, scalar);
            }
            return true;
        }

        /// <summary>
        /// Null when the hash names no prefab or one without a ZNetView. Network settings come from
        /// that view.
        /// </summary>
        internal static ZDO Create(int hash, Vector3 pos, Quaternion rot)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            ZNetView view = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            if (view == null) return null;

            ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, hash);
            zdo.Persistent = view.m_persistent;
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            zdo.SetPrefab(hash);
            zdo.SetRotation(rot);
            return zdo;
        }

        // Sees every object the server destroys: a felled tree starts a watch for
        // its stump, a broken stump may leave a sapling behind after a delay.
        [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
        private static class Destroyed
        {
            private static void Prefix(ZDOMan __instance, ZDOID uid)
            {
                // Removing the id here means each mark silences exactly one destroy.
                if (!Active || !Trees.Ready || ours.Remove(uid)) return;
                // A destroy already handled is not handled twice.
                if (__instance.m_deadZDOs.ContainsKey(uid)) return;

                ZDO zdo = __instance.GetZDO(uid);
                if (zdo == null) return;

                int prefab = zdo.GetPrefab();
                // Called for every destroyed object; it checks for special wood itself.
                Wood.Broken(zdo);

                int stump;
                if (Trees.StumpOf.TryGetValue(prefab, out stump))
                {
                    // An excluded tree starts no watch, so its stump is never remembered or
                    // removed.
                    if (Trees.Excluded(prefab)) return;
                    felled.Add(new Felled { until = Time.time + FALL_WATCH, tree = prefab, stump = stump, pos = zdo.GetPosition() });
                    return;
                }

                if (!Trees.Stumps.ContainsKey(prefab)) return;

                int tree;
                // The tree is read now, while the stump still exists.
                if (!treeOf.TryGetValue(uid, out tree)) tree = zdo.GetInt(TreeHash);
                treeOf.Remove(uid);

                // The chance is rolled at the break; a miss queues nothing.
                if (UnityEngine.Random.Range(0, 100) >= Plugin.SaplingChance.Value) return;
                pending.Add(new Pending { at = Time.time + Plugin.SaplingDelay.Value, stump = prefab, tree = tree, pos = zdo.GetPosition(), rot = zdo.GetRotation() });
            }
        }
    }
}
