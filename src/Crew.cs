/*
 * Enlarges the player roster from four to eight when the round scene loads and keeps the game's
 * per-player arrays in step with it. OnPopulate checks the scene and WantExpand, then Expand
 * clones the last player object, gives each clone's network objects unused hash ids, swaps in the
 * longer player arrays and calls SyncArrays to widen the stats, spawn, radar and voice arrays. The
 * length of allPlayerScripts is the shared state that Slots, ApprovalLimit, VerifyRegistered and
 * SyncArrays read. Voice sends volume writes for players four and up to their voice source and
 * passes other mixer writes on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

namespace SteadyCrew
{
    // Grows the crew from 4 to up to 8: the host widens the player pool and
    // the arrays that go with it (stats, spawn points, radar targets, voice
    // parameters), a client does the same when the lobby carries the same
    // build token, and ApprovalLimit tells how many are let in.
    internal static class Crew
    {
        /// <summary>
        /// Pool is both the length of the grown arrays and the top of HostLimit's clamp.
        /// </summary>
        public const int Pool = 8;
        public const int Vanilla = 4;
        /// <summary>
        /// Protocol and Pool together make up Token, so the lobby check also compares pool size.
        /// </summary>
        public const int Protocol = 1;
        public const string LobbyKey = "steadycrew";

        // First id tried for the cloned players' network objects; ids already
        // in use are skipped.
        private const uint HashBase = 1548615680u;
        /// <summary>
        /// GlobalObjectIdHash is reached through reflection so Expand can overwrite it on each
        /// clone and VerifyRegistered can read it back.
        /// </summary>
        private static readonly FieldInfo HashField =
            typeof(NetworkObject).GetField("GlobalObjectIdHash", Plugin.Any);

        /// <summary>
        /// While false, WantExpand refuses, LobbyCap reports four and ApprovalLimit stays at four.
        /// </summary>
        public static bool Active;

        public static string Token
        {
            // With the constants above this yields "sc1x8".
            get { return "sc" + Protocol + "x" + Pool; }
        }

        // The current player count: the length of allPlayerScripts.
        public static int Slots
        {
            get
            {
                StartOfRound sor = StartOfRound.Instance;
                // The cast to object tests the plain reference and skips Unity's overloaded
                // equality.
                PlayerControllerB[] players = ((object)sor != null) ? sor.allPlayerScripts : null;
                // No round instance or no array falls back to the vanilla four.
                return (players != null) ? players.Length : Vanilla;
            }
        }

        public static bool Expanded
        {
            get { return Active && Slots > Vanilla; }
        }

        public static int HostLimit
        {
            // Example: a config value of 12 gives 8, and 0 or a negative value gives 1.
            get { return Mathf.Clamp(Plugin.MaxPlayers.Value, 1, Pool); }
        }

        // The running cap. Before the widened arrays exist this is 4.
        public static int ApprovalLimit()
        {
            // Example: with the pool grown to 8 and MaxPlayers at 6 the cap is 6; with MaxPlayers
            // at 12, HostLimit clamps to 8 and the cap is 8.
            if (!Expanded) return Vanilla;
            // The server's own pool is authoritative; HostLimit could be one
            // config edit ahead of it.
            return Mathf.Min(HostLimit, Slots);
        }

        public static int LobbyCap(Lobby lobby)
        {
            // Any exception while reading the lobby, like a lobby without the key, yields the
            // vanilla four.
            try
            {
                if (!Active) return Vanilla;
                if (string.IsNullOrEmpty(lobby.GetData(LobbyKey))) return Vanilla;
                // A MaxMembers of zero or less also falls back to four.
                int capacity = lobby.MaxMembers;
                return (capacity > 0) ? capacity : Vanilla;
            }
            catch (Exception) { return Vanilla; }
        }

        private static bool WantExpand()
        {
            if (!Active) return false;
            NetworkManager network = NetworkManager.Singleton;
            if (network == null) return false;
            // The host always widens; only clients go through the lobby checks below.
            if (network.IsServer) return true;

            GameNetworkManager gnm = GameNetworkManager.Instance;
            if (gnm == null) return false;
            // Without Steam there is no lobby data to check.
            if (gnm.disableSteam) return true;

            // No current lobby gives null, which is treated as a vanilla lobby.
            string token = gnm.currentLobby.HasValue
                ? gnm.currentLobby.Value.GetData(LobbyKey) : null;
            if (string.IsNullOrEmpty(token)) return false;
            // A differing token, such as one built with a pool of 6, would give this client player
            // arrays of another length than the host's.
            if (token != Token)
            {
                Plugin.Warn("This lobby runs a different SteadyCrew build ("
                    + token + ", ours " + Token + "); joining with the vanilla player count.");
                return false;
            }
            return true;
        }

        public static void OnPopulate(Scene scene)
        {
            StartOfRound sor = StartOfRound.Instance;
            if ((object)sor == null || sor == null) return;
            // Only the scene holding StartOfRound counts, so other scene loads do nothing.
            if (sor.gameObject.scene.handle != scene.handle) return;
            // Requiring exactly four entries makes a second call a no-op once the pool is eight,
            // and leaves any other length untouched.
            if (sor.allPlayerObjects == null || sor.allPlayerObjects.Length != Vanilla) return;
            if (!WantExpand()) return;

            Expand(sor);
        }

        private static void Expand(StartOfRound sor)
        {
            int n = sor.allPlayerObjects.Length;
            // The last existing player is the template, and every clone gets the same parent.
            GameObject template = sor.allPlayerObjects[n - 1];
            Transform parent = template.transform.parent;
            HashSet<uint> taken = new HashSet<uint>();
            // Ids are gathered before cloning, inactive objects included, so no clone takes an id
            // already held by a loaded object.
            foreach (NetworkObject net in UnityEngine.Object.FindObjectsOfType<NetworkObject>(true))
                taken.Add((uint)HashField.GetValue(net));

            GameObject[] objs = new GameObject[Pool];
            PlayerControllerB[] scripts = new PlayerControllerB[Pool];
            Array.Copy(sor.allPlayerObjects, objs, n);
            Array.Copy(sor.allPlayerScripts, scripts, n);

            // id only rises across all clones, so each child NetworkObject gets the next free
            // value at or above HashBase and no two clones share one.
            uint id = HashBase;
            for (int i = n; i < Pool; i++)
            {
                GameObject clone = UnityEngine.Object.Instantiate(template, parent);
                clone.name = "Player (" + i + ")";
                foreach (NetworkObject net in clone.GetComponentsInChildren<NetworkObject>(true))
                {
                    while (taken.Contains(id)) id++;
                    HashField.SetValue(net, id);
                    taken.Add(id);
                }
                PlayerControllerB pcb = clone.GetComponent<PlayerControllerB>();
                // The client id equals the slot index, 4 through 7; the name and flags mark the
                // clone as an unused, living slot.
                pcb.playerClientId = (ulong)i;
                pcb.playerUsername = "Player #" + i;
                pcb.isPlayerControlled = false;
                pcb.isPlayerDead = false;
                objs[i] = clone;
                scripts[i] = pcb;
            }

            // The arrays are swapped only after every clone is built, and SyncArrays then widens
            // the dependent arrays to the new length.
            sor.allPlayerObjects = objs;
            sor.allPlayerScripts = scripts;
            Plugin.Say("Player pool grown from " + n + " to " + Pool + " ("
                + (NetworkManager.Singleton.IsServer
                    ? "host, up to " + HostLimit + " players" : "client") + ").");
            SyncArrays();
        }

        // Registers the cloned players' scene objects under this scene's
        // handle when netcode has not done so; entries already present are
        // left alone.
        public static void VerifyRegistered(Scene scene, Dictionary<uint, Dictionary<int, NetworkObject>> placed)
        {
            StartOfRound sor = StartOfRound.Instance;
            if ((object)sor == null || sor == null || placed == null) return;
            if (sor.gameObject.scene.handle != scene.handle) return;
            // Nothing to register unless the pool was grown.
            if (sor.allPlayerObjects.Length <= Vanilla) return;

            int handle = scene.handle;
            // Only the clones, index four and up, are checked; the original four are left to
            // netcode.
            for (int i = Vanilla; i < sor.allPlayerObjects.Length; i++)
            {
                // Passing false skips inactive children, unlike Expand, which assigns ids to all
                // of them.
                foreach (NetworkObject net in sor.allPlayerObjects[i].GetComponentsInChildren<NetworkObject>(false))
                {
                    if (net.IsSceneObject == false) continue;
                    uint hash = (uint)HashField.GetValue(net);
                    Dictionary<int, NetworkObject> held;
                    if (!placed.TryGetValue(hash, out held))
                        placed[hash] = held = new Dictionary<int, NetworkObject>();
                    // An existing entry for this handle is kept, so repeated calls neither
                    // duplicate nor overwrite.
                    if (held.ContainsKey(handle)) continue;
                    held[handle] = net;
                    Plugin.Warn("Netcode skipped " + net.name
                        + " while collecting scene objects; registered it by hand.");
                }
            }
        }

        // Widens the per-player arrays to the length of allPlayerScripts.
        public static void SyncArrays()
        {
            StartOfRound sor = StartOfRound.Instance;
            if ((object)sor == null || sor == null || sor.allPlayerScripts == null) return;
            int n = sor.allPlayerScripts.Length;
            // With four players or fewer the vanilla arrays already fit.
            if (n <= Vanilla) return;

            if (sor.gameStats != null)
            {
                PlayerStats[] stats = sor.gameStats.allPlayerStats;
                int count = (stats != null) ? stats.Length : 0;
                // Existing stats are copied over; only the new slots get fresh PlayerStats.
                if (count < n)
                {
                    PlayerStats[] more = new PlayerStats[n];
                    if (stats != null) Array.Copy(stats, more, count);
                    for (int i = count; i < n; i++) more[i] = new PlayerStats();
                    sor.gameStats.allPlayerStats = more;
                }
            }

            Transform[] spawns = sor.playerSpawnPositions;
            // A missing or empty spawn array is left as it is, since there is nothing to repeat.
            if (spawns != null && spawns.Length > 0 && spawns.Length < n)
            {
                Transform[] more = new Transform[n];
                // Extra slots reuse spawn points in a cycle: with 4 spawns and n of 8, slot 5
                // takes spawns[1] and slot 7 takes spawns[3].
                for (int i = 0; i < n; i++) more[i] = spawns[(i < spawns.Length) ? i : i % spawns.Length];
                sor.playerSpawnPositions = more;
            }

            if (sor.mapScreen != null && sor.mapScreen.radarTargets != null)
            {
                List<TransformAndName> targets = sor.mapScreen.radarTargets;
                // A transform already in the list is skipped, so repeated calls add no duplicate
                // radar entries.
                for (int i = Vanilla; i < n; i++)
                {
                    Transform t = sor.allPlayerScripts[i].transform;
                    bool known = false;
                    for (int j = 0; j < targets.Count; j++)
                        if (targets[j] != null && targets[j].transform == t) { known = true; break; }
                    // Inserting at index i keeps clones in slot order when the list is long
                    // enough; a shorter list gets the target appended at its end.
                    if (!known)
                        targets.Insert(Mathf.Min(i, targets.Count),
                            new TransformAndName(t, sor.allPlayerScripts[i].playerUsername, false));
                }
            }

            SoundManager sound = SoundManager.Instance;
            if (sound != null)
            {
                // The fallback values are used only when an array is null or empty; otherwise new
                // slots copy element 0, as Grow does.
                sound.playerVoicePitchTargets = Grow(sound.playerVoicePitchTargets, n, 1f);
                sound.playerVoicePitches = Grow(sound.playerVoicePitches, n, 1f);
                sound.playerVoicePitchLerpSpeed = Grow(sound.playerVoicePitchLerpSpeed, n, 3f);
                sound.playerVoiceVolumes = Grow(sound.playerVoiceVolumes, n, 0.5f);
                AudioMixerGroup[] mixers = sound.playerVoiceMixers;
                if (mixers != null && mixers.Length < n)
                {
                    // If the lookup throws or finds no group, the new slots hold null mixer
                    // groups.
                    AudioMixerGroup master = null;
                    try
                    {
                        AudioMixerGroup[] groups = sound.diageticMixer.FindMatchingGroups("Master");
                        if (groups != null && groups.Length > 0) master = groups[0];
                    }
                    catch (Exception) { }
                    AudioMixerGroup[] more = new AudioMixerGroup[n];
                    Array.Copy(mixers, more, mixers.Length);
                    for (int i = mixers.Length; i < n; i++) more[i] = master;
                    sound.playerVoiceMixers = more;
                }
            }
        }

        public static float[] Grow(float[] a, int n, float fallback)
        {
            // An array that is already long enough comes back unchanged, so callers can assign the
            // result back every time.
            if (a != null && a.Length >= n) return a;
            float[] b = new float[n];
            int count = (a != null) ? a.Length : 0;
            if (count > 0) Array.Copy(a, b, count);
            // Example: a = {1.2, 0.9} and n = 4 give {1.2, 0.9, 1.2, 1.2}; a null or empty array
            // gives n copies of fallback.
            float seed = (count > 0) ? a[0] : fallback;
            for (int i = count; i < n; i++) b[i] = seed;
            return b;
        }

        public static int[] Grow(int[] a, int n, int fallback)
        {
            // Same rules as the float version: unchanged when long enough, new slots seeded from
            // element 0 or the fallback.
            if (a != null && a.Length >= n) return a;
            int[] b = new int[n];
            int count = (a != null) ? a.Length : 0;
            if (count > 0) Array.Copy(a, b, count);
            int seed = (count > 0) ? a[0] : fallback;
            for (int i = count; i < n; i++) b[i] = seed;
            return b;
        }

        // Players past the vanilla four get the plain ragdoll tag.
        public static string RagdollTag(string format, object playerObjectId)
        {
            // An id that is not a boxed int counts as 0 and so goes through the format.
            int i = (playerObjectId is int) ? (int)playerObjectId : 0;
            // Example: id 5 gives "PlayerRagdoll"; id 2 gives string.Format(format, 2).
            return (i >= Vanilla) ? "PlayerRagdoll" : string.Format(format, playerObjectId);
        }
    }

    // Players past the vanilla four have no mixer parameters of their own:
    // their volume goes straight to their voice source and their pitch is
    // dropped. Every other parameter goes to the mixer as before.
    internal static class Voice
    {
        public static bool SetFloat(AudioMixer mixer, string name, float value)
        {
            int index;
            bool volume;
            // Names for index four and up report success without touching the mixer, so a pitch
            // write there simply has no effect.
            if (Parse(name, out index, out volume) && index >= Crew.Vanilla)
            {
                if (volume) Apply(index, value);
                return true;
            }
            // All other names, and indices below four, reach the mixer, and its bool result is
            // passed back.
            return mixer.SetFloat(name, value);
        }

        private static bool Parse(string name, out int index, out bool volume)
        {
            index = -1;
            volume = false;
            // Twelve characters is the shortest name that can pass, "PlayerPitch" plus one digit;
            // the 'P' test rejects most names cheaply.
            if (name == null || name.Length < 12 || name[0] != 'P') return false;
            int p;
            if (name.StartsWith("PlayerVolume", StringComparison.Ordinal)) { volume = true; p = 12; }
            else if (name.StartsWith("PlayerPitch", StringComparison.Ordinal)) p = 11;
            else return false;
            // A bare "PlayerVolume" with no digits fails here.
            if (p >= name.Length) return false;

            int value = 0;
            // Every remaining character must be a digit: "PlayerVolume6" gives index 6 with volume
            // true, while "PlayerPitch1a" is rejected.
            for (int i = p; i < name.Length; i++)
            {
                char c = name[i];
                if (c < '0' || c > '9') return false;
                value = value * 10 + (c - '0');
            }
            index = value;
            return true;
        }

        private static void Apply(int index, float db)
        {
            StartOfRound sor = StartOfRound.Instance;
            // Indices past the current roster are ignored.
            if ((object)sor == null || index >= sor.allPlayerScripts.Length) return;
            AudioSource source = sor.allPlayerScripts[index].currentVoiceChatAudioSource;
            if (source == null) return;
            // Decibels to linear gain; -79 dB and below is silence.
            float amp = (db <= -79f) ? 0f : Mathf.Pow(10f, db / 20f);
            source.volume = Mathf.Clamp01(amp);
        }
    }
}
