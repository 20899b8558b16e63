// Stand-in for the game's ship (the game can't be had here): unlockables (furniture and suits) and their
// placement and storage, the lights, the closet doors and other switches, the TV, the teleporters, the map
// screen's radar, the lever and the vehicle.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Video;

public class UnlockableItem
{
    public string unlockableName;
    /// <summary>0 is a suit; other types are furniture.</summary>
    public int unlockableType = 1;
    /// <summary>Whether the piece has an object of its own that is spawned when it is bought or taken out.</summary>
    public bool spawnPrefab;
    public GameObject prefabObject;
    public int price;
    public bool alreadyUnlocked;
    public bool hasBeenUnlockedByPlayer;
    public bool inStorage;
    public bool hasBeenMoved;
    public Vector3 placedPosition;
    public Vector3 placedRotation;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class UnlockableSuit : NetworkBehaviour
{
    public int suitID;

    /// <summary>
    /// In this stub only the ID changes, and playAudio is ignored; the game's version also puts the
    /// suit's material on the player's body.
    /// </summary>
    public static void SwitchSuitForPlayer(PlayerControllerB player, int suitID, bool playAudio = true) => player.currentSuitID = suitID;
}

/// <summary>The ship-fixed part of a piece of furniture; a stored piece without a prefab of its own is hidden.</summary>
public class AutoParentToShip : MonoBehaviour
{
    public bool disableObject;
    public Vector3 startingPosition;
    public Vector3 startingRotation;
}

public class PlaceableShipObject : MonoBehaviour
{
    public int unlockableID;
    public AutoParentToShip parentObject;
}

public class ShipBuildModeManager : MonoBehaviour
{
    public static ShipBuildModeManager Instance;

    private void Awake() => Instance = this;

    public void PlaceShipObject(Vector3 placementPosition, Vector3 placementRotation, PlaceableShipObject placeableObject, bool placementSFX = true)
    {
        UnlockableItem u = StartOfRound.Instance.unlockablesList.unlockables[placeableObject.unlockableID];
        u.hasBeenMoved = true;
        u.placedPosition = placementPosition;
        u.placedRotation = placementRotation;
        placeableObject.parentObject.transform.SetPositionAndRotation(placementPosition, Quaternion.Euler(placementRotation));
    }

    public void ResetShipObjectToDefaultPosition(PlaceableShipObject placeableObject)
    {
        UnlockableItem u = StartOfRound.Instance.unlockablesList.unlockables[placeableObject.unlockableID];
        AutoParentToShip parent = placeableObject.parentObject;
        u.hasBeenMoved = false;
        u.placedPosition = parent.startingPosition;
        u.placedRotation = parent.startingRotation;
        parent.transform.SetPositionAndRotation(parent.startingPosition, Quaternion.Euler(parent.startingRotation));
    }

    /// <summary>The piece goes into storage: its own object despawns, or the ship-fixed part is hidden.</summary>
    public void StoreObjectServerRpc(int unlockableID)
    {
        StartOfRound sor = StartOfRound.Instance;
        sor.unlockablesList.unlockables[unlockableID].inStorage = true;
        if (sor.SpawnedShipUnlockables.TryGetValue(unlockableID, out GameObject spawned) && spawned != null)
        {
            spawned.GetComponent<NetworkObject>().Despawn();
            sor.SpawnedShipUnlockables.Remove(unlockableID);
            return;
        }
        foreach (PlaceableShipObject piece in FindObjectsOfType<PlaceableShipObject>(true))
            if (piece.unlockableID == unlockableID) piece.parentObject.disableObject = true;
    }
}

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
    public string animationString;
}

/// <summary>A switch or door with an animated on/off state.</summary>
public class AnimatedObjectTrigger : NetworkBehaviour
{
    public bool isBool = true;
    public bool boolValue;
    public bool initialBoolState;
    public bool setInitialState;
    public Animator triggerAnimator;
    public string animationString = "on";

    public void TriggerAnimation(PlayerControllerB playerWhoTriggered) => SetBoolOnClientOnly(!boolValue);

    public void SetBoolOnClientOnly(bool setTo)
    {
        boolValue = setTo;
        if (triggerAnimator != null) triggerAnimator.SetBool(animationString, setTo);
    }

    public void SetInitialState()
    {
        if (setInitialState) SetBoolOnClientOnly(initialBoolState);
    }
}

public class ShipLights : NetworkBehaviour
{
    public bool areLightsOn = true;
    public Light[] lights = new Light[0];

    public void ToggleShipLights() => SetShipLightsOnLocalClientOnly(!areLightsOn);

    public void SetShipLightsOnLocalClientOnly(bool setLightsOn)
    {
        areLightsOn = setLightsOn;
        foreach (Light light in lights) light.enabled = setLightsOn;
    }
}

public class ShipTeleporter : NetworkBehaviour
{
    public bool isInverseTeleporter;
    public InteractTrigger buttonTrigger;
    public float cooldownTime;
    public float cooldownAmount = 10f;
    /// <summary>Where an inverse teleport sends the one who presses it: inside the building.</summary>
    public Vector3 inverseDestination = new Vector3(0f, -200f, 0f);

    private void Update()
    {
        if (buttonTrigger.interactable) return;
        cooldownTime = Mathf.Max(0f, cooldownTime - Time.deltaTime);
        if (cooldownTime <= 0f) buttonTrigger.interactable = true;
    }

    /// <summary>The regular one brings the radar's target back to the ship; the inverse one sends the local
    /// player inside.</summary>
    public void PressTeleportButtonOnLocalClient()
    {
        if (!buttonTrigger.interactable) return;
        StartOfRound sor = StartOfRound.Instance;
        PlayerControllerB player = isInverseTeleporter
            ? GameNetworkManager.Instance.localPlayerController
            : sor.mapScreen.targetedPlayer;
        if (player != null && !player.isPlayerDead)
            player.TeleportPlayer(isInverseTeleporter ? inverseDestination : sor.elevatorTransform.position);
        cooldownTime = cooldownAmount;
        buttonTrigger.interactable = false;
    }
}

public class TVScript : NetworkBehaviour
{
    public bool tvOn;
    public bool wasTvOnLastFrame;
    public int currentClip;
    public float currentClipTime;
    public VideoClip[] tvClips = new VideoClip[0];
    public AudioClip[] tvAudioClips = new AudioClip[0];
    public VideoPlayer video;
    public AudioSource tvSFX;
    public Material onScreenMat;
    public Material offScreenMat;
    public MeshRenderer tvMesh;

    public void TurnTVOnOff(bool on) => tvOn = on;

    private void Update()
    {
        if (tvOn != wasTvOnLastFrame)
        {
            wasTvOnLastFrame = tvOn;
            SetTVScreenMaterial(tvOn);
            if (tvOn)
            {
                video.clip = tvClips[currentClip];
                video.time = currentClipTime;
                video.Play();
                tvSFX.clip = tvAudioClips[currentClip];
                tvSFX.time = currentClipTime;
                tvSFX.Play();
            }
            else
            {
                video.Stop();
                tvSFX.Stop();
            }
        }
        if (!tvOn) return;
        currentClipTime += Time.deltaTime;
        if (currentClipTime < tvClips[currentClip].length) return;
        // The next channel starts when a clip ends.
        currentClip = (currentClip + 1) % tvClips.Length;
        currentClipTime = 0f;
        wasTvOnLastFrame = false;
    }

    public void SetTVScreenMaterial(bool on)
    {
        if (tvMesh != null) tvMesh.sharedMaterial = on ? onScreenMat : offScreenMat;
    }
}

public class TransformAndName
{
    public Transform transform;
    public string name;
    public bool isNonPlayer;

    public TransformAndName(Transform newTransform, string newName, bool nonPlayer = false)
    {
        transform = newTransform;
        name = newName;
        isNonPlayer = nonPlayer;
    }
}

public class ManualCameraRenderer : NetworkBehaviour
{
    public List<TransformAndName> radarTargets = new List<TransformAndName>();
    public int targetTransformIndex;
    public PlayerControllerB targetedPlayer;

    /// <summary>
    /// callRPC is ignored here, so the new target reaches no other machine; the game's version
    /// sends the switch through an RPC when callRPC is true.
    /// </summary>
    public void SwitchRadarTargetForward(bool callRPC) => SwitchRadarTargetAndSync((targetTransformIndex + 1) % radarTargets.Count);

    public void SwitchRadarTargetAndSync(int switchToIndex)
    {
        targetTransformIndex = switchToIndex;
        Transform target = radarTargets[switchToIndex].transform;
        targetedPlayer = target != null ? target.GetComponent<PlayerControllerB>() : null;
    }
}

public class VehicleController : NetworkBehaviour
{
    public int vehicleID;
}

public class StartMatchLever : NetworkBehaviour
{
    public bool leverHasBeenPulled;
    public InteractTrigger triggerScript;
    public Animator leverAnimatorObject;

    /// <summary>The lever pulled: in orbit the ship lands; on a moon it takes off.</summary>
    public void PullLever()
    {
        StartOfRound sor = StartOfRound.Instance;
        if (!triggerScript.interactable) return;
        PlayLeverPullEffectsServerRpc(!leverHasBeenPulled);
        if (sor.inShipPhase) sor.StartGame();
        else if (sor.shipHasLanded) sor.ShipLeave();
    }

    public void PlayLeverPullEffectsServerRpc(bool leverPulled)
    {
        leverHasBeenPulled = leverPulled;
        leverAnimatorObject.SetBool("pullLever", leverPulled);
    }
}
