// Stand-in for the game's player and enemies (the game can't be had here): PlayerControllerB with health,
// death (KillPlayer, DamagePlayer, the spectate view), reviving, carrying items in slots (the owner's grab, drop
// and slot switch reach every machine through the host's RPCs) and the chat; the enemy that can hold a player,
// its scan node and the dead body. Patched methods are never inlined.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class EnemyType : ScriptableObject
{
    public string enemyName;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public PlayerControllerB inSpecialAnimationWithPlayer;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
}

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public CauseOfDeath causeOfDeath;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public ulong actualClientId;
        public bool isPlayerControlled;
        public bool isHostPlayerObject;
        public bool isPlayerDead;
        public CauseOfDeath causeOfDeath;
        public int health = 100;
        public bool criticallyInjured;
        public bool bleedingHeavily;
        public float sprintMeter = 1f;
        public float insanityLevel;
        public float drunkness;
        public float drunknessInertia = 1f;
        public float drunknessSpeed;
        public bool isCrouching;
        public float cameraUp;
        public bool isInElevator;
        public bool isInHangarShipRoom;
        public bool isInsideFactory;
        public bool disableMoveInput;
        public bool disableLookInput;
        public bool disableInteract;
        public bool isTypingChat;
        public bool holdingWalkieTalkie;

        public Camera gameplayCamera;
        public Transform playerEye;
        public Animator playerBodyAnimator;
        public Transform localItemHolder;
        public Transform serverItemHolder;

        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public int currentItemSlot;
        public int currentSuitID;
        public float carryWeight = 1f;
        public GrabbableObject currentlyHeldObjectServer;
        public FlashlightItem pocketedFlashlight;
        public bool helmetLightOn;
        public int helmetLightType;

        public EnemyAI inAnimationWithEnemy;
        public DeadBodyInfo deadBody;
        public GameObject deadBodyPrefab;
        public float isInGameOverAnimation;
        public Transform spectateCameraPivot;
        public Transform overrideGameOverSpectatePivot;
        public PlayerControllerB spectatedPlayerScript;

        private void Update()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (isPlayerDead || sor == null || sor.elevatorTransform == null) return;
            // Interiors lie far below the moon; the ship room is the space around the ship.
            isInsideFactory = transform.position.y < -100f;
            isInHangarShipRoom = !isInsideFactory && Vector3.Distance(transform.position, sor.elevatorTransform.position) < 8f;
            isInElevator = isInHangarShipRoom;
        }

        private void LateUpdate()
        {
            if (isPlayerDead && IsOwner) SetWhoToSpectate();
            if (isInGameOverAnimation > 0f) isInGameOverAnimation = Mathf.Max(0f, isInGameOverAnimation - Time.deltaTime);
        }

        public bool AllowPlayerDeath()
        {
            StartOfRound sor = StartOfRound.Instance;
            return sor != null && !sor.inShipPhase && !isPlayerDead;
        }

        /// <summary>The owner's death: drops what it carries, leaves a body if asked, and the ship leaves when
        /// the whole crew is dead.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (!IsOwner || !AllowPlayerDeath()) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            isInGameOverAnimation = 1.5f;
            DropAllHeldItems();
            if (spawnBody && deadBodyPrefab != null)
            {
                GameObject body = Instantiate(deadBodyPrefab, transform.position + positionOffset, transform.rotation);
                deadBody = body.GetComponent<DeadBodyInfo>();
                deadBody.playerScript = this;
                deadBody.causeOfDeath = causeOfDeath;
            }
            StartOfRound sor = StartOfRound.Instance;
            sor.gameStats.deaths++;
            HUDManager.Instance.UpdateHealthUI(0, true);
            bool anyoneAlive = false;
            foreach (PlayerControllerB p in sor.allPlayerScripts) anyoneAlive |= p.isPlayerControlled && !p.isPlayerDead;
            if (!anyoneAlive && IsServer) sor.ShipLeaveAutomatically();
        }

        /// <summary>
        /// hasDamageSFX, callRPC and fallDamage are ignored here, so damage stays on the owner's
        /// machine; in the game, callRPC sends the damage to the others through a server RPC.
        /// </summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (!IsOwner || isPlayerDead || !AllowPlayerDeath()) return;
            health = Mathf.Max(0, health - damageNumber);
            HUDManager.Instance.UpdateHealthUI(health, true);
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
            else if (health < 20) criticallyInjured = true;
        }

        /// <summary>The dead player's view: a living crewmate if there is one, else their own body.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetWhoToSpectate()
        {
            spectatedPlayerScript = null;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                if (p != this && p.isPlayerControlled && !p.isPlayerDead) { spectatedPlayerScript = p; break; }
            Transform target = overrideGameOverSpectatePivot != null ? overrideGameOverSpectatePivot
                : spectatedPlayerScript != null ? spectatedPlayerScript.transform
                : deadBody != null ? deadBody.transform : transform;
            spectateCameraPivot.position = target.position + Vector3.up * 1.4f;
            RaycastSpectateCameraAroundPivot();
        }

        /// <summary>The spectate camera is put behind the pivot.</summary>
        public void RaycastSpectateCameraAroundPivot()
        {
            Camera cam = StartOfRound.Instance.spectateCamera;
            if (cam != null) cam.transform.position = spectateCameraPivot.position - spectateCameraPivot.forward * 1.5f;
        }

        public void Revive(Vector3 at)
        {
            if (deadBody != null) Destroy(deadBody.gameObject);
            deadBody = null;
            isPlayerDead = false;
            isPlayerControlled = true;
            health = 100;
            criticallyInjured = false;
            bleedingHeavily = false;
            isInGameOverAnimation = 0f;
            inAnimationWithEnemy = null;
            spectatedPlayerScript = null;
            TeleportPlayer(at);
            isInElevator = true;
            isInHangarShipRoom = true;
            isInsideFactory = false;
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
        }

        public void Crouch(bool crouch) => isCrouching = crouch;

        // ----- carrying ----------------------------------------------------------------------------

        /// <summary>The owner picks an item up into the current slot, or the first empty one; the host hands the
        /// grab on to every other machine.</summary>
        public bool GrabObject(GrabbableObject item)
        {
            int slot = ItemSlots[currentItemSlot] == null ? currentItemSlot : System.Array.IndexOf(ItemSlots, null);
            if (slot < 0 || item.isHeld) return false;
            TakeIntoSlot(item, slot);
            GrabObjectServerRpc(item.NetworkObjectId, slot);
            return true;
        }

        public void GrabObjectServerRpc(ulong itemId, int slot)
        {
            if (ServerRpcSkip(nameof(GrabObjectServerRpc), itemId, slot)) return;
            GrabObjectClientRpc(itemId, slot);
        }

        public void GrabObjectClientRpc(ulong itemId, int slot)
        {
            if (ClientRpcSkip(nameof(GrabObjectClientRpc), itemId, slot) || IsOwner) return;
            if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(itemId, out NetworkObject no))
                TakeIntoSlot(no.GetComponent<GrabbableObject>(), slot);
        }

        private void TakeIntoSlot(GrabbableObject item, int slot)
        {
            ItemSlots[slot] = item;
            item.playerHeldBy = this;
            item.isHeld = true;
            item.hasBeenHeld = true;
            item.isPocketed = slot != currentItemSlot;
            item.parentObject = IsOwner ? localItemHolder : serverItemHolder;
            item.EnablePhysics(false);
            item.EnableItemMeshes(!item.isPocketed);
            if (IsServer) item.heldByPlayerOnServer = true;
            carryWeight = Mathf.Clamp(carryWeight + (item.itemProperties.weight - 1f), 1f, 10f);
            holdingWalkieTalkie = ItemSlots[currentItemSlot] is WalkieTalkie;
        }

        /// <summary>The owner drops the item in the current slot at the player's feet, and so does every other
        /// machine.</summary>
        public void DiscardHeldObject()
        {
            DropSlot(currentItemSlot);
            DiscardHeldObjectServerRpc(currentItemSlot);
        }

        public void DiscardHeldObjectServerRpc(int slot)
        {
            if (ServerRpcSkip(nameof(DiscardHeldObjectServerRpc), slot)) return;
            DiscardHeldObjectClientRpc(slot);
        }

        public void DiscardHeldObjectClientRpc(int slot)
        {
            if (ClientRpcSkip(nameof(DiscardHeldObjectClientRpc), slot) || IsOwner) return;
            DropSlot(slot);
        }

        private void DropSlot(int slot)
        {
            GrabbableObject item = ItemSlots[slot];
            if (item == null) return;
            ItemSlots[slot] = null;
            Drop(item);
        }

        private void Drop(GrabbableObject item)
        {
            item.playerHeldBy = null;
            item.isHeld = false;
            item.isPocketed = false;
            item.heldByPlayerOnServer = false;
            item.parentObject = null;
            item.transform.position = transform.position;
            item.isInShipRoom = isInHangarShipRoom;
            item.isInElevator = isInElevator;
            item.isInFactory = isInsideFactory;
            item.hasHitGround = true;
            item.EnablePhysics(true);
            item.EnableItemMeshes(true);
            carryWeight = Mathf.Clamp(carryWeight - (item.itemProperties.weight - 1f), 1f, 10f);
            if (isInHangarShipRoom && item.itemProperties.isScrap) RoundManager.Instance.scrapDroppedInShip.Add(item);
            holdingWalkieTalkie = ItemSlots[currentItemSlot] is WalkieTalkie;
        }

        /// <summary>Everything the player carries falls where they stand.</summary>
        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false, bool keepHeldItem = false, bool keepItemOnlySlot = false,
            Vector3 dropPosition = default, Quaternion dropRotation = default, Transform dropParent = null, int slotsToKeep = 0, ulong droppedFor = 0)
        {
            for (int i = 0; i < ItemSlots.Length; i++)
                if (!(keepHeldItem && i == currentItemSlot)) DropSlot(i);
            if (ItemOnlySlot != null && !keepItemOnlySlot)
            {
                GrabbableObject item = ItemOnlySlot;
                ItemOnlySlot = null;
                Drop(item);
            }
            pocketedFlashlight = null;
            helmetLightOn = false;
        }

        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            if (fillSlotWithItem != null) ItemSlots[slot] = fillSlotWithItem;
            foreach (GrabbableObject g in ItemSlots) if (g != null) { g.isPocketed = true; g.EnableItemMeshes(false); }
            currentItemSlot = slot;
            GrabbableObject held = slot < ItemSlots.Length ? ItemSlots[slot] : ItemOnlySlot;
            currentlyHeldObjectServer = held;
            if (held != null) { held.isPocketed = false; held.EnableItemMeshes(true); }
            holdingWalkieTalkie = held is WalkieTalkie;
        }

        /// <summary>The owner's slot switch, made on every other machine.</summary>
        public void SwitchToItemSlotServerRpc(int slot)
        {
            if (ServerRpcSkip(nameof(SwitchToItemSlotServerRpc), slot)) return;
            SwitchToItemSlotClientRpc(slot);
        }

        public void SwitchToItemSlotClientRpc(int slot)
        {
            if (ClientRpcSkip(nameof(SwitchToItemSlotClientRpc), slot) || IsOwner) return;
            SwitchToItemSlot(slot);
        }

        public void ChangeHelmetLight(int lightNumber, bool enable = true)
        {
            helmetLightType = lightNumber;
            helmetLightOn = enable;
        }
    }
}
