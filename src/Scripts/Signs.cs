using System;
using System.Collections.Generic;
using UnityEngine;

namespace Regrove
{
    // A short countdown sign beside each stump and regrowing sapling near a
    // player, saying how long (time played) it has left.
    //
    // The signs are plain game sign ZDOs that are never saved (Persistent
    // off), so players need no mod and nothing is left in the world save.
    internal static class Signs
    {
        static readonly int SignHash = "sign".GetStableHashCode();
        const int MAX = 64;               // not worth more per pass

        const float KEEP = 10f;            // a sign survives a player stepping back this much past the radius
        const int NEW_PER_UPDATE = 4;

        static readonly Dictionary<ZDOID, Shown> shown = new Dictionary<ZDOID, Shown>();   // target -> its sign
        struct Shown { public ZDOID sign; public string text; }
        static float next;
        static readonly Dictionary<ZDOID, (ZDO zdo, Vector3 near)> wanted = new Dictionary<ZDOID, (ZDO, Vector3)>();   // reused between passes
        static readonly Dictionary<ZDOID, (bool kept, float until)> keptCache = new Dictionary<ZDOID, (bool, float)>();

        static readonly List<ZDO> near = new List<ZDO>();
        static readonly List<ZDOID> gone = new List<ZDOID>();
        static readonly HashSet<ZDOID> live = new HashSet<ZDOID>();

        // Run each Update. Cheap until the settings say to do any work.
        public static void Update()
        {
            if (Time.time < next) return;
            next = Time.time + 2f;

            if (!Plugin.CountdownSigns.Value)
            {
                if (shown.Count > 0)
                    RemoveAll();
                return;
            }

            // What should be showing, and where, judged by player positions.
            // A sign already up is kept until the player is KEEP metres past
            // the radius.
            wanted.Clear();
            float radius = Plugin.SignRadius.Value;
            var peers = new List<Vector3>();
            foreach (var p in ZNet.instance.GetPeers()) peers.Add(p.m_refPos);
            foreach (var viewer in peers)
            {
                near.Clear();
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(viewer), new SimulationDistance(1, 0), near);
                foreach (var zdo in near)
                {
                    if (wanted.Count >= MAX) break;
                    if (wanted.ContainsKey(zdo.m_uid)) continue;
                    float dist = Utils.DistanceXZ(zdo.GetPosition(), viewer);
                    if (dist > radius + KEEP) continue;
                    if (dist > radius && !shown.ContainsKey(zdo.m_uid)) continue;
                    int prefab = zdo.GetPrefab();
                    var on = Plugin.SignsOn.Value;
                    bool stump = on != Plugin.SignTargets.Saplings && Trees.Stumps.ContainsKey(prefab);
                    bool sapling = on != Plugin.SignTargets.Stumps && Trees.Saplings.Contains(prefab) && Stumps.IsOurs(zdo);
                    if (!stump && !sapling) continue;
                    wanted[zdo.m_uid] = (zdo, viewer);
                }
            }

            // Signs kept or made for every wanted stump.
            live.Clear();
            int made = 0;
            foreach (var kv in wanted)
            {
                string text = Text(kv.Value.zdo);
                if (text == null) continue;                        // done with it: the pass below picks it up

                live.Add(kv.Key);
                if (shown.TryGetValue(kv.Key, out var have))
                {
                    var sign = ZDOMan.instance.GetZDO(have.sign);
                    if (sign != null)
                    {
                        if (have.text != text)
                        {
                            sign.Set(ZDOVars.s_text, text);
                            shown[kv.Key] = new Shown { sign = have.sign, text = text };
                        }
                        continue;
                    }
                    // else the sign went (unloaded): make another below
                }

                if (made >= NEW_PER_UPDATE)                        // the rest wait for the next pass
                {
                    live.Remove(kv.Key);
                    continue;
                }
                var z = Place(kv.Value.zdo, kv.Value.near, text);
                if (z == null) continue;
                shown[kv.Key] = new Shown { sign = z.m_uid, text = text };
                made++;
            }

            gone.Clear();
            foreach (var kv in shown)
                if (!live.Contains(kv.Key))
                    gone.Add(kv.Key);
            foreach (var id in gone) Remove(id);
        }

        // The text for one stump / sapling, or null if there's nothing good to say
        static string Text(ZDO target)
        {
            long nowTicks = ZNet.instance.GetTime().Ticks;
            int prefab = target.GetPrefab();
            if (Trees.Stumps.ContainsKey(prefab))
            {
                // No sign for a stump that won't regrow.
                if (Plugin.RegrowDays.Value <= 0 || !Stumps.WillRegrow(target)) return null;
                if (Trees.Excluded(Stumps.TreeOf(target))) return null;
                if (Kept(target)) return "Stays\n(near a base)";
                // The clock counts from when the stump was first seen; until
                // then it counts from now.
                long up = target.GetLong(Stumps.SeenHash, 0);
                long at = (up != 0 ? up : nowTicks) + Stumps.RegrowAge();
                string what = Plugin.RegrowAs.Value == Plugin.Regrowth.Tree ? "Tree" : "Sapling";
                return at > nowTicks ? what + " in\n" + Span(at - nowTicks) : what + "\nany moment now";
            }
            // A sapling: the time it was planted plus its grow time, drawn
            // from the plant's seed.
            long planted = target.GetLong(ZDOVars.s_plantTime, 0L);
            if (planted == 0) return null;
            var plant = ZNetScene.instance.GetPrefab(prefab)?.GetComponentInChildren<Plant>(true);
            if (plant == null) return null;
            float lo = target.GetFloat("Plant.m_growTime", plant.m_growTime);
            float hi = target.GetFloat("Plant.m_growTimeMax", plant.m_growTimeMax);
            var keep = UnityEngine.Random.state;
            UnityEngine.Random.InitState(target.GetInt(ZDOVars.s_seed, 0));
            float total = Mathf.Lerp(lo, hi, UnityEngine.Random.value);     // the same draw as Plant.GetGrowTime()
            UnityEngine.Random.state = keep;
            long grownAt = planted + (long)(total * TimeSpan.TicksPerSecond);
            return grownAt > nowTicks ? "Tree in\n" + Span(grownAt - nowTicks) : "Tree\nany moment now";
        }

        // Is this stump staying because it is protected? The same few stumps
        // are looked at every two seconds, so the answer is kept for a minute.
        static bool Kept(ZDO stump)
        {
            if (keptCache.TryGetValue(stump.m_uid, out var hit) && Time.time < hit.until)
                return hit.kept;
            bool kept = Stumps.Protected(stump.GetPosition());
            if (keptCache.Count > 4000) keptCache.Clear();         // bounded by how many lie around, not time
            keptCache[stump.m_uid] = (kept, Time.time + 60f);
            return kept;
        }

        static string Span(long ticks)
        {
            var t = TimeSpan.FromTicks(ticks);
            if (t.TotalHours >= 1)
            {
                int m = (int)Math.Round(t.TotalMinutes / 5) * 5;          // rounded to 5 minutes so it doesn't change every pass
                return $"about {m / 60}h {m % 60:D2}m";
            }
            if (t.TotalMinutes >= 1) return $"{t.Minutes}m";
            return "under a minute";
        }

        // A sign ZDO beside the target, on the side toward the player and
        // turned to face them.
        static ZDO Place(ZDO target, Vector3 viewer, string text)
        {
            var prefab = ZNetScene.instance.GetPrefab(SignHash);
            var view = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            if (view == null) return null;
            var at = target.GetPosition();
            var toward = viewer - at; toward.y = 0;
            if (toward.sqrMagnitude < 0.01f) toward = Vector3.forward;
            toward.Normalize();
            bool stump = Trees.Stumps.ContainsKey(target.GetPrefab());
            var spot = at + toward * (stump ? 1.3f : 0.7f) + Vector3.up * 0.9f;   // further out from a stump than from a sapling
            var zdo = ZDOMan.instance.CreateNewZDO(spot, SignHash);
            zdo.Persistent = false;                                  // never saved
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            zdo.SetPrefab(SignHash);
            zdo.SetRotation(Quaternion.LookRotation(toward));
            zdo.Set("HasFields", true);
            zdo.Set("HasFieldsWearNTear", true);
            zdo.Set("WearNTear.m_supports", false);
            zdo.Set("HasFieldsPiece", true);
            zdo.Set("Piece.m_canBeRemoved", false);
            zdo.Set(ZDOVars.s_text, text);
            return zdo;
        }

        static void Remove(ZDOID target)
        {
            if (shown.TryGetValue(target, out var s))
            {
                var zdo = ZDOMan.instance.GetZDO(s.sign);
                if (zdo != null) Stumps.Remove(zdo);
            }
            shown.Remove(target);
        }

        public static void RemoveAll()
        {
            gone.Clear(); gone.AddRange(shown.Keys);
            foreach (var id in gone) Remove(id);
        }
    }
}
