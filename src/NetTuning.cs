using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace SteadyCrew;

/// <summary>Tuning of the real multiplayer path. The game runs this under NGO 1.10 with no change of its own: Steam
/// Sockets (ICE-backed P2P relay).</summary>
internal static class NetTuning
{
    /// <summary>
    /// Patches in this class are looked up by method name on this type.
    /// </summary>
    static readonly Type Me = typeof(NetTuning);

    /// <summary>Everything held back for one connection, in order.</summary>
    class Item { public byte[] data; public Steamworks.Data.SendType type; }
    /// <summary>
    /// Held reliable messages for one Steam connection. bytes is the sum of held lengths, since is
    /// when the first refusal started it, and total counts every message ever held, for the final
    /// log line.
    /// </summary>
    class Backlog
    {
        public Connection connection;
        public readonly Queue<Item> queue = new Queue<Item>();
        public long bytes;
        public float since;
        public int total;
    }
    /// <summary>
    /// Keyed by Connection.Id. An entry exists only while something is held, so an empty dictionary
    /// means every send goes straight through.
    /// </summary>
    static readonly Dictionary<uint, Backlog> backlogs = new Dictionary<uint, Backlog>();
    /// <summary>
    /// Ids to remove once the loop over backlogs has ended, since a Dictionary cannot change while
    /// it is being enumerated.
    /// </summary>
    static readonly List<uint> finished = new List<uint>();

    /// <summary>
    /// 64 &lt;&lt; 20 bytes is 64 MiB (67,108,864). Together with the 60 seconds it bounds how much
    /// is held per connection and for how long.
    /// </summary>
    const long MaxBacklogBytes = 64L << 20;
    const float MaxBacklogSeconds = 60f;

    static bool steamDone;
    static float nextSteamTry;
    /// <summary>
    /// Set while Flush sends. Its own SendMessage calls go through the same patches, and without
    /// this flag the prefix would queue each message again behind itself.
    /// </summary>
    static bool flushing;
    static int otherFailures;
    static float nextFailureNote;

    public static void Apply()
    {
        if (!Plugin.NetEnabled.Value)
        {
            return;
        }

        // Timeout and buffer sizes are applied where the game's own config is now; it is not read before the session starts.
        Plugin.Patch(Plugin.M(typeof(GameNetworkManager), nameof(GameNetworkManager.Start)), Me, null, nameof(NetConfigPostfix));

        if (Plugin.ResendDropped.Value)
        {
            var send = AccessTools.Method(typeof(Connection), "SendMessage", new[]
            {
                typeof(byte[]), typeof(int), typeof(int), typeof(Steamworks.Data.SendType),
            });
            Plugin.Patch(send, Me, nameof(SendPrefix), nameof(SendPostfix));
        }

        if (Plugin.JoinSanitizer.Value)
        {
            // The approval response is the step that serialises the whole game's object state: before it goes out, objects that are already gone are cleaned out of the lists Netcode has not yet caught up with.
            Plugin.Patch(Plugin.M(typeof(GameNetworkManager), nameof(GameNetworkManager.ConnectionApproval)), Me, nameof(SanitizePrefix), null);
            // And right before the batched object data goes out: a spawn that needs its own serialised bytes is measured there and kept back if its measurement fails (BeforeSyncPrefix + DryRun below).
            Plugin.Patch(Plugin.M(typeof(NetworkSceneManager), nameof(NetworkSceneManager.SynchronizeNetworkObjects)), Me, nameof(BeforeSyncPrefix), null);
            // Only if that still fails with the object already hidden: drop that one client so it can join again rather than hanging.
            Plugin.Patch(Plugin.M(typeof(NetworkConnectionManager), nameof(NetworkConnectionManager.HandleConnectionApproval)), Me, null, null, null, nameof(ApprovalFinalizer));
        }
    }

    static void NetConfigPostfix(GameNetworkManager __instance)
    {
        try
        {
            var nm = __instance.GetComponent<NetworkManager>();
            if (nm == null || nm.NetworkConfig == null)
            {
                return;
            }
            var approval = Plugin.ApprovalTimeoutSeconds.Value;
            // Timeouts are only ever raised here, never lowered below what the game set.
            if (approval > nm.NetworkConfig.ClientConnectionBufferTimeout)
            {
                nm.NetworkConfig.ClientConnectionBufferTimeout = approval;
            }
            // Default 120s; a large state set on a slow relay legitimately takes longer to be sent and to arrive.
            if (nm.NetworkConfig.LoadSceneTimeOut < 240)
            {
                nm.NetworkConfig.LoadSceneTimeOut = 240;
            }
            var transport = __instance.GetComponent<UnityTransport>();
            if (transport == null)
            {
                transport = nm.NetworkConfig.NetworkTransport as UnityTransport;
            }
            // Raised to a floor of 1024 packets; a larger value is kept.
            if (transport != null && transport.MaxPacketQueueSize < 1024)
            {
                transport.MaxPacketQueueSize = 1024;
            }
            Plugin.Dbg("Netcode: handshake timeout " + nm.NetworkConfig.ClientConnectionBufferTimeout +
                "s, scene timeout " + nm.NetworkConfig.LoadSceneTimeOut + "s.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("netcode config: " + e);
        }
    }

    /// <summary>Only valid once Steam has come up, and checked once a second: before that the subsystem refuses every setting.</summary>
    static void ApplySteam()
    {
        if (steamDone || Time.unscaledTime < nextSteamTry)
        {
            return;
        }
        // Unscaled time, so retries continue while the time scale is zero.
        nextSteamTry = Time.unscaledTime + 1f;

        if (!SteamClient.IsValid)
        {
            return;
        }
        // Marked done before applying, so a failure in the settings below is logged once and never
        // retried.
        steamDone = true;

        try
        {
            // KB to bytes: 512 gives 524,288. The buffer is only raised, never lowered.
            var buffer = Plugin.SteamSendBufferKB.Value * 1024;
            if (buffer > 0 && SteamNetworkingUtils.SendBufferSize < buffer)
            {
                SteamNetworkingUtils.SendBufferSize = buffer;
            }
            // Seconds to milliseconds: 30 gives 30,000, and the log divides by 1000 again.
            var milliseconds = Plugin.SteamTimeoutSeconds.Value * 1000;
            if (milliseconds > 0)
            {
                if (SteamNetworkingUtils.Timeout < milliseconds)
                {
                    SteamNetworkingUtils.Timeout = milliseconds;
                }
                if (SteamNetworkingUtils.ConnectionTimeout < milliseconds)
                {
                    SteamNetworkingUtils.ConnectionTimeout = milliseconds;
                }
            }
            var rate = Plugin.SteamSendRateKB.Value * 1024;
            if (rate > 0)
            {
                // The send rate limits are raised to at least the configured rate so that a large handshake is not held back behind the default limit.
                var set = AccessTools.Method(typeof(SteamNetworkingUtils), "SetConfigInt");
                var get = AccessTools.Method(typeof(SteamNetworkingUtils), "GetConfigInt");
                // The enum type is taken from SetConfigInt's first parameter, so no compile-time
                // reference to it is needed. If a name is missing, Enum.Parse throws and the outer
                // catch skips the remaining settings and the summary line.
                var configType = set != null ? set.GetParameters()[0].ParameterType : null;
                if (configType != null && get != null)
                {
                    foreach (var name in new[] { "SendRateMin", "SendRateMax" })
                    {
                        var key = Enum.Parse(configType, name);
                        if ((int)get.Invoke(null, new[] { key }) < rate)
                        {
                            set.Invoke(null, new[] { key, rate });
                        }
                    }
                }
            }
            Plugin.Say("Steam sockets: send buffer " + SteamNetworkingUtils.SendBufferSize / 1024 + " KB, timeout "
                + SteamNetworkingUtils.Timeout / 1000 + "s" + (rate > 0 ? ", send rate " + rate / 1024 + " KB/s" : "") + ".");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("steam sockets config: " + e);
        }
    }

    /// <summary>Holds a reliable message that the subsystem just refused, so that it goes out when the buffer has room again instead of being gone.</summary>
    static void Enqueue(Backlog b, byte[] data, int offset, int length, Steamworks.Data.SendType type)
    {
        // Only the [offset, offset + length) slice is kept, in an array of its own that the caller
        // cannot change afterwards.
        var copy = new byte[length];
        Buffer.BlockCopy(data, offset, copy, 0, length);
        b.queue.Enqueue(new Item { data = copy, type = type });
        b.bytes += length;
        b.total++;
    }

    static bool SendPrefix(ref Connection __instance, byte[] data, int offset, int length,
        Steamworks.Data.SendType sendType, ref Result __result)
    {
        // Unreliable messages are never held, and with no backlog at all nothing is looked up.
        if (flushing || backlogs.Count == 0 || (sendType & Steamworks.Data.SendType.Reliable) == 0)
        {
            return true;
        }
        Backlog b;
        if (!backlogs.TryGetValue(__instance.Id, out b))
        {
            return true;
        }
        // Something has been held for this connection already: everything reliable goes behind it, or things would overtake
        // each other (a later object before an earlier one, an RPC before the object it addresses).
        Enqueue(b, data, offset, length, sendType);
        // The real send is skipped and the caller sees success, because the message is now held.
        __result = Steamworks.Result.OK;
        return false;
    }

    static void SendPostfix(ref Connection __instance, byte[] data, int offset, int length,
        Steamworks.Data.SendType sendType, Steamworks.Result __result)
    {
        // Only a refused reliable send outside a flush is handled here; a refusal during a flush
        // is handled by Flush itself.
        if (flushing || __result == Steamworks.Result.OK ||
            (sendType & Steamworks.Data.SendType.Reliable) == 0)
        {
            return;
        }
        // Only LimitExceeded, a full send buffer, is held; any other result is only counted for
        // the log.
        if (__result != Steamworks.Result.LimitExceeded)
        {
            // Should not happen for a connection that is up; if it does, the message is as gone as before and the log says so.
            otherFailures++;
            // At most one log line every 10 seconds, carrying the count since the last one.
            if (Time.unscaledTime > nextFailureNote)
            {
                nextFailureNote = Time.unscaledTime + 10f;
                Plugin.Dbg("Steam refused " + otherFailures + " reliable message(s), last result " + __result + ".");
                otherFailures = 0;
            }
            return;
        }
        Backlog b;
        if (!backlogs.TryGetValue(__instance.Id, out b))
        {
            // since is set on the first refusal only, and the 60-second limit counts from here,
            // not from the last progress. Example: a connection still draining 61 s after its
            // first refusal is given up.
            b = new Backlog { connection = __instance, since = Time.unscaledTime };
            backlogs[__instance.Id] = b;
            Plugin.Warn("Steam send buffer is full for connection " + __instance.Id +
                " - holding reliable messages instead of losing them.");
        }
        Enqueue(b, data, offset, length, sendType);
    }

    /// <summary>Puts held messages back on the wire in the order they were given, and lets go of a connection that is
    /// gone or that has stopped draining rather than growing its held memory forever.</summary>
    static void Flush()
    {
        if (backlogs.Count == 0)
        {
            return;
        }
        flushing = true;
        try
        {
            finished.Clear();
            foreach (var kv in backlogs)
            {
                var b = kv.Value;
                var dead = false;
                // Peek before Dequeue: a message refused again with LimitExceeded stays at the
                // head and is tried first on the next frame, which keeps the order.
                while (b.queue.Count > 0)
                {
                    var item = b.queue.Peek();
                    var r = b.connection.SendMessage(item.data, 0, item.data.Length, item.type);
                    if (r == Steamworks.Result.LimitExceeded)
                    {
                        break;
                    }
                    b.queue.Dequeue();
                    b.bytes -= item.data.Length;
                    // Any result other than OK or LimitExceeded ends this connection's backlog;
                    // whatever is still queued is dropped with it.
                    if (r != Steamworks.Result.OK)
                    {
                        // Gone (disconnected): the message was already counted out when it was taken from the queue.
                        dead = true;
                        break;
                    }
                }
                if (dead)
                {
                    Plugin.Warn("Connection " + kv.Key + " closed with " + b.queue.Count + " held message(s).");
                    finished.Add(kv.Key);
                }
                else if (b.queue.Count == 0)
                {
                    Plugin.Say("Connection " + kv.Key + " caught up: " + b.total + " held message(s) delivered after " +
                        (Time.unscaledTime - b.since).ToString("0.0") + "s.");
                    finished.Add(kv.Key);
                }
                else if (b.bytes > MaxBacklogBytes || Time.unscaledTime - b.since > MaxBacklogSeconds)
                {
                    Plugin.Warn("Connection " + kv.Key + " did not drain (" + b.bytes / 1024 + " KB held for " +
                        (Time.unscaledTime - b.since).ToString("0") + "s) - giving up on it.");
                    finished.Add(kv.Key);
                }
            }
            foreach (var id in finished)
            {
                backlogs.Remove(id);
            }
        }
        finally
        {
            flushing = false;
        }
    }

    /// <summary>Called once a frame by the plugin.</summary>
    public static void Tick()
    {
        if (!Plugin.NetEnabled.Value)
        {
            return;
        }
        ApplySteam();
        Flush();
        DropFailedJoins();
    }

    // ---------- join (serializes every spawned object's data into the client's first packet, without a wait) ----------

    /// <summary>Removes destroyed objects from the spawn lists <b>and</b> repairs one inconsistency that the join's
    /// serialisation cannot take: a spawned object with no scene/prefab flag at all. The join asks the object for its
    /// scene message (<c>GetSceneObject</c>) and throws on a missing value, so that the whole join fails. Treating such
    /// an object as a prefab instance gives the client the usual copy path, and the host can also serialise the message.</summary>
    static void SanitizePrefix()
    {
        try
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || nm.SpawnManager == null)
            {
                return;
            }
            var sm = nm.SpawnManager;

            // Ids are gathered first and removed afterwards, since the dictionary cannot change
            // while it is enumerated.
            deadIds.Clear();
            foreach (var kv in sm.SpawnedObjects)
            {
                // Unity's == is true for a destroyed object, so this finds entries whose object is
                // gone as well as real nulls.
                if (kv.Value == null)
                {
                    deadIds.Add(kv.Key);
                }
            }
            foreach (var id in deadIds)
            {
                sm.SpawnedObjects.Remove(id);
            }

            // The same objects can appear in both collections, so the larger count is logged
            // rather than the sum. Example: 3 and 3 logs 3.
            var removed = sm.SpawnedObjectsList.RemoveWhere(o => o == null);
            if (deadIds.Count > 0 || removed > 0)
            {
                Plugin.Warn("Removed " + Math.Max(deadIds.Count, removed) + " destroyed object(s) Netcode still listed as spawned.");
            }

            // If the property was not found by reflection, only the removal above is done.
            if (IsSceneObject == null)
            {
                return;
            }
            foreach (var no in sm.SpawnedObjectsList)
            {
                if (!no.IsSceneObject.HasValue)
                {
                    // Written through reflection; the boxed false marks the object as a prefab
                    // instance.
                    IsSceneObject.SetValue(no, false);
                    Plugin.Warn("Spawned object '" + no.name + "' had no scene/prefab flag and would have broken the join - marked as a prefab instance.");
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("join sanitizer: " + e);
        }
    }

    /// <summary>Visibility predicate that never shows the object - the game's own pattern for an object that is not to be replicated (e.g. <c>EntranceTeleport.Start</c>) - used to leave an object out of a join.</summary>
    static bool Never(ulong clientId)
    {
        return false;
    }

    /// <summary>The scene/prefab flag of a <c>NetworkObject</c>, set where it has no value.</summary>
    static readonly PropertyInfo IsSceneObject =
        AccessTools.Property(typeof(NetworkObject), "IsSceneObject");

    /// <summary>Ids of spawned entries whose object is already destroyed.</summary>
    static readonly List<ulong> deadIds = new List<ulong>();

    static readonly MethodInfo GetSceneObject =
        AccessTools.Method(typeof(NetworkObject), "GetMessageSceneObject");
    /// <summary>The <c>Serialize</c> method of the scene message, looked up on first use.</summary>
    static MethodInfo serializeSceneObject;
    /// <summary>
    /// The dry run walks a copy, so the spawned set is not enumerated while the game's
    /// serialisation code runs.
    /// </summary>
    static readonly List<NetworkObject> snapshot = new List<NetworkObject>();
    static readonly List<KeyValuePair<NetworkObject, Exception>> offenders =
        new List<KeyValuePair<NetworkObject, Exception>>();
    /// <summary>
    /// Instance ids of objects already left out. They are skipped in later dry runs, and nothing
    /// here empties the set.
    /// </summary>
    static readonly HashSet<int> hidden = new HashSet<int>();

    /// <summary>Right before the first batched object data of a join is written: trial-serialises every spawned object
    /// the way the join will and keeps out, for that join only, the ones whose serialised data cannot be measured.
    /// Vanilla scene objects are checked as well: the join makes no distinction between them, and whether any of them
    /// fails depends on the run.</summary>
    static void BeforeSyncPrefix(ulong clientId)
    {
        // Before anything else: the dry run serialises every object, and one that the game already considers gone makes
        // it fail and give the whole check up.
        SanitizePrefix();
        try
        {
            DryRun(clientId);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("join guard: " + e);
        }
    }

    static void DryRun(ulong clientId)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer || nm.SpawnManager == null || GetSceneObject == null)
        {
            return;
        }
        if (serializeSceneObject == null)
        {
            serializeSceneObject = AccessTools.Method(GetSceneObject.ReturnType, "Serialize");
        }
        if (serializeSceneObject == null)
        {
            return;
        }

        snapshot.Clear();
        snapshot.AddRange(nm.SpawnManager.SpawnedObjectsList);
        offenders.Clear();

        // Starts at 8 KB and may grow to 16 MiB; an object larger than that throws and counts as
        // an offender. The Allocator.Temp memory is freed in the finally.
        var writer = new FastBufferWriter(8 * 1024, Allocator.Temp, 16 * 1024 * 1024);
        try
        {
            var args = new object[] { clientId };
            var wargs = new object[] { writer };
            foreach (var no in snapshot)
            {
                if (no == null || hidden.Contains(no.GetInstanceID()))
                {
                    continue;
                }
                try
                {
                    // Rewound for every object, so each measurement starts empty and sizes do not
                    // add up toward the 16 MiB cap.
                    writer.Seek(0);
                    writer.Truncate(0);
                    // GetMessageSceneObject is not public on this Netcode version, so it is called through reflection.
                    var msg = GetSceneObject.Invoke(no, args);
                    serializeSceneObject.Invoke(msg, wargs);
                }
                catch (Exception e)
                {
                    // Reflection wraps the real exception in TargetInvocationException; the inner
                    // one is kept for the log.
                    offenders.Add(new KeyValuePair<NetworkObject, Exception>(no,
                        e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                }
            }
        }
        finally
        {
            writer.Dispose();
        }
        if (offenders.Count == 0)
        {
            return;
        }
        // The limit is 10% of the objects but at least 20: 500 objects allow 50, 100 allow 20.
        // More failures than that point at the check itself, so nothing is hidden.
        if (offenders.Count > Math.Max(20, snapshot.Count / 10))
        {
            Plugin.Warn("Join guard: " + offenders.Count + " of " + snapshot.Count + " objects failed the pre-check (first: " +
                offenders[0].Value.Message + ") - not trusting it, nothing hidden.");
            return;
        }
        foreach (var e in offenders)
        {
            var no = e.Key;
            hidden.Add(no.GetInstanceID());
            // This replaces any visibility predicate the object had before.
            no.CheckObjectVisibility = Never;
            Plugin.Warn("Join guard: object " + Describe(no) + " cannot be sent to a joining client (" + e.Value.GetType().Name + ": " +
                e.Value.Message + "). Left out of the join so that it does not break it.");
        }
    }

    /// <summary>Which object it is: the path in the scene and the components on it with their assemblies.</summary>
    static string Describe(NetworkObject no)
    {
        try
        {
            var path = new List<string>();
            var t = no.transform;
            // At most 8 levels, walked from the object upward; reversed below so the path reads
            // root first.
            for (var i = 0; t != null && i < 8; i++, t = t.parent)
            {
                path.Add(t.name);
            }
            path.Reverse();
            var scripts = new HashSet<string>();
            foreach (var b in no.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // At most 12 distinct script names; several components of one type count once.
                if (b != null && scripts.Count < 12)
                {
                    scripts.Add(b.GetType().Name + " [" + b.GetType().Assembly.GetName().Name + "]");
                }
            }
            var a = new string[scripts.Count];
            scripts.CopyTo(a);
            return "'" + string.Join("/", path.ToArray()) + "' id " + no.NetworkObjectId + ", scripts: " + string.Join(", ", a);
        }
        catch (Exception)
        {
            return "id " + no.NetworkObjectId;
        }
    }

    /// <summary>Swallows a failure of the approval routine and marks that client to be dropped, so it can join again instead of hanging.</summary>
    static Exception ApprovalFinalizer(ulong ownerClientId, Exception __exception)
    {
        // A finalizer that returns null swallows the exception; on success there is nothing to
        // swallow.
        if (__exception == null)
        {
            return null;
        }
        Plugin.Log.LogError("Netcode failed while letting client " + ownerClientId + " in; dropping that client so it can join again instead of hanging: " + __exception);
        // A client is queued only once, even if approval fails for it more than once before the
        // next frame.
        if (!toDrop.Contains(ownerClientId))
        {
            toDrop.Add(ownerClientId);
        }
        // The client is removed again shortly after, instead of sitting in an approval that never ends.
        return null;
    }

    static readonly List<ulong> toDrop = new List<ulong>();

    /// <summary>Drops clients whose join failed. Called from the per-frame path once messaging is idle again, so that the disconnect message (and with it what the client shows as the reason) is the very next thing out to them.</summary>
    static void DropFailedJoins()
    {
        if (toDrop.Count == 0)
        {
            return;
        }
        // The queue is emptied before the checks below, so the ids are discarded, not kept, when
        // this peer is no longer a listening server.
        var ids = toDrop.ToArray();
        toDrop.Clear();
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer || !nm.IsListening)
        {
            return;
        }
        foreach (var id in ids)
        {
            // The host's own client id is never disconnected.
            if (id != nm.LocalClientId)
            {
                try
                {
                    nm.DisconnectClient(id, "The host could not send you the game state. Join again.");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("dropping client " + id + ": " + e);
                }
            }
        }
    }
}
