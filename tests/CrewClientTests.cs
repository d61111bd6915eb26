using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Steamworks.Data;
using UnityEngine;
using Xunit;

namespace SteadyCrew.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, which these need because the stub
    /// engine keeps its objects, coroutines and game time in static fields.
    /// </summary>
    [Collection("game")]
    public class CrewClientTests
    {
        [Fact]
        public void PerPlayerArraysGrowWithThePool()
        {
            Host.Hosted();
            StartOfRound sor = Host.Ship;
            // Eight stats entries are expected, each with no notes, and slot 5 is expected to
            // share slot 1's spawn transform rather than get one of its own.
            Assert.Equal(8, sor.gameStats.allPlayerStats.Length);
            Assert.All(sor.gameStats.allPlayerStats, s => Assert.Empty(s.playerNotes));
            Assert.Same(sor.playerSpawnPositions[1], sor.playerSpawnPositions[5]);
            Assert.Equal(8, sor.mapScreen.radarTargets.Count);
            Assert.Same(sor.allPlayerScripts[6].transform, sor.mapScreen.radarTargets[6].transform);
            SoundManager sound = SoundManager.Instance;
            sound.playerVoiceVolumes[0] = 0.8f;
            Assert.Equal(8, sound.playerVoiceVolumes.Length);
            Assert.Equal(0.5f, sound.playerVoiceVolumes[7]);
            Assert.Equal(3f, sound.playerVoicePitchLerpSpeed[7]);
            Assert.Equal("Master", sound.playerVoiceMixers[6].name);
            Assert.Equal("Master/Voice", sound.playerVoiceMixers[3].name);
            // No assertion follows, so the test passes as long as teleporting with the radar on
            // slot 6 and the next frame raise nothing.
            sor.mapScreen.targetTransformIndex = 6;
            new GameObject("Teleporter").AddComponent<ShipTeleporter>().PressTeleportButton();
            Engine.Frame();
        }

        [Fact]
        public void VoicePastFourGoesToTheVoiceSource()
        {
            Host.Hosted();
            SoundManager sound = SoundManager.Instance;
            sound.playerVoiceVolumes[2] = 0.5f;
            sound.playerVoiceVolumes[5] = 0.5f;
            sound.playerVoiceVolumes[6] = 0f;
            sound.playerVoicePitches[1] = 1.2f;
            sound.SetPlayerVoiceFilters();
            PlayerControllerB[] ps = Host.Ship.allPlayerScripts;
            // Slot 5 is past the four mixer channels, so its 0.5 lands on the voice AudioSource,
            // while slot 2 keeps source volume 1 and gets the mixer parameter instead: 20 ×
            // log10(0.5) ≈ -6.02 dB.
            Assert.Equal(0.5f, ps[5].currentVoiceChatAudioSource.volume, 3);
            Assert.Equal(0f, ps[6].currentVoiceChatAudioSource.volume);
            Assert.Equal(1f, ps[2].currentVoiceChatAudioSource.volume);
            Assert.True(sound.diageticMixer.GetFloat("PlayerVolume2", out float db));
            Assert.Equal(-6.02f, db, 2);
            Assert.True(sound.diageticMixer.GetFloat("PlayerPitch1", out float pitch));
            Assert.Equal(1.2f, pitch);
            // PlayerPitch5 was never exposed, so the stub mixer reports false.
            Assert.False(sound.diageticMixer.GetFloat("PlayerPitch5", out _));
        }

        [Fact]
        public void RagdollsPastFourGetThePlainTagAndTheRegion()
        {
            Host.Hosted();
            DeadBodyInfo Body(int id)
            {
                var body = new GameObject("Body").AddComponent<DeadBodyInfo>();
                body.playerObjectId = id;
                return body;
            }
            DeadBodyInfo high = Body(5), low = Body(2);
            Engine.Frame();
            Assert.Equal("PlayerRagdoll", high.tag);
            Assert.Equal("PlayerRagdoll2", low.tag);

            PlayerPhysicsRegion region = Object.FindObjectsOfType<PlayerPhysicsRegion>()[0];
            // OnTriggerStay is not public and is reached through AccessTools, each call passing a
            // layer-20 bone collider parented under a body.
            MethodInfo stay = AccessTools.Method(typeof(PlayerPhysicsRegion), "OnTriggerStay");
            Collider Bone(DeadBodyInfo body, string name)
            {
                var bone = new GameObject(name) { layer = 20 };
                bone.transform.parent = body.transform;
                return bone.AddComponent<Collider>();
            }
            stay.Invoke(region, new object[] { Bone(high, "spine.002") });
            Assert.Same(region.physicsTransform, high.physicsParent);
            stay.Invoke(region, new object[] { Bone(low, "spine.002") });
            Assert.Same(low, region.bodiesInRegion[2]);
            // MethodInfo.Invoke wraps whatever the handler throws in TargetInvocationException.
            Assert.Throws<TargetInvocationException>(() => stay.Invoke(region, new object[] { Bone(high, "arm.L") }));
        }

        /// <summary>
        /// Rows: this build's token sc1x8 widens to 8, another build's sc1x6 stays at 4 and logs
        /// the mismatch, and no token stays at 4 unless Steam is disabled, which gives 8.
        /// </summary>
        [Theory]
        [InlineData("sc1x8", false, 8)]
        [InlineData("sc1x6", false, 4)]
        [InlineData(null, false, 4)]
        [InlineData(null, true, 8)]
        public void ClientExpandsOnlyForThisBuildsLobby(string token, bool noSteam, int slots)
        {
            GameNetworkManager game = Host.World();
            game.disableSteam = noSteam;
            var lobby = new Lobby(77) { MaxMembers = 8 };
            if (token != null) lobby.SetData("steadycrew", token);
            GameWorld.Client(lobby);
            Assert.Equal(slots, Host.Ship.allPlayerScripts.Length);
            Assert.Equal(token == "sc1x6", Host.Logged("different SteadyCrew build"));
        }
    }
}
