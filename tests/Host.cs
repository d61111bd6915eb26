/*
 * Host gives every test the same starting point. Load rebuilds the plug-in through the chainloader
 * in a fresh temporary config folder and snapshots every config entry's value. World writes those
 * snapshots back and builds a new game, Hosted then starts hosting, and Join connects a remote
 * client. Logged and Count search the captured log, and Throws adds a Harmony prefix that makes a
 * game method throw until it is disposed. All of this is static shared state, so tests run one at
 * a time, and World relies on Load having filled defaults first.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SteadyCrew;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SteadyCrew.Tests
{
    /// <summary>
    /// Every class in the "game" collection shares one Loaded fixture, so the plug-in is loaded
    /// once before the first of them runs.
    /// </summary>
    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<Loaded> { }

    // The plug-in loaded once, as BepInEx loads it.
    public class Loaded
    {
        public Loaded() { Host.Load(); }
    }

    internal static class Host
    {
        /// <summary>
        /// Every static non-public Plugin field whose type derives from ConfigEntryBase, in a fixed
        /// order that defaults follows.
        /// </summary>
        static readonly FieldInfo[] entries = Array.FindAll(typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic),
            f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType));
        /// <summary>
        /// Filled only by Load; World writes these back so a setting changed by one test does not
        /// leak into the next.
        /// </summary>
        static object[] defaults;
        public static string ConfigFile;

        // A fresh load through the chainloader: the previous plug-in, its runner and patches are gone.
        public static void Load(bool moreCompany = false, string cfg = null)
        {
            // Removes the earlier load's patches by owner id, so the new load does not stack a
            // second set on top.
            new Harmony("tests").UnpatchAll(Plugin.Guid);
            foreach (Runner r in UnityEngine.Object.FindObjectsOfType<Runner>(true)) UnityEngine.Object.Destroy(r.gameObject);
            foreach (Plugin p in UnityEngine.Object.FindObjectsOfType<Plugin>(true)) UnityEngine.Object.Destroy(p);
            Chainloader.PluginInfos.Clear();
            // Registering a PluginInfo under this id is all the moreCompany load does; the plug-in
            // sees only the entry.
            if (moreCompany) Chainloader.PluginInfos[Plugin.MoreCompanyGuid] = new PluginInfo();
            // A new GUID-named folder on each load means no config file from an earlier load is
            // read back; only the cfg text written below is.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "steadycrew-tests", Guid.NewGuid().ToString("N"));
            ConfigFile = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
            if (cfg != null) { Directory.CreateDirectory(Paths.ConfigPath); File.WriteAllText(ConfigFile, cfg); }
            ManualLogSource.Lines.Clear();
            Chainloader.Load<Plugin>();
            // Read after the load, so the snapshot holds any value the plug-in clamped while
            // binding.
            defaults = Array.ConvertAll(entries, f => Value(f).GetValue(f.GetValue(null)));
        }

        /// <summary>
        /// Value is looked up on each entry's own field type, so it can be read and set without
        /// knowing the entry's value type.
        /// </summary>
        static PropertyInfo Value(FieldInfo f) { return f.FieldType.GetProperty("Value"); }

        // A new game process with the config at its defaults and a clean log.
        public static GameNetworkManager World()
        {
            for (int i = 0; i < entries.Length; i++) Value(entries[i]).SetValue(entries[i].GetValue(null), defaults[i]);
            GameNetworkManager game = GameWorld.New();
            Engine.Run(2.5f);
            // Cleared after the startup run, so tests see only the lines their own steps produce.
            ManualLogSource.Lines.Clear();
            return game;
        }

        public static GameNetworkManager Hosted()
        {
            GameNetworkManager game = World();
            GameWorld.Host();
            return game;
        }

        /// <summary>
        /// Ids start 100 above the host's and only count up, so no two joined clients share one.
        /// </summary>
        static ulong steamIds = GameWorld.HostSteamId + 100;

        // A remote client with this payload token joins; null when it was refused.
        public static ulong? Join(string name, string token = ",sc1x8")
        {
            ulong steamId = steamIds++;
            ulong id = GameWorld.Join(name, steamId, GameNetworkManager.Instance.gameVersionNum + "," + steamId + token);
            Engine.Frame();
            // A refused client is recognised by its id being missing from the connected clients
            // one frame later.
            return NetworkManager.Singleton.ConnectedClientsIds.Contains(id) ? id : (ulong?)null;
        }

        public static StartOfRound Ship { get { return StartOfRound.Instance; } }

        public static bool Logged(string part)
        {
            lock (ManualLogSource.Lines) return ManualLogSource.Lines.Exists(l => l.Contains(part));
        }

        public static int Count(string part)
        {
            lock (ManualLogSource.Lines) return ManualLogSource.Lines.FindAll(l => l.Contains(part)).Count;
        }

        // Makes a game method throw until disposed.
        public static IDisposable Throws(MethodBase method)
        {
            var h = new Harmony("tests.throw");
            // The prefix runs before the original and always throws, so the original body never
            // runs.
            h.Patch(method, prefix: new HarmonyMethod(typeof(Host).GetMethod(nameof(Throw), BindingFlags.Static | BindingFlags.NonPublic)));
            // Uses its own Harmony id, so disposing removes only this patch and leaves the
            // plug-in's patches in place.
            return new Undo(() => h.UnpatchAll("tests.throw"));
        }

        static bool Throw() { throw new InvalidOperationException("broken on purpose"); }

        class Undo : IDisposable
        {
            readonly Action a;
            public Undo(Action a) { this.a = a; }
            public void Dispose() { a(); }
        }
    }
}
