/*
 * Builds the whole test scene in its constructor. It makes the network manager and the core
 * managers first, then the HUD parts, items, moons, ship, players and clock settings in that
 * order. Networked scene objects go through Net, which hands out GlobalObjectIdHash values from a
 * counter, so the sequence of Net calls decides every id. Prefabs go through Prefab and are passed
 * to Engine.AsPrefab once everything exists. Commands and State read the results through the
 * internal fields, and SpawnShipContents fills the ship on the host.
 */
using System.Collections.Generic;
using DunGen;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Example
{
    /// <summary>
    /// The game's part: a small world built the same way on every machine, so that its scene objects get the
    /// same network ids everywhere. A few moons (the last is the Company, which has no clock), the ship with
    /// its lights, closet doors, TV, teleporters, map screen, furniture, suits and magnet, the items of each
    /// kind, four player slots, the terminal, the clock and quota, and the HUD.
    /// </summary>
    internal sealed class World
    {
        internal StartOfRound Round;
        internal Terminal Terminal;
        internal HUDManager Hud;
        internal TimeOfDay Clock;
        /// <summary>
        /// The index order is the creation order in BuildItems: 0 Flashlight, 1 Walkie-talkie, 2
        /// Boombox, 3 Shotgun, 4 Spray paint, 5 Gold bar, 6 Brass bell, 7 Large axle. BuildMoons
        /// and SpawnShipContents depend on these positions, and Commands.Buy uses the index as the
        /// item id.
        /// </summary>
        internal readonly List<Item> Items = new List<Item>();
        /// <summary>
        /// Keys are lowercased enemy names, matching how Commands.Die looks them up.
        /// </summary>
        internal readonly Dictionary<string, EnemyType> Enemies = new Dictionary<string, EnemyType>();
        internal GameObject EnemyPrefab;
        /// <summary>
        /// A scene object rather than a prefab, and its item is not in Items, so it can be neither
        /// bought nor spawned by SpawnShipContents.
        /// </summary>
        internal GameObject Clipboard;

        /// <summary>
        /// Index of the record player in the unlockables list BuildShip fills; the entries there
        /// are added in a fixed order, and this value must follow it.
        /// </summary>
        internal const int FurnitureRecordPlayer = 5;
        internal const int VehiclePrice = 400;

        /// <summary>
        /// Each Net call takes the next value, so adding or moving a Net call shifts the hashes of
        /// all later objects.
        /// </summary>
        private uint nextHash = 1000;
        /// <summary>
        /// Collected while building and handed to Engine.AsPrefab at the end of the constructor.
        /// </summary>
        private readonly List<GameObject> prefabs = new List<GameObject>();

        internal World()
        {
            // Made first because Prefab registers with NetworkManager.Singleton; DontDestroyOnLoad
            // keeps it across scene loads.
            var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            Object.DontDestroyOnLoad(network.gameObject);

            var listener = new GameObject("Listener");
            listener.AddComponent<AudioListener>();
            var camera = listener.AddComponent<Camera>();
            listener.tag = "MainCamera";

            Round = Net("StartOfRound").AddComponent<StartOfRound>();
            RoundManager rm = Net("RoundManager").AddComponent<RoundManager>();
            rm.dungeonGenerator = rm.gameObject.AddComponent<RuntimeDungeon>();
            rm.VehiclesContainer = new GameObject("VehiclesContainer").transform;
            Clock = new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
            Hud = Net("HUDManager").AddComponent<HUDManager>();
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            Terminal = Net("Terminal").AddComponent<Terminal>();
            Terminal.groupCredits = 900;
            new GameObject("ShipBuildModeManager").AddComponent<ShipBuildModeManager>();

            // Order matters: BuildMoons takes scrap from Items, so BuildItems must run first, and
            // BuildPlayers uses the ship transform and map screen that BuildShip creates.
            BuildHud(listener);
            BuildItems();
            BuildMoons();
            BuildShip(camera);
            BuildPlayers();
            BuildClock();
            foreach (GameObject prefab in prefabs) Engine.AsPrefab(prefab);
        }

        /// <summary>
        /// Example: the first four calls give StartOfRound 1000, RoundManager 1001, HUDManager 1002
        /// and Terminal 1003.
        /// </summary>
        private GameObject Net(string name)
        {
            var go = new GameObject(name);
            go.AddComponent<NetworkObject>().GlobalObjectIdHash = nextHash++;
            return go;
        }

        /// <summary>A prefab: kept out of the scenes once built, registered so a crewmate can spawn it too.</summary>
        private GameObject Prefab(string name)
        {
            // Prefabs take hashes from the same counter as scene objects, so they too must be
            // created in the same order on every machine.
            GameObject go = Net(name);
            prefabs.Add(go);
            NetworkManager.Singleton.AddNetworkPrefab(go);
            return go;
        }

        /// <summary>
        /// A mono clip at 8000 samples a second: a 40-second track is 320000 samples.
        /// </summary>
        private static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 8000), 1, 8000, false);

        private void BuildHud(GameObject listener)
        {
            Hud.chatTextField = new GameObject("ChatField").AddComponent<TMP_InputField>();
            Hud.shipLeavingEarlyIcon = new GameObject("ShipLeavingIcon").AddComponent<Image>();
            Hud.itemSlotIcons = new Image[4];
            // Four icons, one for each inventory slot the slot action clamps to (0 to 3).
            for (int i = 0; i < 4; i++) Hud.itemSlotIcons[i] = new GameObject("Slot" + i).AddComponent<Image>();
            Hud.itemOnlySlotIcon = new GameObject("ItemOnlySlot").AddComponent<Image>();
            Hud.quotaAnimator = new GameObject("Quota").AddComponent<Animator>();
            Hud.LoadingScreen = new GameObject("LoadingScreen").AddComponent<Animator>();
            Hud.audioListenerLowPass = listener.AddComponent<AudioLowPassFilter>();
            Hud.audioListenerLowPass.cutoffFrequency = 20000f;
        }

        /// <summary>
        /// Creates an item definition and its prefab together. The make callback adds the item's
        /// component, the definition and prefab are linked both ways, and a scan node child is
        /// added. Scrap gets weight 1.2 and a value range; other items get 1.05. The item is
        /// appended to Items, so call order fixes its index.
        /// </summary>
        private Item NewItem(string name, int price, System.Func<GameObject, GrabbableObject> make, bool scrap = false, int min = 0, int max = 0)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.itemName = name;
            item.creditsWorth = price;
            item.isScrap = scrap;
            item.minValue = min;
            item.maxValue = max;
            item.weight = scrap ? 1.2f : 1.05f;
            GameObject prefab = Prefab(name);
            GrabbableObject g = make(prefab);
            g.itemProperties = item;
            new GameObject("ScanNode").AddComponent<ScanNodeProperties>().transform.SetParent(prefab.transform, false);
            item.spawnPrefab = prefab;
            Items.Add(item);
            return item;
        }

        private void BuildItems()
        {
            NewItem("Flashlight", 15, p =>
            {
                var f = p.AddComponent<FlashlightItem>();
                f.flashlightBulb = p.AddComponent<Light>();
                f.flashlightBulbGlow = new GameObject("Glow").AddComponent<Light>();
                f.flashlightBulbGlow.transform.SetParent(p.transform, false);
                f.flashlightBulb.enabled = f.flashlightBulbGlow.enabled = false;
                return f;
            }).requiresBattery = true;
            NewItem("Walkie-talkie", 12, p =>
            {
                var w = p.AddComponent<WalkieTalkie>();
                w.walkieTalkieLight = p.AddComponent<Light>();
                w.walkieTalkieLight.enabled = false;
                w.mainObjectRenderer = p.AddComponent<MeshRenderer>();
                w.onMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "WalkieOn" };
                w.offMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "WalkieOff" };
                w.mainObjectRenderer.sharedMaterial = w.offMaterial;
                return w;
            }).requiresBattery = true;
            NewItem("Boombox", 60, p =>
            {
                var b = p.AddComponent<BoomboxItem>();
                b.boomboxAudio = p.AddComponent<AudioSource>();
                b.musicAudios = new[] { Clip("Track 1", 40f), Clip("Track 2", 50f) };
                return b;
            }).requiresBattery = true;
            // A price of 0 keeps the shotgun out of Commands' buy action; it is the only item with
            // saveItemVariable set.
            Item shotgun = NewItem("Shotgun", 0, p => p.AddComponent<ShotgunItem>());
            shotgun.saveItemVariable = true;
            NewItem("Spray paint", 50, p => p.AddComponent<SprayPaintItem>());
            // The three scrap items sit at indices 5 to 7, with value ranges 60–120, 40–90 and
            // 20–50.
            NewItem("Gold bar", 0, p => p.AddComponent<GrabbableObject>(), true, 60, 120).restingRotation = new Vector3(0f, 0f, 90f);
            NewItem("Brass bell", 0, p => p.AddComponent<GrabbableObject>(), true, 40, 90);
            NewItem("Large axle", 0, p => p.AddComponent<GrabbableObject>(), true, 20, 50);

            var clipboardItem = ScriptableObject.CreateInstance<Item>();
            clipboardItem.itemName = "Clipboard";
            Clipboard = Net("Clipboard");
            var clipboard = Clipboard.AddComponent<ClipboardItem>();
            clipboard.itemProperties = clipboardItem;
            clipboard.clipboardAnimator = Clipboard.AddComponent<Animator>();
            clipboard.isInShipRoom = clipboard.isInElevator = true;

            // One enemy prefab is shared by all kinds; Commands.Die sets the type on each instance
            // after creating it.
            EnemyPrefab = Prefab("Enemy");
            EnemyPrefab.AddComponent<EnemyAI>();
            new GameObject("ScanNode").AddComponent<ScanNodeProperties>().transform.SetParent(EnemyPrefab.transform, false);
            foreach (string name in new[] { "Owl", "Giant", "Crawler", "Bee" })
            {
                var type = ScriptableObject.CreateInstance<EnemyType>();
                type.enemyName = name;
                Enemies[name.ToLowerInvariant()] = type;
            }
        }

        private void BuildMoons()
        {
            // Three moons, each with a levelID equal to its index; only the first two get a clock
            // and scrap.
            string[] names = { "41 Alpha", "56 Basalt", "71 Company" };
            Round.levels = new SelectableLevel[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                var level = ScriptableObject.CreateInstance<SelectableLevel>();
                level.PlanetName = names[i];
                // Example: "41 Alpha" gives Level1Alpha and "56 Basalt" gives Level2Basalt, since
                // the first three characters are the number and a space.
                level.sceneName = "Level" + (i + 1) + names[i].Substring(3);
                level.levelID = i;
                level.planetHasTime = i < 2;
                level.currentWeather = i == 1 ? LevelWeatherType.Rainy : LevelWeatherType.None;
                // GetRange(5, 3) is Gold bar, Brass bell and Large axle, so reordering BuildItems
                // changes what the moons spawn.
                level.spawnableScrap = i < 2 ? Items.GetRange(5, 3) : new List<Item>();
                Round.levels[i] = level;
            }
            Round.currentLevel = Round.levels[0];
            Round.currentLevelID = 0;
            RoundManager.Instance.currentLevel = Round.currentLevel;

            // One effect per weather value 0 to 5, named after its enum member, each with its own
            // effect and permanent object.
            Clock.effects = new WeatherEffect[6];
            for (int i = 0; i < 6; i++)
                Clock.effects[i] = new WeatherEffect { name = ((LevelWeatherType)i).ToString(), effectObject = new GameObject("Weather" + i), effectPermanentObject = new GameObject("WeatherPermanent" + i) };
            var mold = new GameObject("MoldSpreadManager").AddComponent<MoldSpreadManager>();
            mold.planetMoldStates = new MoldSpreadState[names.Length];
            for (int i = 0; i < names.Length; i++) mold.planetMoldStates[i] = new MoldSpreadState();
        }

        /// <summary>
        /// Appends to the unlockables list, so the entry's index there is its unlockable id;
        /// spawnPrefab is true exactly when a prefab is given.
        /// </summary>
        private UnlockableItem Unlockable(string name, int type, int price, bool unlocked, GameObject prefab = null)
        {
            var u = new UnlockableItem
            {
                unlockableName = name, unlockableType = type, price = price, alreadyUnlocked = unlocked,
                spawnPrefab = prefab != null, prefabObject = prefab, inStorage = false,
            };
            Round.unlockablesList.unlockables.Add(u);
            return u;
        }

        /// <summary>A piece of furniture fixed to the ship; with a switch when asked.</summary>
        private void Piece(int id, string name, Vector3 at, bool withSwitch)
        {
            // The parent sits under the ship and remembers its starting position; the
            // PlaceableShipObject child carries the unlockable id that Commands.Piece searches by,
            // and points back at the parent.
            var parent = new GameObject(name).AddComponent<AutoParentToShip>();
            parent.transform.SetParent(Round.elevatorTransform, false);
            // Set after parenting, so at is a world position.
            parent.transform.position = at;
            parent.startingPosition = at;
            var piece = new GameObject("Placement").AddComponent<PlaceableShipObject>();
            piece.transform.SetParent(parent.transform, false);
            piece.unlockableID = id;
            piece.parentObject = parent;
            // Only pieces with a switch get an AnimatedObjectTrigger child, and that child is what
            // the switch action looks for.
            if (!withSwitch) return;
            var toggle = new GameObject("Switch").AddComponent<AnimatedObjectTrigger>();
            toggle.transform.SetParent(parent.transform, false);
        }

        private void BuildShip(Camera camera)
        {
            Transform ship = new GameObject("HangarShip").transform;
            // The ship sits at (0, 0, -14), and every fixture, spawn point and piece below is
            // placed relative to it.
            ship.position = new Vector3(0f, 0f, -14f);
            Round.elevatorTransform = ship;
            Round.activeCamera = camera;
            Round.spectateCamera = new GameObject("SpectateCamera").AddComponent<Camera>();
            Round.shipAnimator = ship.gameObject.AddComponent<Animator>();
            Round.shipAnimator.AddState("ShipIdle");
            Round.speakerAudioSource = new GameObject("ShipSpeaker").AddComponent<AudioSource>();
            Round.shipIntroSpeechSFX = Clip("IntroSpeech", 30f);
            Round.zeroDaysLeftAlertSFX = Clip("ZeroDaysLeft", 6f);

            var lever = Net("StartMatchLever").AddComponent<StartMatchLever>();
            lever.triggerScript = lever.gameObject.AddComponent<InteractTrigger>();
            lever.leverAnimatorObject = lever.gameObject.AddComponent<Animator>();

            Round.shipRoomLights = Net("ShipLights").AddComponent<ShipLights>();
            Round.shipRoomLights.lights = new[] { new GameObject("Light1").AddComponent<Light>(), new GameObject("Light2").AddComponent<Light>() };
            Round.closetLeftDoor = Net("ClosetLeftDoor").AddComponent<AnimatedObjectTrigger>();
            Round.closetRightDoor = Net("ClosetRightDoor").AddComponent<AnimatedObjectTrigger>();
            Round.magnetPoint = new GameObject("MagnetPoint").transform;
            Round.magnetPoint.position = ship.position + new Vector3(0f, 0f, -9f);
            Round.magnetLever = Net("MagnetLever").AddComponent<AnimatedObjectTrigger>();
            Round.mapScreen = Net("MapScreen").AddComponent<ManualCameraRenderer>();
            Round.suitPositions = new Transform[4];
            for (int i = 0; i < 4; i++)
            {
                Round.suitPositions[i] = new GameObject("SuitHook" + i).transform;
                // Hooks are spaced 0.4 apart along z, so hook 3 is at (-5, 1, -12.8).
                Round.suitPositions[i].position = ship.position + new Vector3(-5f, 1f, 0.4f * i);
            }

            Round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            Round.allItemsList.itemsList.AddRange(Items);
            // The entries added below take ids 0 to 6 in order: two suits, two teleporters, the
            // television, the record player and the cupboard.
            Round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
            Unlockable("Orange suit", 0, 0, true, SuitPrefab(0));
            Unlockable("Green suit", 0, 60, false, SuitPrefab(1));
            // The teleporters and television count as bought from the start, and the record player
            // starts in storage.
            Unlockable("Teleporter", 1, 375, false, TeleporterPrefab("Teleporter", false)).hasBeenUnlockedByPlayer = true;
            Unlockable("Inverse Teleporter", 1, 425, false, TeleporterPrefab("InverseTeleporter", true)).hasBeenUnlockedByPlayer = true;
            Unlockable("Television", 1, 130, false).hasBeenUnlockedByPlayer = true;
            Unlockable("Record player", 1, 120, false).inStorage = true;
            Unlockable("Cupboard", 1, 0, true);

            // Ids 4, 5 and 6 must match the Unlockable calls above; the record player and cupboard
            // get switches and the television does not.
            Piece(4, "Television", ship.position + new Vector3(2f, 1f, 3f), false);
            Piece(FurnitureRecordPlayer, "RecordPlayer", ship.position + new Vector3(-2f, 1f, 3f), true);
            Piece(6, "Cupboard", ship.position + new Vector3(-4f, 0f, -2f), true);
            // Inactive objects are included, and the stored record player's parent is marked
            // disabled.
            foreach (PlaceableShipObject piece in Object.FindObjectsOfType<PlaceableShipObject>(true))
                if (piece.unlockableID == FurnitureRecordPlayer) piece.parentObject.disableObject = true;

            TVScript tv = Net("TVScript").AddComponent<TVScript>();
            tv.tvClips = new[] { new VideoClip { name = "Channel1", length = 60 }, new VideoClip { name = "Channel2", length = 45 } };
            tv.tvAudioClips = new[] { Clip("Channel1Audio", 60f), Clip("Channel2Audio", 45f) };
            tv.video = tv.gameObject.AddComponent<VideoPlayer>();
            tv.tvSFX = tv.gameObject.AddComponent<AudioSource>();

            GameObject cruiser = Prefab("Cruiser");
            cruiser.AddComponent<VehicleController>();
            Round.VehiclesList = new[] { cruiser };
        }

        private GameObject SuitPrefab(int id)
        {
            GameObject prefab = Prefab("Suit" + id);
            prefab.AddComponent<UnlockableSuit>().suitID = id;
            return prefab;
        }

        private GameObject TeleporterPrefab(string name, bool inverse)
        {
            GameObject prefab = Prefab(name);
            var teleporter = prefab.AddComponent<ShipTeleporter>();
            teleporter.isInverseTeleporter = inverse;
            teleporter.buttonTrigger = prefab.AddComponent<InteractTrigger>();
            return teleporter.gameObject;
        }

        private void BuildPlayers()
        {
            Round.allPlayerScripts = new PlayerControllerB[4];
            Round.playerSpawnPositions = new Transform[4];
            // One dead-body object is shared by all players; it is added to prefabs but has no
            // NetworkObject and is not registered with the network manager.
            GameObject body = new GameObject("DeadBody");
            body.AddComponent<DeadBodyInfo>();
            prefabs.Add(body);
            for (int i = 0; i < 4; i++)
            {
                Transform spawn = new GameObject("Spawn" + i).transform;
                // Spawns sit at x offsets -1.5, -0.5, 0.5 and 1.5 from the ship.
                spawn.position = Round.elevatorTransform.position + new Vector3(i - 1.5f, 0f, 0f);
                Round.playerSpawnPositions[i] = spawn;

                GameObject go = Net("Player" + i);
                var p = go.AddComponent<PlayerControllerB>();
                p.playerUsername = "Player #" + i;
                p.playerClientId = (ulong)i;
                p.deadBodyPrefab = body;
                p.playerBodyAnimator = go.AddComponent<Animator>();
                p.gameplayCamera = Child(go, "Camera", new Vector3(0f, 1.62f, 0f)).gameObject.AddComponent<Camera>();
                p.playerEye = p.gameplayCamera.transform;
                p.localItemHolder = Child(go, "LocalItemHolder", new Vector3(0.3f, 1.2f, 0.4f));
                p.serverItemHolder = Child(go, "ServerItemHolder", new Vector3(0.3f, 1.2f, 0.4f));
                p.spectateCameraPivot = Child(go, "SpectatePivot", new Vector3(0f, 1.4f, 0f));
                // Detached while the player is still at the origin, so the pivot stays at world
                // (0, 1.4, 0) after the player moves to its spawn.
                p.spectateCameraPivot.SetParent(null, true);
                go.transform.position = spawn.position;
                Round.allPlayerScripts[i] = p;
                // Radar targets follow slot order, so a target index equals a player slot.
                Round.mapScreen.radarTargets.Add(new TransformAndName(go.transform, p.playerUsername));
            }
            // The host's own player is slot 0.
            PlayerControllerB host = Round.allPlayerScripts[0];
            host.isHostPlayerObject = true;
            host.isPlayerControlled = true;
            Round.ClientPlayerList[NetworkManager.ServerClientId] = 0;
            GameNetworkManager.Instance.localPlayerController = host;
            Round.mapScreen.SwitchRadarTargetAndSync(0);
        }

        private static Transform Child(GameObject parent, string name, Vector3 local)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent.transform, false);
            t.localPosition = local;
            return t;
        }

        private void BuildClock()
        {
            // The deadline is set three times totalTime away, and the profit quota time is then
            // updated from it.
            Clock.timeUntilDeadline = 3 * Clock.totalTime;
            Clock.UpdateProfitQuotaCurrentTime();
        }

        /// <summary>Host: what the ship holds when a save is loaded — its items, suits and teleporters.</summary>
        internal void SpawnShipContents()
        {
            // First spawns the first six items (Flashlight to Gold bar) in a row in the ship, x
            // from -1.5 to 1.0 in steps of 0.5, marked as in the ship and kept through rounds.
            // Only the Gold bar among them is scrap, so it alone gets value 80. Then unlockables 0
            // to 3, the two suits and two teleporters, are spawned if owned; each is recorded in
            // SpawnedShipUnlockables and counted in suitsPlaced if it is a suit.
            Transform ship = Round.elevatorTransform;
            for (int i = 0; i < 6; i++)
            {
                GameObject go = Object.Instantiate(Items[i].spawnPrefab, ship.position + new Vector3(i * 0.5f - 1.5f, 0.2f, 1.5f), Quaternion.identity, ship);
                GrabbableObject g = go.GetComponent<GrabbableObject>();
                g.isInShipRoom = g.isInElevator = true;
                g.scrapPersistedThroughRounds = true;
                if (Items[i].isScrap) g.SetScrapValue(80);
                go.GetComponent<NetworkObject>().Spawn();
            }
            for (int id = 0; id < 4; id++)
            {
                UnlockableItem u = Round.unlockablesList.unlockables[id];
                // The Green suit is skipped unless it has been bought; the teleporters always
                // spawn, because BuildShip marks them bought.
                if (!u.alreadyUnlocked && !u.hasBeenUnlockedByPlayer) continue;
                GameObject go = Object.Instantiate(u.prefabObject, ship.position + new Vector3(3f, 0f, id), Quaternion.identity, ship);
                go.GetComponent<NetworkObject>().Spawn();
                Round.SpawnedShipUnlockables[id] = go;
                if (u.unlockableType == 0) Round.suitsPlaced++;
            }
        }
    }
}
