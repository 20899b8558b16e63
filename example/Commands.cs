/*
 * Turns each typed line into one game action for the local player. Run splits the line into words,
 * and Do picks the action by its first word and calls into the objects World built. A bad or
 * missing argument ends in that verb's usage text rather than an exception. After every line
 * except quit, Run calls Engine.Step and then ShowHud, so whatever the action caused is printed
 * before the next line is read. Between lines, the only state kept is how much of the HUD has
 * already been printed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>One player action a line, carried out in the game as the local player.</summary>
    internal sealed class Commands
    {
        private readonly World world;
        /// <summary>
        /// Called by the wait action with the seconds given.
        /// </summary>
        private readonly Action<float> wait;
        /// <summary>
        /// Counts of HUD tips and chat messages already printed; ShowHud prints only entries at or
        /// past these indices, and the counters only move forward.
        /// </summary>
        private int tipsShown, chatShown;
        private string signalShown = "";

        internal Commands(World world, Action<float> wait)
        {
            this.world = world;
            this.wait = wait;
        }

        /// <summary>
        /// Help text per verb. PrintUsage matches the lowercased verb exactly against Name, so
        /// these names must equal the case labels in Do for the right line to show.
        /// </summary>
        private static readonly (string Name, string Usage)[] Usage =
        {
            ("lever", "lever                      pull the ship's lever (land, or take off)"),
            ("route", "route <0-2>                route the ship to a moon (2 is the Company)"),
            ("buy", "buy <item name>|suit|furniture|vehicle"),
            ("grab", "grab <item name>           pick up the nearest such item"),
            ("drop", "drop                       drop the held item"),
            ("slot", "slot <0-3>                 switch to an inventory slot"),
            ("use", "use                        use the held item (switch on/off, shake, fire)"),
            ("safety", "safety                     toggle the held shotgun's safety"),
            ("clipboard", "clipboard                  turn the ship clipboard's page"),
            ("move", "move <furniture id> <x> <y> <z> [yaw]"),
            ("store", "store <furniture id>       put furniture into storage"),
            ("unstore", "unstore <furniture id>     take furniture out of storage"),
            ("wear", "wear <suit id>             put on a suit"),
            ("lights", "lights                     flip the ship's lights"),
            ("door", "door <left|right>          open or close a closet door"),
            ("switch", "switch <furniture id>      flip a piece of furniture's switch"),
            ("tv", "tv <on|off>                switch the TV"),
            ("teleport", "teleport [inverse]         press a teleporter's button"),
            ("radar", "radar                      switch the map screen to the next target"),
            ("spend", "spend <credits>            spend group credits"),
            ("hurt", "hurt <damage>              take damage"),
            ("die", "die <cause> [by <enemy>] [nobody] [at ship|outside|inside]"),
            ("go", "go <ship|outside|inside>   walk somewhere"),
            ("chat", "chat <message>             type in chat"),
            ("transmit", "transmit <message>         transmit on the terminal's signal translator"),
            ("config", "config <key> <value>       change a Lethal:Zero config entry"),
            ("rng", "rng <site> [player <n>|item <name>]   draw from LoopRng as another plug-in would"),
            ("wait", "wait <seconds>             let time pass"),
            ("state", "state                      print what the jobs change"),
            ("quit", "quit"),
        };

        private static PlayerControllerB Me => GameNetworkManager.Instance.localPlayerController;

        /// <summary>Carries out one line; false once the player quits.</summary>
        internal bool Run(string line)
        {
            // Example: "  buy  Gold bar " gives the words buy, Gold and bar, so verb is "buy" and
            // rest is "Gold bar"; this is how multi-word item names and messages reach Do.
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            string verb = words[0].ToLowerInvariant();
            string rest = string.Join(' ', words.Skip(1));
            try
            {
                if (verb == "quit" || verb == "exit") return false;
                if (!Do(verb, words, rest)) PrintUsage(verb);
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                // Bad numbers, absent arguments (reading past the end of the words), unknown
                // furniture ids and unknown door sides all end here and show the verb's usage; any
                // other exception passes out of Run.
                PrintUsage(verb);
            }
            // Runs whether the action succeeded, printed its usage or threw a caught exception, so
            // each non-blank line moves the game on once before the HUD is read.
            Engine.Step();
            ShowHud();
            return true;
        }

        /// <summary>
        /// Prints only the usage line whose name equals the verb; for help, or for a verb with no
        /// entry, it prints every line, with an "Unknown action" header in the latter case.
        /// </summary>
        private static void PrintUsage(string verb)
        {
            var known = Usage.Where(u => u.Name == verb).ToList();
            if (known.Count == 0 && verb != "help") Console.WriteLine($"Unknown action '{verb}'. Actions:");
            foreach (var (_, usage) in known.Count > 0 ? known : Usage.ToList()) Console.WriteLine("  " + usage);
        }

        private static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);
        private static float Float(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns false when the verb is unknown or an argument is out of range, which makes Run
        /// print usage; true means the action was handled, even if it only printed why nothing
        /// happened.
        /// </summary>
        private bool Do(string verb, string[] w, string rest)
        {
            StartOfRound sor = world.Round;
            switch (verb)
            {
                case "help": PrintUsage(verb); return true;
                case "state": State.Print(world); return true;
                case "lever": UnityEngine.Object.FindObjectOfType<StartMatchLever>().PullLever(); return true;
                case "route":
                    // Example: with the three moons World builds, "route 3" fails the check below
                    // and prints usage, while "route 2" routes to the last moon.
                    int moon = Int(w[1]);
                    if (moon < 0 || moon >= sor.levels.Length) return false;
                    sor.ChangeLevelServerRpc(moon, world.Terminal.groupCredits);
                    return true;
                case "buy": return Buy(rest);
                case "grab":
                    // Picks the nearest item not already held whose name matches the rest of the
                    // line regardless of case, measuring distance from the local player.
                    GrabbableObject item = UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
                        .Where(g => !g.isHeld && g.itemProperties.itemName.Equals(rest, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(g => Vector3.Distance(g.transform.position, Me.transform.position)).FirstOrDefault();
                    if (item == null) { Console.WriteLine($"No '{rest}' lies around."); return true; }
                    if (!Me.GrabObject(item)) Console.WriteLine("Your hands are full.");
                    return true;
                case "drop": Me.DiscardHeldObject(); return true;
                case "slot":
                    // Out-of-range slots are clamped rather than rejected: "slot 7" picks 3 and
                    // "slot -2" picks 0.
                    int slot = Mathf.Clamp(Int(w[1]), 0, 3);
                    Me.SwitchToItemSlot(slot);
                    Me.SwitchToItemSlotServerRpc(slot);
                    return true;
                case "use":
                    GrabbableObject held = Me.ItemSlots[Me.currentItemSlot];
                    if (held == null) { Console.WriteLine("You hold nothing."); return true; }
                    held.ItemActivate(!held.isBeingUsed);
                    return true;
                case "safety":
                    if (Me.ItemSlots[Me.currentItemSlot] is ShotgunItem gun) gun.ToggleSafety();
                    else Console.WriteLine("You hold no shotgun.");
                    return true;
                case "clipboard": world.Clipboard.GetComponent<ClipboardItem>().ItemActivate(true); return true;
                case "move":
                    // The words are id, x, y, z and an optional yaw given as the Y component of
                    // the rotation; the other two components are always zero. Piece throws
                    // ArgumentException for an unknown id, which Run reports as usage.
                    ShipBuildModeManager.Instance.PlaceShipObject(new Vector3(Float(w[2]), Float(w[3]), Float(w[4])),
                        new Vector3(0f, w.Length > 5 ? Float(w[5]) : 0f, 0f), Piece(Int(w[1])));
                    return true;
                // Piece is called here only so that an id no furniture carries fails with usage
                // before the RPC is sent.
                case "store": Piece(Int(w[1])); ShipBuildModeManager.Instance.StoreObjectServerRpc(Int(w[1])); return true;
                case "unstore": sor.ReturnUnlockableFromStorageServerRpc(Int(w[1])); return true;
                case "wear": UnlockableSuit.SwitchSuitForPlayer(Me, Int(w[1])); return true;
                case "lights": sor.shipRoomLights.ToggleShipLights(); return true;
                case "door":
                    (w[1] == "left" ? sor.closetLeftDoor : w[1] == "right" ? sor.closetRightDoor : throw new FormatException()).TriggerAnimation(Me);
                    return true;
                case "switch": Piece(Int(w[1])).parentObject.GetComponentInChildren<AnimatedObjectTrigger>().TriggerAnimation(Me); return true;
                case "tv": UnityEngine.Object.FindObjectOfType<TVScript>().TurnTVOnOff(w[1] == "on"); return true;
                case "teleport":
                    bool inverse = rest == "inverse";
                    ShipTeleporter teleporter = UnityEngine.Object.FindObjectsOfType<ShipTeleporter>().FirstOrDefault(t => t.isInverseTeleporter == inverse);
                    if (teleporter == null) Console.WriteLine("The ship has no such teleporter.");
                    else teleporter.PressTeleportButtonOnLocalClient();
                    return true;
                case "radar": sor.mapScreen.SwitchRadarTargetForward(true); return true;
                // Credits never drop below zero: with 900 credits, "spend 1000" leaves 0.
                case "spend": world.Terminal.groupCredits = Mathf.Max(0, world.Terminal.groupCredits - Int(w[1])); return true;
                case "hurt": Me.DamagePlayer(Int(w[1])); return true;
                case "die": return Die(w);
                case "go": return Go(w[1]);
                case "chat":
                    Me.isTypingChat = true;
                    world.Hud.chatTextField.text = rest;
                    world.Hud.SubmitChat_performed(new UnityEngine.InputSystem.InputAction.CallbackContext(UnityEngine.InputSystem.InputActionPhase.Performed));
                    return true;
                case "transmit":
                    world.Terminal.currentText = "transmit " + rest;
                    world.Terminal.ParsePlayerSentence();
                    return true;
                case "config": return SetConfig(w);
                case "rng": return Rng.Draw(w);
                case "wait": wait(Float(w[1])); return true;
                default: return false;
            }
        }

        /// <summary>
        /// Searches inactive objects too, so stored or disabled furniture is still found; an id no
        /// piece carries throws ArgumentException, which Run turns into usage.
        /// </summary>
        private static PlaceableShipObject Piece(int id) =>
            UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>(true).FirstOrDefault(p => p.unlockableID == id)
            ?? throw new ArgumentException("no such furniture");

        /// <summary>
        /// "suit" and "furniture" map to fixed unlockable indices: 1 is the second suit World adds,
        /// and FurnitureRecordPlayer is 5. "vehicle" buys vehicle 0 at World.VehiclePrice. Any
        /// other text is looked up by name in World.Items, and its index there is the id passed to
        /// BuyItem. Items worth zero credits, such as scrap and the shotgun, never match and give
        /// usage.
        /// </summary>
        private bool Buy(string what)
        {
            StartOfRound sor = world.Round;
            Terminal t = world.Terminal;
            int unlockable = what == "suit" ? 1 : what == "furniture" ? World.FurnitureRecordPlayer : -1;
            if (unlockable >= 0)
            {
                UnlockableItem u = sor.unlockablesList.unlockables[unlockable];
                if (u.hasBeenUnlockedByPlayer || t.groupCredits < u.price) { Console.WriteLine("Can't buy that now."); return true; }
                // The credits argument is what remains after the price: buying the suit (price 60)
                // with 900 credits passes 840.
                sor.BuyShipUnlockableServerRpc(unlockable, t.groupCredits - u.price);
                // An unlockable without a spawn prefab, such as the record player World puts in
                // storage, is also taken out of storage after the purchase.
                if (!u.spawnPrefab) sor.ReturnUnlockableFromStorageServerRpc(unlockable);
                return true;
            }
            if (what == "vehicle") { t.BuyVehicle(0, World.VehiclePrice); return true; }
            int id = world.Items.FindIndex(i => i.itemName.Equals(what, StringComparison.OrdinalIgnoreCase) && i.creditsWorth > 0);
            if (id < 0) return false;
            if (t.BuyItem(id) == null) Console.WriteLine("Not enough credits.");
            return true;
        }

        /// <summary>
        /// Teleports the local player. "ship" is the ship's elevator transform, "outside" is 30
        /// units along z from it, and "inside" is a fixed point far below. With World's ship at (0,
        /// 0, -14), outside is (0, 0, 16). An unknown place returns false so callers can show
        /// usage.
        /// </summary>
        private bool Go(string where)
        {
            Vector3 ship = world.Round.elevatorTransform.position;
            Vector3? to = where switch
            {
                "ship" => ship,
                "outside" => ship + new Vector3(0f, 0f, 30f),
                "inside" => new Vector3(10f, -200f, 10f),
                _ => null,
            };
            if (to == null) return false;
            Me.TeleportPlayer(to.Value);
            return true;
        }

        /// <summary>
        /// The cause comes first. After it, "by &lt;enemy&gt;", "nobody" and "at &lt;place&gt;" may
        /// follow in any order, for example "die &lt;cause&gt; nobody at outside by owl".
        /// </summary>
        private bool Die(string[] w)
        {
            if (w.Length < 2 || !Enum.TryParse(w[1], true, out CauseOfDeath cause)) return false;
            PlayerControllerB me = Me;
            // Index 0 is the verb, so a keyword that is found is always above 0; a keyword given
            // as the last word makes reading the next word throw, which Run reports as usage.
            int by = Array.IndexOf(w, "by"), at = Array.IndexOf(w, "at");
            // The move and an engine step happen before any enemy is created, so the enemy appears
            // at the new position and the death happens there.
            if (at > 0 && !Go(w[at + 1])) return false;
            Engine.Step();
            if (by > 0)
            {
                // Looked up lowercased to match World's keys: owl, giant, crawler and bee.
                if (!world.Enemies.TryGetValue(w[by + 1].ToLowerInvariant(), out EnemyType type)) return false;
                GameObject go = UnityEngine.Object.Instantiate(world.EnemyPrefab, me.transform.position, Quaternion.identity);
                var enemy = go.GetComponent<EnemyAI>();
                enemy.enemyType = type;
                enemy.inSpecialAnimationWithPlayer = me;
                if (NetworkManager.Singleton.IsServer) enemy.NetworkObject.Spawn();
                me.inAnimationWithEnemy = enemy;
            }
            // The word nobody anywhere in the line turns the second argument off; the force vector
            // is always zero.
            me.KillPlayer(Vector3.zero, !w.Contains("nobody"), cause);
            return true;
        }

        /// <summary>
        /// Searches the config entries of every loaded BepInEx plug-in and takes the first whose
        /// key matches the second word regardless of case. Everything after the key, joined with
        /// spaces, becomes the new value in serialized text form. The entry and its value read back
        /// are printed, which shows how the text was parsed. A missing key or value returns false.
        /// </summary>
        private static bool SetConfig(string[] w)
        {
            ConfigEntryBase entry = Chainloader.PluginInfos.Values.SelectMany(i => i.Instance.Config.Entries)
                .FirstOrDefault(e => e.Definition.Key.Equals(w[1], StringComparison.OrdinalIgnoreCase));
            if (entry == null || w.Length < 3) return false;
            entry.SetSerializedValue(string.Join(' ', w.Skip(2)));
            Console.WriteLine($"{entry.Definition} = {entry.GetSerializedValue()}");
            return true;
        }

        /// <summary>What the HUD has shown since the last action: tips, chat and the signal translator.</summary>
        internal void ShowHud()
        {
            HUDManager hud = world.Hud;
            for (; tipsShown < hud.displayedTips.Count; tipsShown++) Console.WriteLine("[HUD tip] " + hud.displayedTips[tipsShown]);
            for (; chatShown < hud.ChatMessageHistory.Count; chatShown++) Console.WriteLine("[chat] " + hud.ChatMessageHistory[chatShown]);
            // The assignment inside the call records the new text, so the same text is not printed
            // again until it changes.
            if (hud.signalTranslatorText != signalShown) Console.WriteLine("[signal translator] " + (signalShown = hud.signalTranslatorText));
        }
    }
}
