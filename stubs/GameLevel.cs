// Stand-in for the game's level side: RoundManager (level generation and its wait), TimeOfDay
// (deadline and quota), SelectableLevel, and the enemies whose player loops SteadyCrew widens.
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Imitates the game's level flow: the server's level generation waits a fixed time on each client,
/// collects every client's report and then lands the ship, while the enemies scan exactly four
/// player slots and keep four-slot arrays.
/// </summary>
public class SelectableLevel
{
    public int levelID = 1;
    public string sceneName = "Level1Experimentation";
    public bool spawnEnemiesAndScrap = true;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public List<ulong> playersFinishedGeneratingFloor = new List<ulong>();
    public SelectableLevel currentLevel = new SelectableLevel();
    public bool dungeonCompletedGenerating;
    public int currentSeed, enemyResets;
    // How long generating a level takes on this machine.
    public float generationTime = 2f;
    GameObject dungeonGenerator;
    float generatedAt;

    void Awake() { Instance = this; }

    public void GenerateNewLevelClientRpc(int randomSeed, int levelID, int moldIterations, int moldStartPosition, int[] syncDestroyedMold)
    {
        if (!ClientRpc()) return;
        if (IsServer) playersFinishedGeneratingFloor.Clear();
        currentSeed = randomSeed;
        dungeonCompletedGenerating = false;
        dungeonGenerator = new GameObject("DungeonGenerator");
        generatedAt = Time.time + generationTime;
        if (IsServer) StartCoroutine(LoadNewLevelWait());
    }

    void Update()
    {
        if (dungeonGenerator == null || dungeonCompletedGenerating || Time.time < generatedAt) return;
        dungeonCompletedGenerating = true;
        FinishedGeneratingLevelServerRpc(NetworkManager.Singleton.LocalClientId);
    }

    // A client's report that it generated the level.
    public void FinishedGeneratingLevelServerRpc(ulong clientId)
    {
        if (!ServerRpc()) return;
        if (!playersFinishedGeneratingFloor.Contains(clientId)) playersFinishedGeneratingFloor.Add(clientId);
    }

    IEnumerator LoadNewLevelWait()
    {
        yield return new WaitUntil(() => playersFinishedGeneratingFloor.Count >= GameNetworkManager.Instance.connectedPlayers);
        FinishGeneratingNewLevelClientRpc();
    }

    // The ship lands on the generated level.
    public void FinishGeneratingNewLevelClientRpc()
    {
        if (!ClientRpc()) return;
        StartOfRound sor = StartOfRound.Instance;
        sor.shipHasLanded = true;
        sor.livingPlayers = sor.connectedPlayersAmount + 1;
    }

    public void ResetEnemyVariables() { enemyResets++; }
}

public class TimeOfDay : MonoBehaviour
{
    public const int StartingQuota = 130;
    public static TimeOfDay Instance;
    public float lengthOfDay = 1000f, timeUntilDeadline = 3000f;
    public int profitQuota = StartingQuota, quotaFulfilled, timesFulfilledQuota;

    void Awake() { Instance = this; }

    /// <summary>
    /// The quota here rises by a fixed 100 times the count of quotas met, where the game's rise has
    /// a random part.
    /// </summary>
    public void SetNewProfitQuota()
    {
        timesFulfilledQuota++;
        quotaFulfilled -= profitQuota;
        profitQuota += 100 * timesFulfilledQuota;
        timeUntilDeadline = lengthOfDay * 3f;
    }
}

public class EnemyAI : NetworkBehaviour
{
    protected static PlayerControllerB[] Players => StartOfRound.Instance.allPlayerScripts;
    protected static bool Alive(PlayerControllerB p) => p.isPlayerControlled && !p.isPlayerDead;

    // The nearer of best and p to a point, among living players.
    protected static PlayerControllerB Closer(Vector3 to, PlayerControllerB best, PlayerControllerB p)
    {
        return Alive(p) && (best == null || Vector3.Distance(to, p.transform.position) < Vector3.Distance(to, best.transform.position)) ? p : best;
    }

    public PlayerControllerB GetClosestPlayer()
    {
        PlayerControllerB best = null;
        for (int i = 0; i < 4; i++) best = Closer(transform.position, best, Players[i]);
        return best;
    }

    /// <summary>
    /// This stub makes no sight check and returns every living player, where the game's method
    /// keeps only those the enemy can see.
    /// </summary>
    public PlayerControllerB[] GetAllPlayersInLineOfSight()
    {
        List<PlayerControllerB> seen = new List<PlayerControllerB>(4);
        for (int i = 0; i < 4; i++) if (Alive(Players[i])) seen.Add(Players[i]);
        return seen.ToArray();
    }
}

public class CaveDwellerAI : EnemyAI
{
    public PlayerControllerB[] GetAllPlayerBodiesInLineOfSight()
    {
        List<PlayerControllerB> bodies = new List<PlayerControllerB>(4);
        for (int i = 0; i < 4; i++) if (Players[i].isPlayerDead) bodies.Add(Players[i]);
        return bodies.ToArray();
    }
}

public class BushWolfEnemy : EnemyAI
{
    public Transform nest;

    public PlayerControllerB GetClosestPlayerToNest()
    {
        PlayerControllerB best = null;
        for (int i = 0; i < 4; i++) best = Closer(nest.position, best, Players[i]);
        return best;
    }
}

public class SpringManAI : EnemyAI
{
    public int playersLooking;

    void Update()
    {
        playersLooking = 0;
        for (int i = 0; i < 4; i++) if (Alive(Players[i])) playersLooking++;
    }
}

public class DressGirlAI : EnemyAI
{
    public PlayerControllerB hauntingPlayer;
    readonly System.Random random = new System.Random(3);

    public void ChoosePlayerToHaunt()
    {
        List<PlayerControllerB> alive = new List<PlayerControllerB>();
        for (int i = 0; i < 4; i++) if (Alive(Players[i])) alive.Add(Players[i]);
        hauntingPlayer = alive.Count > 0 ? alive[random.Next(alive.Count)] : null;
    }
}

// Enemies that keep a value for each player.
public class ButlerEnemyAI : EnemyAI { public Vector3[] lastSeenPlayerPositions; void Start() { lastSeenPlayerPositions = new Vector3[4]; } }
public class ForestGiantAI : EnemyAI { public float[] playerStealthMeters; void Start() { playerStealthMeters = new float[4]; } }
public class CrawlerAI : EnemyAI { public float[] playerCloseness; void Start() { playerCloseness = new float[4]; } }
public class BlobAI : EnemyAI { public float[] playerTouchTimes; void Start() { playerTouchTimes = new float[4]; } }
