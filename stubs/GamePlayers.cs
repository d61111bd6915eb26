// Stand-in for the game's per-player parts: the player controller, the quick menu's player list,
// bodies and ragdolls, the ship's physics region, teleporter, lever and radar screen.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    /// <summary>
    /// Imitates the game's per-player parts: four fixed slots index the quick menu's list, the
    /// bodies in a physics region and the teleporter, and the Steam id round trip renames players
    /// from the Steam names known locally.
    /// </summary>
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId, actualClientId, playerSteamId;
        public string playerUsername = "Player";
        public bool isPlayerControlled, isPlayerDead, isInElevator, isInHangarShipRoom, isInsideFactory, bleedingHeavily, modelShown = true;
        public int health = 100, currentSuitID, playerLevel;
        public AudioSource currentVoiceChatAudioSource, statusEffectAudio;
        public QuickMenuManager quickMenuManager;
        public Animator playerBodyAnimator, mapRadarDotAnimator;
        public CharacterController thisController;
        public Light nightVisionRadar, helmetLight;
        public AudioReverbPreset reverbPreset;

        /// <summary>
        /// Only the position is set here; rotation, the interact trigger and the controller
        /// arguments are ignored, unlike the game's method.
        /// </summary>
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
        }

        public void DisablePlayerModel(GameObject playerObject, bool enable = false, bool disableLocalArms = false)
        {
            modelShown = enable;
        }

        // The host sends every player's Steam id again, and each machine names the players by them.
        public void SendNewPlayerValuesServerRpc(ulong newPlayerSteamId)
        {
            if (!ServerRpc()) return;
            playerSteamId = newPlayerSteamId;
            PlayerControllerB[] all = StartOfRound.Instance.allPlayerScripts;
            ulong[] ids = new ulong[4];
            for (int i = 0; i < 4; i++) ids[i] = all[i].playerSteamId;
            SendNewPlayerValuesClientRpc(ids);
        }

        public void SendNewPlayerValuesClientRpc(ulong[] playerSteamIds)
        {
            if (!ClientRpc()) return;
            PlayerControllerB[] all = StartOfRound.Instance.allPlayerScripts;
            for (int i = 0; i < playerSteamIds.Length; i++)
                if (Steamworks.SteamClient.Names.TryGetValue(playerSteamIds[i], out string name)) all[i].playerUsername = name;
        }
    }
}

public class PlayerListSlot
{
    public GameObject slotContainer;
    public string usernameHeader = "";
    public bool isConnected;
    public ulong playerSteamId;
}

public class QuickMenuManager : MonoBehaviour
{
    public PlayerListSlot[] playerListSlots;

    public void AddUserToPlayerList(ulong steamId, string playerName, int playerObjectId)
    {
        if (playerObjectId < 0 || playerObjectId >= 4) return;
        PlayerListSlot slot = playerListSlots[playerObjectId];
        slot.slotContainer.SetActive(true);
        slot.usernameHeader = playerName;
        slot.playerSteamId = steamId;
        slot.isConnected = true;
    }

    public void RemoveUserFromPlayerList(int playerObjectId)
    {
        if (playerObjectId < 0 || playerObjectId >= 4) return;
        PlayerListSlot slot = playerListSlots[playerObjectId];
        slot.slotContainer.SetActive(false);
        slot.usernameHeader = "";
        slot.isConnected = false;
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public int playerObjectId;
    public bool isParentedToPhysicsRegion;
    public Transform physicsParent;

    void Start()
    {
        gameObject.tag = string.Format("PlayerRagdoll{0}", playerObjectId);
    }

    public void SetPhysicsParent(Transform physicsTransform, Collider physicsCollider)
    {
        isParentedToPhysicsRegion = true;
        physicsParent = physicsTransform;
    }
}

public class RagdollGrabbableObject : NetworkBehaviour
{
    public bool isHeld;
}

public class PlayerPhysicsRegion : MonoBehaviour
{
    public Transform physicsTransform;
    public Collider physicsCollider;
    // The bodies in the region, one slot a player.
    public DeadBodyInfo[] bodiesInRegion = new DeadBodyInfo[4];

    void OnTriggerStay(Collider other)
    {
        DeadBodyInfo body = other.GetComponentInParent<DeadBodyInfo>();
        if (body == null) return;
        bodiesInRegion[body.playerObjectId] = body;
        if (!body.isParentedToPhysicsRegion) body.SetPhysicsParent(physicsTransform, physicsCollider);
    }
}

public class ShipTeleporter : NetworkBehaviour
{
    int[] playersBeingTeleported;

    void Awake()
    {
        playersBeingTeleported = new int[] { -1, -1, -1, -1 };
    }

    // Beams up the player the radar screen shows.
    public void PressTeleportButton()
    {
        // This stub only marks the slot as being teleported, with no beam, cooldown or network
        // call as in the game.
        int id = StartOfRound.Instance.mapScreen.targetTransformIndex;
        playersBeingTeleported[id] = id;
    }
}

public class StartMatchLever : NetworkBehaviour
{
    public void StartGame()
    {
        StartOfRound sor = StartOfRound.Instance;
        if (sor.fullyLoadedPlayers.Count < sor.connectedPlayersAmount + 1) return;
        sor.StartGameServerRpc();
    }
}

public class ManualCameraRenderer : MonoBehaviour
{
    public List<TransformAndName> radarTargets = new List<TransformAndName>();
    public int targetTransformIndex;
}

public class TransformAndName
{
    public Transform transform;
    public string name;
    public bool isNonPlayer;

    public TransformAndName(Transform newTransform, string newName, bool isNonPlayer = false)
    {
        transform = newTransform;
        name = newName;
        this.isNonPlayer = isNonPlayer;
    }
}
