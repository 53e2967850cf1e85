/*
 * Checks that stumps left standing are replaced in rounds by a sapling or a tree, unless they are
 * protected or near a player. The constructor clears a spot and sets short rounds and regrow time,
 * and Dispose puts them back in reverse order. Most tests age a stump's SeenHash stamp and run
 * simulated time with RunUntil until stumps vanish. They then look at what stands in their place
 * and at the round summary in Host.Log, read from a saved length so that older lines can't match.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using Xunit;
using static Regrove.Tests.Host;

namespace Regrove.Tests
{
    // Jobs 7 and 8: left stumps grow back in rounds, except where protected. Rounds here come every
    // minute, and a stump is due after 0.09 in-game days (108 s).
    public class RegrowTests : IDisposable
    {
        private readonly IDisposable rounds, days;

        public RegrowTests()
        {
            Spot();
            rounds = Set(Plugin.RoundMinutes, 1f);
            days = Set(Plugin.RegrowDays, 0.09f);
        }

        public void Dispose()
        {
            days.Dispose();
            rounds.Dispose();
        }

        /// <summary>
        /// A stump counts as seen once a round has written a nonzero time under SeenHash.
        /// </summary>
        private static bool Stamped(ZDO stump) => stump.GetLong(Stumps.SeenHash) != 0;

        private static void StampedDaysAgo(params ZDO[] stumps)
        {
            // One hour back lies far beyond the 108 s due time, so the next round treats the stump
            // as due.
            foreach (ZDO stump in stumps) stump.Set(Stumps.SeenHash, ZNet.instance.GetTime().Ticks - TimeSpan.TicksPerHour);
        }

        [Fact]
        public void LeftStumpGrowsBackAsASaplingOrAsItsTree()
        {
            Vector3 spot = Spot();
            ZDO stump = Spawn("Beech_Stub", spot);
            Assert.True(RunUntil(() => Stamped(stump), 600f));
            int mark = Log.GetStringBuilder().Length;
            // Stamped at round time T, the stump is not due at T+60 (60 < 108) but is at T+120, so
            // it survives these 70 s and goes within the next 70.
            Run(70f);
            Assert.True(Exists(stump));
            Assert.True(RunUntil(() => !Exists(stump), 70f));
            Assert.True(Stumps.IsOurs(Assert.Single(Near(spot, "Beech_Sapling"))));
            Assert.Contains("Regrove: 1 stumps standing (0 new, 0 near players), 1 turned into saplings, 0 kept", Log.ToString().Substring(mark));

            Vector3 there = spot + Vector3.forward * 300f;
            using (Set(Plugin.RegrowAs, Plugin.Regrowth.Tree))
            {
                stump = Spawn("Pinetree_01_Stub", there);
                stump.Set(ZDOVars.s_scaleHash, new Vector3(1.3f, 1.2f, 1.3f));
                Assert.True(RunUntil(() => !Exists(stump), 600f));
            }
            Assert.Equal(new Vector3(1.3f, 1.2f, 1.3f), Assert.Single(Near(there, "Pinetree_01")).GetVec3(ZDOVars.s_scaleHash, Vector3.zero));
            Assert.Contains("1 turned into trees", Log.ToString());
        }

        [Fact]
        public void TreeFromAStumpIsTheOneFelledElseTheCommonestNearby()
        {
            Vector3 spot = Spot(), there = spot + East * 300f;
            // The first stump is cut from a Birch2 standing among Birch1s, so the remembered tree
            // must win over the neighbours; the bare BirchStub has one Birch1 and two Birch2 near
            // it, so the commonest kind wins.
            Spawn("Birch1", spot + East * 5f);
            Spawn("Birch1", spot - East * 5f);
            ZDO felled = Fell(Spawn("Birch2", spot));
            Spawn("Birch1", there + East * 5f);
            Spawn("Birch2", there - East * 5f);
            Spawn("Birch2", there + Vector3.forward * 5f);
            ZDO bare = Spawn("BirchStub", there);
            using (Set(Plugin.RegrowAs, Plugin.Regrowth.Tree))
                Assert.True(RunUntil(() => !Exists(felled) && !Exists(bare), 600f));
            // Neighbours stand 5 m off and Near looks only 0.5 m out, so just the regrown tree is
            // counted.
            Assert.Single(Near(spot, "Birch2"));
            Assert.Single(Near(there, "Birch2"));
        }

        [Fact]
        public void ProtectedStumpsStayAndAreStampedAfresh()
        {
            // Three protections, one per stump: an enabled ward with a creator 25 m off, a piece
            // with a creator 10 m off, and painted ground under the third stump.
            Vector3 spot = Spot(), nearWall = spot + Vector3.forward * 100f, onPath = spot - Vector3.forward * 100f;
            ZDO ward = Spawn("guard_stone", spot + East * 25f);
            ward.Set(ZDOVars.s_enabled, true);
            ward.Set(ZDOVars.s_creator, 7L);
            Spawn("wood_wall", nearWall + East * 10f).Set(ZDOVars.s_creator, 7L);
            Vector2s zone = ZoneSystem.GetZone(onPath);
            Vector3 centre = ZoneSystem.GetZonePos(zone);
            // For a stump exactly at its zone centre the arguments are 34 and 32, which marks
            // index 32 * 65 + 34 = 2114.
            Spawn("_TerrainCompiler", centre).Set(ZDOVars.s_TCData, Painted(
                Mathf.RoundToInt(onPath.x - centre.x) + 32 + 2, Mathf.RoundToInt(onPath.z - centre.z) + 32));

            ZDO[] stumps = { Spawn("Beech_Stub", spot), Spawn("Beech_Stub", nearWall), Spawn("Beech_Stub", onPath) };
            StampedDaysAgo(stumps);
            long before = stumps[0].GetLong(Stumps.SeenHash);
            int mark = Log.GetStringBuilder().Length;
            using (Set(Plugin.ProtectGround, true))
                Assert.True(RunUntil(() => stumps.All(s => s.GetLong(Stumps.SeenHash) > before), 600f));
            Assert.All(stumps, s => Assert.True(Exists(s)));
            Assert.Contains("3 stumps standing (0 new, 0 near players), 0 turned into saplings, 3 kept", Log.ToString().Substring(mark));
        }

        // Terrain data as the game keeps it, with one painted point.
        private static byte[] Painted(int x, int z)
        {
            // Builds a gzip-compressed blob: two ints, four floats, a count with 65 × 65 false
            // flags, then a count with 65 × 65 flags where only index z * 65 + x is true and is
            // followed by four floats.
            var blob = new MemoryStream();
            using (var w = new BinaryWriter(new GZipStream(blob, CompressionMode.Compress)))
            {
                w.Write(1); w.Write(1);
                w.Write(0f); w.Write(0f); w.Write(0f); w.Write(0f);
                w.Write(65 * 65);
                for (int i = 0; i < 65 * 65; i++) w.Write(false);
                w.Write(65 * 65);
                for (int i = 0; i < 65 * 65; i++)
                {
                    w.Write(i == z * 65 + x);
                    if (i == z * 65 + x) { w.Write(0f); w.Write(0.8f); w.Write(0f); w.Write(1f); }
                }
            }
            // Read after the using block, so that disposing the writer has closed the gzip stream
            // and written its end; ToArray still works on a closed MemoryStream.
            return blob.ToArray();
        }

        [Fact]
        public void DisabledWardCreatorlessPieceAndUnreadableTerrainProtectNothing()
        {
            Vector3 spot = Spot();
            ZDO ward = Spawn("guard_stone", spot + East * 25f);
            ward.Set(ZDOVars.s_enabled, false);
            ward.Set(ZDOVars.s_creator, 7L);
            Spawn("wood_wall", spot + East * 5f);
            // Four bytes that aren't valid terrain data, expected to log a warning and protect
            // nothing.
            Spawn("_TerrainCompiler", ZoneSystem.GetZonePos(ZoneSystem.GetZone(spot))).Set(ZDOVars.s_TCData, new byte[] { 1, 2, 3, 4 });
            ZDO stump = Spawn("Beech_Stub", spot);
            StampedDaysAgo(stump);
            using (Set(Plugin.ProtectGround, true))
                Assert.True(RunUntil(() => !Exists(stump), 600f));
            Assert.Contains("Warning: Regrove: terrain data not understood", Log.ToString());
        }

        [Fact]
        public void EachStumpGetsTheSameAnswerEveryRound()
        {
            Vector3 spot = Spot();
            ZDO[] stumps = Enumerable.Range(0, 16).Select(i => Spawn("Beech_Stub", spot + East * (3f * i))).ToArray();
            StampedDaysAgo(stumps);
            using (Set(Plugin.RegrowChance, 50))
            {
                // With a 50 % chance, this waits for the first stump to be turned; the 130 s after
                // it span two more rounds, and the same stumps must still stand.
                Assert.True(RunUntil(() => stumps.Any(s => !Exists(s)), 600f));
                ZDO[] left = stumps.Where(Exists).ToArray();
                Run(130f);
                Assert.Equal(left, stumps.Where(Exists));
                Assert.NotEmpty(left);
            }
        }

        [Fact]
        public void RoundIsCappedAndPlayersStumpsWait()
        {
            Vector3 spot = Spot();
            // A player peer at the spot; the stump it owns must wait for as long as the player is
            // there.
            ZNetPeer player = Player(spot);
            ZDO owned = Spawn("Beech_Stub", spot);
            owned.SetOwner(player.m_uid);
            ZDO[] free = { Spawn("Beech_Stub", spot + East * 5f), Spawn("Beech_Stub", spot + East * 10f) };
            StampedDaysAgo(owned, free[0], free[1]);
            int mark = Log.GetStringBuilder().Length;
            using (Set(Plugin.MaxPerRound, 1))
            {
                // With MaxPerRound at 1, exactly one free stump goes in a round, though both are
                // due.
                Assert.True(RunUntil(() => free.Any(s => !Exists(s)), 600f));
                Assert.Single(free, Exists);
                Assert.Contains("3 stumps standing (0 new, 1 near players), 1 turned into saplings", Log.ToString().Substring(mark));
                Assert.True(RunUntil(() => !free.Any(Exists), 70f));
                Assert.True(Exists(owned));
            }
            ZNet.instance.m_peers.Remove(player);
            // Once the peer is gone, the owned stump is replaced at the next round.
            Assert.True(RunUntil(() => !Exists(owned), 70f));
        }
    }
}
