// Stand-in for the game's scenes: builds the menu objects and the ship scene as the game holds
// them, and acts for the machines around this one (a remote client joining, or the host when this
// machine is a client).
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using Steamworks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

public static class GameWorld
{
    public const ulong HostSteamId = 76561190000000000UL;

    // A new game process as far as the game goes: every object outside DontDestroyOnLoad is gone,
    // Steam is down, and the menu holds the network manager.
    public static GameNetworkManager New()
    {
        foreach (GameObject g in GameObject.all.ToArray())
            if (g.scene.handle != Scene.DontDestroy.handle) Object.Destroy(g);
        SteamClient.Shutdown();
        NetworkManager.Singleton = null;
        StartOfRound.Instance = null;
        RoundManager.Instance = null;
        SoundManager.Instance = null;
        HUDManager.Instance = null;
        TimeOfDay.Instance = null;
        Scene.Active = Scene.New("MainMenu");
        NetworkSceneManager.Build = BuildShip;
        var menu = new GameObject("NetworkManager");
        menu.AddComponent<NetworkManager>();
        menu.AddComponent<UnityTransport>();
        return menu.AddComponent<GameNetworkManager>();
    }

    // Steam up, the lobby made, the host started and the ship scene loaded.
    public static void Host()
    {
        SteamClient.Init(HostSteamId, "Host");
        Engine.Frame();
        GameNetworkManager.Instance.StartHost();
        Engine.Run(NetworkSceneManager.LoadTime + 0.3f);
    }

    // This machine joins a host as client 1, through the given lobby, and the host gives it slot 1.
    public static void Client(Steamworks.Data.Lobby? lobby)
    {
        SteamClient.Init(HostSteamId + 1, "Me");
        Engine.Frame();
        GameNetworkManager.Instance.currentLobby = lobby;
        GameNetworkManager.Instance.StartClient(1);
        Engine.Run(NetworkSceneManager.LoadTime + 0.3f);
        StartOfRound sor = StartOfRound.Instance;
        sor.FromHost(() => sor.OnPlayerConnectedClientRpc(0, 1, new ulong[] { 0, 1 }, 0, HostSteamId));
        sor.FromHost(() => sor.OnPlayerConnectedClientRpc(1, 1, new ulong[] { 0, 1 }, 1, HostSteamId + 1));
    }

    // A remote client asks to join the host with this payload; returns its client id.
    public static ulong Join(string name, ulong steamId, string payload)
    {
        SteamClient.Names[steamId] = name;
        return NetworkManager.Singleton.RequestConnection(Encoding.ASCII.GetBytes(payload));
    }

    static T Part<T>(string name, Transform parent = null) where T : Component, new()
    {
        var g = new GameObject(name);
        g.transform.parent = parent;
        return g.AddComponent<T>();
    }

    static void BuildShip(Scene scene)
    {
        if (scene.name != GameNetworkManager.ShipScene) return;
        Transform ship = new GameObject("HangarShip").transform;
        var quickMenu = Part<QuickMenuManager>("QuickMenu");
        Transform list = new GameObject("PlayerList").transform;
        list.parent = quickMenu.transform;
        var slots = new PlayerListSlot[4];
        var mixer = new AudioMixer("PlayerVolume0", "PlayerVolume1", "PlayerVolume2", "PlayerVolume3",
            "PlayerPitch0", "PlayerPitch1", "PlayerPitch2", "PlayerPitch3");
        mixer.groups.Add(new AudioMixerGroup { name = "Master" });
        var voice = new AudioMixerGroup { name = "Master/Voice" };
        mixer.groups.Add(voice);
        var players = new GameObject[4];
        var scripts = new PlayerControllerB[4];
        var spawns = new Transform[4];
        var radar = Part<ManualCameraRenderer>("MapScreen", ship);
        var stats = new PlayerStats[4];
        for (int i = 0; i < 4; i++)
        {
            var container = new GameObject("PlayerSlot" + i);
            container.transform.parent = list;
            container.SetActive(false);
            slots[i] = new PlayerListSlot { slotContainer = container };

            var p = Part<PlayerControllerB>("Player" + (i == 0 ? "" : " (" + i + ")"), ship);
            p.gameObject.AddComponent<NetworkObject>().GlobalObjectIdHash = 2000u + (uint)i;
            p.playerClientId = (ulong)i;
            p.playerUsername = "Player #" + i;
            p.quickMenuManager = quickMenu;
            p.currentVoiceChatAudioSource = Part<AudioSource>("Voice", p.transform);
            p.statusEffectAudio = p.gameObject.AddComponent<AudioSource>();
            p.thisController = p.gameObject.AddComponent<CharacterController>();
            p.playerBodyAnimator = p.gameObject.AddComponent<Animator>();
            p.mapRadarDotAnimator = Part<Animator>("MapDot", p.transform);
            p.nightVisionRadar = Part<Light>("NightVision", p.transform);
            p.helmetLight = Part<Light>("HelmetLight", p.transform);
            players[i] = p.gameObject;
            scripts[i] = p;
            spawns[i] = new GameObject("SpawnPosition" + i).transform;
            spawns[i].parent = ship;
            spawns[i].position = new Vector3(i, 0f, 0f);
            radar.radarTargets.Add(new TransformAndName(p.transform, p.playerUsername));
            stats[i] = new PlayerStats();
        }
        quickMenu.playerListSlots = slots;

        var sor = Part<StartOfRound>("StartOfRound");
        sor.gameObject.AddComponent<NetworkObject>().GlobalObjectIdHash = 1000u;
        sor.allPlayerObjects = players;
        sor.allPlayerScripts = scripts;
        sor.playerSpawnPositions = spawns;
        sor.mapScreen = radar;
        sor.gameStats.allPlayerStats = stats;

        var sound = Part<SoundManager>("SoundManager");
        sound.diageticMixer = mixer;
        sound.playerVoiceMixers = new[] { voice, voice, voice, voice };
        sound.playerVoicePitchTargets = new float[] { 1f, 1f, 1f, 1f };
        sound.playerVoicePitches = new float[] { 1f, 1f, 1f, 1f };
        sound.playerVoicePitchLerpSpeed = new float[] { 3f, 3f, 3f, 3f };
        sound.playerVoiceVolumes = new float[] { 0.5f, 0.5f, 0.5f, 0.5f };

        var hud = Part<HUDManager>("Systems");
        hud.gameObject.AddComponent<NetworkObject>().GlobalObjectIdHash = 1001u;
        hud.audioListenerLowPass = hud.gameObject.AddComponent<AudioLowPassFilter>();
        hud.gasHelmetAnimator = Part<Animator>("GasHelmet", hud.transform);
        hud.gameOverAnimator = Part<Animator>("GameOverScreen", hud.transform);
        var round = Part<RoundManager>("RoundManager");
        round.gameObject.AddComponent<NetworkObject>().GlobalObjectIdHash = 1002u;
        Part<TimeOfDay>("TimeOfDay");
        Part<StartMatchLever>("StartGameLever", ship).gameObject.AddComponent<NetworkObject>().GlobalObjectIdHash = 1004u;
        var region = Part<PlayerPhysicsRegion>("PhysicsRegion", ship);
        region.physicsTransform = region.transform;
        region.physicsCollider = region.gameObject.AddComponent<Collider>();
    }
}
