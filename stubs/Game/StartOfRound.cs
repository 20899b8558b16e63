// Stand-in for the game's StartOfRound (the game can't be had here): the ship and the steps of a day that the
// plug-in's patches hook — the lever (seed, moon scene, level generation, landing and doors), the ship leaving
// (ShipLeave, ShipHasLeft, the unload and end-of-round coroutines), reviving, purchases and the RPCs the flows
// wait on. Patched methods keep their names and parameter names and are never inlined.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public class EndOfGameStats
{
    public int daysSpent;
    public int deaths;
    public int scrapValueCollected;
    public int allStepsTaken;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public PlayerControllerB[] allPlayerScripts;
    public Transform[] playerSpawnPositions;
    public readonly Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public int connectedPlayersAmount;
    public int playersRevived;

    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public bool isChallengeFile;
    public int randomMapSeed;
    public bool overrideRandomSeed;
    public int overrideSeedNumber;
    /// <summary>Picks each day's map seed unless it is overridden.</summary>
    public System.Random seedPicker = new System.Random();

    public bool inShipPhase = true;
    public bool beganLoadingNewLevel;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool shipLeftAutomatically;
    public float timeWhenShipStartedLeaving;
    public bool shipDoorsEnabled;
    public bool shipDoorsOpen;
    public Animator shipAnimator;
    public Transform elevatorTransform;
    public Camera activeCamera;
    public Camera spectateCamera;

    public AllItemsList allItemsList;
    public UnlockablesList unlockablesList;
    public readonly Dictionary<int, GameObject> SpawnedShipUnlockables = new Dictionary<int, GameObject>();
    public int suitsPlaced;
    public Transform[] suitPositions;

    public GameObject[] VehiclesList;
    public VehicleController attachedVehicle;
    public bool isObjectAttachedToMagnet;
    public bool magnetOn;
    public Transform magnetPoint;
    public AnimatedObjectTrigger magnetLever;
    public AnimatedObjectTrigger closetLeftDoor;
    public AnimatedObjectTrigger closetRightDoor;
    public ManualCameraRenderer mapScreen;
    public bool mapScreenShowsInfo;
    public string mapScreenText = "";
    public ShipLights shipRoomLights;

    public float companyBuyingRate = 0.3f;
    public int daysPlayersSurvivedInARow;
    public int hoursSinceLastCompanyVisit;
    public int scrapCollectedLastRound;
    public EndOfGameStats gameStats = new EndOfGameStats();

    public AudioSource speakerAudioSource;
    public AudioClip shipIntroSpeechSFX;
    public AudioClip zeroDaysLeftAlertSFX;

    /// <summary>What the last autosave wrote: the day and the credits the ship had.</summary>
    public string lastAutoSave = "none";

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (IsServer) NetworkManager.Singleton.OnClientConnectedCallback += OnClientConnect;
        if (gameStats.daysSpent == 0) StartCoroutine(firstDayAnimation());
        SetMapScreenInfoToCurrentLevel();
    }

    /// <summary>Host: a crewmate's machine joined and takes the next free player slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnClientConnect(ulong clientId)
    {
        if (!IsServer || ClientPlayerList.ContainsKey(clientId)) return;
        int slot = 0;
        while (slot < allPlayerScripts.Length && ClientPlayerList.ContainsValue(slot)) slot++;
        if (slot == allPlayerScripts.Length) return;
        OnPlayerConnectedClientRpc(clientId, slot);
    }

    public void OnPlayerConnectedClientRpc(ulong clientId, int slot)
    {
        if (ClientRpcSkip(nameof(OnPlayerConnectedClientRpc), clientId, slot)) return;
        ClientPlayerList[clientId] = slot;
        PlayerControllerB player = allPlayerScripts[slot];
        player.actualClientId = clientId;
        player.playerClientId = (ulong)slot;
        player.isPlayerControlled = true;
        player.NetworkObject.ChangeOwnership(clientId);
        if (clientId == NetworkManager.Singleton.LocalClientId) GameNetworkManager.Instance.localPlayerController = player;
        connectedPlayersAmount = ClientPlayerList.Count - 1;
        GameNetworkManager.Instance.connectedPlayers = ClientPlayerList.Count;
    }

    // ----- the lever: orbit -> moon ------------------------------------------------------------

    /// <summary>Host: the lever pulled in orbit. Picks the day's seed and starts the landing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        if (!IsServer || !inShipPhase || beganLoadingNewLevel) return;
        beganLoadingNewLevel = true;
        inShipPhase = false;
        randomMapSeed = overrideRandomSeed ? overrideSeedNumber : seedPicker.Next(1, 100000000);
        StartCoroutine(OpenShipDoors());
    }

    /// <summary>Host: the descent after the lever, the moon's load and the landing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator OpenShipDoors()
    {
        yield return new WaitForSeconds(1.5f);
        RoundManager.Instance.GenerateNewLevelClientRpc(randomMapSeed, currentLevelID);
        yield return new WaitForSeconds(0.5f);
    }

    /// <summary>Everyone: the ship has landed; the doors open and the day's clock starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator openingDoorsSequence()
    {
        shipHasLanded = true;
        shipDoorsEnabled = true;
        TimeOfDay.Instance.StartDay(currentLevel);
        yield return new WaitForSeconds(1f);
        shipDoorsOpen = true;
        if (TimeOfDay.Instance.daysUntilDeadline == 0) StartCoroutine(playDaysLeftAlertSFXDelayed());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator firstDayAnimation()
    {
        yield return new WaitForSeconds(5.5f);
        PlayOnSpeaker(shipIntroSpeechSFX);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator playDaysLeftAlertSFXDelayed()
    {
        yield return new WaitForSeconds(3f);
        PlayOnSpeaker(zeroDaysLeftAlertSFX);
    }

    private void PlayOnSpeaker(AudioClip clip)
    {
        if (speakerAudioSource == null || clip == null) return;
        speakerAudioSource.clip = clip;
        speakerAudioSource.Play();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisableShipSpeakerLocalClient()
    {
        if (speakerAudioSource != null) speakerAudioSource.Stop();
    }

    // ----- leaving the moon ------------------------------------------------------------------

    /// <summary>Host: the crew is gone (or midnight came); the ship takes off on its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeaveAutomatically(bool leavingOnMidnight = false)
    {
        if (inShipPhase || shipIsLeaving) return;
        shipLeftAutomatically = true;
        ShipLeave();
    }

    /// <summary>Everyone: the normal take-off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        shipHasLanded = false;
        shipIsLeaving = true;
        timeWhenShipStartedLeaving = Time.realtimeSinceStartup;
        DisableShipSpeakerLocalClient();
        shipAnimator.SetTrigger("ShipLeave");
        StartCoroutine(TakeOff());
    }

    /// <summary>The trigger takes the ship's animator into its leave animation; ShipHasLeft comes at the
    /// animation's end, so a take-off whose animator was put into another state never gets there.</summary>
    private IEnumerator TakeOff()
    {
        int leaving = Animator.StringToHash("ShipLeave");
        shipAnimator.ResetTrigger("ShipLeave");
        shipAnimator.Play(leaving, 0, 0f);
        yield return new WaitForSeconds(4f);
        if (shipAnimator.CurrentState == leaving) ShipHasLeft();
    }

    /// <summary>Everyone: the ship is out of the atmosphere; the moon is unloaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft()
    {
        shipDoorsOpen = false;
        AutoSaveShipData();
        StartCoroutine(unloadSceneForAllPlayers());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator unloadSceneForAllPlayers()
    {
        yield return new WaitForSeconds(2f);
        if (SceneManager.GetSceneByName(currentLevel.sceneName).IsValid()) SceneManager.UnloadSceneAsync(currentLevel.sceneName);
        yield return new WaitForSeconds(0.5f);
        StartCoroutine(EndOfGame(0, connectedPlayersAmount, 0));
    }

    /// <summary>Everyone: the round's end in orbit — the dead are revived and the ship waits for the lever.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator EndOfGame(int bodiesInsured = 0, int connectedPlayersOnServer = 0, int scrapCollected = 0)
    {
        yield return new WaitForSeconds(1f);
        RoundManager.Instance.DespawnPropsAtEndOfRound();
        ReviveDeadPlayers();
        gameStats.daysSpent++;
        TimeOfDay.Instance.EndDay();
        SetShipReadyToLand();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoSaveShipData()
    {
        Terminal terminal = FindObjectOfType<Terminal>();
        lastAutoSave = $"day {gameStats.daysSpent}, {(terminal != null ? terminal.groupCredits : 0)} credits";
    }

    private void SetShipReadyToLand()
    {
        inShipPhase = true;
        beganLoadingNewLevel = false;
        shipHasLanded = false;
        shipIsLeaving = false;
        shipLeftAutomatically = false;
        shipDoorsEnabled = false;
        StartMatchLever lever = FindObjectOfType<StartMatchLever>();
        if (lever != null)
        {
            lever.leverHasBeenPulled = false;
            lever.triggerScript.interactable = true;
        }
        SetMapScreenInfoToCurrentLevel();
    }

    public void ForcePlayerIntoShip()
    {
        PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
        local.TeleportPlayer(playerSpawnPositions[System.Array.IndexOf(allPlayerScripts, local)].position);
        local.isInElevator = true;
        local.isInHangarShipRoom = true;
        local.isInsideFactory = false;
    }

    // ----- reviving ------------------------------------------------------------------------

    /// <summary>Everyone: every connected player comes back to life at their spawn in the ship.</summary>
    public void ReviveDeadPlayers()
    {
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            PlayerControllerB p = allPlayerScripts[i];
            if (!ClientPlayerList.ContainsValue(i)) continue;
            p.Revive(playerSpawnPositions[i].position);
        }
        HUDManager.Instance.UpdateHealthUI(100, false);
    }

    /// <summary>A crewmate's revive reaches the host's count.</summary>
    public void PlayerHasRevivedServerRpc()
    {
        if (ServerRpcSkip(nameof(PlayerHasRevivedServerRpc))) return;
        playersRevived++;
    }

    /// <summary>The host: everyone is revived; the ship is back in orbit on every machine.</summary>
    public void AllPlayersHaveRevivedClientRpc()
    {
        if (ClientRpcSkip(nameof(AllPlayersHaveRevivedClientRpc))) return;
        SetShipReadyToLand();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetPooledObjects(bool destroy)
    {
        // The stand-in game pools nothing but the moon's leftover items, which DespawnPropsAtEndOfRound removes.
        RoundManager.Instance.scrapDroppedInShip.RemoveAll(g => g == null);
    }

    // ----- the ship's systems ------------------------------------------------------------------

    public void SwitchMapMonitorPurpose(bool displayInfo) => mapScreenShowsInfo = displayInfo;

    public void SetMapScreenInfoToCurrentLevel()
    {
        mapScreenText = currentLevel == null ? "" : currentLevel.planetHasTime
            ? $"Orbiting: {currentLevel.PlanetName}\nWeather: {currentLevel.currentWeather}"
            : $"Orbiting: {currentLevel.PlanetName}";
    }

    /// <summary>Host: a route on the terminal moves the ship's orbit to another moon.</summary>
    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        if (ServerRpcSkip(nameof(ChangeLevelServerRpc), levelID, newGroupCreditsAmount)) return;
        ChangeLevelClientRpc(levelID, newGroupCreditsAmount);
    }

    public void ChangeLevelClientRpc(int levelID, int newGroupCreditsAmount)
    {
        if (ClientRpcSkip(nameof(ChangeLevelClientRpc), levelID, newGroupCreditsAmount)) return;
        FindObjectOfType<Terminal>().groupCredits = newGroupCreditsAmount;
        currentLevelID = levelID;
        currentLevel = levels[levelID];
        SetMapScreenInfoToCurrentLevel();
    }

    /// <summary>Host: an unlockable bought on the terminal is unlocked and, if it has one, its object spawned.</summary>
    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCreditsAmount)
    {
        if (ServerRpcSkip(nameof(BuyShipUnlockableServerRpc), unlockableID, newGroupCreditsAmount)) return;
        FindObjectOfType<Terminal>().groupCredits = newGroupCreditsAmount;
        UnlockableItem u = unlockablesList.unlockables[unlockableID];
        u.hasBeenUnlockedByPlayer = true;
        u.inStorage = false;
        if (u.spawnPrefab) SpawnUnlockable(unlockableID);
    }

    private void SpawnUnlockable(int unlockableID)
    {
        UnlockableItem u = unlockablesList.unlockables[unlockableID];
        Vector3 at = u.hasBeenMoved ? u.placedPosition : elevatorTransform.position;
        if (u.unlockableType == 0 && suitPositions != null) at = suitPositions[Mathf.Min(suitsPlaced, suitPositions.Length - 1)].position;
        GameObject go = Instantiate(u.prefabObject, at, Quaternion.Euler(u.placedRotation), elevatorTransform);
        go.GetComponent<NetworkObject>().Spawn();
        SpawnedShipUnlockables[unlockableID] = go;
        if (u.unlockableType == 0) suitsPlaced++;
    }

    /// <summary>Host: furniture taken out of storage goes back where it was placed.</summary>
    public void ReturnUnlockableFromStorageServerRpc(int unlockableID)
    {
        if (ServerRpcSkip(nameof(ReturnUnlockableFromStorageServerRpc), unlockableID)) return;
        UnlockableItem u = unlockablesList.unlockables[unlockableID];
        u.inStorage = false;
        if (u.spawnPrefab)
        {
            if (!SpawnedShipUnlockables.TryGetValue(unlockableID, out GameObject go) || go == null) SpawnUnlockable(unlockableID);
            return;
        }
        foreach (PlaceableShipObject piece in FindObjectsOfType<PlaceableShipObject>(true))
        {
            if (piece.unlockableID != unlockableID) continue;
            piece.parentObject.disableObject = false;
            if (u.hasBeenMoved) ShipBuildModeManager.Instance.PlaceShipObject(u.placedPosition, u.placedRotation, piece, false);
        }
    }

    /// <summary>Host: the suits on the rack are counted and hung again in order.</summary>
    public void SyncSuitsServerRpc()
    {
        if (ServerRpcSkip(nameof(SyncSuitsServerRpc))) return;
        // A suit despawned this frame is gone, though it is destroyed only at the frame's end.
        UnlockableSuit[] suits = System.Array.FindAll(FindObjectsOfType<UnlockableSuit>(), s => s.IsSpawned);
        suitsPlaced = suits.Length;
        for (int i = 0; i < suits.Length && suitPositions != null; i++)
            suits[i].transform.position = suitPositions[Mathf.Min(i, suitPositions.Length - 1)].position;
    }

    /// <summary>The local player's carried weight shown on the HUD.</summary>
    public void SendChangedWeightEvent()
    {
        PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
        HUDManager.Instance.weightCounter = $"{Mathf.RoundToInt((local.carryWeight - 1f) * 105f)} lb";
    }
}
