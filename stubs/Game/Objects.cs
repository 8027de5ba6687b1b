// Stand-in for the game's grabbable physics objects: PhysGrabObject, StaticGrabObject, PhysGrabObjectImpactDetector,
// RoomVolumeCheck, ValuableObject and ValuableDirector.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// A body players can grab. Each FixedUpdate counts down the Override* timers and applies them to the Rigidbody
/// (kinematic, no gravity, mass, drag); when a timer runs out the body gets back what it had before.
/// </summary>
public class PhysGrabObject : MonoBehaviour
{
    public PhotonView photonView;
    public Rigidbody rb;
    public bool dead, grabbed, isEnemy, isPlayer, isValuable, isCart;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public Vector3 centerPoint;
    public float massOriginal = 1f;
    public RoomVolumeCheck roomVolumeCheck;
    public PhysGrabObjectImpactDetector impactDetector;
    public float overrideIndestructibleTimer, overrideZeroGravityTimer, overrideKinematicTimer;
    public float overrideMassTimer, overrideMassValue, overrideDragTimer, overrideDragValue, networkTrackerOverrideTimer;
    bool kinematicApplied, kinematicSaved, gravityApplied, gravitySaved, massApplied, dragApplied;
    float dragSaved;

    public bool IsIndestructible => overrideIndestructibleTimer > 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        rb = GetComponent<Rigidbody>();
        photonView = GetComponent<PhotonView>();
        if (rb) massOriginal = rb.mass;
        roomVolumeCheck = GetComponent<RoomVolumeCheck>();
        if (!roomVolumeCheck) roomVolumeCheck = gameObject.AddComponent<RoomVolumeCheck>();
        Classify();
    }

    void Start()
    {
        if (!rb) { rb = GetComponent<Rigidbody>(); if (rb) massOriginal = rb.mass; }
        if (!photonView) photonView = GetComponent<PhotonView>();
        Classify();
    }

    void Classify()
    {
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        isValuable = GetComponent<ValuableObject>();
        isCart = GetComponent<PhysGrabCart>();
        isEnemy |= (bool)GetComponent<EnemyRigidbody>();
        isPlayer |= (bool)GetComponent<PlayerTumble>();
    }

    public void OverrideIndestructible(float time = 0.1f) { overrideIndestructibleTimer = Mathf.Max(overrideIndestructibleTimer, time); }
    public void OverrideZeroGravity(float time = 0.1f) { overrideZeroGravityTimer = Mathf.Max(overrideZeroGravityTimer, time); }
    public void OverrideKinematic(float time = 0.1f) { overrideKinematicTimer = Mathf.Max(overrideKinematicTimer, time); }
    public void OverrideMass(float value, float time = 0.1f) { overrideMassValue = value; overrideMassTimer = Mathf.Max(overrideMassTimer, time); }
    public void OverrideDrag(float value, float time = 0.1f) { overrideDragValue = value; overrideDragTimer = Mathf.Max(overrideDragTimer, time); }
    public void NetworkTrackerOverride(float time) { networkTrackerOverrideTimer = Mathf.Max(networkTrackerOverrideTimer, time); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        overrideIndestructibleTimer = Mathf.Max(0f, overrideIndestructibleTimer - dt);
        overrideZeroGravityTimer = Mathf.Max(0f, overrideZeroGravityTimer - dt);
        overrideKinematicTimer = Mathf.Max(0f, overrideKinematicTimer - dt);
        overrideMassTimer = Mathf.Max(0f, overrideMassTimer - dt);
        overrideDragTimer = Mathf.Max(0f, overrideDragTimer - dt);
        networkTrackerOverrideTimer = Mathf.Max(0f, networkTrackerOverrideTimer - dt);
        GrabbersUpdate();
        if (!rb) return;
        if (overrideKinematicTimer > 0f)
        {
            if (!kinematicApplied) { kinematicSaved = rb.isKinematic; kinematicApplied = true; }
            rb.isKinematic = true;
        }
        else if (kinematicApplied) { rb.isKinematic = kinematicSaved; kinematicApplied = false; }
        if (overrideZeroGravityTimer > 0f)
        {
            if (!gravityApplied) { gravitySaved = rb.useGravity; gravityApplied = true; }
            rb.useGravity = false;
        }
        else if (gravityApplied) { rb.useGravity = gravitySaved; gravityApplied = false; }
        if (overrideMassTimer > 0f) { rb.mass = Mathf.Max(0.01f, overrideMassValue); massApplied = true; }
        else if (massApplied) { rb.mass = massOriginal; massApplied = false; }
        if (overrideDragTimer > 0f)
        {
            if (!dragApplied) { dragSaved = rb.linearDamping; dragApplied = true; }
            rb.linearDamping = overrideDragValue;
        }
        else if (dragApplied) { rb.linearDamping = dragSaved; dragApplied = false; }
        centerPoint = rb.worldCenterOfMass;
    }

    void Update()
    {
        GrabbersUpdate();
        centerPoint = rb ? rb.worldCenterOfMass : transform.position;
    }

    void GrabbersUpdate()
    {
        if (playerGrabbing.RemoveAll(g => !g) > 0 && playerGrabbing.Count == 0) grabbed = false;
        if (playerGrabbing.Count > 0) grabbed = true;
    }

    /// <summary>Moves the object and its body at once; the impact detector does not count the jump as an impact.</summary>
    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
        if (rb) { rb.position = position; rb.rotation = rotation; }
        centerPoint = rb ? rb.worldCenterOfMass : position;
        if (impactDetector) impactDetector.ImpactReset();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyPhysGrabObject()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC("DestroyPhysGrabObjectRPC", RpcTarget.All);
        else DestroyPhysGrabObjectRPC(default);
    }

    [PunRPC]
    public void DestroyPhysGrabObjectRPC(PhotonMessageInfo _info = default)
    {
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(_info)) return;
        dead = true;
        playerGrabbing.Clear();
        grabbed = false;
        Destroy(gameObject);
    }
}

/// <summary>A grabbable part fixed in the world (it has no body of its own); it can be destroyed like a PhysGrabObject.</summary>
public class StaticGrabObject : MonoBehaviour
{
    public PhotonView photonView;
    public bool dead, grabbed;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

    void Awake() { photonView = GetComponent<PhotonView>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyPhysGrabObject()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC("DestroyPhysGrabObjectRPC", RpcTarget.All);
        else DestroyPhysGrabObjectRPC(default);
    }

    [PunRPC]
    public void DestroyPhysGrabObjectRPC(PhotonMessageInfo _info = default)
    {
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(_info)) return;
        dead = true;
        playerGrabbing.Clear();
        grabbed = false;
        Destroy(gameObject);
    }
}

/// <summary>
/// Watches the body each physics step: a sudden loss of speed when it meets something is an impact, and on the
/// master it breaks value off the valuable (more for harder hits). A valuable whose value is gone is destroyed. Heal gives value back.
/// </summary>
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public ValuableObject valuableObject;
    public Rigidbody rb;
    public PhotonView photonView;
    public bool destroyDisable, isIndestructible, isValuable;
    /// <summary>Scales the share of value lost per impact; 50 is ordinary.</summary>
    public float fragility = 50f;
    public float impactLight = 3.5f, impactMedium = 6f, impactHeavy = 9f;
    public float impactDisabledTimer = 1f;
    public int breakCount;
    Vector3 previousVelocity;
    bool hadPrevious, newContact;
    float impactCooldown;

    void Awake() { Wire(); }
    void Start() { Wire(); }

    void Wire()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        valuableObject = GetComponent<ValuableObject>();
        rb = GetComponent<Rigidbody>();
        photonView = GetComponent<PhotonView>();
        isValuable = valuableObject;
    }

    void OnCollisionEnter(Collision collision) { newContact = true; }

    public void ImpactReset()
    {
        hadPrevious = false;
        impactCooldown = Mathf.Max(impactCooldown, 0.1f);
    }

    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        impactDisabledTimer = Mathf.Max(0f, impactDisabledTimer - dt);
        impactCooldown = Mathf.Max(0f, impactCooldown - dt);
        bool contact = newContact;
        newContact = false;
        if (!rb || rb.isKinematic) { hadPrevious = false; return; }
        Vector3 velocity = rb.linearVelocity;
        float speedLost = hadPrevious ? previousVelocity.magnitude - velocity.magnitude : 0f;
        previousVelocity = velocity;
        hadPrevious = true;
        if (!contact || speedLost < impactLight || impactDisabledTimer > 0f || impactCooldown > 0f) return;
        if (!SemiFunc.IsMasterClientOrSingleplayer() || isIndestructible || (physGrabObject && physGrabObject.IsIndestructible)) return;
        impactCooldown = 0.2f;
        int level = speedLost >= impactHeavy ? 3 : speedLost >= impactMedium ? 2 : 1;
        if (!valuableObject || !valuableObject.dollarValueSet) return;
        float share = (level == 3 ? 0.35f : level == 2 ? 0.15f : 0.05f) * fragility / 50f;
        Break(valuableObject.dollarValueOriginal * share, transform.position, level);
    }

    /// <summary>Takes valueLost off the valuable on every client.</summary>
    public void Break(float valueLost, Vector3 contactPoint, int breakLevel)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC("BreakRPC", RpcTarget.All, valueLost, contactPoint, breakLevel, true);
        else BreakRPC(valueLost, contactPoint, breakLevel, true);
    }

    [PunRPC]
    public void BreakRPC(float valueLost, Vector3 _contactPoint, int breakLevel, bool _loseValue, PhotonMessageInfo _info = default)
    {
        breakCount++;
        if (!_loseValue || !valuableObject) return;
        valuableObject.dollarValueCurrent = Mathf.Max(0f, valuableObject.dollarValueCurrent - valueLost);
        if (valuableObject.dollarValueCurrent < 1f && SemiFunc.IsMasterClientOrSingleplayer()) DestroyObject(false);
    }

    /// <summary>Breaks the object apart. A non-forced break honours destroyDisable.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObject(bool forced = true)
    {
        if (!forced && destroyDisable) return;
        EnemyValuable orb = GetComponent<EnemyValuable>();
        if (orb && SemiFunc.IsMasterClientOrSingleplayer()) orb.Explode();
        if (physGrabObject) physGrabObject.DestroyPhysGrabObject();
        else if (SemiFunc.IsMasterClientOrSingleplayer()) Destroy(gameObject);
    }

    /// <summary>Restores healPercent (0..1) of the value lost so far.</summary>
    public void Heal(float healPercent, Vector3 healingPoint)
    {
        if (!valuableObject || !valuableObject.dollarValueSet) return;
        float amount = (valuableObject.dollarValueOriginal - valuableObject.dollarValueCurrent) * Mathf.Clamp01(healPercent);
        if (amount <= 0f) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC("HealRPC", RpcTarget.All, amount, healingPoint);
        else HealRPC(amount, healingPoint);
    }

    /// <summary>Adds healAmount dollars (negative lowers the value), kept between 0 and the original value.</summary>
    [PunRPC]
    public void HealRPC(float healAmount, Vector3 healingPoint, PhotonMessageInfo _info = default)
    {
        if (!valuableObject) valuableObject = GetComponent<ValuableObject>();
        if (!valuableObject) return;
        valuableObject.dollarValueCurrent = Mathf.Clamp(valuableObject.dollarValueCurrent + healAmount, 0f, valuableObject.dollarValueOriginal);
    }
}

/// <summary>
/// Tells whether its object stands in the truck or in an extraction area. The truck is the box of a trigger collider
/// on LevelGenerator.LevelPathTruck if it has one, else TruckRadius around it; an extraction area likewise.
/// </summary>
public class RoomVolumeCheck : MonoBehaviour
{
    public bool inTruck, inExtractionPoint;
    public ExtractionPoint extractionPoint;
    public static float TruckRadius = 4f, TruckHeight = 4f, ExtractionRadius = 1.6f, ExtractionHeight = 3f;
    static ExtractionPoint[] points = new ExtractionPoint[0];
    static int pointsFrame = -1;
    float checkTimer;

    void Awake() { }

    void Update()
    {
        checkTimer -= Time.deltaTime;
        if (checkTimer > 0f) return;
        checkTimer = 0.1f;
        CheckSet();
    }

    public void CheckSet()
    {
        Vector3 position = transform.position;
        LevelGenerator level = LevelGenerator.Instance;
        inTruck = level && level.LevelPathTruck && Inside(level.LevelPathTruck.transform, position, TruckRadius, TruckHeight);
        if (pointsFrame != Time.frameCount) { pointsFrame = Time.frameCount; points = FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None); }
        extractionPoint = null;
        foreach (ExtractionPoint point in points)
        {
            if (!point) continue;
            Transform area = point.extractionArea ? point.extractionArea.transform : point.transform;
            if (Inside(area, position, ExtractionRadius, ExtractionHeight)) { extractionPoint = point; break; }
        }
        inExtractionPoint = extractionPoint;
    }

    static bool Inside(Transform area, Vector3 position, float radius, float height)
    {
        foreach (Collider collider in area.GetComponents<Collider>())
            if (collider && collider.enabled && collider.isTrigger) return collider.bounds.Contains(position);
        Vector3 delta = position - area.position;
        return new Vector2(delta.x, delta.z).magnitude <= radius && delta.y >= -1f && delta.y <= height;
    }
}

/// <summary>A valuable: holds its dollar value. The master picks it once (override or random) and sends it to everyone.</summary>
public class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal, dollarValueCurrent;
    public bool dollarValueSet, committedToExtraction, discovered;
    public int dollarValueOverride;
    public float valueMin = 100f, valueMax = 1000f;
    public PhysGrabObject physGrabObject;
    public PhysGrabObjectImpactDetector impactDetector;
    public RoomVolumeCheck roomVolumeCheck;
    public PhotonView photonView;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { Wire(); }

    void Start()
    {
        Wire();
        if (!dollarValueSet) DollarValueSetLogic();
    }

    void Wire()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        roomVolumeCheck = GetComponent<RoomVolumeCheck>();
        photonView = GetComponent<PhotonView>();
    }

    /// <summary>On the master: the value is dollarValueOverride when set, else a random whole value in range.</summary>
    public void DollarValueSetLogic()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        float value = dollarValueOverride > 0 ? dollarValueOverride : Mathf.Round(Random.Range(valueMin, valueMax));
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("DollarValueSetRPC", RpcTarget.All, value);
        else DollarValueSetRPC(value);
    }

    [PunRPC]
    public void DollarValueSetRPC(float _value, PhotonMessageInfo _info = default)
    {
        dollarValueOriginal = _value;
        dollarValueCurrent = _value;
        dollarValueSet = true;
    }

    [PunRPC]
    public void AddToDollarHaulListRPC(PhotonMessageInfo _info = default)
    {
        RoundDirector round = RoundDirector.instance;
        if (round && round.dollarHaulList != null && !round.dollarHaulList.Contains(gameObject)) round.dollarHaulList.Add(gameObject);
    }

    [PunRPC]
    public void RemoveFromDollarHaulListRPC(PhotonMessageInfo _info = default)
    {
        RoundDirector round = RoundDirector.instance;
        if (round && round.dollarHaulList != null) round.dollarHaulList.Remove(gameObject);
    }

    /// <summary>Marks the valuable found and puts it on the local map.</summary>
    [PunRPC]
    public void DiscoverRPC(PhotonMessageInfo _info = default)
    {
        discovered = true;
        if (Map.Instance && !Map.Instance.HasValuable(this)) Map.Instance.AddValuable(this);
    }

    /// <summary>Puts the valuable on every player's map.</summary>
    public void Discover()
    {
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("DiscoverRPC", RpcTarget.All);
        else DiscoverRPC();
    }
}

/// <summary>Holds the level's valuable settings, including the token boxes that can be placed as world objects.</summary>
public class ValuableDirector : MonoBehaviour
{
    public enum Rarity { Common, Uncommon, Rare, UltraRare, Legendary }

    [System.Serializable]
    public class CosmeticWorldObjectSetup
    {
        public PrefabRef prefab;
        public Rarity rarity;
    }

    public static ValuableDirector instance;
    public List<CosmeticWorldObjectSetup> cosmeticWorldObjectSetups = new List<CosmeticWorldObjectSetup>();

    void Awake() { instance = this; }
}
