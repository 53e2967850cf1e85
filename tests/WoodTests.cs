/*
 * Checks that plain Wood dropped where a special-wood stump or log broke becomes the special kind
 * when SpecialWoodOnly is on. Drop spawns an item with a chosen stack. BreakPineStumpAndLog puts 7
 * Wood down first, breaks a pine stump and a log half 300 m apart, then drops 80 and 40 Wood at
 * the stump and 12 at the log.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static Regrove.Tests.Host;

namespace Regrove.Tests
{
    // Job 10: special wood in place of plain wood.
    public class WoodTests
    {
        private static ZDO Drop(string item, Vector3 at, int stack)
        {
            ZDO zdo = Spawn(item, at);
            ItemDrop.ItemData data = ZNetScene.instance.GetPrefab(item).GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_stack = stack;
            // Writes the chosen stack into the ZDO, where Stack reads it back.
            ItemDrop.SaveToZDO(data, zdo, -1);
            return zdo;
        }

        // A pine stump and a pine log half broken, with wood lying there before and wood dropped after.
        private static (ZDO before, Vector3 log) BreakPineStumpAndLog(Vector3 stump)
        {
            Vector3 log = stump + East * 300f;
            ZDO before = Drop("Wood", stump + East, 7);
            ZDOMan.instance.DestroyZDO(Spawn("Pinetree_01_Stub", stump));
            ZDOMan.instance.DestroyZDO(Spawn("PineTree_log_half", log));
            Run(0.5f);
            Drop("Wood", stump - East, 80);
            Drop("Wood", stump + East * 2f, 40);
            Drop("Wood", log + East * 3f, 12);
            Run(1f);
            return (before, log);
        }

        [Fact]
        public void PlainWoodFromBrokenSpecialWoodStumpsAndLogsIsReplaced()
        {
            Vector3 stump = Spot();
            using (Set(Plugin.SpecialWoodOnly, true))
            {
                (ZDO before, Vector3 log) = BreakPineStumpAndLog(stump);
                // Wood lying there before the break stays as it was; only drops made after it are
                // turned.
                Assert.Equal(new[] { before }, Near(stump, "Wood", 3f));
                Assert.Equal(7, Stack(before));
                int[] core = Near(stump, "RoundLog", 3f).Select(Stack).ToArray();
                // The 80 + 40 = 120 comes back as RoundLog, in stacks of 1 to 50.
                Assert.Equal(120, core.Sum());
                Assert.All(core, n => Assert.InRange(n, 1, 50));
                Assert.Empty(Near(log, "Wood", 4f));
                Assert.Equal(12, Near(log, "RoundLog", 4f).Sum(Stack));
            }
        }

        [Fact]
        public void NothingIsReplacedWithTheSettingOff()
        {
            Vector3 stump = Spot();
            (_, Vector3 log) = BreakPineStumpAndLog(stump);
            // With the setting off, all 7 + 80 + 40 = 127 stays as Wood.
            Assert.Equal(127, Near(stump, "Wood", 3f).Sum(Stack));
            Assert.Empty(Near(stump, "RoundLog", 3f));
            Assert.Empty(Near(log, "RoundLog", 4f));
        }

        [Fact]
        public void RemovedStumpDropsSpecialWoodWhereItsTreeHasSome()
        {
            Vector3 pine = Spot(), beech = pine + East * 300f;
            using (Set(Plugin.SpecialWoodOnly, true))
            using (Set(Plugin.RemoveOnFell, true))
            {
                Fell(Spawn("Pinetree_01", pine));
                Fell(Spawn("Beech1", beech));
                Run(6f);
            }
            // A removed pine stump drops 2-4 RoundLog and no Wood; a beech, having no special
            // wood, drops plain Wood.
            Assert.Empty(Near(pine, "Wood"));
            Assert.InRange(Near(pine, "RoundLog").Sum(Stack), 2, 4);
            Assert.InRange(Near(beech, "Wood").Sum(Stack), 2, 4);
        }
    }
}
