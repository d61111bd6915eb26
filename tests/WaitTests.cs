/*
 * Tests the waits the plug-in adds around round changes. Moon loading, unloading and the
 * end-of-round revive each give up after their configured timeout, and a straggler is either
 * disconnected or left behind. It also checks that drifted player counters are corrected only on
 * the host and that the start lever counts clients that never reported. Crew(n) hosts a fresh
 * world and joins clients P1 to Pn, Report sends the loaded report for each id, and Chat searches
 * the HUD chat history.
 */
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace SteadyCrew.Tests
{
    [Collection("game")]
    public class WaitTests
    {
        static ulong[] Crew(int clients)
        {
            Host.Hosted();
            return Enumerable.Range(1, clients).Select(i => Host.Join("P" + i).Value).ToArray();
        }

        static void Report(params ulong[] ids) { foreach (ulong id in ids) Host.Ship.PlayerLoadedServerRpc(id); }
        static bool Chat(string part) { return HUDManager.Instance.ChatMessageHistory.Exists(l => l.Contains(part)); }

        [Fact]
        public void ClientThatNeverLoadsIsDroppedAndTheRoundLands()
        {
            ulong[] c = Crew(3);
            Plugin.LoadTimeout.Value = 10f;
            Host.Ship.StartGame();
            Engine.Run(1.5f);
            Report(c[0], c[1]);
            Engine.Run(5f);
            // At about 6.5 seconds no player has finished generating the floor, because the round
            // is still waiting on P3, who never reported.
            Assert.Empty(RoundManager.Instance.playersFinishedGeneratingFloor);
            Engine.Run(5f);
            // By 11.5 seconds the 10-second timeout has passed: P3 is disconnected with a reason
            // and a chat notice, and the two remaining players finishing lands the ship.
            Assert.StartsWith("Your game did not finish loading the moon", NetworkManager.Singleton.DisconnectReasons[c[2]]);
            Assert.True(Chat("[SteadyCrew] P3 did not finish loading in 10s and was disconnected."));
            Engine.Run(2.5f);
            foreach (ulong id in c.Take(2)) RoundManager.Instance.FinishedGeneratingLevelServerRpc(id);
            Engine.Frame();
            Assert.True(Host.Ship.shipHasLanded);
        }

        [Fact]
        public void LostReportCountsAfterItsSceneEventAndStragglersAreLeftBehind()
        {
            ulong[] c = Crew(2);
            Host.Ship.StartGame();
            Engine.Run(1.5f);
            Report(c[0]);
            // P2's report is lost, but its LoadComplete scene event is on record. It is not
            // counted at 4 seconds and is counted, with a log line, by 5 seconds.
            NetworkManager.Singleton.SceneManager.ClientCompleted(c[1], SceneEventType.LoadComplete);
            Engine.Run(2.5f);
            Assert.DoesNotContain(c[1], Host.Ship.fullyLoadedPlayers);
            Engine.Run(1f);
            Assert.True(Host.Logged("P2 finished moon loading but its report never arrived - counted anyway."));
            Engine.Run(2.5f);
            foreach (ulong id in c) RoundManager.Instance.FinishedGeneratingLevelServerRpc(id);
            Engine.Frame();
            Assert.True(Host.Ship.shipHasLanded);

            Plugin.UnloadTimeout.Value = 5f;
            Plugin.ReviveTimeout.Value = 5f;
            // Only P1 reports after the ship leaves. With 5-second timeouts, the unload wait moves
            // on without P2, the revive wait then moves on for both players, and P2 stays
            // connected.
            Host.Ship.ShipLeave();
            Report(c[0]);
            Engine.Run(5.5f);
            Assert.True(Host.Logged("for P2 (moon unloading) - going on, they will catch up."));
            Assert.True(Chat("[SteadyCrew] no longer waiting for P2 (moon unloading)."));
            Engine.Run(10f);
            Assert.True(Host.Logged("for 2 player(s) (end-of-round revive) - going on"));
            Assert.True(Host.Ship.inShipPhase);
            Assert.Contains(c[1], NetworkManager.Singleton.ConnectedClientsIds);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void NoTimeoutWaitsForeverWithNotices(bool announce)
        {
            ulong[] c = Crew(1);
            // A timeout of 0 means waiting with no limit. A log notice comes at 15 seconds, while
            // the chat notice appears later and only when AnnounceInChat is on; P1 is never
            // dropped.
            Plugin.LoadTimeout.Value = 0f;
            Plugin.AnnounceInChat.Value = announce;
            Host.Ship.StartGame();
            Engine.Run(20f);
            Assert.True(Host.Logged("Still waiting (15s) on moon loading: P1"));
            Assert.False(Chat("waiting for"));
            Engine.Run(20f);
            Assert.Equal(announce, Chat("[SteadyCrew] waiting for P1 (moon loading, 3"));
            Assert.Contains(c[0], NetworkManager.Singleton.ConnectedClientsIds);
            Assert.False(Host.Ship.shipHasLanded);
        }

        [Fact]
        public void DriftedCountersAreCorrectedOnTheHostOnly()
        {
            Crew(2);
            GameNetworkManager game = GameNetworkManager.Instance;
            // Host plus two clients makes 3 real players. The counter is still 5 after 2 seconds
            // and is corrected by 4 seconds, with connectedPlayersAmount at 2.
            game.connectedPlayers = 5;
            Engine.Run(2f);
            Assert.Equal(5, game.connectedPlayers);
            Engine.Run(2f);
            Assert.Equal(3, game.connectedPlayers);
            Assert.Equal(2, Host.Ship.connectedPlayersAmount);
            Assert.True(Host.Logged("Player counters drifted (connectedPlayers 5, connectedPlayersAmount 2) while 3 player(s) are really in the game - corrected."));

            Host.Ship.connectedPlayersAmount = 6;
            // A lever pull corrects connectedPlayersAmount from 6 back to 2 at once, without
            // waiting for the periodic check.
            Object.FindObjectsOfType<StartMatchLever>()[0].StartGame();
            Assert.Equal(2, Host.Ship.connectedPlayersAmount);

            game = Host.World();
            // As a client the counters are never corrected: 9 is still 9 after five seconds.
            GameWorld.Client(null);
            game.connectedPlayers = 9;
            Engine.Run(5f);
            Assert.Equal(9, game.connectedPlayers);
        }

        [Fact]
        public void LeverCountsSilentClientsAfterTheGraceOrAtOnceWithASceneOnRecord()
        {
            ulong[] c = Crew(2);
            Plugin.LaunchGrace.Value = 12f;
            StartMatchLever lever = Object.FindObjectsOfType<StartMatchLever>()[0];
            Report(c[0]);
            // P2 never reported, so the first pull leaves the ship in orbit; after the 12-second
            // grace the second pull counts P2 as loaded and starts.
            lever.StartGame();
            Assert.True(Host.Ship.inShipPhase);
            Engine.Run(12.5f);
            lever.StartGame();
            Assert.False(Host.Ship.inShipPhase);
            Assert.True(Host.Logged("P2 was never marked as loaded in orbit - counted as loaded so the lever works."));

            c = Crew(1);
            Engine.Run(1f);
            // A SynchronizeComplete on record for the client counts it as loaded at once, without
            // waiting for the grace.
            NetworkManager.Singleton.SceneManager.ClientCompleted(c[0], SceneEventType.SynchronizeComplete);
            lever = Object.FindObjectsOfType<StartMatchLever>()[0];
            lever.StartGame();
            Assert.False(Host.Ship.inShipPhase);
        }

        [Fact]
        public void ClientPadsItsListAndLeavesItOutsideOrbit()
        {
            Host.World();
            GameWorld.Client(null);
            StartOfRound sor = Host.Ship;
            sor.connectedPlayersAmount = 3;
            sor.inShipPhase = false;
            StartMatchLever lever = Object.FindObjectsOfType<StartMatchLever>()[0];
            // Outside orbit the lever adds nothing. In orbit, with connectedPlayersAmount 3, the
            // list gets 0 and 1 plus two filler ids counting down from ulong.MaxValue, four in
            // all, and the start request still goes to the host.
            lever.StartGame();
            Assert.Empty(sor.fullyLoadedPlayers);
            sor.inShipPhase = true;
            lever.StartGame();
            Assert.Equal(new ulong[] { 0, 1, ulong.MaxValue - 1, ulong.MaxValue }, sor.fullyLoadedPlayers.OrderBy(x => x));
            Assert.Contains("StartGameServerRpc", NetworkManager.Singleton.SentToHost);
        }
    }
}
