/*
 * Runs xUnit tests of how the end-of-round sequence copes with failure: when the client RPC
 * throws, a step inside it throws, or reviving stops part-way, the day is still counted once,
 * players revived and the ship returned to orbit. Further tests cover reviving in orbit after a
 * delay, the audit of the living count, and holding level generation until the moon scene is in.
 * Landed sets up a host and one client on a landed ship with a three-second revive timeout.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace SteadyCrew.Tests
{
    [Collection("game")]
    public class EndOfRoundTests
    {
        static StartOfRound Landed()
        {
            Host.Hosted();
            Host.Join("P1");
            Plugin.ReviveTimeout.Value = 3f;
            Host.Ship.inShipPhase = false;
            Host.Ship.shipHasLanded = true;
            return Host.Ship;
        }

        // A met quota is renewed only on the day the deadline is reached.
        [Theory]
        [InlineData(3000f, 0)]
        [InlineData(1000f, 1)]
        public void ThrowBeforeTheCoroutineFinishesTheDayByHand(float untilDeadline, int quotasFulfilled)
        {
            StartOfRound sor = Landed();
            TimeOfDay.Instance.timeUntilDeadline = untilDeadline;
            TimeOfDay.Instance.quotaFulfilled = 200;
            sor.allPlayerScripts[0].isPlayerDead = true;
            // Dead player 0 and a missing status audio on player 1 set up the throw that the next
            // line expects in the log.
            sor.allPlayerScripts[1].statusEffectAudio = null;
            sor.EndOfGameClientRpc(0, 0, 2, 0);
            Assert.True(Host.Logged("EndOfGameClientRpc threw"));
            // Five seconds passes the three-second revive timeout, so player 0 is revived by hand,
            // yet orbit waits for the revive RPC and a frame.
            Engine.Run(5f);
            Assert.False(sor.allPlayerScripts[0].isPlayerDead);
            Assert.False(sor.inShipPhase);
            sor.PlayerHasRevivedServerRpc();
            Engine.Frame();
            Assert.Equal(1, sor.gameStats.daysSpent);
            Assert.Equal(quotasFulfilled, TimeOfDay.Instance.timesFulfilledQuota);
            Assert.True(sor.inShipPhase);
            Assert.True(Host.Logged("End-of-round recovery finished (host)."));
        }

        [Fact]
        public void ThrowInAStepGoesOnWithoutRepeatingAndFiresPastTheDeadline()
        {
            StartOfRound sor = Landed();
            TimeOfDay.Instance.timeUntilDeadline = 1000f;
            // The using block ends after the 4.5-second run, so what Host.Throws set up is
            // disposed before the 15 seconds that follow.
            using (Host.Throws(AccessTools.Method(typeof(StartOfRound), "PlayerHasRevivedServerRpc")))
            {
                sor.EndOfGameClientRpc(0, 0, 2, 0);
                Engine.Run(4.5f);
            }
            Assert.True(Host.Logged("The end-of-round sequence threw and would have stopped here"));
            Engine.Run(15f);
            // With 1000 left, the day counts once, enemies reset once, and the deadline fires and
            // resets to 3000.
            Assert.Equal(1, sor.gameStats.daysSpent);
            Assert.Equal(1, RoundManager.Instance.enemyResets);
            Assert.Equal(3000f, TimeOfDay.Instance.timeUntilDeadline);
            Assert.True(sor.inShipPhase);
        }

        [Fact]
        public void StepThatThrowsIsLoggedAndSkipped()
        {
            StartOfRound sor = Landed();
            using (Host.Throws(AccessTools.Method(typeof(HUDManager), "FillEndGameStats")))
            {
                sor.EndOfGameClientRpc(0, 0, 2, 0);
                Engine.Run(4.5f);
            }
            // A throwing FillEndGameStats is only logged; the day still counts and player 1 keeps
            // a single note.
            Assert.True(Host.Logged("HUDManager.FillEndGameStats threw; carrying on without it"));
            Assert.Equal(1, sor.gameStats.daysSpent);
            Assert.Single(sor.gameStats.allPlayerStats[1].playerNotes);
        }

        [Fact]
        public void ClientRecoveryOnlyReportsItsRevive()
        {
            Host.World();
            GameWorld.Client(null);
            StartOfRound sor = Host.Ship;
            sor.allPlayerScripts[1].statusEffectAudio = null;
            sor.FromHost(() => sor.EndOfGameClientRpc(0, 0, 2, 0));
            Engine.Run(5f);
            // A client is expected only to send the revive RPC to the host and log the client form
            // of the finish message.
            Assert.Contains("PlayerHasRevivedServerRpc", NetworkManager.Singleton.SentToHost);
            Assert.True(Host.Logged("End-of-round recovery finished (client)."));
        }

        [Fact]
        public void EarlyReturnInTheResetLoopStillRespawns()
        {
            StartOfRound sor = Landed();
            sor.allPlayerScripts[3].isPlayerDead = true;
            sor.allPlayerScripts[3].transform.position = new Vector3(9, 9, 9);
            // Player 3 is dead away from the ship, yet must be revived, given control and moved
            // onto spawn position 3.
            sor.ReviveDeadPlayers();
            Assert.False(sor.allPlayerScripts[3].isPlayerDead);
            Assert.True(sor.allPlayerScripts[3].isPlayerControlled);
            Assert.Equal(sor.playerSpawnPositions[3].position, sor.allPlayerScripts[3].transform.position);
        }

        [Fact]
        public void ThrowPartWayRevivesByHand()
        {
            StartOfRound sor = Landed();
            PlayerControllerB[] ps = sor.allPlayerScripts;
            // Players 0 and 1 die with no status audio so that ReviveDeadPlayers throws part-way;
            // slot 6 at 50 health must be left alone.
            foreach (int i in new[] { 0, 1 })
            {
                ps[i].isPlayerDead = true;
                ps[i].health = 0;
                ps[i].statusEffectAudio = null;
                ps[i].transform.position = new Vector3(9, 9, 9);
            }
            ps[6].health = 50;
            RagdollGrabbableObject Ragdoll(bool held, bool spawned)
            {
                var r = new GameObject("Ragdoll");
                NetworkObject no = r.AddComponent<NetworkObject>();
                if (spawned) no.Spawn();
                RagdollGrabbableObject g = r.AddComponent<RagdollGrabbableObject>();
                g.isHeld = held;
                return g;
            }
            // Ragdolls spawned and loose, never spawned, and held: only the held one may survive,
            // and the loose one must also be despawned.
            RagdollGrabbableObject loose = Ragdoll(false, true), local = Ragdoll(false, false), carried = Ragdoll(true, true);
            NetworkObject looseNet = loose.NetworkObject;
            DeadBodyInfo body = new GameObject("Body").AddComponent<DeadBodyInfo>();
            HUDManager.Instance.healthShown = 0;
            HUDManager.Instance.audioListenerLowPass.enabled = true;

            sor.ReviveDeadPlayers();
            Assert.True(Host.Logged("ReviveDeadPlayers threw part-way"));
            foreach (int i in new[] { 0, 1 })
            {
                Assert.False(ps[i].isPlayerDead);
                Assert.True(ps[i].isPlayerControlled && ps[i].isInHangarShipRoom);
                Assert.Equal(100, ps[i].health);
                Assert.Equal(sor.playerSpawnPositions[i].position, ps[i].transform.position);
            }
            Assert.Equal(50, ps[6].health);
            Assert.False(ps[6].isPlayerControlled);
            // These == use the stub's Object operator, so a destroyed component compares equal to
            // null.
            Assert.True(loose == null && local == null && body == null);
            Assert.False(looseNet.IsSpawned);
            Assert.True(carried != null);
            Assert.Equal(2, sor.livingPlayers);
            Assert.Equal(100, HUDManager.Instance.healthShown);
            Assert.False(HUDManager.Instance.audioListenerLowPass.enabled);
        }

        [Fact]
        public void OrbitRevivesOnlyThoseDeadSinceItBegan()
        {
            StartOfRound sor = Landed();
            // Player 1 dies as orbit starts; it is still dead 7.5 seconds in and revived by 9.5,
            // with the log naming P1.
            Engine.Run(1f);
            sor.allPlayerScripts[1].isPlayerDead = true;
            sor.inShipPhase = true;
            Engine.Run(1f);
            sor.allPlayerScripts[0].isPlayerDead = true;
            Engine.Run(6.5f);
            Assert.True(sor.allPlayerScripts[1].isPlayerDead);
            Engine.Run(2f);
            Assert.False(sor.allPlayerScripts[1].isPlayerDead);
            Assert.True(Host.Logged("In orbit but still dead on this machine: P1 - reviving."));

            // In a fresh orbit player 1 dies one second in and is still dead ten seconds later.
            sor.inShipPhase = false;
            Engine.Run(1f);
            sor.inShipPhase = true;
            Engine.Run(1f);
            sor.allPlayerScripts[1].isPlayerDead = true;
            Engine.Run(10f);
            Assert.True(sor.allPlayerScripts[1].isPlayerDead);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LivingAuditCorrectsTheCountAndSendsADeadCrewOff(bool audit)
        {
            StartOfRound sor = Landed();
            // The count reads 1 while two live; it is unchanged after 4 seconds and after one more
            // reads 2 only with the audit on.
            Plugin.LivingAudit.Value = audit;
            sor.inShipPhase = false;
            sor.shipHasLanded = true;
            sor.livingPlayers = 1;
            Engine.Run(4f);
            Assert.Equal(1, sor.livingPlayers);
            Engine.Run(1f);
            Assert.Equal(audit ? 2 : 1, sor.livingPlayers);

            // With both dead, only the audit sends the ship off within six seconds.
            sor.allPlayerScripts[0].isPlayerDead = sor.allPlayerScripts[1].isPlayerDead = true;
            Engine.Run(6f);
            Assert.Equal(audit, sor.shipLeftAutomatically);
            Assert.Equal(audit, Host.Logged("Everyone is dead and the ship is still waiting - sending it off."));
        }

        [Fact]
        public void LateGenerationIsHeldUntilTheMoonIsIn()
        {
            Host.World();
            GameWorld.Client(null);
            RoundManager rm = RoundManager.Instance;
            // The moon scene starts loading while both generation RPCs arrive, so both are held
            // and seed 5 is not yet applied.
            NetworkManager.Singleton.SceneManager.LoadScene("Level1Experimentation", LoadSceneMode.Additive);
            rm.FromHost(() => rm.GenerateNewLevelClientRpc(5, 1, 0, 0, new int[0]));
            rm.FromHost(() => rm.FinishGeneratingNewLevelClientRpc());
            Assert.NotEqual(5, rm.currentSeed);
            Assert.True(Host.Logged("holding that step as well"));
            // After 2 seconds the seed is in but the ship has not landed; 2.5 more finish the
            // dungeon and land it.
            Engine.Run(2f);
            Assert.Equal(5, rm.currentSeed);
            Assert.False(Host.Ship.shipHasLanded);
            Engine.Run(2.5f);
            Assert.True(rm.dungeonCompletedGenerating && Host.Ship.shipHasLanded);

            // With the scene already loaded, seed 6 applies at once and no further step is held.
            rm.FromHost(() => rm.GenerateNewLevelClientRpc(6, 1, 0, 0, new int[0]));
            Assert.Equal(6, rm.currentSeed);
            rm.FromHost(() => rm.FinishGeneratingNewLevelClientRpc());
            Assert.Equal(2, Host.Count("holding"));
        }
    }
}
