/*
 * Binds every setting in Awake, applies the Harmony patches and starts a watcher on the config
 * file. The watcher's events only raise a flag; each frame, Update turns that flag into a reload
 * about a second later on the game's thread, then runs the stump work. Start sets the shared
 * blocked flag when the rival regrowth mod is loaded. The config entries are static and are read
 * across the mod, so they stay null until Awake has bound them.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Regrove
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id in Awake, so the patches are applied under this plugin's
        /// identity.
        /// </summary>
        public const string GUID = "com.selbedor.regrove";
        public const string NAME = "Regrove";
        public const string VERSION = "1.0.1";

        // Another mod that regrows trees. With both running they would race
        // each other.
        const string TREESURRECTION = "ExampleAuthor.ServersideQoL.Treesurrection";

        /// <summary>
        /// Every entry below is null until Awake binds it, since static reference fields start out
        /// null.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        // Stumps
        internal static ConfigEntry<int> SaplingChance;
        internal static ConfigEntry<float> SaplingDelay;
        internal static ConfigEntry<float> GrowTime;
        internal static ConfigEntry<bool> RemoveOnFell;
        // Left stumps coming back
        internal static ConfigEntry<float> RegrowDays;
        internal static ConfigEntry<Regrowth> RegrowAs;
        /// <summary>
        /// Values in the file outside 0 to 100 are clamped by the BepInEx range check, so readers
        /// can use the value directly as a percentage.
        /// </summary>
        internal static ConfigEntry<int> RegrowChance;
        internal static ConfigEntry<int> MaxPerRound;
        internal static ConfigEntry<float> RoundMinutes;
        internal static ConfigEntry<SignTargets> SignsOn;
        internal static ConfigEntry<bool> ProtectWards;
        internal static ConfigEntry<float> ProtectRadius;
        internal static ConfigEntry<bool> ProtectGround;
        internal static ConfigEntry<string> ExcludeTrees;
        internal static ConfigEntry<bool> SpecialWoodOnly;
        internal static ConfigEntry<bool> CountdownSigns;
        internal static ConfigEntry<float> SignRadius;

        // The other mod is there: this one does nothing rather than race it.
        internal static bool blocked;
        // How many times the settings have been reloaded.
        internal static int Reloads;
        FileSystemWatcher watcher;
        /// <summary>
        /// Set by watcher callbacks, which BepInEx's FileSystemWatcher raises off the game's
        /// thread, and read in Update on the game's thread; volatile makes each side see the
        /// other's write.
        /// </summary>
        volatile bool changed;
        /// <summary>
        /// Zero means no reload is pending; otherwise it holds the Time.time to reload at. A change
        /// seen at 40.2 sets it to 41.2, and a further event seen at 40.9 pushes it to 41.9, so a
        /// burst of writes produces one reload.
        /// </summary>
        float reloadAt;
        void Awake()
        {
            Enabled = Config.Bind("General", "Enabled", true, "Turns the whole mod on or off");
            // SaplingChance is an int percentage with an attached range, unlike the plain float
            // entries around it that carry no bounds.
            SaplingChance = Config.Bind("Stumps", "SaplingChance", 100,
                new ConfigDescription("Chance in percent that a stump a player removes leaves a sapling of its tree",
                    new AcceptableValueRange<int>(0, 100)));
            SaplingDelay = Config.Bind("Stumps", "SaplingDelaySeconds", 5f,
                "Seconds between the stump going and the sapling appearing, so the last axe swing doesn't hit it");
            GrowTime = Config.Bind("Stumps", "GrowTimeMultiplier", 1f,
                "How long a regrowing sapling takes compared with one a player plants (0.5 = twice as fast)");
            RemoveOnFell = Config.Bind("Stumps", "RemoveOnFell", false,
                "Stumps go as soon as their tree falls and the sapling is planted right away, so " +
                "nobody has to dig them out. The stump's wood is lost");
            RegrowDays = Config.Bind("Regrow", "StumpRegrowDays", 3f,
                "In-game days a stump can stand before it grows back by itself, without anyone " +
                "removing it. The game's clock only runs while someone is online. 0 turns this off");
            RegrowAs = Config.Bind("Regrow", "RegrowAs", Regrowth.Sapling,
                "What a left stump turns into. Sapling: a sapling of its tree, which then grows. " +
                "Tree: the tree that stood there, the same kind and size, at once; swamp, Mistlands " +
                "and Ashlands trees come back too");
            RegrowChance = Config.Bind("Regrow", "RegrowChance", 100,
                new ConfigDescription("Chance in percent that a left stump grows back at all. Each " +
                    "stump's chance is fixed (the same stump always gets the same answer), so below " +
                    "100 some stumps simply stay, and old clearings fill in patchily",
                    new AcceptableValueRange<int>(0, 100)));
            MaxPerRound = Config.Bind("Regrow", "MaxPerRound", 50,
                new ConfigDescription("Left stumps that may grow back in one round",
                    new AcceptableValueRange<int>(1, 1000)));
            RoundMinutes = Config.Bind("Regrow", "RoundMinutes", 5f,
                new ConfigDescription("Minutes between rounds: how often the world is checked for " +
                    "left stumps that are due",
                    new AcceptableValueRange<float>(1f, 60f)));
            ProtectWards = Config.Bind("Protect", "InsideWards", true, "No saplings inside an active ward");
            ProtectRadius = Config.Bind("Protect", "BuildRadius", 20f,
                new ConfigDescription("No saplings within this many metres of anything a player built. 0 turns this off",
                    new AcceptableValueRange<float>(0f, 60f)));
            ProtectGround = Config.Bind("Protect", "PathsAndFields", false,
                "No saplings on paths, paved roads or cultivated ground, or within 2 m of them");
            ExcludeTrees = Config.Bind("Trees", "ExcludeTrees", "",
                "Trees Regrove leaves alone, by name or the start of a name, comma separated (e.g. \"SwampTree, Oak\"). The server log lists every tree's name at start");
            SpecialWoodOnly = Config.Bind("Wood", "SpecialWoodOnly", false,
                "Logs and stumps drop their tree's special wood in place of plain wood, one for one: " +
                "core wood from pines, fine wood from birches and oaks, ancient bark from swamp trees, " +
                "Yggdrasil wood, blackwood, frost wood. Beech and fir have none and still give plain wood");
            CountdownSigns = Config.Bind("Signs", "CountdownSigns", false,
                "A small sign beside each stump and regrowing sapling near a player, saying how long " +
                "it has left (time played). Plain game signs, so players need no mod; they are never " +
                "saved");
            SignsOn = Config.Bind("Signs", "SignsOn", SignTargets.Both,
                "Which get a countdown sign: Both, Stumps or Saplings");
            SignRadius = Config.Bind("Signs", "SignRadius", 15f,
                new ConfigDescription("How close, in metres, a stump or sapling must be to a player to get a sign",
                    new AcceptableValueRange<float>(3f, 40f)));
            // Patching comes after every Bind above, so patched code never finds an entry still
            // null.
            new Harmony(GUID).PatchAll(Assembly.GetExecutingAssembly());
            WatchConfig();
            Logger.LogInfo(NAME + " " + VERSION + " loaded");
        }

        // Picks up edits to the config file while the game runs.
        // The watcher only flags the file: it fires while the writer is mid
        // write, and <see cref="Update"/> waits a moment then reloads on the
        // game's own thread, once per burst of writes.
        void WatchConfig()
        {
            try
            {
                // Watches only the config file's own name inside its directory, not the whole
                // folder.
                watcher = new FileSystemWatcher(
                    Path.GetDirectoryName(Config.ConfigFilePath),
                    Path.GetFileName(Config.ConfigFilePath));
                // The handlers only set the flag, so no Unity or config call happens on the
                // watcher's thread.
                watcher.Changed += (s, e) => changed = true;
                watcher.Created += (s, e) => changed = true;
                watcher.Renamed += (s, e) => changed = true;
                // FileName is included so that a save done by writing a temp file and renaming it
                // still raises an event.
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
                watcher.EnableRaisingEvents = true;
            }
            catch (System.Exception e) { Logger.LogWarning("Settings won't reload by themselves: " + e.Message); }
        }

        void ReloadIfChanged()
        {
            if (changed)
            {
                changed = false;
                reloadAt = Time.time + 1f;
            }
            // Returns until a pending time exists and has passed.
            if (reloadAt == 0 || Time.time < reloadAt) return;
            // Cleared before the attempt, so a reload that throws is logged once rather than
            // retried every frame.
            reloadAt = 0;
            try
            {
                // Reload writes every entry to the file before reading it back, and the
                // write is what the watcher sees: without this, saving our own stale
                // copy would set the change flag again and reload us once a second for
                // as long as the file stays that way. We never change a setting from
                // code at run time, so the guard loses nothing.
                var save = Config.SaveOnConfigSet;
                Config.SaveOnConfigSet = false;
                try { Config.Reload(); }
                finally { Config.SaveOnConfigSet = save; }
                // Only reached when Reload succeeded; a throw skips this call and the count.
                Trees.SettingsChanged();
                Reloads++;
                Logger.LogInfo("Settings reloaded");
            }
            catch (System.Exception e) { Logger.LogWarning("Settings not reloaded: " + e.Message); }
        }

        void Start()
        {
            // Looks the other mod up by its GUID among the loaded plugins; if it isn't there,
            // blocked stays false.
            if (Chainloader.PluginInfos.ContainsKey(TREESURRECTION))
            {
                blocked = true;
                Logger.LogError("ServersideQoL.Treesurrection is installed and does the same thing. Regrove is not running: remove one of the two.");
            }
        }

        /// <summary>
        /// The reload check comes first, so a reload takes effect for the same frame's stump work.
        /// </summary>
        void Update()
        {
            ReloadIfChanged();
            Stumps.Update();
        }

        /// <summary>
        /// RegrowAs holds this value: a left stump becomes either a growing sapling or its full
        /// tree at once.
        /// </summary>
        public enum Regrowth
        {
            Sapling,
            Tree,
        }

        /// <summary>
        /// SignsOn holds this value: it chooses whether stumps, saplings or both get countdown
        /// signs.
        /// </summary>
        public enum SignTargets
        {
            Both,
            Stumps,
            Saplings,
        }
    }
}
