// Stand-in for the game's round flow: GameDirector (+ gameState), RoundDirector and ExtractionPoint (+ State).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// The level's state machine: Load until LevelGenerator.Generated, a short Start, then Main. In a run level the master
/// starts the outro once every extraction is complete and every living player stands in the truck (then changes level),
/// and goes to Death when every player is dead (then the arena).
/// </summary>
public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End, EndWait, Death }

    public static GameDirector instance;
    public gameState currentState = gameState.Load;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public bool LevelCompleted;
    public bool outroStart;
    public Camera MainCamera;
    public float startDuration = 0.25f, outroDuration = 1.5f, deathDuration = 2f;
    public float stateTimer;

    void Awake() { instance = this; }

    void Start() { if (!MainCamera) MainCamera = Camera.main; }

    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        PlayerList.RemoveAll(player => !player);
        stateTimer -= Time.deltaTime;
        switch (currentState)
        {
            case gameState.Load:
                if (LevelGenerator.Instance && LevelGenerator.Instance.Generated) { currentState = gameState.Start; stateTimer = startDuration; }
                break;
            case gameState.Start:
                if (stateTimer <= 0f) currentState = gameState.Main;
                break;
            case gameState.Main:
                if (SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.RunIsLevel()) CheckLevelEnd();
                break;
            case gameState.Outro:
                bool allDone = PlayerList.TrueForAll(player => player.outroDone);
                if (stateTimer <= 0f && (allDone || stateTimer <= -5f))
                {
                    currentState = gameState.EndWait;
                    if (SemiFunc.IsMasterClientOrSingleplayer() && RunManager.instance) RunManager.instance.ChangeLevel(true, false);
                }
                break;
            case gameState.Death:
                if (stateTimer <= 0f)
                {
                    currentState = gameState.EndWait;
                    if (SemiFunc.IsMasterClientOrSingleplayer() && RunManager.instance) RunManager.instance.ChangeLevel(false, true);
                }
                break;
        }
    }

    void CheckLevelEnd()
    {
        if (PlayerList.Count == 0) return;
        bool anyAlive = false, aliveInTruck = true;
        foreach (PlayerAvatar player in PlayerList)
        {
            if (player.deadSet) continue;
            anyAlive = true;
            if (!player.RoomVolumeCheck || !player.RoomVolumeCheck.inTruck) aliveInTruck = false;
        }
        if (!anyAlive) { DeathStart(); return; }
        if (RoundDirector.instance && RoundDirector.instance.allExtractionPointsCompleted && aliveInTruck) OutroStart();
    }

    /// <summary>The level is done: every player plays its outro, then the master changes level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OutroStart()
    {
        if (outroStart) return;
        outroStart = true;
        LevelCompleted = true;
        currentState = gameState.Outro;
        stateTimer = outroDuration;
        if (SemiFunc.IsMasterClientOrSingleplayer())
            foreach (PlayerAvatar player in PlayerList.ToArray())
                if (player) player.OutroStart();
    }

    public void DeathStart()
    {
        if (currentState == gameState.Death) return;
        currentState = gameState.Death;
        stateTimer = deathDuration;
    }
}

/// <summary>
/// The round: the haul goal, the extraction points and which one is active, the valuables in the active extraction
/// (dollarHaulList), completed extractions and the surplus carried to the next point.
/// </summary>
public class RoundDirector : MonoBehaviourPun
{
    public static RoundDirector instance;
    public List<GameObject> dollarHaulList = new List<GameObject>();
    public List<GameObject> extractionPointList = new List<GameObject>();
    public ExtractionPoint extractionPointCurrent;
    public int haulGoal;
    public int extractionHaulGoal;
    public int extractionPointSurplus;
    public int extractionPoints;
    public int extractionPointsCompleted;
    public int currentHaul;
    public int totalHaul;
    public int shopCost;
    public bool extractionPointActive;
    public bool allExtractionPointsCompleted;
    public bool roundStarted;
    /// <summary>Part of the level's total valuable value the team must extract.</summary>
    public float haulGoalFactor = 0.5f;

    void Awake() { instance = this; }

    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        dollarHaulList.RemoveAll(item => !item);
        extractionPointList.RemoveAll(point => !point);
        extractionPoints = extractionPointList.Count;
        float haul = 0f;
        foreach (GameObject item in dollarHaulList)
        {
            ValuableObject valuable = item.GetComponent<ValuableObject>();
            if (valuable) haul += valuable.dollarValueCurrent;
        }
        currentHaul = Mathf.RoundToInt(haul);
        if (!roundStarted && SemiFunc.IsMasterClientOrSingleplayer() && LevelGenerator.Instance && LevelGenerator.Instance.Generated && ValuablesReady()) StartRound();
    }

    static bool ValuablesReady()
    {
        foreach (ValuableObject valuable in FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
            if (!valuable.dollarValueSet) return false;
        return true;
    }

    /// <summary>Master: the goal is a share of every valuable's value, sent to everyone.</summary>
    public void StartRound()
    {
        roundStarted = true;
        float total = 0f;
        foreach (ValuableObject valuable in FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)) total += valuable.dollarValueOriginal;
        int goal = extractionPoints > 0 && !SemiFunc.RunIsShop() ? Mathf.Max(1000, Mathf.RoundToInt(total * haulGoalFactor / 100f) * 100) : 0;
        if (SemiFunc.IsMultiplayer()) photonView.RPC("StartRoundRPC", RpcTarget.All, goal);
        else StartRoundRPC(goal, default);
    }

    [PunRPC]
    public void StartRoundRPC(int _value, PhotonMessageInfo _info)
    {
        haulGoal = _value;
        roundStarted = true;
    }

    /// <summary>Any player asks the master to open an extraction point.</summary>
    public void RequestExtractionPointActivation(int _photonViewID)
    {
        if (!SemiFunc.IsMultiplayer()) RequestExtractionPointActivationRPC(_photonViewID, default);
        else if (PhotonNetwork.IsMasterClient) RequestExtractionPointActivationRPC(_photonViewID, new PhotonMessageInfo(PhotonNetwork.LocalPlayer, PhotonNetwork.ServerTimestamp, photonView));
        else photonView.RPC("RequestExtractionPointActivationRPC", RpcTarget.MasterClient, _photonViewID);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestExtractionPointActivationRPC(int photonViewID, PhotonMessageInfo _info)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || extractionPointActive) return;
        PhotonView view = PhotonView.Find(photonViewID);
        ExtractionPoint point = view ? view.GetComponent<ExtractionPoint>() : null;
        // Only the point's own button checks its lock and state; a request that arrives late is honoured as it is.
        if (!point) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC("ExtractionPointActivateRPC", RpcTarget.All, photonViewID);
        else ExtractionPointActivateRPC(photonViewID, default);
    }

    [PunRPC]
    public void ExtractionPointActivateRPC(int _photonViewID, PhotonMessageInfo _info)
    {
        PhotonView view = PhotonView.Find(_photonViewID);
        ExtractionPoint point = view ? view.GetComponent<ExtractionPoint>() : null;
        if (!point) return;
        extractionPointActive = true;
        extractionPointCurrent = point;
        foreach (GameObject other in extractionPointList)
        {
            ExtractionPoint otherPoint = other ? other.GetComponent<ExtractionPoint>() : null;
            if (otherPoint && otherPoint != point && otherPoint.currentState == ExtractionPoint.State.Idle) otherPoint.isLocked = true;
        }
        point.ActivateLocal();
    }

    [PunRPC]
    public void ExtractionPointsUnlockRPC(PhotonMessageInfo _info)
    {
        extractionPointActive = false;
        extractionPointCurrent = null;
        dollarHaulList.Clear();
        foreach (GameObject other in extractionPointList)
        {
            ExtractionPoint point = other ? other.GetComponent<ExtractionPoint>() : null;
            if (point) point.isLocked = false;
        }
    }

    /// <summary>Every client counts a completed point; the master then unlocks the others.</summary>
    public void ExtractionCompleted(ExtractionPoint _point)
    {
        extractionPointsCompleted++;
        if (extractionPointsCompleted >= extractionPoints) allExtractionPointsCompleted = true;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC("ExtractionPointsUnlockRPC", RpcTarget.All);
        else ExtractionPointsUnlockRPC(default);
    }
}

/// <summary>
/// Where valuables (or, in the shop, bought items) leave the level. Idle → (OnClick, via RoundDirector) Active → haul
/// reaches the goal → Success → Extracting (objects destroyed, money credited) → Surplus (haul above goal) → Complete.
/// A point whose goal the carried surplus already covers goes to TaxReturn. The master sets states (StateSetRPC).
/// </summary>
public class ExtractionPoint : MonoBehaviourPun
{
    public enum State { Idle, Active, Complete, Success, Warning, Cancel, Extracting, Surplus, TaxReturn }

    public GameObject extractionArea;
    public int haulGoal;
    public bool isLocked;
    public bool isShop;
    public State currentState = State.Idle;
    public State stateSetTo = State.Idle;
    public bool stateStart;
    public bool settingState;
    public float stateTimer;
    public bool haulGoalFetched;
    public bool taxReturn;
    public int extractionHaul;
    public int haulSurplus;
    public float areaRadius = 1.6f, areaHeight = 3f;
    public float successDuration = 0.5f, extractingDuration = 1f, surplusDuration = 0.5f, warningDuration = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        if (!extractionArea)
        {
            Transform area = transform.Find("Extraction Area");
            extractionArea = area ? area.gameObject : gameObject;
        }
    }

    void Start()
    {
        if (RoundDirector.instance && !RoundDirector.instance.extractionPointList.Contains(gameObject)) RoundDirector.instance.extractionPointList.Add(gameObject);
        if (SemiFunc.RunIsShop()) isShop = true;
        if (SemiFunc.IsMasterClientOrSingleplayer()) StateSet(State.Idle);
    }

    /// <summary>The player's button: opens an idle, unlocked point; on an active point tries to extract now.</summary>
    public void OnClick()
    {
        if (currentState == State.Idle)
        {
            if (!isLocked && RoundDirector.instance) RoundDirector.instance.RequestExtractionPointActivation(photonView.ViewID);
        }
        else if (currentState == State.Active) StateSet(ReadyToExtract() ? State.Success : State.Warning);
    }

    /// <summary>Runs on every client when RoundDirector activates this point; the master sets the goal and state.</summary>
    public void ActivateLocal()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        RoundDirector round = RoundDirector.instance;
        int remaining = round ? Mathf.Max(1, round.extractionPoints - round.extractionPointsCompleted) : 1;
        int goal = isShop || !round ? 0 : Mathf.Max(0, round.haulGoal / Mathf.Max(1, round.extractionPoints));
        HaulGoalSet(goal);
        if (!isShop && round && goal > 0 && round.extractionPointSurplus >= goal && remaining > 0) StateSet(State.TaxReturn);
        else StateSet(State.Active);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HaulGoalSet(int _value)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC("HaulGoalSetRPC", RpcTarget.All, _value);
        else HaulGoalSetRPC(_value, default);
    }

    [PunRPC]
    public void HaulGoalSetRPC(int _value, PhotonMessageInfo _info)
    {
        haulGoal = _value;
        haulGoalFetched = true;
        if (RoundDirector.instance) RoundDirector.instance.extractionHaulGoal = _value;
    }

    [PunRPC]
    public void ExtractionPointSurplusRPC(int _value, PhotonMessageInfo _info)
    {
        if (RoundDirector.instance) RoundDirector.instance.extractionPointSurplus = _value;
    }

    /// <summary>Master: asks every client to switch to the state.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSet(State _state)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        stateSetTo = _state;
        settingState = true;
        if (SemiFunc.IsMultiplayer()) photonView.RPC("StateSetRPC", RpcTarget.All, _state);
        else StateSetRPC(_state, default);
    }

    [PunRPC]
    public void StateSetRPC(State _state, PhotonMessageInfo _info)
    {
        currentState = _state;
        stateSetTo = _state;
        stateStart = true;
        stateTimer = 0f;
        settingState = false;
    }

    void Update()
    {
        if (stateTimer > 0f) stateTimer = Mathf.Max(0f, stateTimer - Time.deltaTime);
        // The local player presses the point's button (Interact) while standing by it.
        PlayerAvatar local = PlayerAvatar.instance;
        if (local && InputManager.instance && InputManager.instance.KeyDown(InputKey.Interact) && Vector3.Distance(local.transform.position, transform.position) <= areaRadius + 1.5f) OnClick();
        bool master = SemiFunc.IsMasterClientOrSingleplayer();
        switch (currentState)
        {
            case State.Idle:
                stateStart = false;
                break;
            case State.Active:
                stateStart = false;
                if (master) UpdateHaul();
                break;
            case State.Success:
                Timed(successDuration, master, () => StateSet(State.Extracting));
                break;
            case State.Warning:
                Timed(warningDuration, master, () => StateSet(State.Active));
                break;
            case State.Cancel:
                Timed(0.25f, master, () =>
                {
                    StateSet(State.Idle);
                    RoundDirector round = RoundDirector.instance;
                    if (!round) return;
                    if (SemiFunc.IsMultiplayer()) round.photonView.RPC("ExtractionPointsUnlockRPC", RpcTarget.All);
                    else round.ExtractionPointsUnlockRPC(default);
                });
                break;
            case State.Extracting:
                Timed(extractingDuration, master, Extract);
                break;
            case State.Surplus:
                Timed(surplusDuration, master, () => StateSet(State.Complete));
                break;
            case State.Complete:
                StateComplete();
                break;
            case State.TaxReturn:
                StateTaxReturn();
                break;
        }
    }

    // First frame of a state starts its timer; when it runs out the master moves on.
    void Timed(float duration, bool master, System.Action next)
    {
        if (stateStart) { stateStart = false; stateTimer = duration; return; }
        if (stateTimer <= 0f && master && !settingState) next();
    }

    bool ReadyToExtract()
    {
        if (isShop) { int cost = ShoppingCost(); return cost > 0 && cost <= SemiFunc.StatGetRunCurrency(); }
        return haulGoal > 0 && extractionHaul >= haulGoal;
    }

    /// <summary>Master: keeps dollarHaulList = valuables inside this area, and moves on when the goal is reached.</summary>
    void UpdateHaul()
    {
        RoundDirector round = RoundDirector.instance;
        if (!round) return;
        float haul = 0f;
        foreach (ValuableObject valuable in FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
        {
            bool inside = Inside(valuable.transform.position) && valuable.physGrabObject && !valuable.physGrabObject.dead;
            bool listed = round.dollarHaulList.Contains(valuable.gameObject);
            if (inside) haul += valuable.dollarValueCurrent;
            if (inside == listed) continue;
            if (SemiFunc.IsMultiplayer() && valuable.photonView) valuable.photonView.RPC(inside ? "AddToDollarHaulListRPC" : "RemoveFromDollarHaulListRPC", RpcTarget.All);
            else if (inside) valuable.AddToDollarHaulListRPC();
            else valuable.RemoveFromDollarHaulListRPC();
        }
        extractionHaul = Mathf.RoundToInt(haul);
        if (isShop) SemiFunc.ShopUpdateCost();
        if (!settingState && ReadyToExtract()) StateSet(State.Success);
    }

    public bool Inside(Vector3 position)
    {
        Transform area = extractionArea ? extractionArea.transform : transform;
        foreach (Collider collider in area.GetComponents<Collider>())
            if (collider && collider.enabled && collider.isTrigger) return collider.bounds.Contains(position);
        Vector3 delta = position - area.position;
        return new Vector2(delta.x, delta.z).magnitude <= areaRadius && delta.y >= -1f && delta.y <= areaHeight;
    }

    /// <summary>Total price (thousands) of the shop items standing in this area.</summary>
    public int ShoppingCost()
    {
        int cost = 0;
        foreach (ItemAttributes item in FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
            if (item.shopItem && Inside(item.transform.position)) cost += item.value;
        return cost;
    }

    /// <summary>Master: the haul (or the purchase) leaves the level.</summary>
    void Extract()
    {
        if (isShop)
        {
            DestroyAllPhysObjectsInShoppingList();
            StateSet(State.Complete);
            return;
        }
        int haul = extractionHaul;
        StatsManager stats = StatsManager.instance;
        if (stats) { stats.AddRunStat("currency", haul / 1000); stats.AddRunStat("totalHaul", haul / 1000); }
        if (RoundDirector.instance) RoundDirector.instance.totalHaul += haul;
        DestroyAllPhysObjectsInHaulList();
        haulSurplus = Mathf.Max(0, haul - haulGoal);
        if (haulSurplus > 0)
        {
            int carried = (RoundDirector.instance ? RoundDirector.instance.extractionPointSurplus : 0) + haulSurplus;
            if (SemiFunc.IsMultiplayer()) photonView.RPC("ExtractionPointSurplusRPC", RpcTarget.All, carried);
            else ExtractionPointSurplusRPC(carried, default);
            StateSet(State.Surplus);
        }
        else StateSet(State.Complete);
    }

    /// <summary>Destroys every valuable of the haul list, except players' death heads.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInHaulList()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !RoundDirector.instance || !GameDirector.instance) return;
        var heads = new List<PhysGrabObject>();
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList) heads.Add(player.playerDeathHead.physGrabObject);
        foreach (GameObject item in RoundDirector.instance.dollarHaulList.ToArray())
        {
            PhysGrabObject body = item ? item.GetComponent<PhysGrabObject>() : null;
            if (!body || heads.Contains(body)) continue;
            ValuableObject valuable = item.GetComponent<ValuableObject>();
            if (valuable) valuable.committedToExtraction = true;
            body.DestroyPhysGrabObject();
        }
    }

    /// <summary>Buys every shop item standing in the area: pays, records the purchase and removes it (death heads excepted).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInShoppingList()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !GameDirector.instance) return;
        var heads = new List<PhysGrabObject>();
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList) heads.Add(player.playerDeathHead.physGrabObject);
        StatsManager stats = StatsManager.instance;
        foreach (ItemAttributes item in FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
        {
            if (!item.shopItem || !Inside(item.transform.position)) continue;
            PhysGrabObject body = item.GetComponent<PhysGrabObject>();
            if (!body || heads.Contains(body)) continue;
            if (stats)
            {
                if (stats.GetRunStatCurrency() < item.value) continue;
                stats.AddRunStat("currency", -item.value);
                if (item.item) stats.ItemPurchase(item.item.itemAssetName);
            }
            body.DestroyPhysGrabObject();
        }
        SemiFunc.ShopUpdateCost();
    }

    /// <summary>First frame of Complete: counts the point as done.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateComplete()
    {
        if (!stateStart) return;
        stateStart = false;
        stateTimer = 0f;
        if (RoundDirector.instance) RoundDirector.instance.ExtractionCompleted(this);
    }

    /// <summary>First frame of TaxReturn: the carried surplus pays this point's goal; the rest is credited.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateTaxReturn()
    {
        if (!stateStart) return;
        stateStart = false;
        stateTimer = 0f;
        if (taxReturn) return;
        taxReturn = true;
        RoundDirector round = RoundDirector.instance;
        if (!round) return;
        haulSurplus = Mathf.Max(0, round.extractionPointSurplus - haulGoal);
        if (SemiFunc.IsMasterClientOrSingleplayer() && StatsManager.instance) StatsManager.instance.AddRunStat("currency", haulGoal / 1000);
        round.extractionPointSurplus = haulSurplus;
        round.ExtractionCompleted(this);
    }
}
