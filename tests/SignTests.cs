/*
 * Checks the countdown signs put up beside stumps and saplings near a player, their wording, and
 * when they are taken away. Signs are found with Near at 1 to 30 m and read through their text
 * field, each time after a little over 2 s of frames.
 */
using System;
using UnityEngine;
using Xunit;
using static Regrove.Tests.Host;

namespace Regrove.Tests
{
    // Job 11: countdown signs beside stumps and saplings near players.
    public class SignTests
    {
        private static string Text(ZDO sign) => sign.GetString(ZDOVars.s_text);

        // A sapling the mod planted where a beech's stump was broken.
        private static Vector3 PlantedSapling(Vector3 at)
        {
            // Fells a beech, breaks its stump after 1 s, and waits 6 s for the sapling to be
            // planted.
            ZDO stump = Fell(Spawn("Beech1", at));
            Run(1f);
            ZDOMan.instance.DestroyZDO(stump);
            Run(6f);
            Assert.Single(Near(at, "Beech_Sapling"));
            return at;
        }

        [Fact]
        public void SignsSayHowLongStumpsAndSaplingsHaveLeft()
        {
            Vector3 spot = Spot();
            Vector3 sapling = PlantedSapling(spot + East * 6f);
            using (Set(Plugin.RegrowDays, 3.25f))
            using (Set(Plugin.CountdownSigns, true))
            {
                Spawn("Beech_Stub", spot).Set(Stumps.SeenHash, ZNet.instance.GetTime().Ticks);
                Player(spot + Vector3.forward * 3f);
                Run(2.1f);
                ZDO sign = Assert.Single(Near(spot, "sign", 1.5f));
                // At 1200 s a day (0.09 days = 108 s), 3.25 days is 3900 s, or 65 minutes, shown
                // as 1h 05m.
                Assert.Equal("Sapling in\nabout 1h 05m", Text(sign));
                Assert.False(sign.Persistent);
                Assert.StartsWith("Tree in\n", Text(Assert.Single(Near(sapling, "sign", 1f))));
                // After about 632 s, roughly 3268 s remain, about 54 minutes, shown in the shorter
                // minutes-only wording.
                Run(630f, 1f);
                Assert.Matches(@"^Sapling in\n5\dm$", Text(Assert.Single(Near(spot, "sign", 1.5f))));
            }
        }

        [Fact]
        public void SignsOnlyWhereWantedAndGoneWhenThePlayerLeavesOrTheyAreOff()
        {
            Vector3 spot = Spot(), kept = spot - East * 5f, due = spot + East * 5f;
            Vector3 sapling = PlantedSapling(spot + Vector3.forward * 8f);
            // The ward is 25 m from the kept stump and 35 m from the due one, so only the first is
            // labelled as staying.
            Spawn("guard_stone", spot - East * 30f).Set(ZDOVars.s_enabled, true);
            Spawn("Beech_Stub", kept);
            Spawn("Beech_Stub", due);
            ZNetPeer player = Player(spot);
            using (Set(Plugin.CountdownSigns, true))
            {
                using (Set(Plugin.SignsOn, Plugin.SignTargets.Stumps))
                {
                    Run(2.1f);
                    Assert.Equal("Stays\n(near a base)", Text(Assert.Single(Near(kept, "sign", 1.5f))));
                    Assert.Single(Near(due, "sign", 1.5f));
                    Assert.Empty(Near(sapling, "sign", 1f));
                    using (Set(Plugin.RegrowChance, 0))
                    {
                        // With no chance of regrowing, the due stump's sign is taken away.
                        Run(2.1f);
                        Assert.Empty(Near(due, "sign", 1.5f));
                    }
                }
                player.m_refPos = spot + Vector3.forward * 20f;
                Run(2.1f);
                // Back on the default targets, the sapling gains a sign; at 40 m from the spot,
                // every sign within 30 m is gone.
                Assert.Single(Near(kept, "sign", 1.5f));
                Assert.Single(Near(sapling, "sign", 1f));
                player.m_refPos = spot + Vector3.forward * 40f;
                Run(2.1f);
                Assert.Empty(Near(spot, "sign", 30f));
                player.m_refPos = spot;
                Run(2.1f);
                Assert.Equal(3, Near(spot, "sign", 30f).Count);
            }
            // Once CountdownSigns is off again, all signs are removed.
            Run(2.1f);
            Assert.Empty(Near(spot, "sign", 30f));
        }
    }
}
