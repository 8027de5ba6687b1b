// Stand-in for the game's weapon items: ItemGun, ItemMelee, ItemMeleeWhip and ItemStaffZeroGravity.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// A gun: each shot costs batteryDrain of its battery, hurts the first enemy along the muzzle and pushes bodies.
/// While its toggle is on (trigger held) it fires whenever it can.
/// </summary>
public class ItemGun : MonoBehaviour
{
    public enum State { Idle, OutOfAmmo, Buildup, Shooting, Reloading, Trigger }

    public Transform gunMuzzle;
    public State stateCurrent = State.Idle;
    public float batteryDrain = 100f / 6f;
    public int shotDamage = 60;
    public float gunRange = 50f, shootCooldown = 0.4f, hitForce = 6f, recoilForce = 1.5f;
    public int shotsFired;
    public ItemBattery battery;
    public ItemToggle itemToggle;
    public PhysGrabObject physGrabObject;
    public PhotonView photonView;
    float shootCooldownTimer, stateTimer;

    void Awake()
    {
        battery = GetComponent<ItemBattery>();
        itemToggle = GetComponent<ItemToggle>();
        physGrabObject = GetComponent<PhysGrabObject>();
        photonView = GetComponent<PhotonView>();
        if (!gunMuzzle) gunMuzzle = transform.Find("Muzzle");
        if (!gunMuzzle) gunMuzzle = transform;
    }

    void Update()
    {
        shootCooldownTimer = Mathf.Max(0f, shootCooldownTimer - Time.deltaTime);
        stateTimer = Mathf.Max(0f, stateTimer - Time.deltaTime);
        bool empty = battery && battery.batteryLife <= 0f;
        bool trigger = itemToggle && itemToggle.toggleState;
        if (stateCurrent == State.Shooting && stateTimer > 0f) return;
        if (empty) stateCurrent = State.OutOfAmmo;
        else if (shootCooldownTimer > 0f) stateCurrent = State.Reloading;
        else stateCurrent = trigger ? State.Trigger : State.Idle;
        if (stateCurrent == State.Trigger && SemiFunc.IsMasterClientOrSingleplayer()) Shoot();
    }

    /// <summary>Fires once if the gun is ready (Idle or Trigger, cooled down, charged); returns whether it fired.</summary>
    public bool Shoot()
    {
        if (stateCurrent != State.Idle && stateCurrent != State.Trigger) return false;
        if (shootCooldownTimer > 0f) return false;
        if (battery && battery.batteryLife <= 0f) { stateCurrent = State.OutOfAmmo; return false; }
        shootCooldownTimer = shootCooldown;
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("ShootRPC", RpcTarget.All);
        else ShootRPC();
        return true;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootRPC(PhotonMessageInfo _info = default)
    {
        if (battery) battery.batteryLife = Mathf.Max(0f, battery.batteryLife - batteryDrain);
        shotsFired++;
        stateCurrent = State.Shooting;
        stateTimer = 0.1f;
        Vector3 origin = gunMuzzle.position, direction = gunMuzzle.forward;
        if (physGrabObject && physGrabObject.rb) physGrabObject.rb.AddForce(-direction * recoilForce, ForceMode.Impulse);
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        foreach (RaycastHit hit in Enemy.SortedHits(origin, direction, gunRange, transform))
        {
            Enemy enemy = Enemy.FromCollider(hit.collider);
            if (enemy)
            {
                EnemyHealth health = enemy.GetComponent<EnemyHealth>();
                if (health) health.Hurt(shotDamage, direction);
                return;
            }
            PhysGrabObject body = hit.collider.GetComponentInParent<PhysGrabObject>();
            if (body && body.rb && !body.rb.isKinematic) body.rb.AddForce(direction * hitForce, ForceMode.Impulse);
            return;
        }
    }
}

/// <summary>
/// A melee weapon: swung fast while held it hits enemies near its head, hurting them. Every hit wears its
/// durability (the battery), enemy hits more.
/// </summary>
public class ItemMelee : MonoBehaviour
{
    public int hitDamage = 40;
    public float swingSpeed = 4f, hitRadius = 0.8f, hitCooldown = 0.6f;
    public float durabilityDrain = 2f, durabilityDrainOnEnemiesAndPVP = 5f;
    public int hits;
    public ItemBattery battery;
    public PhysGrabObject physGrabObject;
    public PhotonView photonView;
    float cooldownTimer;

    void Awake()
    {
        battery = GetComponent<ItemBattery>();
        physGrabObject = GetComponent<PhysGrabObject>();
        photonView = GetComponent<PhotonView>();
    }

    void FixedUpdate()
    {
        cooldownTimer = Mathf.Max(0f, cooldownTimer - Time.fixedDeltaTime);
        if (cooldownTimer > 0f || !SemiFunc.IsMasterClientOrSingleplayer() || !physGrabObject || !physGrabObject.grabbed || !physGrabObject.rb) return;
        if (physGrabObject.rb.linearVelocity.magnitude < swingSpeed) return;
        Swing();
    }

    /// <summary>Hits what is around the weapon's head: enemies get hurt.</summary>
    public void Swing()
    {
        cooldownTimer = hitCooldown;
        Collider[] overlap = Physics.OverlapSphere(transform.position, hitRadius, -1, QueryTriggerInteraction.Ignore);
        bool enemyHit = false, anyHit = false;
        foreach (Collider collider in overlap)
        {
            if (!collider || collider.transform.IsChildOf(transform)) continue;
            anyHit = true;
            Enemy enemy = Enemy.FromCollider(collider);
            if (!enemy || enemyHit) continue;
            enemyHit = true;
            EnemyHealth health = enemy.GetComponent<EnemyHealth>();
            if (health) health.Hurt(hitDamage, (enemy.transform.position - transform.position).normalized);
        }
        if (enemyHit) Send("EnemyOrPVPSwingHitRPC", false);
        else if (anyHit) Send("SwingHitRPC", true);
    }

    void Send(string rpc, bool value)
    {
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC(rpc, RpcTarget.All, value);
        else if (rpc == "SwingHitRPC") SwingHitRPC(value);
        else EnemyOrPVPSwingHitRPC(value);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnemyOrPVPSwingHitRPC(bool _playerHit, PhotonMessageInfo _info = default)
    {
        hits++;
        if (battery) battery.batteryLife = Mathf.Max(0f, battery.batteryLife - durabilityDrainOnEnemiesAndPVP);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwingHitRPC(bool durabilityLoss, PhotonMessageInfo _info = default)
    {
        hits++;
        if (durabilityLoss && battery) battery.batteryLife = Mathf.Max(0f, battery.batteryLife - durabilityDrain);
    }
}

/// <summary>
/// A whip: switched on it cracks, hurting the enemies ahead within reach and using durability; shortly after, the
/// lash is released (its physics settle and a spent battery stays at zero).
/// </summary>
public class ItemMeleeWhip : MonoBehaviour
{
    public int crackDamage = 50;
    public float crackRange = 3f, crackDurability = 10f, crackTime = 0.3f;
    public bool cracking;
    public int cracks;
    public ItemBattery battery;
    public ItemToggle itemToggle;
    public PhysGrabObject physGrabObject;
    float crackTimer;

    void Awake()
    {
        battery = GetComponent<ItemBattery>();
        itemToggle = GetComponent<ItemToggle>();
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    void Update()
    {
        if (cracking)
        {
            crackTimer -= Time.deltaTime;
            if (crackTimer <= 0f) ReleasePhysics();
            return;
        }
        if (itemToggle && itemToggle.toggleState && SemiFunc.IsMasterClientOrSingleplayer()) Crack();
    }

    public void Crack()
    {
        if (cracking || (battery && battery.batteryLife <= 0f)) return;
        cracking = true;
        crackTimer = crackTime;
        cracks++;
        foreach (RaycastHit hit in Enemy.SortedHits(transform.position, transform.forward, crackRange, transform))
        {
            Enemy enemy = Enemy.FromCollider(hit.collider);
            if (!enemy) continue;
            EnemyHealth health = enemy.GetComponent<EnemyHealth>();
            if (health) health.Hurt(crackDamage, transform.forward);
            break;
        }
        CrackDurabilityUse();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CrackDurabilityUse()
    {
        if (battery) battery.batteryLife = Mathf.Max(0f, battery.batteryLife - crackDurability);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleasePhysics()
    {
        cracking = false;
        if (physGrabObject && physGrabObject.rb && !physGrabObject.rb.isKinematic) physGrabObject.rb.angularVelocity = Vector3.zero;
        if (itemToggle && itemToggle.toggleState) itemToggle.ToggleItem(false, itemToggle.playerTogglePhotonID);
        if (battery && battery.batteryLife < 0.01f) battery.batteryLife = 0f;
    }
}

/// <summary>A staff that, switched on, makes the objects around it weightless while it drains its battery.</summary>
public class ItemStaffZeroGravity : MonoBehaviour
{
    public ParticleSystem loadedParticles;
    public float radius = 4f, drainRate = 5f;
    public ItemBattery battery;
    public ItemToggle itemToggle;

    void Awake()
    {
        battery = GetComponent<ItemBattery>();
        itemToggle = GetComponent<ItemToggle>();
        if (!loadedParticles) loadedParticles = GetComponentInChildren<ParticleSystem>(true);
    }

    void Update()
    {
        if (!itemToggle || !itemToggle.toggleState || (battery && battery.batteryLife <= 0f) || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (battery) battery.DrainContinuous(drainRate * Time.deltaTime);
        foreach (PhysGrabObject body in FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
            if (body && !body.isPlayer && (body.transform.position - transform.position).sqrMagnitude <= radius * radius) body.OverrideZeroGravity(0.2f);
    }
}
