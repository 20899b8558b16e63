// Stand-in for the game's HUD, terminal and network manager (the game can't be had here): tips, chat, the
// signal translator, health, item slots and the listener's low-pass filter; the terminal's credits, orders and
// transmit; who the local player is and how many are connected. What the HUD shows is kept in lists the host
// program reads.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;
    public int connectedPlayers = 1;

    private void Awake() => Instance = this;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;

    public TMP_InputField chatTextField;
    public readonly List<string> ChatMessageHistory = new List<string>();
    public readonly List<string> displayedTips = new List<string>();
    public string signalTranslatorText = "";
    public string healthText = "100";
    public string weightCounter = "0 lb";
    public bool hudHidden;
    public ScreenShakeType? lastShake;
    public Image shipLeavingEarlyIcon;
    public Image[] itemSlotIcons;
    public Image itemOnlySlotIcon;
    public Animator quotaAnimator;
    public Animator LoadingScreen;
    public AudioLowPassFilter audioListenerLowPass;

    private void Awake() => Instance = this;

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
        => displayedTips.Add((isWarning ? "[warning] " : "") + headerText + ": " + bodyText);

    public void HideHUD(bool hide) => hudHidden = hide;

    public void UpdateHealthUI(int health, bool hurtPlayer = true) => healthText = health.ToString();

    public void ShakeCamera(ScreenShakeType shakeType) => lastShake = shakeType;

    /// <summary>The chat key: the local player's typed message goes to everyone's chat.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitChat_performed(InputAction.CallbackContext context)
    {
        PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
        if (!context.performed || local == null || !local.isTypingChat) return;
        string text = chatTextField.text;
        if (!string.IsNullOrEmpty(text)) AddTextToChatOnServer(text, (int)local.playerClientId);
        chatTextField.text = "";
        local.isTypingChat = false;
    }

    public void AddTextToChatOnServer(string chatMessage, int playerId)
    {
        if (ServerRpcSkip(nameof(AddTextToChatOnServer), chatMessage, playerId)) return;
        AddPlayerChatMessageClientRpc(chatMessage, playerId);
    }

    public void AddPlayerChatMessageClientRpc(string chatMessage, int playerId)
    {
        if (ClientRpcSkip(nameof(AddPlayerChatMessageClientRpc), chatMessage, playerId)) return;
        ChatMessageHistory.Add($"{StartOfRound.Instance.allPlayerScripts[playerId].playerUsername}: {chatMessage}");
    }

    /// <summary>The signal translator's message, shown on every HUD.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseSignalTranslatorServerRpc(string signalMessage)
    {
        if (ServerRpcSkip(nameof(UseSignalTranslatorServerRpc), signalMessage)) return;
        UseSignalTranslatorClientRpc(signalMessage);
    }

    public void UseSignalTranslatorClientRpc(string signalMessage)
    {
        if (ClientRpcSkip(nameof(UseSignalTranslatorClientRpc), signalMessage)) return;
        signalTranslatorText = signalMessage;
    }
}

public class Terminal : NetworkBehaviour
{
    public int groupCredits = 60;
    public bool hasWarrantyTicket;
    public List<int> orderedItemsFromTerminal = new List<int>();
    public int orderedVehicleFromTerminal = -1;
    public int numberOfItemsInDropship;
    public bool vehicleInDropship;
    /// <summary>What the player has typed on the terminal's screen.</summary>
    public string currentText = "";
    public string screenText = "";

    /// <summary>Reads the typed sentence; "transmit" sends the rest through the signal translator.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string ParsePlayerSentence()
    {
        string sentence = currentText.Trim();
        currentText = "";
        if (sentence.StartsWith("transmit ", System.StringComparison.OrdinalIgnoreCase))
        {
            string message = sentence.Substring(9).Trim();
            if (message.Length > 0) HUDManager.Instance.UseSignalTranslatorServerRpc(message);
            return screenText = "Transmitting...";
        }
        return screenText = "[There was no action supplied with the word.]";
    }

    /// <summary>Host: an item bought on the terminal is paid for and delivered into the ship.</summary>
    public GrabbableObject BuyItem(int itemId)
    {
        StartOfRound sor = StartOfRound.Instance;
        Item item = sor.allItemsList.itemsList[itemId];
        if (groupCredits < item.creditsWorth) return null;
        groupCredits -= item.creditsWorth;
        orderedItemsFromTerminal.Add(itemId);
        GameObject go = Instantiate(item.spawnPrefab, sor.elevatorTransform.position + Vector3.forward, Quaternion.identity, sor.elevatorTransform);
        GrabbableObject g = go.GetComponent<GrabbableObject>();
        g.isInShipRoom = g.isInElevator = true;
        go.GetComponent<NetworkObject>().Spawn();
        orderedItemsFromTerminal.Remove(itemId);
        return g;
    }

    /// <summary>Host: the vehicle bought on the terminal arrives on the ship's magnet.</summary>
    public void BuyVehicle(int vehicleId, int price)
    {
        StartOfRound sor = StartOfRound.Instance;
        if (groupCredits < price || sor.attachedVehicle != null) return;
        groupCredits -= price;
        GameObject go = Instantiate(sor.VehiclesList[vehicleId], sor.magnetPoint.position + sor.magnetPoint.forward * 5f, Quaternion.identity, RoundManager.Instance.VehiclesContainer);
        sor.attachedVehicle = go.GetComponent<VehicleController>();
        sor.attachedVehicle.NetworkObject.Spawn();
        sor.isObjectAttachedToMagnet = true;
        sor.magnetOn = true;
    }
}
