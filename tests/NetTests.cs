/*
 * Tests the plug-in's network handling. It checks the Netcode and Steam settings raised from
 * config and that reliable Steam sends refused by a full send buffer are held and resent in order.
 * It also checks the join sanitizer that cleans the spawned objects before a client is
 * synchronised. SteamNotYetTuned clears the plug-in's private steamDone flag through reflection so
 * Steam tuning runs again, and Rate reads integer Steam config values through AccessTools in the
 * same way.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Xunit;

namespace SteadyCrew.Tests
{
    [Collection("game")]
    public class NetTests
    {
        static int Rate(NetConfig key) { return (int)AccessTools.Method(typeof(SteamNetworkingUtils), "GetConfigInt").Invoke(null, new object[] { key }); }

        static void SteamNotYetTuned()
        {
            Type net = typeof(Plugin).Assembly.GetType("SteadyCrew.NetTuning");
            // Without this reset, an earlier test's tuning leaves steamDone set and the Steam
            // settings are not applied again.
            AccessTools.Field(net, "steamDone").SetValue(null, false);
        }

        [Fact]
        public void NetcodeAndSteamSettingsAreRaisedOnce()
        {
            GameNetworkManager game = Host.World();
            NetworkConfig config = NetworkManager.Singleton.NetworkConfig;
            Assert.Equal(30, config.ClientConnectionBufferTimeout);
            Assert.Equal(240, config.LoadSceneTimeOut);
            Assert.Equal(1024, game.GetComponent<UnityTransport>().MaxPacketQueueSize);
            // The timeout read 30 after World and reads 10 once ApprovalTimeoutSeconds is 5 and
            // Start runs again, so it follows that setting.
            Plugin.ApprovalTimeoutSeconds.Value = 5;
            game.Start();
            Assert.Equal(10, config.ClientConnectionBufferTimeout);

            SteamNotYetTuned();
            Engine.Run(3f);
            // Before SteamClient.Init the buffer is still at 512 KB, so the tuning waits for Steam
            // to start; after it, the configured 4096 KB applies and the summary is logged once.
            Assert.Equal(512 * 1024, SteamNetworkingUtils.SendBufferSize);
            SteamClient.Init(1, "Me");
            Engine.Run(3f);
            Assert.Equal(4096 * 1024, SteamNetworkingUtils.SendBufferSize);
            Assert.Equal(25000, SteamNetworkingUtils.Timeout);
            Assert.Equal(25000, SteamNetworkingUtils.ConnectionTimeout);
            Assert.Equal(1024 * 1024, Rate(NetConfig.SendRateMin));
            Assert.Equal(1024 * 1024, Rate(NetConfig.SendRateMax));
            Assert.Equal(1, Host.Count("Steam sockets: send buffer 4096 KB, timeout 25s, send rate 1024 KB/s."));

            Host.World();
            // With the rate set to 0, no send rate appears in the log and SendRateMax reads 256
            // KB; a 256 KB buffer setting leaves the buffer at 512 KB, as the log reports.
            Plugin.SteamSendRateKB.Value = 0;
            Plugin.SteamSendBufferKB.Value = 256;
            SteamNotYetTuned();
            SteamClient.Init(1, "Me");
            Engine.Run(2f);
            Assert.Equal(512 * 1024, SteamNetworkingUtils.SendBufferSize);
            Assert.Equal(256 * 1024, Rate(NetConfig.SendRateMax));
            Assert.True(Host.Logged("Steam sockets: send buffer 512 KB, timeout 25s."));
        }

        /// <summary>
        /// n copies of mark; the first byte of each delivered message tells the tests which send it
        /// came from.
        /// </summary>
        static byte[] Bytes(int n, byte mark) { return Enumerable.Repeat(mark, n).ToArray(); }

        [Fact]
        public void RefusedReliableMessagesAreHeldAndResentInOrder()
        {
            SteamNotYetTuned();
            Host.Hosted();
            Connection c = Connection.Open();
            // 3 MiB is accepted; the next 2 MiB is refused with LimitExceeded and held, and the
            // 3-byte reliable send after it returns OK but is queued behind it. The unreliable
            // send goes at once, so the expected delivery order is 1, 4, 2, 3.
            Assert.Equal(Result.OK, c.SendMessage(Bytes(3 << 20, 1), 0, 3 << 20, SendType.Reliable));
            Assert.Equal(Result.LimitExceeded, c.SendMessage(Bytes(2 << 20, 2), 0, 2 << 20, SendType.Reliable));
            Assert.Equal(Result.OK, c.SendMessage(Bytes(10, 3), 5, 3, SendType.Reliable | SendType.NoNagle));
            Assert.Equal(Result.OK, c.SendMessage(Bytes(8, 4), 0, 8, SendType.Unreliable));
            Assert.True(Host.Logged("Steam send buffer is full for connection " + c.Id));
            Engine.Run(6f);
            Assert.Equal(new[] { 1, 4, 2, 3 }, c.Delivered.Select(m => (int)m[0]));
            // The held copy keeps only the 3 bytes starting at offset 5, not the whole 10-byte
            // array.
            Assert.Equal(3, c.Delivered[3].Length);
            Assert.True(Host.Logged("Connection " + c.Id + " caught up: 2 held message(s) delivered after"));

            Connection closed = Connection.Open(), stuck = Connection.Open();
            closed.SendMessage(Bytes(3 << 20, 1), 0, 3 << 20, SendType.Reliable);
            closed.SendMessage(Bytes(2 << 20, 2), 0, 2 << 20, SendType.Reliable);
            closed.Close();
            // A single 5 MiB send is held and logged as 5120 KB (5 << 20 bytes divided by 1024),
            // and the connection is given up after 60 seconds.
            stuck.SendMessage(Bytes(5 << 20, 1), 0, 5 << 20, SendType.Reliable);
            Engine.Run(1f);
            Assert.True(Host.Logged("Connection " + closed.Id + " closed with 0 held message(s)."));
            Engine.Run(60f);
            Assert.True(Host.Logged("Connection " + stuck.Id + " did not drain (5120 KB held for 60s) - giving up on it."));
        }

        class Broken : NetworkBehaviour
        {
            /// <summary>
            /// Throws while the object's state is written, so any object carrying it fails the
            /// synchronisation pre-check.
            /// </summary>
            protected override void OnSynchronize(FastBufferWriter writer) { throw new InvalidOperationException("cannot write"); }
        }

        static NetworkObject Spawned(string name, bool broken = false)
        {
            var g = new GameObject(name);
            NetworkObject no = g.AddComponent<NetworkObject>();
            if (broken) g.AddComponent<Broken>();
            no.Spawn();
            return no;
        }

        [Fact]
        public void JoinSanitizerRepairsLeavesOutAndDrops()
        {
            Host.Hosted();
            NetworkSpawnManager spawned = NetworkManager.Singleton.SpawnManager;
            // Three bad cases: an object destroyed while still registered as spawned, one whose
            // IsSceneObject is set to null, and one whose synchronisation throws.
            NetworkObject gone = Spawned("Gone"), unflagged = Spawned("Unflagged"), broken = Spawned("Crate", true);
            UnityEngine.Object.Destroy(gone.gameObject);
            typeof(NetworkObject).GetProperty("IsSceneObject").SetValue(unflagged, null);

            ulong id = Host.Join("Ann").Value;
            Assert.DoesNotContain(gone, spawned.SpawnedObjectsList);
            Assert.False(spawned.SpawnedObjects.ContainsKey(gone.NetworkObjectId));
            Assert.True(Host.Logged("Removed 1 destroyed object(s)"));
            // The null flag is repaired to false, and that object is still sent to Ann, while
            // Crate is left out of her synchronisation.
            Assert.False(unflagged.IsSceneObject);
            Assert.True(Host.Logged("Join guard: object 'Crate' id " + broken.NetworkObjectId + ", scripts: "));
            Assert.DoesNotContain(broken, NetworkManager.Singleton.SceneManager.Synchronized[id]);
            Assert.Contains(unflagged, NetworkManager.Singleton.SceneManager.Synchronized[id]);

            // With 21 more throwing objects on top of Crate, the sanitizer stops trusting its
            // pre-check and hides nothing. Netcode then fails, Bob is refused, and exactly one
            // disconnect reason is recorded.
            for (int i = 0; i < 21; i++) Spawned("Bad" + i, true);
            ulong? late = Host.Join("Bob");
            Assert.True(Host.Logged("objects failed the pre-check (first: cannot write) - not trusting it, nothing hidden."));
            Assert.True(Host.Logged("Netcode failed while letting client"));
            Assert.Null(late);
            Assert.Equal("The host could not send you the game state. Join again.", NetworkManager.Singleton.DisconnectReasons.Values.Last());
            Assert.Single(NetworkManager.Singleton.DisconnectReasons);
        }
    }
}
