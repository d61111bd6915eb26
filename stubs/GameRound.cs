// Stand-in for the game's StartOfRound: the ship, the player slots and the round flow (connects,
// the landing, the end of the round, revives, orbit) in plain form, as SteadyCrew hooks them.
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Imitates the game's round flow on the ship. The server gives each new client the first free of
/// four slots and tells every client; a lever pull loads the moon additively, waits for every
/// client's load report, then generates the level. Leaving unloads the moon and waits for every
/// unload report; then each client writes notes, fills stats, revives, passes a day and reports
/// back, and once all have reported the server raises the quota, fires the crew past the deadline,
/// or sets the ship ready to land.
/// </summary>
public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public GameObject[] allPlayerObjects;
    public PlayerControllerB[] allPlayerScripts;
    public Transform[] playerSpawnPositions;
    public ManualCameraRenderer mapScreen;
    public EndOfGameStats gameStats = new EndOfGameStats();
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public List<ulong> fullyLoadedPlayers = new List<ulong>();
    public int connectedPlayersAmount, livingPlayers = 1;
    public bool inShipPhase = true, travellingToNewLevel, shipHasLanded, shipIsLeaving, shipLeftAutomatically, allPlayersDead, isChallengeFile;
    public AudioReverbPreset shipReverb = AudioReverbPreset.Hangar;
    public Scene currentLevelScene;
    int playersRevived;
    static readonly System.Random random = new System.Random(7);
    static ulong Local => NetworkManager.Singleton.LocalClientId;

    void Awake() { Instance = this; }

    void Start()
    {
        NetworkManager nm = NetworkManager.Singleton;
        nm.SceneManager.OnLoad += SceneManager_OnLoad;
        nm.SceneManager.OnLoadComplete += SceneManager_OnLoadComplete1;
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            allPlayerScripts[i].TeleportPlayer(playerSpawnPositions[i].position);
            gameStats.allPlayerStats[i].playerNotes.Clear();
        }
        if (!IsServer) return;
        nm.OnClientConnectedCallback += OnClientConnect;
        nm.OnClientDisconnectCallback += OnClientDisconnect;
        ClientPlayerList[Local] = 0;
        fullyLoadedPlayers.Add(Local);
        OnPlayerConnectedClientRpc(Local, 0, new[] { Local }, 0, Steamworks.SteamClient.SteamId);
    }

    // ---- connects: a free slot among four, the player named and controlled ----

    void OnClientConnect(ulong clientId)
    {
        int slot = -1;
        for (int i = 0; i < 4; i++)
            if (slot < 0 && !allPlayerScripts[i].isPlayerControlled && !ClientPlayerList.ContainsValue(i)) slot = i;
        if (slot < 0) { NetworkManager.Singleton.DisconnectClient(clientId, "No free player slot."); return; }
        ClientPlayerList[clientId] = slot;
        ulong[] ids = new ulong[4];
        foreach (KeyValuePair<ulong, int> kv in ClientPlayerList) ids[kv.Value] = kv.Key;
        GameNetworkManager.Instance.steamIds.TryGetValue(clientId, out ulong steamId);
        OnPlayerConnectedClientRpc(clientId, ClientPlayerList.Count - 1, ids, slot, steamId);
    }

    public void OnPlayerConnectedClientRpc(ulong clientId, int connectedPlayers, ulong[] connectedPlayerIdsOrdered, int assignedPlayerObjectId, ulong playerSteamId)
    {
        if (!ClientRpc()) return;
        connectedPlayersAmount = connectedPlayers;
        livingPlayers = connectedPlayers + 1;
        ClientPlayerList[clientId] = assignedPlayerObjectId;
        PlayerControllerB p = allPlayerScripts[assignedPlayerObjectId];
        p.actualClientId = p.NetworkObject.OwnerClientId = clientId;
        p.playerSteamId = playerSteamId;
        p.isPlayerControlled = true;
        if (Steamworks.SteamClient.Names.TryGetValue(playerSteamId, out string name)) p.playerUsername = name;
        if (clientId == Local) GameNetworkManager.Instance.localPlayerController = p;
        p.quickMenuManager.AddUserToPlayerList(playerSteamId, p.playerUsername, assignedPlayerObjectId);
    }

    void OnClientDisconnect(ulong clientId)
    {
        if (!ClientPlayerList.TryGetValue(clientId, out int slot)) return;
        ClientPlayerList.Remove(clientId);
        connectedPlayersAmount = ClientPlayerList.Count - 1;
        allPlayerScripts[slot].isPlayerControlled = false;
        allPlayerScripts[slot].quickMenuManager.RemoveUserFromPlayerList(slot);
    }

    public void SyncShipUnlockablesServerRpc()
    {
        if (!ServerRpc()) return;
        int[] suits = new int[4];
        for (int i = 0; i < 4; i++) suits[i] = allPlayerScripts[i].currentSuitID;
        SyncShipUnlockablesClientRpc(suits);
    }

    public void SyncShipUnlockablesClientRpc(int[] playerSuits)
    {
        if (!ClientRpc()) return;
        for (int i = 0; i < 4; i++) allPlayerScripts[i].currentSuitID = playerSuits[i];
    }

    // ---- the landing: moon load, every report, then the level ----

    public void StartGameServerRpc()
    {
        if (ServerRpc() && fullyLoadedPlayers.Count >= connectedPlayersAmount + 1) StartGame();
    }

    public void StartGame()
    {
        inShipPhase = false;
        fullyLoadedPlayers.Clear();
        currentLevelScene = NetworkManager.Singleton.SceneManager.LoadScene(RoundManager.Instance.currentLevel.sceneName, LoadSceneMode.Additive);
        StartCoroutine(OpenShipDoors());
    }

    void SceneManager_OnLoad(ulong clientId, string sceneName, LoadSceneMode loadSceneMode, AsyncOperation asyncOperation)
    {
        if (loadSceneMode == LoadSceneMode.Additive) inShipPhase = false;
    }

    void SceneManager_OnLoadComplete1(ulong clientId, string sceneName, LoadSceneMode loadSceneMode)
    {
        if (loadSceneMode == LoadSceneMode.Additive) PlayerLoadedServerRpc(clientId);
    }

    // A client's report that it loaded (or unloaded) the moon.
    public void PlayerLoadedServerRpc(ulong clientId)
    {
        if (ServerRpc() && !fullyLoadedPlayers.Contains(clientId)) fullyLoadedPlayers.Add(clientId);
    }

    IEnumerator OpenShipDoors()
    {
        yield return new WaitUntil(() => fullyLoadedPlayers.Count >= GameNetworkManager.Instance.connectedPlayers);
        RoundManager.Instance.GenerateNewLevelClientRpc(random.Next(), RoundManager.Instance.currentLevel.levelID, 0, 0, new int[0]);
    }

    public void SetShipReadyToLand()
    {
        inShipPhase = true;
        shipHasLanded = shipIsLeaving = shipLeftAutomatically = false;
    }

    // ---- the end of the round: unload, stats, revive, next day, every revive report ----

    public void ShipLeaveAutomatically(bool leavingOnMidnight = false)
    {
        shipLeftAutomatically = true;
        ShipLeave();
    }

    public void ShipLeave()
    {
        // Here the moon unloads at once on the server, where the game first plays the ship's
        // leaving sequence.
        shipIsLeaving = true;
        if (IsServer) StartCoroutine(unloadSceneForAllPlayers());
    }

    IEnumerator unloadSceneForAllPlayers()
    {
        fullyLoadedPlayers.Clear();
        NetworkManager.Singleton.SceneManager.UnloadScene(currentLevelScene);
        PlayerLoadedServerRpc(Local);
        yield return new WaitUntil(() => fullyLoadedPlayers.Count >= GameNetworkManager.Instance.connectedPlayers);
        EndOfGameClientRpc(0, 0, connectedPlayersAmount + 1, 0);
    }

    public void EndOfGameClientRpc(int bodiesInsured, int daysPlayersSurvived, int connectedPlayersOnServer, int scrapCollectedOnServer)
    {
        if (!ClientRpc()) return;
        shipHasLanded = false;
        foreach (PlayerControllerB p in allPlayerScripts) p.statusEffectAudio.Stop();
        StartCoroutine(EndOfGame(bodiesInsured, connectedPlayersOnServer, scrapCollectedOnServer));
    }

    IEnumerator EndOfGame(int bodiesInsured = 0, int connectedPlayersOnServer = 0, int scrapCollected = 0)
    {
        yield return new WaitForSeconds(1f);
        gameStats.bodiesInsured = bodiesInsured;
        WritePlayerNotes();
        HUDManager.Instance.FillEndGameStats(gameStats, scrapCollected);
        OnShipLandedMiscEvents();
        yield return new WaitForSeconds(1f);
        ReviveDeadPlayers();
        RoundManager.Instance.ResetEnemyVariables();
        yield return new WaitForSeconds(1f);
        PassTimeToNextDay(connectedPlayersOnServer);
        yield return new WaitForSeconds(1f);
        PlayerHasRevivedServerRpc();
        if (!IsServer) yield break;
        yield return new WaitUntil(() => playersRevived >= GameNetworkManager.Instance.connectedPlayers);
        playersRevived = 0;
        TimeOfDay tod = TimeOfDay.Instance;
        if (tod.timeUntilDeadline <= 0f && tod.quotaFulfilled >= tod.profitQuota) tod.SetNewProfitQuota();
        else if (tod.timeUntilDeadline <= 0f) { FirePlayersAfterDeadlineClientRpc(GetEndgameStatsInOrder(), false); yield break; }
        AllPlayersHaveRevivedClientRpc();
    }

    public void WritePlayerNotes()
    {
        // Each player gets one fixed note by whether they died, where the game picks its notes
        // from the round's player stats.
        for (int i = 0; i < allPlayerScripts.Length; i++)
            if (allPlayerScripts[i].isPlayerControlled || allPlayerScripts[i].isPlayerDead)
                gameStats.allPlayerStats[i].playerNotes.Add(allPlayerScripts[i].isPlayerDead ? "Died on the moon." : "Made it back.");
    }

    public void OnShipLandedMiscEvents()
    {
        if (TimeOfDay.Instance.timeUntilDeadline <= TimeOfDay.Instance.lengthOfDay) HUDManager.Instance.AddTextToChatOnServer("The deadline is tomorrow.");
    }

    int[] GetEndgameStatsInOrder() => new[] { gameStats.daysSpent, gameStats.deaths, gameStats.bodiesInsured };

    public void PassTimeToNextDay(int connectedPlayersOnServer = 0)
    {
        gameStats.daysSpent++;
        TimeOfDay.Instance.timeUntilDeadline -= TimeOfDay.Instance.lengthOfDay;
    }

    public void PlayerHasRevivedServerRpc()
    {
        if (ServerRpc()) playersRevived++;
    }

    public void AllPlayersHaveRevivedClientRpc()
    {
        if (ClientRpc()) SetShipReadyToLand();
    }

    public void FirePlayersAfterDeadlineClientRpc(int[] endGameStats, bool abridgedVersion = false)
    {
        if (ClientRpc()) StartCoroutine(playersFiredGameOver(abridgedVersion));
    }

    IEnumerator playersFiredGameOver(bool abridgedVersion)
    {
        yield return new WaitForSeconds(abridgedVersion ? 1f : 3f);
        TimeOfDay tod = TimeOfDay.Instance;
        tod.profitQuota = TimeOfDay.StartingQuota;
        tod.quotaFulfilled = tod.timesFulfilledQuota = 0;
        tod.timeUntilDeadline = tod.lengthOfDay * 3f;
        PlayerHasRevivedServerRpc();
        if (!IsServer) yield break;
        yield return new WaitUntil(() => playersRevived >= GameNetworkManager.Instance.connectedPlayers);
        playersRevived = 0;
        AllPlayersHaveRevivedClientRpc();
    }

    // Resets every player, then respawns the dead in the ship; an empty slot ends the reset loop.
    public void ReviveDeadPlayers()
    {
        allPlayersDead = false;
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            PlayerControllerB p = allPlayerScripts[i];
            if (!p.isPlayerDead && !p.isPlayerControlled) return;
            p.bleedingHeavily = false;
        }
        Debug.Log("Reviving players G");
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            PlayerControllerB p = allPlayerScripts[i];
            if (!p.isPlayerDead) continue;
            p.statusEffectAudio.Stop();
            p.isPlayerDead = p.isInsideFactory = false;
            p.isPlayerControlled = p.isInElevator = p.isInHangarShipRoom = true;
            p.health = 100;
            p.TeleportPlayer(GetPlayerSpawnPosition(i, false));
        }
        foreach (DeadBodyInfo body in FindObjectsOfType<DeadBodyInfo>(true)) Destroy(body.gameObject);
        livingPlayers = connectedPlayersAmount + 1;
        HUDManager.Instance.UpdateHealthUI(100, false);
        HUDManager.Instance.audioListenerLowPass.enabled = false;
    }

    Vector3 GetPlayerSpawnPosition(int playerNum, bool simpleTeleport = false) => playerSpawnPositions[playerNum].position;
}

public class EndOfGameStats
{
    public PlayerStats[] allPlayerStats = new PlayerStats[0];
    public int daysSpent, deaths, bodiesInsured;
}

public class PlayerStats
{
    public List<string> playerNotes = new List<string>();
}
