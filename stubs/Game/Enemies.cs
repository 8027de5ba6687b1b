// Stand-in for the game's enemies: Enemy, EnemyState, EnemyParent, EnemyVision, EnemyNavMeshAgent, EnemyRigidbody,
// EnemyHealth, EnemyValuable, EnemyDirector, EnemySetup and EnemyFloaterHalloweenState.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public enum EnemyState { Spawn, Roaming, Investigate, ChaseBegin, Chase, ChaseSlow, ChaseEnd, LookUnder, Stunned, Despawn }

/// <summary>
/// The enemy's brain. On the master it roams the NavMesh; when its vision sees a player it chases them. Freeze stops
/// it, DisableChase keeps it from chasing, and a blinded vision sees nobody.
/// </summary>
public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyVision Vision;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyRigidbody Rigidbody;
    public EnemyHealth Health;
    public PhotonView photonView;
    public PlayerAvatar TargetPlayerAvatar;
    public Vector3 InvestigatePoint;
    public float freezeTimer, chaseDisableTimer, roamRadius = 8f;
    [SerializeField] EnemyState currentState = EnemyState.Roaming;
    float stateTimer, lostTimer, repathTimer;

    public EnemyState CurrentState
    {
        get => currentState;
        set { if (currentState != value) { currentState = value; stateTimer = 0f; } }
    }

    public bool IsFrozen => freezeTimer > 0f;
    public bool ChaseDisabled => chaseDisableTimer > 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { Wire(); }

    void Start() { Wire(); }

    void Wire()
    {
        EnemyParent = GetComponentInParent<EnemyParent>();
        Vision = GetComponent<EnemyVision>();
        NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
        Health = GetComponent<EnemyHealth>();
        photonView = GetComponent<PhotonView>();
        if (!Rigidbody)
        {
            Transform root = EnemyParent ? EnemyParent.transform : transform;
            Rigidbody = root.GetComponentInChildren<EnemyRigidbody>(true);
        }
        if (Rigidbody && !Rigidbody.enemy) Rigidbody.enemy = this;
    }

    public void Freeze(float time)
    {
        freezeTimer = Mathf.Max(freezeTimer, time);
        if (NavMeshAgent) NavMeshAgent.Stop(time);
    }

    public void DisableChase(float time) { chaseDisableTimer = Mathf.Max(chaseDisableTimer, time); }

    /// <summary>Puts the enemy (and its body) at the given place without walking there.</summary>
    public void EnemyTeleported(Vector3 teleportPosition)
    {
        transform.position = teleportPosition;
        if (NavMeshAgent) NavMeshAgent.Warp(teleportPosition);
        if (Rigidbody) Rigidbody.Teleport(teleportPosition);
    }

    /// <summary>Makes the enemy walk over to look at a point (if it is not chasing).</summary>
    public void SetInvestigate(Vector3 position)
    {
        if (IsChasing()) return;
        InvestigatePoint = position;
        CurrentState = EnemyState.Investigate;
        if (NavMeshAgent && !IsFrozen) NavMeshAgent.SetDestination(position);
    }

    public bool IsChasing() => currentState == EnemyState.ChaseBegin || currentState == EnemyState.Chase || currentState == EnemyState.ChaseSlow || currentState == EnemyState.LookUnder;

    void Update()
    {
        float dt = Time.deltaTime;
        freezeTimer = Mathf.Max(0f, freezeTimer - dt);
        chaseDisableTimer = Mathf.Max(0f, chaseDisableTimer - dt);
        stateTimer += dt;
        repathTimer -= dt;
        if (!SemiFunc.IsMasterClientOrSingleplayer() || IsFrozen || (Health && Health.dead)) return;
        PlayerAvatar seen = Vision && !ChaseDisabled ? Vision.TargetPlayer : null;
        switch (currentState)
        {
            case EnemyState.Spawn:
                if (stateTimer > 1f) CurrentState = EnemyState.Roaming;
                break;
            case EnemyState.Roaming:
            case EnemyState.Investigate:
                if (seen)
                {
                    TargetPlayerAvatar = seen;
                    CurrentState = EnemyState.ChaseBegin;
                    repathTimer = 0f;
                    if (NavMeshAgent) NavMeshAgent.ResetPath();
                    break;
                }
                if (currentState == EnemyState.Investigate && (!NavMeshAgent || !NavMeshAgent.HasPath()) && stateTimer > 1f) CurrentState = EnemyState.Roaming;
                if (currentState == EnemyState.Roaming && NavMeshAgent && !NavMeshAgent.HasPath() && repathTimer <= 0f) Roam();
                break;
            case EnemyState.ChaseBegin:
                if (ChaseDisabled) { CurrentState = EnemyState.Roaming; break; }
                if (stateTimer > 0.3f) CurrentState = EnemyState.Chase;
                break;
            case EnemyState.Chase:
            case EnemyState.ChaseSlow:
            case EnemyState.LookUnder:
                if (ChaseDisabled || !TargetPlayerAvatar || TargetPlayerAvatar.isDisabled) { CurrentState = EnemyState.ChaseEnd; break; }
                lostTimer = seen == TargetPlayerAvatar ? 0f : lostTimer + dt;
                if (lostTimer > 3f) { CurrentState = EnemyState.ChaseEnd; break; }
                if (NavMeshAgent && repathTimer <= 0f) { repathTimer = 0.2f; NavMeshAgent.SetDestination(TargetPlayerAvatar.transform.position); }
                break;
            case EnemyState.ChaseEnd:
                TargetPlayerAvatar = null;
                lostTimer = 0f;
                CurrentState = EnemyState.Roaming;
                break;
        }
    }

    void Roam()
    {
        repathTimer = 2f;
        Vector2 offset = Random.insideUnitCircle * roamRadius;
        if (NavMesh.SamplePosition(transform.position + new Vector3(offset.x, 0f, offset.y), out NavMeshHit hit, roamRadius, NavMesh.AllAreas))
            NavMeshAgent.SetDestination(hit.position);
    }

    /// <summary>The enemy a collider belongs to: its own hierarchy, or the body of one.</summary>
    public static Enemy FromCollider(Collider collider)
    {
        if (!collider) return null;
        Enemy enemy = collider.GetComponentInParent<Enemy>();
        if (enemy) return enemy;
        EnemyRigidbody body = collider.GetComponentInParent<EnemyRigidbody>();
        if (body) return body.enemy;
        EnemyParent parent = collider.GetComponentInParent<EnemyParent>();
        return parent ? parent.Enemy : null;
    }

    /// <summary>Ray hits nearest first, without the colliders under <paramref name="self"/>.</summary>
    public static RaycastHit[] SortedHits(Vector3 origin, Vector3 direction, float distance, Transform self)
    {
        return Physics.RaycastAll(origin, direction, distance, -1, QueryTriggerInteraction.Ignore)
            .Where(h => h.collider && !h.collider.transform.IsChildOf(self))
            .OrderBy(h => h.distance).ToArray();
    }
}

/// <summary>The root of an enemy: its name, first placement, and spawning/despawning.</summary>
public class EnemyParent : MonoBehaviour
{
    public string enemyName = "Enemy";
    public LocalizedAsset enemyNameLocalized;
    public bool SetupDone, firstSpawnPointUsed, Spawned = true;
    public Enemy Enemy;
    public float DespawnedTimer, despawnTime = 60f;
    public PhotonView photonView;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        Enemy = GetComponentInChildren<Enemy>(true);
        photonView = GetComponent<PhotonView>();
    }

    void Start()
    {
        if (!Enemy) Enemy = GetComponentInChildren<Enemy>(true);
        if (SetupDone) return;
        if (!firstSpawnPointUsed && SemiFunc.IsMasterClientOrSingleplayer())
        {
            LevelPoint point = FarthestLevelPoint();
            if (point && Enemy) Enemy.EnemyTeleported(point.transform.position);
            firstSpawnPointUsed = true;
        }
        SetupDone = true;
    }

    LevelPoint FarthestLevelPoint()
    {
        LevelPoint best = null;
        float bestDistance = -1f;
        foreach (LevelPoint point in FindObjectsByType<LevelPoint>(FindObjectsSortMode.None))
        {
            float nearest = float.MaxValue;
            if (GameDirector.instance)
                foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
                    if (player) nearest = Mathf.Min(nearest, (player.transform.position - point.transform.position).sqrMagnitude);
            if (nearest > bestDistance) { bestDistance = nearest; best = point; }
        }
        return best;
    }

    void Update()
    {
        if (Spawned || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (EnemyDirector.instance && EnemyDirector.instance.spawnPaused) return;
        DespawnedTimer -= Time.deltaTime;
        if (DespawnedTimer <= 0f) Spawn();
    }

    /// <summary>Takes the enemy out of the level; the director brings it back after despawnTime unless paused.</summary>
    public void Despawn()
    {
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("DespawnRPC", RpcTarget.All);
        else DespawnRPC();
    }

    [PunRPC]
    public void DespawnRPC(PhotonMessageInfo _info = default)
    {
        Spawned = false;
        DespawnedTimer = despawnTime;
        if (Enemy) Enemy.gameObject.SetActive(false);
        if (Enemy && Enemy.Rigidbody) Enemy.Rigidbody.gameObject.SetActive(false);
    }

    public void Spawn()
    {
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("SpawnRPC", RpcTarget.All);
        else SpawnRPC();
    }

    [PunRPC]
    public void SpawnRPC(PhotonMessageInfo _info = default)
    {
        Spawned = true;
        if (!Enemy) return;
        Enemy.gameObject.SetActive(true);
        if (Enemy.Rigidbody) Enemy.Rigidbody.gameObject.SetActive(true);
        if (Enemy.Health) Enemy.Health.Revive();
        LevelPoint point = FarthestLevelPoint();
        if (point) Enemy.EnemyTeleported(point.transform.position);
        Enemy.CurrentState = EnemyState.Spawn;
    }
}

/// <summary>
/// Sees players within range and field of view (any direction when close) when nothing blocks the line;
/// DisableVision blinds it.
/// </summary>
public class EnemyVision : MonoBehaviour
{
    public Enemy Enemy;
    public float visionRange = 15f, visionAngle = 70f, proximityRange = 4f, eyeHeight = 1.5f;
    public float disableTimer;
    public PlayerAvatar TargetPlayer;
    public bool VisionTriggered;
    float checkTimer;

    public bool VisionDisabled => disableTimer > 0f;

    void Awake() { Enemy = GetComponent<Enemy>(); }

    public void DisableVision(float time)
    {
        disableTimer = Mathf.Max(disableTimer, time);
        TargetPlayer = null;
        VisionTriggered = false;
    }

    void Update()
    {
        disableTimer = Mathf.Max(0f, disableTimer - Time.deltaTime);
        if (VisionDisabled) { TargetPlayer = null; VisionTriggered = false; return; }
        checkTimer -= Time.deltaTime;
        if (checkTimer > 0f) return;
        checkTimer = 0.1f;
        TargetPlayer = null;
        if (GameDirector.instance)
        {
            float best = float.MaxValue;
            foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
                if (player && !player.isDisabled && CanSee(player, out float distance) && distance < best) { best = distance; TargetPlayer = player; }
        }
        VisionTriggered = TargetPlayer;
    }

    public bool CanSee(PlayerAvatar player, out float distance)
    {
        Vector3 eye = transform.position + Vector3.up * eyeHeight;
        Vector3 delta = player.transform.position + Vector3.up - eye;
        distance = delta.magnitude;
        if (distance > visionRange || (distance > proximityRange && Vector3.Angle(transform.forward, delta) > visionAngle)) return false;
        return SemiFunc.PlayerVisionCheckPosition(eye, eye + delta, visionRange, player, false);
    }
}

/// <summary>Walks the enemy along a NavMesh path to its destination at speed; Stop pauses it.</summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
    public float speed = 3f;
    public Vector3 Destination;
    public Vector3[] corners = new Vector3[0];
    public int cornerIndex;
    public float stopTimer;
    Enemy enemy;

    void Awake() { enemy = GetComponent<Enemy>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDestination(Vector3 position)
    {
        Destination = position;
        NavMeshPath path = new NavMeshPath();
        Vector3 start = transform.position;
        if (NavMesh.SamplePosition(start, out NavMeshHit from, 3f, NavMesh.AllAreas)) start = from.position;
        if (NavMesh.CalculatePath(start, position, NavMesh.AllAreas, path) && path.status != NavMeshPathStatus.PathInvalid && path.corners.Length > 0)
        {
            corners = path.corners;
            cornerIndex = corners.Length > 1 ? 1 : 0;
        }
        else
        {
            corners = new[] { position };
            cornerIndex = 0;
        }
    }

    public void Stop(float time) { stopTimer = Mathf.Max(stopTimer, time); }
    public bool HasPath() => cornerIndex < corners.Length;
    public void ResetPath() { corners = new Vector3[0]; cornerIndex = 0; }

    public void Warp(Vector3 position)
    {
        transform.position = position;
        ResetPath();
    }

    void Update()
    {
        float dt = Time.deltaTime;
        if (stopTimer > 0f) { stopTimer = Mathf.Max(0f, stopTimer - dt); return; }
        if ((enemy && enemy.IsFrozen) || !HasPath()) return;
        Vector3 target = corners[cornerIndex];
        Vector3 next = Vector3.MoveTowards(transform.position, target, speed * dt);
        Vector3 flat = new Vector3(target.x - transform.position.x, 0f, target.z - transform.position.z);
        if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
        transform.position = next;
        if ((next - target).sqrMagnitude < 0.01f) cornerIndex++;
    }
}

/// <summary>
/// The enemy's physical body (with a PhysGrabObject). It follows the enemy unless DisableFollowPosition lets forces
/// move it; a body pushed far away pulls the enemy along with it unless WarpDisable is on.
/// </summary>
public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public float followSpeed = 10f, followDisableTimer, followResetSpeed = 5f, warpDisableTimer;
    /// <summary>Where the body sits relative to the enemy (taken from the prefab layout at Awake).</summary>
    public Vector3 followOffset;

    void Awake()
    {
        rb = GetComponent<Rigidbody>();
        physGrabObject = GetComponent<PhysGrabObject>();
        if (physGrabObject) physGrabObject.isEnemy = true;
        if (!enemy)
        {
            EnemyParent parent = GetComponentInParent<EnemyParent>();
            enemy = parent ? parent.GetComponentInChildren<Enemy>(true) : null;
        }
        if (enemy) followOffset = transform.position - enemy.transform.position;
    }

    public void DisableFollowPosition(float time, float resetSpeed)
    {
        followDisableTimer = Mathf.Max(followDisableTimer, time);
        followResetSpeed = resetSpeed;
    }

    public void WarpDisable(float time) { warpDisableTimer = Mathf.Max(warpDisableTimer, time); }

    /// <summary>Puts the body at its place beside an enemy standing at enemyPosition.</summary>
    public void Teleport(Vector3 enemyPosition)
    {
        Vector3 position = enemyPosition + followOffset;
        if (physGrabObject) physGrabObject.Teleport(position, transform.rotation);
        else { transform.position = position; if (rb) rb.position = position; }
    }

    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        followDisableTimer = Mathf.Max(0f, followDisableTimer - dt);
        warpDisableTimer = Mathf.Max(0f, warpDisableTimer - dt);
        if (!enemy || !rb || rb.isKinematic || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (followDisableTimer > 0f) return;
        Vector3 delta = enemy.transform.position + followOffset - rb.position;
        if (delta.magnitude > 2f && warpDisableTimer <= 0f)
        {
            // The body was pushed away: the enemy goes where its body is.
            if (NavMesh.SamplePosition(rb.position - followOffset, out NavMeshHit hit, 3f, NavMesh.AllAreas)) enemy.EnemyTeleported(hit.position);
            return;
        }
        rb.linearVelocity = Vector3.ClampMagnitude(delta / Mathf.Max(dt, 0.001f), followSpeed);
    }
}

/// <summary>Enemy health: Hurt lowers it by the damage less the resistance; at zero the enemy dies and drops an orb.</summary>
public class EnemyHealth : MonoBehaviour
{
    public int health = 100, healthCurrent = 100;
    public float damageResistance;
    public bool dead;
    public int hurtCount;
    public Enemy enemy;
    public PhotonView photonView;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        photonView = GetComponent<PhotonView>();
        healthCurrent = health;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || _damage <= 0) return;
        int damage = Mathf.Max(0, Mathf.RoundToInt(_damage * (1f - Mathf.Clamp01(damageResistance))));
        healthCurrent -= damage;
        hurtCount++;
        if (healthCurrent <= 0 && SemiFunc.IsMasterClientOrSingleplayer()) Death(_hurtDirection);
    }

    public void Death(Vector3 deathDirection)
    {
        if (dead) return;
        Vector3 position = enemy && enemy.Rigidbody ? enemy.Rigidbody.transform.position : transform.position;
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("DeathRPC", RpcTarget.All);
        else DeathRPC();
        if (EnemyDirector.instance) EnemyDirector.instance.SpawnEnemyValuable(position + Vector3.up * 0.5f);
        if (enemy && enemy.EnemyParent) enemy.EnemyParent.Despawn();
    }

    [PunRPC]
    public void DeathRPC(PhotonMessageInfo _info = default)
    {
        dead = true;
        healthCurrent = 0;
    }

    public void Revive()
    {
        dead = false;
        healthCurrent = health;
    }
}

/// <summary>An enemy orb (a valuable). It registers with the director when it appears, protected for a moment; it explodes when it breaks.</summary>
public class EnemyValuable : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public ValuableObject valuableObject;

    void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        valuableObject = GetComponent<ValuableObject>();
    }

    void Start()
    {
        if (physGrabObject) physGrabObject.OverrideIndestructible(3f);
        if (EnemyDirector.instance && SemiFunc.IsMasterClientOrSingleplayer()) EnemyDirector.instance.AddEnemyValuable(this);
    }

    public float explosionRadius = 3f;
    public int explosionDamage = 30;

    /// <summary>A breaking orb explodes: players within explosionRadius get hurt.</summary>
    public void Explode()
    {
        if (!GameDirector.instance) return;
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            if (player && player.playerHealth && (player.transform.position - transform.position).sqrMagnitude <= explosionRadius * explosionRadius)
                player.playerHealth.HurtOther(explosionDamage, transform.position, false, -1);
    }
}

/// <summary>Keeps the level's enemy lists and its orbs (ten at most: the oldest breaks when an eleventh arrives).</summary>
public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemyValuable> enemyValuables = new List<EnemyValuable>();
    public string enemyValuablePath = "Valuables/Enemy Valuable";
    public int enemyValuablesMax = 10;
    public bool spawnPaused;

    void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddEnemyValuable(EnemyValuable _newValuable)
    {
        enemyValuables.RemoveAll(v => !v);
        if (!_newValuable || enemyValuables.Contains(_newValuable)) return;
        enemyValuables.Add(_newValuable);
        while (enemyValuables.Count > enemyValuablesMax)
        {
            EnemyValuable oldest = enemyValuables[0];
            enemyValuables.RemoveAt(0);
            PhysGrabObjectImpactDetector detector = oldest ? oldest.GetComponent<PhysGrabObjectImpactDetector>() : null;
            if (detector) detector.DestroyObject(true);
            else if (oldest) Destroy(oldest.gameObject);
        }
    }

    /// <summary>Drops an orb (the prefab at enemyValuablePath) at the position.</summary>
    public GameObject SpawnEnemyValuable(Vector3 position)
    {
        GameObject prefab = Resources.Load<GameObject>(enemyValuablePath);
        if (!prefab) return null;
        if (SemiFunc.IsMultiplayer()) return PhotonNetwork.InstantiateRoomObject(enemyValuablePath, position, Quaternion.identity, 0, null);
        return Instantiate(prefab, position, Quaternion.identity);
    }
}

/// <summary>An enemy kind: whether the director may spawn it, and the prefabs that make one.</summary>
public class EnemySetup : ScriptableObject
{
    public enum Status { Spawn, Disabled }

    public Status status = Status.Spawn;
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

/// <summary>The seasonal variant of the floating enemy; its spawn data tell a new floater whether to wear it.</summary>
public static class EnemyFloaterHalloweenState
{
    public static bool active;

    public static object[] SpawnData(PrefabRef prefab)
    {
        bool floater = prefab != null && (prefab.PrefabName ?? "").IndexOf("Floater", System.StringComparison.OrdinalIgnoreCase) >= 0;
        return new object[] { active && floater };
    }
}
