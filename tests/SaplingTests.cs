/*
 * Checks the logged tree catalogue and what follows once a stump is gone: a sapling of the felled
 * tree's kind after a short delay, or nothing when the chance, the biome or the exclude list rules
 * it out. Most tests fell a spawned tree with Fell, destroy the stump, and run a few seconds
 * before looking within 0.5 m.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using static Regrove.Tests.Host;

namespace Regrove.Tests
{
    // Jobs 4, 5, 6 and 9: the tree catalogue, a sapling where a stump was broken or removed,
    // and trees left alone.
    public class SaplingTests
    {
        [Fact]
        public void CatalogueListsStumpsTreesSaplingsAndSpecialWood()
        {
            Spot();
            string log = Log.ToString();
            Assert.Contains("Regrove: special wood: PineTree_log_half -> RoundLog, Pinetree_01_Stub -> RoundLog", log);
            // The grow times logged here are unscaled: 50-83 min, that is about 3000-5000 s.
            Assert.Contains("Regrove: Beech_Stub: Beech1 -> Beech_Sapling (Meadows; grows in 50-83 min, needs 2 m of room)", log);
            Assert.Contains("Regrove: BirchStub: Birch1 -> Birch_Sapling (Meadows, Plains; grows in 50-83 min, needs 2 m of room), Birch2 -> Birch_Sapling (", log);
            Assert.Contains("Regrove: Pinetree_01_Stub: Pinetree_01 -> PineTree_Sapling (", log);
        }

        [Fact]
        public void BrokenStumpLeavesASaplingOfItsTreeAfterTheDelay()
        {
            Vector3 spot = Spot();
            using (Set(Plugin.GrowTime, 0.5f))
            {
                ZDO stump = Fell(Spawn("Beech1", spot));
                Run(1f);
                ZDOMan.instance.DestroyZDO(stump);
                // The stump broke 1 s in; there is no sapling at 5.5 s and one at 6.5 s, so it
                // comes between about 4.5 and 5.5 s after the break.
                Run(4.5f);
                Assert.Empty(Near(spot, "Beech_Sapling"));
                Run(1f);
                ZDO sapling = Assert.Single(Near(spot, "Beech_Sapling"));

                Assert.True(Stumps.IsOurs(sapling));
                long planted = sapling.GetLong(ZDOVars.s_plantTime);
                // Plant time must be within one second of now, so the sapling starts growing from
                // when it was set.
                Assert.InRange(ZNet.instance.GetTime().Ticks - planted, 0, TimeSpan.TicksPerSecond);
                Assert.NotEqual(0, sapling.GetInt(ZDOVars.s_seed));
                // The catalogue's 3000-5000 s times a GrowTime of 0.5 gives 1500 and 2500.
                Assert.Equal(1500f, sapling.GetFloat("Plant.m_growTime"));
                Assert.Equal(2500f, sapling.GetFloat("Plant.m_growTimeMax"));
                // A default of -1 tells a stored 0 apart from a missing value.
                Assert.Equal(0f, sapling.GetFloat("Plant.m_growRadius", -1f));
            }
        }

        [Fact]
        public void NoSaplingWithoutChanceOrInTheWrongBiome()
        {
            Vector3 spot = Spot();
            using (Set(Plugin.SaplingChance, 0))
            {
                ZDOMan.instance.DestroyZDO(Fell(Spawn("Beech1", spot)));
                Run(7f);
            }
            Assert.Empty(Near(spot, "Beech_Sapling"));

            // Adding 5000 to z takes the point past 2000, where Host's biome function gives Swamp,
            // outside beech's Meadows.
            Vector3 swamp = spot + new Vector3(0f, 0f, 5000f);
            ZDOMan.instance.DestroyZDO(Fell(Spawn("Beech1", swamp)));
            Run(7f);
            Assert.Empty(Near(swamp, "Beech_Sapling"));
        }

        [Fact]
        public void TreeWithoutASaplingGetsItsFamilys()
        {
            Vector3 spot = Spot();
            ZDO stump = Fell(Spawn("Birch2", spot));
            Run(1f);
            ZDOMan.instance.DestroyZDO(stump);
            Run(6f);
            Assert.Single(Near(spot, "Birch_Sapling"));
        }

        [Fact]
        public void RemoveOnFellTakesTheStumpDropsItsWoodAndPlants()
        {
            Vector3 spot = Spot();
            using (Set(Plugin.RemoveOnFell, true))
            {
                ZDO stump = Fell(Spawn("Beech1", spot));
                // At 4 s the stump still stands; by 6 s it is gone, with 2-4 wood and a sapling
                // where it stood.
                Run(4f);
                Assert.True(Exists(stump));
                Run(2f);
                Assert.False(Exists(stump));
                Assert.InRange(Near(spot, "Wood").Sum(Stack), 2, 4);
                Assert.Single(Near(spot, "Beech_Sapling"));
            }
        }

        [Fact]
        public void ExcludedTreesAreLeftAlone()
        {
            Vector3 spot = Spot();
            // Mixed case, spaces and extra names check that entries are trimmed and matched
            // without regard to case; Birch2, not listed, must still get its sapling.
            using (Set(Plugin.ExcludeTrees, "Oak, bEEch ,SwampTree"))
            {
                ZDOMan.instance.DestroyZDO(Fell(Spawn("Beech1", spot)));
                ZDOMan.instance.DestroyZDO(Fell(Spawn("Birch2", spot + Vector3.forward * 10f)));
                Run(7f);
                Assert.Empty(Near(spot, "Beech_Sapling"));
                Assert.Single(Near(spot + Vector3.forward * 10f, "Birch_Sapling"));
            }
        }
    }
}
