/*
 * Loads as a BepInEx plugin and wires its features together. On start-up it binds every setting,
 * turns the Crew lobby feature off when MoreCompany is loaded, creates the Harmony instance and
 * applies each feature's patches in its own try block. It then creates a hidden, persistent object
 * whose Runner component calls each feature's Tick every frame. Log, H and the config entries are
 * static state used by the helpers here. Log and H are set before any feature is applied, because
 * Safely and Patch depend on them.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SteadyCrew
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(MoreCompanyGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "solbebex.steadycrew";
        public const string Name = "SteadyCrew";
        public const string Version = "1.0.1";
        public const string MoreCompanyGuid = "me.swipez.melonloader.morecompany";

        /// <summary>
        /// Covers static and instance, public and non-public members, so Hm finds a patch method in
        /// its owner type whatever its visibility or staticness.
        /// </summary>
        internal const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static ManualLogSource Log;
        internal static Harmony H;

        // Crew - bigger lobbies
        internal static ConfigEntry<bool> CrewEnabled;
        internal static ConfigEntry<int> MaxPlayers;

        // FlowGuard - fixes the round flow
        internal static ConfigEntry<bool> GuardEnabled;
        internal static ConfigEntry<float> LoadTimeout;
        internal static ConfigEntry<float> UnloadTimeout;
        internal static ConfigEntry<float> ReviveTimeout;
        internal static ConfigEntry<float> LaunchGrace;
        internal static ConfigEntry<bool> LivingAudit;
        internal static ConfigEntry<bool> AnnounceInChat;

        // Net - Steam + Netcode tuning
        internal static ConfigEntry<bool> NetEnabled;
        internal static ConfigEntry<int> SteamSendBufferKB;
        internal static ConfigEntry<int> SteamSendRateKB;
        internal static ConfigEntry<int> SteamTimeoutSeconds;
        internal static ConfigEntry<bool> ResendDropped;
        internal static ConfigEntry<int> ApprovalTimeoutSeconds;
        internal static ConfigEntry<bool> JoinSanitizer;

        internal static ConfigEntry<bool> Verbose;

        void Awake()
        {
            // Set before anything else, because Safely, Say, Warn and Dbg all write through Log
            // and would hit a null reference if called earlier.
            Log = Logger;

            // ---------------- Crew ----------------
            CrewEnabled = Config.Bind("Crew", "Enabled", true, "Bigger lobbies. Every player in the lobby needs SteadyCrew with this on. Turned off automatically while MoreCompany is installed.");
            // With AcceptableValueRange, BepInEx keeps the value between 2 and 8, so a file entry
            // of 12 is read as 8.
            MaxPlayers = Config.Bind("Crew", "MaxPlayers", 6, new ConfigDescription("How many players may join a lobby you host. Only the host's value matters.", new AcceptableValueRange<int>(2, 8)));

            GuardEnabled = Config.Bind("FlowGuard", "Enabled", true, "Stops one stalled client or a drifted counter from freezing the round (ship not leaving, nobody revived, lever doing nothing).");
            LoadTimeout = Config.Bind("FlowGuard", "LoadTimeout", 300f, "Host: seconds to wait for a client to load the moon and generate the level. The host never lands without a client that is still loading; one that is still not ready after this long is disconnected so the others can play. 0 = wait forever.");
            UnloadTimeout = Config.Bind("FlowGuard", "UnloadTimeout", 60f, "Host: seconds to wait for every client to unload the moon after take-off before continuing; a slow client catches up. 0 = wait forever.");
            ReviveTimeout = Config.Bind("FlowGuard", "ReviveTimeout", 30f, "Host: seconds to wait for every client to report its end-of-round revive.");
            LaunchGrace = Config.Bind("FlowGuard", "LaunchGrace", 12f, "Host: seconds in orbit after which a client that never reported as loaded no longer blocks the lever.");
            LivingAudit = Config.Bind("FlowGuard", "LivingAudit", true, "Recount living players from the real player states, so the ship leaves when everyone is dead.");
            AnnounceInChat = Config.Bind("FlowGuard", "AnnounceInChat", true, "Host: write a chat line when the guard stops waiting for somebody.");

            NetEnabled = Config.Bind("Network", "Enabled", true, "Steam transport and Netcode tuning.");
            SteamSendBufferKB = Config.Bind("Network", "SteamSendBufferKB", 4096, "Steam send buffer per connection, in KB. The Steam default is 512; when it overflows the game silently loses reliable messages. 0 = leave alone.");
            SteamSendRateKB = Config.Bind("Network", "SteamSendRateKB", 1024, "Steam send rate limit per connection, in KB/s. The Steam default is 256. 0 = leave alone.");
            SteamTimeoutSeconds = Config.Bind("Network", "SteamTimeoutSeconds", 25, "Seconds without packets before Steam drops a connection. The Steam default is 10. 0 = leave alone.");
            ResendDropped = Config.Bind("Network", "ResendDroppedReliable", true, "Queue and resend reliable messages Steam refused because the send buffer was full, instead of losing them.");
            ApprovalTimeoutSeconds = Config.Bind("Network", "ApprovalTimeoutSeconds", 30, "Netcode connection handshake timeout. The default is 10. 0 = leave alone.");
            JoinSanitizer = Config.Bind("Network", "JoinSanitizer", true, "Host: before a client is let in, repair spawned network objects that would make Netcode throw while synchronizing it.");

            Verbose = Config.Bind("Debug", "Verbose", false, "Extra logging.");

            // PluginInfos is keyed by plugin GUID. The soft dependency on the class loads
            // MoreCompany before this plugin when it is installed, so its entry is already present
            // here.
            bool mcPresent = Chainloader.PluginInfos.ContainsKey(MoreCompanyGuid);
            // Crew is active only when it is enabled and MoreCompany is absent. For example,
            // Enabled true with MoreCompany installed gives false.
            Crew.Active = CrewEnabled.Value && !mcPresent;

            // Warns only when the user asked for Crew. Someone who turned it off gets no message
            // about MoreCompany.
            if (mcPresent && CrewEnabled.Value)
                Log.LogWarning("MoreCompany is installed, so SteadyCrew leaves the lobby size to it. FlowGuard and Network stay on. Remove MoreCompany to use SteadyCrew lobbies.");

            // Created before any Apply call, because Patch goes through H. The plugin Guid serves
            // as the Harmony id.
            H = new Harmony(Guid);

            // UI patches go with Crew. Runner.Update likewise calls UiPatches.Tick only while
            // Crew.Active is true.
            if (Crew.Active)
            {
                Safely("Crew", () => CrewPatches.Apply());
                Safely("Ui", () => UiPatches.Apply());
            }
            // FlowGuard and Net are applied whether or not Crew is active. Their Enabled settings
            // are not checked here.
            Safely("FlowGuard", () => FlowGuard.Apply());
            Safely("Net", () => NetTuning.Apply());

            // HideAndDontSave keeps the object out of the hierarchy and out of saves, and
            // DontDestroyOnLoad keeps it through scene loads. AddComponent runs Runner.Awake at
            // once, which sets Runner.Instance.
            GameObject runner = new GameObject("SteadyCrewRunner");
            runner.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(runner);
            runner.AddComponent<Runner>();

            // MaxPlayers appears in the log line only when Crew is active, since the player limit
            // is not applied otherwise.
            Log.LogInfo($"{Name} {Version} loaded. " +
                        $"Crew: {(Crew.Active ? "on, up to " + MaxPlayers.Value + " players" : "off")}; " +
                        $"FlowGuard: {(GuardEnabled.Value ? "on" : "off")}; " +
                        $"Network: {(NetEnabled.Value ? "on" : "off")}");
        }

        static void Safely(string what, Action a)
        {
            // Every feature is its own try, so one failed setup leaves the rest running
            // instead of killing the plugin. Failures are logged, not fatal.
            try { a(); }
            catch (Exception e) { Log.LogError($"{what} setup failed: {e}"); }
        }

        internal static void Say(string s)
        {
            Log.LogInfo(s);
        }

        internal static void Warn(string s)
        {
            Log.LogWarning(s);
        }

        internal static void Dbg(string s)
        {
            // The null check lets Dbg be called before Awake has bound Verbose, and then it logs
            // nothing.
            if (Verbose != null && Verbose.Value)
                Log.LogInfo("[v] " + s);
        }

        // Patch a method this plugin needs. Returns false when the target is missing or patching fails,
        // so callers can skip the matching fix instead of aborting everything.
        internal static bool Patch(MethodBase target, Type owner, string prefix = null, string postfix = null, string transpiler = null, string finalizer = null)
        {
            if (target == null)
            {
                // Names the first non-null patch method given, so the log shows which fix is
                // skipped.
                Warn("patch target missing for " + (prefix ?? postfix ?? transpiler ?? finalizer) + " - skipped");
                return false;
            }
            try
            {
                // Hm returns null for an unused slot, and Harmony ignores null patch methods. A
                // named method missing from owner makes Hm throw MissingMethodException, which the
                // catch below turns into a warning and a false result.
                H.Patch(target,
                    Hm(owner, prefix),
                    Hm(owner, postfix),
                    Hm(owner, transpiler),
                    Hm(owner, finalizer));
                return true;
            }
            catch (Exception e)
            {
                Warn("could not patch " + target.DeclaringType.Name + "." + target.Name + ": " + e.Message);
                return false;
            }
        }

        static HarmonyMethod Hm(Type owner, string name)
        {
            if (name == null) return null;
            // Looks up by name alone. If owner has several overloads with that name, GetMethod
            // throws AmbiguousMatchException, which Patch also catches.
            MethodInfo m = owner.GetMethod(name, Any);
            if (m == null) throw new MissingMethodException(owner.Name, name);
            return new HarmonyMethod(m);
        }

        internal static MethodInfo M(Type t, string name)
        {
            // AccessTools.Method returns null when nothing matches. Passed on to Patch, that null
            // is logged as a missing target and skipped.
            return AccessTools.Method(t, name);
        }

        internal static MethodInfo M(Type t, string name, Type[] args)
        {
            // The argument types select one overload when the name alone is ambiguous.
            return AccessTools.Method(t, name, args);
        }
    }

    /// <summary>
    /// Lives on a DontDestroyOnLoad object, so it keeps running between scenes.
    /// </summary>
    public class Runner : MonoBehaviour
    {
        internal static Runner Instance;

        /// <summary>
        /// Static and never cleared, so each distinct error is written at most once for the whole
        /// session.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> reported = new System.Collections.Generic.HashSet<string>();

        void Awake()
        {
            Instance = this;
        }

        void Update()
        {
            // Every tick has its own try block, so a feature that throws does not stop the later
            // ones in the same frame. The order each frame is Net, FlowGuard, then UI.
            try { NetTuning.Tick(); }
            catch (Exception e) { Once("net", e); }
            try { FlowGuard.Tick(); }
            catch (Exception e) { Once("guard", e); }
            if (Crew.Active)
                try { UiPatches.Tick(); }
                catch (Exception e) { Once("ui", e); }
        }

        // Log each distinct error of a feature only once, so a failing feature cannot flood the log.
        static void Once(string key, Exception e)
        {
            // HashSet.Add returns false for a key already present. The same NullReferenceException
            // with the same message thrown every frame is logged once, but a different message
            // logs again.
            if (reported.Add(key + e.GetType().Name + e.Message))
                Plugin.Log.LogError("[" + key + "] " + e);
        }
    }
}
