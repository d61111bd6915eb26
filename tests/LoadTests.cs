/*
 * Checks what loading the plug-in does: the config file it writes and clamps, the summary line it
 * logs, and which patches are present after the moreCompany load. A further test checks that the
 * runner logs a repeated error only once. Tests that reload with other options end with
 * Host.Load(), so the tests after them get the standard load back.
 */
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace SteadyCrew.Tests
{
    [Collection("game")]
    public class LoadTests
    {
        /// <summary>
        /// Message fragments that would mark a failed patch or a failed setup; a clean load must
        /// log none of them.
        /// </summary>
        static readonly string[] Bad = { "patch target missing", "could not patch", "is gone from the game", "not found",
            "no player-count constant found", "changed shape", "member limit check not found", "setup failed" };

        [Fact]
        public void LoadBindsTheConfigClampsItAndInstallsEverySilently()
        {
            try
            {
                // The file asks for 12 players, while the test expects 8 both in Value and in the
                // file written back, so the clamped value is also saved.
                Host.Load(cfg: "[Crew]\nMaxPlayers = 12\n");
                string cfg = File.ReadAllText(Host.ConfigFile);
                // Counts lines that start with a word followed by " = ", one for each setting,
                // giving 17.
                Assert.Equal(17, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
                foreach (string section in new[] { "[Crew]", "[FlowGuard]", "[Network]", "[Debug]" }) Assert.Contains(section, cfg);
                Assert.Contains("LoadTimeout = 300", cfg);
                Assert.Contains("SteamSendBufferKB = 4096", cfg);
                Assert.Equal(8, Plugin.MaxPlayers.Value);
                Assert.Contains("MaxPlayers = 8", cfg);
                Assert.True(Host.Logged("SteadyCrew 1.0.1 loaded. Crew: on, up to 8 players; FlowGuard: on; Network: on"));
                foreach (string bad in Bad) Assert.False(Host.Logged(bad), bad);
            }
            finally { Host.Load(); }
        }

        [Fact]
        public void MoreCompanyTurnsCrewOffAndLeavesTheRestOn()
        {
            try
            {
                Host.Load(moreCompany: true);
                Assert.False(Crew.Active);
                Assert.True(Host.Logged("MoreCompany is installed"));
                Assert.True(Host.Logged("Crew: off; FlowGuard: on; Network: on"));
                // With Crew off, its scene-object and player-list patches are absent, while the
                // patches for the other parts stay installed.
                Assert.False(Patched(typeof(NetworkSceneManager), "PopulateScenePlacedObjects"));
                Assert.False(Patched(typeof(QuickMenuManager), "AddUserToPlayerList"));
                Assert.True(Patched(typeof(StartOfRound), "ReviveDeadPlayers"));
                Assert.True(Patched(typeof(GameNetworkManager), "Start"));
            }
            finally { Host.Load(); }
        }

        static bool Patched(System.Type type, string method)
        {
            Patches info = Harmony.GetPatchInfo(AccessTools.Method(type, method));
            // A method counts as patched only when Plugin.Guid owns a patch on it, so a patch
            // added under the tests' own Harmony ids does not count.
            return info != null && info.Owners.Contains(Plugin.Guid);
        }

        [Fact]
        public void RunnerLogsARepeatedTickErrorOnce()
        {
            Host.Hosted();
            var menu = Host.Ship.allPlayerScripts[0].quickMenuManager;
            // The second slot is set to null, so the UI tick throws on every run; after a second
            // of running, the log must hold exactly one line for it.
            menu.playerListSlots = new[] { menu.playerListSlots[0], null };
            Engine.Run(1f);
            Assert.Equal(1, Host.Count("[ui] System.NullReferenceException"));
        }
    }
}
