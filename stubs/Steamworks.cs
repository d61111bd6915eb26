// Stand-in for Facepunch.Steamworks and the Steam network behind it: the client, one table of
// networking settings, lobbies and P2P connections whose send buffers drain at the send rate.
// Written from SteadyCrew's and the stand-in game's calls; no Steam is reached.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public enum Result { None = 0, OK = 1, Fail = 2, NoConnection = 3, LimitExceeded = 25 }

    public enum NetConfig { SendBufferSize = 9, SendRateMin = 10, SendRateMax = 11, TimeoutInitial = 24, TimeoutConnected = 25 }

    public static class SteamClient
    {
        static float lastPump;
        public static bool IsValid { get; private set; }
        public static ulong SteamId { get; private set; }
        // Persona names by Steam id, as the Steam network knows them.
        public static readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();

        /// <summary>
        /// This takes a Steam id and a persona name, not the app id that Facepunch's Init takes,
        /// and it reaches no Steam.
        /// </summary>
        public static void Init(ulong steamId, string name)
        {
            IsValid = true;
            SteamId = steamId;
            Names[steamId] = name;
        }

        // Back to a process in which Steam never started.
        public static void Shutdown()
        {
            IsValid = false;
            Names.Clear();
            SteamNetworkingUtils.table.Clear();
            SteamMatchmaking.Reset();
            Connection.all.Clear();
        }

        // The callback pump: every open connection delivers queued bytes at its send rate, in order.
        public static void RunCallbacks()
        {
            float dt = UnityEngine.Time.time - lastPump;
            lastPump = UnityEngine.Time.time;
            int rate = SteamNetworkingUtils.GetConfigInt(NetConfig.SendRateMax);
            foreach (Connection.State s in Connection.all.Values)
            {
                if (s.queue.Count == 0) { s.credit = 0f; continue; }
                s.credit += rate * dt;
                while (s.queue.Count > 0 && s.queue.Peek().Length <= s.credit)
                {
                    byte[] m = s.queue.Dequeue();
                    s.credit -= m.Length;
                    s.unsent -= m.Length;
                    s.delivered.Add(m);
                }
            }
        }
    }

    public static class SteamNetworkingUtils
    {
        internal static readonly Dictionary<NetConfig, int> table = new Dictionary<NetConfig, int>();
        static readonly Dictionary<NetConfig, int> defaults = new Dictionary<NetConfig, int>
        {
            { NetConfig.SendBufferSize, 512 * 1024 }, { NetConfig.SendRateMin, 256 * 1024 },
            { NetConfig.SendRateMax, 256 * 1024 }, { NetConfig.TimeoutInitial, 10000 }, { NetConfig.TimeoutConnected, 10000 },
        };

        public static int SendBufferSize { get { return GetConfigInt(NetConfig.SendBufferSize); } set { SetConfigInt(NetConfig.SendBufferSize, value); } }
        public static int Timeout { get { return GetConfigInt(NetConfig.TimeoutInitial); } set { SetConfigInt(NetConfig.TimeoutInitial, value); } }
        public static int ConnectionTimeout { get { return GetConfigInt(NetConfig.TimeoutConnected); } set { SetConfigInt(NetConfig.TimeoutConnected, value); } }

        // Refused until Steam is up.
        internal static bool SetConfigInt(NetConfig key, int value)
        {
            if (!SteamClient.IsValid) return false;
            table[key] = value;
            return true;
        }

        internal static int GetConfigInt(NetConfig key)
        {
            return table.TryGetValue(key, out int v) ? v : defaults[key];
        }
    }

    public static class SteamMatchmaking
    {
        static ulong nextLobby = 109775240000000000UL;
        public static event Action<Result, Lobby> OnLobbyCreated;

        internal static void Reset() { OnLobbyCreated = null; Lobby.all.Clear(); }

        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 250)
        {
            var lobby = new Lobby(++nextLobby) { MaxMembers = maxMembers, MemberCount = 1 };
            OnLobbyCreated?.Invoke(Result.OK, lobby);
            return Task.FromResult<Lobby?>(lobby);
        }
    }
}

namespace Steamworks.Data
{
    [Flags]
    public enum SendType { Unreliable = 0, NoNagle = 1, NoDelay = 4, Reliable = 8 }

    // Every copy of a lobby shares the state kept under its id.
    public struct Lobby
    {
        internal class State { public readonly Dictionary<string, string> data = new Dictionary<string, string>(); public int max, members; }
        internal static readonly Dictionary<ulong, State> all = new Dictionary<ulong, State>();

        public ulong Id;
        public Lobby(ulong id) { Id = id; if (!all.ContainsKey(id)) all[id] = new State(); }
        State S { get { return all[Id]; } }

        public string GetData(string key) { return S.data.TryGetValue(key, out string v) ? v : ""; }
        /// <summary>
        /// This always succeeds for any copy of the lobby, while Steam accepts lobby data only from
        /// the owner.
        /// </summary>
        public bool SetData(string key, string value) { S.data[key] = value; return true; }
        public int MaxMembers { get { return S.max; } set { S.max = value; } }
        /// <summary>
        /// MemberCount is settable here, but it is read-only in Facepunch.
        /// </summary>
        public int MemberCount { get { return S.members; } set { S.members = value; } }
    }

    public struct Connection
    {
        internal class State
        {
            public bool open = true;
            public readonly Queue<byte[]> queue = new Queue<byte[]>();
            public readonly List<byte[]> delivered = new List<byte[]>();
            public long unsent;
            public float credit;
        }
        internal static readonly Dictionary<uint, State> all = new Dictionary<uint, State>();
        static uint nextId = 100;

        public uint Id;

        public static Connection Open() { var c = new Connection { Id = ++nextId }; all[c.Id] = new State(); return c; }
        /// <summary>
        /// Queued messages still drain through RunCallbacks after Close, while Steam drops unsent
        /// data when a connection closes without linger.
        /// </summary>
        public void Close() { all[Id].open = false; }
        // What reached the other side, in order.
        public List<byte[]> Delivered { get { return all[Id].delivered; } }

        /// <summary>
        /// sendType is ignored, so every message is queued and delivered as a reliable one.
        /// </summary>
        public Result SendMessage(byte[] data, int offset, int length, SendType sendType = SendType.Reliable)
        {
            if (!all.TryGetValue(Id, out State s) || !s.open) return Result.NoConnection;
            if (s.unsent + length > SteamNetworkingUtils.SendBufferSize) return Result.LimitExceeded;
            var copy = new byte[length];
            Buffer.BlockCopy(data, offset, copy, 0, length);
            s.queue.Enqueue(copy);
            s.unsent += length;
            return Result.OK;
        }
    }
}
