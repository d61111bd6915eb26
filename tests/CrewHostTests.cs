/*
 * Runs xUnit tests of the hosting side: that the pool grows once to eight with cloned
 * NetworkObjects registered under unique hashes, how the lobby limit, connection token and join
 * checks behave, and that game methods sized for four players reach all eight slots.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace SteadyCrew.Tests
{
    [Collection("game")]
    public class CrewHostTests
    {
        [Fact]
        public void HostGrowsThePoolOnceAndRegistersTheClones()
        {
            Host.Hosted();
            StartOfRound sor = Host.Ship;
            Assert.Equal(8, sor.allPlayerObjects.Length);
            NetworkObject[] all = Object.FindObjectsOfType<NetworkObject>(true);
            // Every NetworkObject, inactive ones included, must have its own GlobalObjectIdHash,
            // so the clones cannot keep the hash of the player they were copied from.
            Assert.Equal(all.Length, all.Select(n => n.GlobalObjectIdHash).Distinct().Count());
            // ScenePlacedObjects is private and maps a hash to a scene handle to the object placed
            // there.
            var placed = (Dictionary<uint, Dictionary<int, NetworkObject>>)AccessTools.Field(typeof(NetworkSceneManager), "ScenePlacedObjects")
                .GetValue(NetworkManager.Singleton.SceneManager);
            for (int i = 4; i < 8; i++)
            {
                PlayerControllerB p = sor.allPlayerScripts[i];
                Assert.Equal((ulong)i, p.playerClientId);
                Assert.Equal("Player #" + i, p.playerUsername);
                Assert.False(p.isPlayerControlled || p.isPlayerDead);
                // Each added slot must be registered under its own hash and the ship scene's
                // handle, and own a voice source apart from slot 3's.
                Assert.Same(p.NetworkObject, placed[p.NetworkObject.GlobalObjectIdHash][sor.gameObject.scene.handle]);
                Assert.NotSame(sor.allPlayerScripts[3].currentVoiceChatAudioSource, p.currentVoiceChatAudioSource);
            }

            GameObject[] before = sor.allPlayerObjects;
            // Populating scene-placed objects a second time must leave the very same array, so the
            // pool grows only once, and log no error.
            AccessTools.Method(typeof(NetworkSceneManager), "PopulateScenePlacedObjects")
                .Invoke(NetworkManager.Singleton.SceneManager, new object[] { sor.gameObject.scene, false });
            Assert.Same(before, sor.allPlayerObjects);
            Assert.False(Host.Logged("[Error"));
        }

        [Fact]
        public void LobbyIsMadeForTheHostLimitAndJoinableUpToItsOwnCap()
        {
            GameNetworkManager game = Host.Hosted();
            Lobby lobby = game.currentLobby.Value;
            // The lobby has room for six and carries this build's token; it is joinable below six
            // members, not at six.
            Assert.Equal(6, lobby.MaxMembers);
            Assert.Equal("sc1x8", lobby.GetData("steadycrew"));
            lobby.MemberCount = 5;
            Assert.True(game.LobbyDataIsJoinable(lobby));
            lobby.MemberCount = 6;
            Assert.False(game.LobbyDataIsJoinable(lobby));

            // A lobby without the token keeps the four-player cap: three of four is joinable, four
            // of four is not.
            var plain = new Lobby(42) { MaxMembers = 4, MemberCount = 3 };
            plain.SetData("vers", game.gameVersionNum);
            Assert.True(game.LobbyDataIsJoinable(plain));
            plain.MemberCount = 4;
            Assert.False(game.LobbyDataIsJoinable(plain));
        }

        [Fact]
        public void ClientPayloadCarriesTheTokenOnce()
        {
            GameNetworkManager game = Host.World();
            game.SetConnectionDataBeforeConnecting();
            // Called twice on purpose: the payload must end with the token and hold it exactly
            // once.
            game.SetConnectionDataBeforeConnecting();
            string payload = Encoding.ASCII.GetString(NetworkManager.Singleton.NetworkConfig.ConnectionData);
            Assert.EndsWith(",sc1x8", payload);
            Assert.Single(payload.Split(','), p => p == "sc1x8");
        }

        [Fact]
        public void HostRefusesOtherBuildsAndAFullLobby()
        {
            Host.Hosted();
            var reasons = NetworkManager.Singleton.DisconnectReasons;
            // An empty payload is refused as lacking the mod and sc1x6 as a version mismatch, each
            // with its own disconnect reason.
            Assert.Null(Host.Join("Plain", ""));
            Assert.Contains("This lobby needs the SteadyCrew mod (1.0.1).", reasons.Values);
            Assert.Null(Host.Join("Old", ",sc1x6"));
            Assert.Contains("SteadyCrew version mismatch: host sc1x8, you sc1x6.", reasons.Values);
            Assert.True(Host.Logged("Join refused: "));

            // Five joins fill the six places with the host; the next is refused as full, leaving
            // six connected ids.
            for (int i = 0; i < 5; i++) Assert.NotNull(Host.Join("P" + i));
            Assert.Null(Host.Join("Late"));
            Assert.Equal("Lobby is full!", reasons.Values.Last());
            Assert.Equal(6, NetworkManager.Singleton.ConnectedClientsIds.Count);
        }

        [Fact]
        public void FourWideMethodsFollowThePool()
        {
            Host.Hosted();
            Plugin.MaxPlayers.Value = 8;
            for (int i = 1; i < 8; i++) Host.Join("P" + i);
            StartOfRound sor = Host.Ship;
            PlayerControllerB[] ps = sor.allPlayerScripts;
            // With the limit at eight and seven joins, slot numbers 0 to 7 are all in use.
            Assert.Equal(Enumerable.Range(0, 8), sor.ClientPlayerList.Values.OrderBy(v => v));
            Assert.Equal(7, sor.connectedPlayersAmount);

            ps[6].playerUsername = "renamed";
            // The server RPC must bring back the joined name P6 over the local rename.
            ps[6].SendNewPlayerValuesServerRpc(ps[6].playerSteamId);
            Assert.Equal("P6", ps[6].playerUsername);
            sor.SyncShipUnlockablesClientRpc(new[] { 0, 0, 0, 0, 0, 0, 0, 9 });
            Assert.Equal(9, ps[7].currentSuitID);
            sor.SyncShipUnlockablesServerRpc();
            ps[7].playerLevel = 3;
            HUDManager.Instance.SyncAllPlayerLevelsServerRpc();
            Assert.Equal(3, ps[7].playerLevel);

            // Slots 0 to 5 are dead, leaving 6 at distance 50 and 7 at 9 as the only living
            // targets, so each search must reach past slot 3.
            for (int i = 0; i < 6; i++) ps[i].isPlayerDead = true;
            ps[6].transform.position = new Vector3(50, 0, 0);
            ps[7].transform.position = new Vector3(9, 0, 0);
            EnemyAI enemy = new GameObject("Enemy").AddComponent<EnemyAI>();
            Assert.Same(ps[7], enemy.GetClosestPlayer());
            Assert.Equal(new[] { ps[6], ps[7] }, enemy.GetAllPlayersInLineOfSight());
            // Now slot 6 is the dead one, and the cave dweller's body search must include it.
            ps[5].isPlayerDead = false;
            ps[6].isPlayerDead = true;
            Assert.Contains(ps[6], new GameObject("Cave").AddComponent<CaveDwellerAI>().GetAllPlayerBodiesInLineOfSight());
            BushWolfEnemy wolf = new GameObject("Wolf").AddComponent<BushWolfEnemy>();
            wolf.nest = ps[7].transform;
            Assert.Same(ps[7], wolf.GetClosestPlayerToNest());
            // With slot 5 dead again only slot 7 lives, so it is the sole choice to haunt.
            ps[5].isPlayerDead = true;
            DressGirlAI girl = new GameObject("Girl").AddComponent<DressGirlAI>();
            girl.ChoosePlayerToHaunt();
            Assert.Same(ps[7], girl.hauntingPlayer);
            SpringManAI spring = new GameObject("Spring").AddComponent<SpringManAI>();
            ButlerEnemyAI butler = new GameObject("Butler").AddComponent<ButlerEnemyAI>();
            ForestGiantAI giant = new GameObject("Giant").AddComponent<ForestGiantAI>();
            CrawlerAI crawler = new GameObject("Crawler").AddComponent<CrawlerAI>();
            BlobAI blob = new GameObject("Blob").AddComponent<BlobAI>();
            // One frame runs Start and Update on the new enemies, whose per-player arrays must
            // come out eight long.
            Engine.Frame();
            Assert.Equal(1, spring.playersLooking);
            Assert.Equal(8, butler.lastSeenPlayerPositions.Length);
            Assert.Equal(8, giant.playerStealthMeters.Length);
            Assert.Equal(8, crawler.playerCloseness.Length);
            Assert.Equal(8, blob.playerTouchTimes.Length);
        }
    }
}
