// Stand-in for the game's network and HUD side: GameNetworkManager (Steam lobby, connection data,
// approval with the four-player cap, player counter), HUDManager and SoundManager.
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

/// <summary>
/// Imitates the game's network side: the host opens a four-member Steam lobby tagged with the game
/// version, each side sends "version,SteamId" as connection data, and approval accepts the host at
/// once and others only on a matching version, fewer than four connected players and a readable
/// Steam id, which it stores by client id. The HUD and sound parts keep their state in plain
/// fields.
/// </summary>
public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public const string ShipScene = "SampleSceneRelay";
    public string gameVersionNum = "72";
    public bool disableSteam;
    public Lobby? currentLobby;
    public PlayerControllerB localPlayerController;
    public int connectedPlayers;
    // Steam ids from the approved payloads, by client id.
    public readonly Dictionary<ulong, ulong> steamIds = new Dictionary<ulong, ulong>();

    void Awake() { Instance = this; }

    public void Start()
    {
        NetworkManager nm = GetComponent<NetworkManager>();
        UnityTransport transport = GetComponent<UnityTransport>();
        transport.MaxPacketQueueSize = 128;
        nm.NetworkConfig.NetworkTransport = transport;
        nm.NetworkConfig.ClientConnectionBufferTimeout = 10;
        nm.NetworkConfig.LoadSceneTimeOut = 120;
        nm.ConnectionApprovalCallback = ConnectionApproval;
        nm.OnClientConnectedCallback += id => { if (nm.IsServer) connectedPlayers++; };
        nm.OnClientDisconnectCallback += id => { if (nm.IsServer) connectedPlayers--; };
        SteamMatchmaking.OnLobbyCreated += SteamMatchmaking_OnLobbyCreated;
    }

    void Update()
    {
        if (SteamClient.IsValid) SteamClient.RunCallbacks();
    }

    public void StartHost()
    {
        if (!disableSteam) SteamMatchmaking.CreateLobbyAsync(4);
        SetConnectionDataBeforeConnecting();
        NetworkManager.Singleton.StartHost();
        NetworkManager.Singleton.SceneManager.LoadScene(ShipScene, LoadSceneMode.Single);
    }

    // Joins the host's session as a client, with this client id.
    public void StartClient(ulong clientId)
    {
        SetConnectionDataBeforeConnecting();
        NetworkManager.Singleton.StartClient(clientId);
        NetworkManager.Singleton.SceneManager.LoadScene(ShipScene, LoadSceneMode.Single);
    }

    void SteamMatchmaking_OnLobbyCreated(Result result, Lobby lobby)
    {
        if (result != Result.OK) return;
        lobby.SetData("vers", gameVersionNum);
        currentLobby = lobby;
    }

    public bool LobbyDataIsJoinable(Lobby lobby)
    {
        if (lobby.GetData("vers") != gameVersionNum) return false;
        return lobby.MemberCount < 4 ? true : Refuse("The lobby is full!");
    }

    public string lastLobbyMessage;

    bool Refuse(string message)
    {
        lastLobbyMessage = message;
        return false;
    }

    public void SetConnectionDataBeforeConnecting()
    {
        NetworkManager.Singleton.NetworkConfig.ConnectionData = Encoding.ASCII.GetBytes(gameVersionNum + "," + SteamClient.SteamId);
    }

    public void ConnectionApproval(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        if (request.ClientNetworkId == NetworkManager.Singleton.LocalClientId) { response.Approved = true; return; }
        string[] parts = Encoding.ASCII.GetString(request.Payload ?? new byte[0]).Split(',');
        response.Approved = false;
        if (parts[0] != gameVersionNum) response.Reason = "Game version mismatch! Their version: " + gameVersionNum + ". Your version: " + parts[0];
        else if (connectedPlayers >= 4) response.Reason = "Lobby is full!";
        else if (parts.Length < 2 || !ulong.TryParse(parts[1], out ulong steamId)) response.Reason = "Could not read your Steam id.";
        else
        {
            response.Approved = true;
            steamIds[request.ClientNetworkId] = steamId;
        }
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public readonly List<string> ChatMessageHistory = new List<string>();
    public readonly List<string> statsUIElements = new List<string>();
    public AudioLowPassFilter audioListenerLowPass;
    public Animator gasHelmetAnimator, gameOverAnimator;
    public bool hudHidden, spectating;
    public int healthShown = 100;

    void Awake() { Instance = this; }

    /// <summary>
    /// Here the text only joins this machine's chat history, with no network message, where the
    /// game sends it out to every client.
    /// </summary>
    public void AddTextToChatOnServer(string chatMessage, int playerId = -1)
    {
        ChatMessageHistory.Add(chatMessage);
    }

    public void HideHUD(bool hide) { hudHidden = hide; }
    public void UpdateHealthUI(int health, bool hurtPlayer = true) { healthShown = health; }
    public void RemoveSpectateUI() { spectating = false; }

    public void FillEndGameStats(EndOfGameStats stats, int scrapCollected = 0)
    {
        statsUIElements.Clear();
        PlayerControllerB[] all = StartOfRound.Instance.allPlayerScripts;
        for (int i = 0; i < all.Length; i++)
            if (all[i].isPlayerControlled || all[i].isPlayerDead)
                statsUIElements.Add(all[i].playerUsername + ": " + string.Join(" ", stats.allPlayerStats[i].playerNotes));
    }

    public void SyncAllPlayerLevelsServerRpc()
    {
        if (!ServerRpc()) return;
        int[] levels = new int[4];
        for (int i = 0; i < 4; i++) levels[i] = StartOfRound.Instance.allPlayerScripts[i].playerLevel;
        SyncAllPlayerLevelsClientRpc(levels);
    }

    public void SyncAllPlayerLevelsClientRpc(int[] playerLevelNumbers)
    {
        if (!ClientRpc()) return;
        PlayerControllerB[] all = StartOfRound.Instance.allPlayerScripts;
        for (int i = 0; i < all.Length; i++) all[i].playerLevel = playerLevelNumbers[i];
    }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;
    public AudioMixer diageticMixer;
    public AudioMixerGroup[] playerVoiceMixers;
    public float[] playerVoicePitchTargets, playerVoicePitches, playerVoicePitchLerpSpeed, playerVoiceVolumes;
    public float earsRingingTimer;

    void Awake() { Instance = this; }

    void Start()
    {
        for (int i = 0; i < playerVoicePitches.Length; i++) playerVoicePitches[i] = playerVoicePitchTargets[i];
    }

    void Update()
    {
        PlayerControllerB[] all = StartOfRound.Instance.allPlayerScripts;
        for (int i = 0; i < all.Length; i++)
        {
            float step = playerVoicePitchLerpSpeed[i] * Time.deltaTime;
            float gap = playerVoicePitchTargets[i] - playerVoicePitches[i];
            playerVoicePitches[i] += System.Math.Abs(gap) <= step ? gap : System.Math.Sign(gap) * step;
            all[i].currentVoiceChatAudioSource.outputAudioMixerGroup = playerVoiceMixers[i];
        }
    }

    public void SetPlayerVoiceFilters()
    {
        PlayerControllerB[] all = StartOfRound.Instance.allPlayerScripts;
        for (int i = 0; i < all.Length; i++)
        {
            float volume = playerVoiceVolumes[i];
            diageticMixer.SetFloat("PlayerVolume" + i, volume <= 0f ? -80f : 20f * (float)System.Math.Log10(volume));
            SetPlayerPitch(playerVoicePitches[i], i);
        }
    }

    public void SetPlayerPitch(float pitch, int playerObjNum)
    {
        diageticMixer.SetFloat("PlayerPitch" + playerObjNum, pitch);
    }
}
