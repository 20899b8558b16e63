// Stand-in for the game's items (the game can't be had here): the item kinds the plug-in treats apart —
// flashlight, walkie-talkie, boombox, shotgun (with its safety and shells as save data), clipboard, spray can,
// scrap with a value — their batteries, and the lists they are looked up in.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public bool isScrap;
    public int minValue;
    public int maxValue;
    public int creditsWorth;
    public bool saveItemVariable;
    public bool requiresBattery;
    public float batteryUsage = 600f;
    public Vector3 restingRotation;
    public float weight = 1f;
    public Sprite itemIcon;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class Battery
{
    public bool empty;
    public float charge = 1f;

    public Battery(bool isEmpty, float newCharge)
    {
        empty = isEmpty;
        charge = newCharge;
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool isHeld;
    public bool isPocketed;
    public bool heldByPlayerOnServer;
    public bool hasHitGround;
    public bool hasBeenHeld;
    public bool isInFactory;
    public bool isInElevator;
    public bool isInShipRoom;
    public bool scrapPersistedThroughRounds;
    public bool isBeingUsed;
    public bool itemUsedUp;
    public bool deactivated;
    public float fallTime = 1f;
    public int floorYRot = -1;
    public bool physicsEnabled = true;
    public bool meshesEnabled = true;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public Transform radarIcon;
    public Battery insertedBattery;

    public virtual void Start()
    {
        if (itemProperties.requiresBattery && insertedBattery == null) insertedBattery = new Battery(false, 1f);
    }

    public virtual void Update()
    {
        if (parentObject != null) transform.position = parentObject.position;
        if (!isBeingUsed || insertedBattery == null || !itemProperties.requiresBattery) return;
        insertedBattery.charge = Mathf.Max(0f, insertedBattery.charge - Time.deltaTime / itemProperties.batteryUsage);
        if (insertedBattery.charge > 0f) return;
        insertedBattery.empty = true;
        UseUpBatteries();
    }

    /// <summary>The item's use button: what it does depends on the kind.</summary>
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    protected virtual void UseUpBatteries() => isBeingUsed = false;

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        ScanNodeProperties node = GetComponentInChildren<ScanNodeProperties>();
        if (node != null) node.subText = $"Value: ${setValueTo}";
    }

    public virtual int GetItemDataToSave() => 0;

    public virtual void LoadItemSaveData(int saveData) { }

    public void EnablePhysics(bool enable) => physicsEnabled = enable;

    public virtual void EnableItemMeshes(bool enable) => meshesEnabled = enable;
}

public class RagdollGrabbableObject : GrabbableObject { }

public class FlashlightItem : GrabbableObject
{
    public Light flashlightBulb;
    public Light flashlightBulbGlow;
    public bool usingPlayerHelmetLight;
    public int flashlightTypeID;
    public PlayerControllerB previousPlayerHeldBy;

    public override void ItemActivate(bool used, bool buttonDown = true) => SwitchFlashlight(used);

    public void SwitchFlashlight(bool on)
    {
        isBeingUsed = on;
        flashlightBulb.enabled = on;
        flashlightBulbGlow.enabled = on;
    }

    protected override void UseUpBatteries() => SwitchFlashlight(false);
}

public class WalkieTalkie : GrabbableObject
{
    public Light walkieTalkieLight;
    public Renderer mainObjectRenderer;
    public Material onMaterial;
    public Material offMaterial;
    public bool listening;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        isBeingUsed = used;
        walkieTalkieLight.enabled = used;
        mainObjectRenderer.sharedMaterial = used ? onMaterial : offMaterial;
        EnableWalkieTalkieListening(used);
    }

    public void EnableWalkieTalkieListening(bool enable) => listening = enable;

    protected override void UseUpBatteries() => ItemActivate(false);
}

public class BoomboxItem : GrabbableObject
{
    public AudioSource boomboxAudio;
    public AudioClip[] musicAudios;
    public bool isPlayingMusic;
    public System.Random musicRandomizer = new System.Random();

    public override void ItemActivate(bool used, bool buttonDown = true) => StartMusic(used);

    public void StartMusic(bool startMusic)
    {
        if (startMusic)
        {
            boomboxAudio.clip = musicAudios[musicRandomizer.Next(0, musicAudios.Length)];
            boomboxAudio.pitch = 1f;
            boomboxAudio.Play();
        }
        else boomboxAudio.Stop();
        isBeingUsed = startMusic;
        isPlayingMusic = startMusic;
    }

    protected override void UseUpBatteries() => StartMusic(false);
}

public class ShotgunItem : GrabbableObject
{
    public bool safetyOn = true;
    public int shellsLoaded = 2;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (!safetyOn && shellsLoaded > 0) shellsLoaded--;
    }

    public void ToggleSafety() => safetyOn = !safetyOn;

    public override int GetItemDataToSave() => shellsLoaded;

    public override void LoadItemSaveData(int saveData) => shellsLoaded = saveData;
}

public class ClipboardItem : GrabbableObject
{
    public int currentPage = 1;
    public int maxPages = 4;
    public Animator clipboardAnimator;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        currentPage = currentPage % maxPages + 1;
        clipboardAnimator.SetInteger("page", currentPage);
    }
}

/// <summary>
/// In the game, the use button sprays paint and shaking is on a separate interact button. In this
/// stub, ItemActivate only shakes and never sprays.
/// </summary>
public class SprayPaintItem : GrabbableObject
{
    public float sprayCanShakeMeter;

    /// <summary>A shake fills the meter a little.</summary>
    public override void ItemActivate(bool used, bool buttonDown = true) => sprayCanShakeMeter = Mathf.Min(1f, sprayCanShakeMeter + 0.25f);
}
