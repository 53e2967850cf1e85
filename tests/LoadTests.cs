/*
 * Checks loading, reading settings back while running, and the two off switches, all against the
 * one shared server Host starts. Each test clears earlier objects with Spot, advances simulated
 * time with Run, and compares the settings file, Plugin's static values and Host.Log. Anything a
 * test changes is put back, since every test shares one plug-in state.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Regrove.Tests.Host;

namespace Regrove.Tests
{
    // Jobs 1 to 3: loading, settings reloaded while running, and the off switches.
    public class LoadTests
    {
        [Fact]
        public void LoadWritesTheSettingsAndPatchesTheGame()
        {
            Spot();
            string config = ConfigText;
            // Each of the 18 settings must write a key line, a ## description and a default-value
            // line, so adding or dropping a setting means changing all three counts.
            Assert.Equal(18, Regex.Matches(config, @"^\w+ = ", RegexOptions.Multiline).Count);
            Assert.Equal(18, Regex.Matches(config, @"^## \S", RegexOptions.Multiline).Count);
            Assert.Equal(18, Regex.Matches(config, @"^# Default value: ", RegexOptions.Multiline).Count);
            Assert.Contains("## Turns the whole mod on or off", config);
            // Carriage returns are stripped so this pattern, written with bare line feeds, matches
            // whatever line ending the file was saved with.
            Assert.Matches(@"\[Stumps\]\s+## Chance in percent[^\n]*\n# Setting type: Int32\n# Default value: 100\n# Acceptable value range: From 0 to 100\nSaplingChance = 100", config.Replace("\r", ""));
            Assert.Contains("RegrowAs = Sapling", config);
            Assert.Contains("Regrove 1.0.1 loaded", Log.ToString());

            MethodInfo destroyed = AccessTools.Method(typeof(ZDOMan), "HandleDestroyedZDO");
            Assert.Contains(Harmony.GetPatchInfo(destroyed).Prefixes, p => p.owner == Plugin.GUID);
        }

        [Fact]
        public void EditedSettingsAreReadBackOnceASecondLater()
        {
            Spot();
            // Gives any reload still due from earlier file writes time to happen before the count
            // is taken.
            Thread.Sleep(100);
            Run(2f);
            int reloads = Plugin.Reloads;
            string path = ConfigPath, original = ConfigText;
            int beech = "Beech1".GetStableHashCode();
            Assert.False(Trees.Excluded(beech));
            try
            {
                string edited = original.Replace("MaxPerRound = 50", "MaxPerRound = 5000")
                    .Replace("GrowTimeMultiplier = 1", "GrowTimeMultiplier = 0.5")
                    .Replace("ExcludeTrees = ", "ExcludeTrees = beech");
                // Three quick writes must still cause a single reload, as the checks below expect
                // exactly reloads + 1.
                for (int i = 0; i < 3; i++) File.WriteAllText(path, edited);
                Thread.Sleep(200);

                // After 0.6 s of frames the old values still hold; one more second and they are
                // read back.
                Run(0.6f);
                Assert.Equal(reloads, Plugin.Reloads);
                Assert.Equal(1f, Plugin.GrowTime.Value);
                Run(1f);
                Assert.Equal(reloads + 1, Plugin.Reloads);
                Assert.Equal(0.5f, Plugin.GrowTime.Value);
                // 5000 is read back as 1000, so the setting is held to that ceiling.
                Assert.Equal(1000, Plugin.MaxPerRound.Value);
                Assert.True(Trees.Excluded(beech));
                Assert.Contains("Settings reloaded", Log.ToString());
                Run(3f);
                Assert.Equal(reloads + 1, Plugin.Reloads);
            }
            finally
            {
                // Settle waits, for at most 100 tries, until the restored file has been reloaded,
                // so later tests see the defaults.
                File.WriteAllText(path, original);
                Settle(Plugin.Reloads);
            }
            Assert.Equal(50, Plugin.MaxPerRound.Value);
            Assert.False(Trees.Excluded(beech));
        }

        [Fact]
        public void NothingIsDoneWhenDisabledOrWhenTreesurrectionIsLoaded()
        {
            Vector3 spot = Spot();
            using (Set(Plugin.Enabled, false))
            {
                ZDOMan.instance.DestroyZDO(Fell(Spawn("Beech1", spot)));
                Run(7f);
            }
            // Running on after re-enabling shows that no sapling was merely put off until the mod
            // came back on.
            Run(7f);
            Assert.Empty(Near(spot, "Beech_Sapling"));

            const string treesurrection = "ExampleAuthor.ServersideQoL.Treesurrection";
            var plugin = Chainloader.PluginInfos[Plugin.GUID].Instance;
            Chainloader.PluginInfos[treesurrection] = new PluginInfo();
            try
            {
                // Start is run again by reflection, now with an entry under the conflicting
                // plug-in's GUID, so it logs the error below.
                plugin.GetType().GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
                Assert.Contains("[Error  :   Regrove] ServersideQoL.Treesurrection is installed", Log.ToString());
                ZDOMan.instance.DestroyZDO(Fell(Spawn("Beech1", spot + Vector3.forward * 20f)));
                Run(7f);
                Assert.Empty(Near(spot + Vector3.forward * 20f, "Beech_Sapling"));
            }
            finally
            {
                Chainloader.PluginInfos.Remove(treesurrection);
                // The flag is cleared by hand because the mod's state lives in statics that every
                // later test shares.
                Plugin.blocked = false;
            }
        }
    }
}
