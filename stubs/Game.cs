// Stand-in for the game's own classes (global namespace and GameNetcodeStuff), which can't be had here.
// Only the fields and methods that src/ and the example use; the game's logic is not rebuilt.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public class StartOfRound : NetworkBehaviour
{
    public UnlockablesList unlockablesList = new();
    public SelectableLevel currentLevel;
    public bool inShipPhase = true, shipHasLanded;
    public Transform elevatorTransform;
    public PlayerControllerB localPlayerController;

    void Awake() { }
    void Update() { }
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new();
}

public class UnlockableItem
{
    public string unlockableName;
    public int unlockableType, maxNumber;
    public bool spawnPrefab, alwaysInStock, IsPlaceable, canBeStored, hasBeenUnlockedByPlayer;
}

public class SelectableLevel : ScriptableObject
{
    public string sceneName;
}

public class Terminal : MonoBehaviour
{
    public TerminalNodesList terminalNodes = new();
    public int groupCredits;

    void Awake() { }
    void Start() { }
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = { };
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public CompatibleNoun[] compatibleNouns;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
    public CompatibleNoun(TerminalKeyword noun, TerminalNode result) { this.noun = noun; this.result = result; }
}

// What the terminal does for a word: here, what buying costs and which unlockable it marks bought.
public class TerminalNode : ScriptableObject
{
    public int itemCost, shipUnlockableID = -1;
}

public class InteractEvent : UnityEvent<PlayerControllerB> { }

public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip = "";
    public bool interactable = true, holdInteraction;
    public InteractEvent onInteract = new(), onInteractEarly = new(), onInteractEarlyOtherClients = new(), onStopInteract = new(), onCancelAnimation = new();
}

public class ShipLights : NetworkBehaviour { }
public class MineshaftElevatorController : NetworkBehaviour { }

public class Item : ScriptableObject
{
    public float verticalOffset;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool isHeld, isHeldByEnemy, isPocketed;
    public float fallTime = 1f; // 1 once it rests
    public Vector3 startFallingPosition, targetFloorPosition; // in its parent's space

    // The game's drop: it falls again from where it is to what lies below it.
    public void FallToGround()
    {
        fallTime = 0f;
        var from = transform.position;
        var to = (Physics.Raycast(from, Vector3.down, out var hit, 80f) ? hit.point : from) + Vector3.up * itemProperties.verticalOffset;
        var parent = transform.parent;
        startFallingPosition = parent ? parent.InverseTransformPoint(from) : from;
        targetFloorPosition = parent ? parent.InverseTransformPoint(to) : to;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerControlled, isPlayerDead, inSpecialInteractAnimation, isClimbingLadder;
        public CharacterController thisController;
    }
}
