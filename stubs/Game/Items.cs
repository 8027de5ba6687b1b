// Stand-in for the game's items: Item, PrefabRef, ItemAttributes, ItemBattery, ItemToggle, ItemManager and ShopManager.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

/// <summary>A reference to a prefab loadable from Resources by its path.</summary>
[System.Serializable]
public class PrefabRef
{
    public string PrefabName { get; set; }
    public string ResourcePath { get; set; }
    public bool Bundle { get; set; }
    public bool IsFinalized { get; set; }
    GameObject prefab;

    public PrefabRef() { }
    public PrefabRef(string resourcePath, bool bundle = false)
    {
        ResourcePath = resourcePath;
        PrefabName = string.IsNullOrEmpty(resourcePath) ? "" : resourcePath.Substring(resourcePath.LastIndexOf('/') + 1);
        Bundle = bundle;
        IsFinalized = true;
    }

    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath);

    public GameObject Prefab
    {
        get
        {
            if (!prefab && IsValid()) prefab = Resources.Load<GameObject>(ResourcePath);
            return prefab;
        }
    }
}

/// <summary>An item kind (asset): names, shop price range in thousands, and its prefab.</summary>
public class Item : ScriptableObject
{
    public enum ItemType { Drone, Orb, Cart, ItemUpgrade, PlayerUpgrade, PowerCrystal, GrenadeOrMine, Melee, HealthPack, Gun, Tracker, Pocket }

    public string itemAssetName;
    public string itemName;
    public LocalizedAsset itemNameLocalized;
    public ItemType itemType;
    public bool disabled;
    public bool physicalItem = true;
    public PrefabRef prefab;
    public Quaternion spawnRotationOffset = Quaternion.identity;
    public Sprite icon;
    public int itemValueMin = 1, itemValueMax = 1;
}

/// <summary>Per-object item data: which Item it is, its price in thousands, whether it is for sale.</summary>
public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public Sprite icon;
    public int value;
    public bool shopItem;
    public RoomVolumeCheck roomVolumeCheck;
    public string instanceName;
    public string itemName;
    public PhotonView photonView;
    public PhysGrabObject physGrabObject;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { Wire(); }

    void Start()
    {
        Wire();
        if (string.IsNullOrEmpty(instanceName) && item && !shopItem) instanceName = ClaimInstanceName();
        if (value <= 0 && item) GetValue();
    }

    /// <summary>A bought item takes the first purchase record ("Item Name/n" in StatsManager.item) no other item holds;
    /// an item that was not bought has no instance name.</summary>
    string ClaimInstanceName()
    {
        StatsManager stats = StatsManager.instance;
        if (stats && stats.item != null)
        {
            var used = new HashSet<string>();
            foreach (ItemAttributes other in FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
                if (other && other != this && !string.IsNullOrEmpty(other.instanceName)) used.Add(other.instanceName);
            foreach (string key in stats.item.Keys)
                if (key.StartsWith(item.itemAssetName + "/", System.StringComparison.Ordinal) && !used.Contains(key)) return key;
        }
        return null;
    }

    void Wire()
    {
        photonView = GetComponent<PhotonView>();
        physGrabObject = GetComponent<PhysGrabObject>();
        if (!roomVolumeCheck) roomVolumeCheck = GetComponent<RoomVolumeCheck>();
        if (item)
        {
            if (!icon) icon = item.icon;
            if (string.IsNullOrEmpty(itemName)) itemName = item.itemName;
        }
    }

    /// <summary>On the master: picks a price from the item's range and sends it.</summary>
    public void GetValue()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !item) return;
        int price = Random.Range(item.itemValueMin, Mathf.Max(item.itemValueMin, item.itemValueMax) + 1);
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("GetValueRPC", RpcTarget.All, price);
        else GetValueRPC(price);
    }

    [PunRPC]
    public void GetValueRPC(int _value, PhotonMessageInfo _info = default)
    {
        value = _value;
        if (shopItem && ShopManager.instance) ShopManager.instance.ShoppingListUpdate();
    }

    /// <summary>True when every item in the scene with this handle has its icon.</summary>
    public static bool IconsReady(int sceneHandle)
    {
        foreach (ItemAttributes attributes in FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
            if (attributes && (int)attributes.gameObject.scene.handle == sceneHandle && attributes.item && !attributes.icon) return false;
        return true;
    }
}

/// <summary>
/// A battery from 0 to 100, shown as bars. While the item is switched on it drains at batteryDrainRate per second;
/// ReceiveCharge fills it. Bar changes are sent to everyone.
/// </summary>
public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public int batteryLifeInt = 6;
    public int batteryBars = 6;
    public bool batteryActive, isUnchargable;
    public float batteryDrainRate = 1f;
    public ItemToggle itemToggle;
    public PhotonView photonView;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        itemToggle = GetComponent<ItemToggle>();
        photonView = GetComponent<PhotonView>();
        batteryLifeInt = BatteryBarsGet();
    }

    void Update()
    {
        if (!itemToggle) itemToggle = GetComponent<ItemToggle>();
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            bool on = itemToggle && itemToggle.toggleState && batteryLife > 0f;
            if (on != batteryActive) BatteryToggle(on);
            if (batteryActive && batteryDrainRate > 0f) DrainContinuous(batteryDrainRate * Time.deltaTime);
            if (batteryActive && batteryLife <= 0f && itemToggle && itemToggle.toggleState) itemToggle.ToggleItem(false, itemToggle.playerTogglePhotonID);
        }
        int bars = BatteryBarsGet();
        if (bars != batteryLifeInt && SemiFunc.IsMasterClientOrSingleplayer()) BatteryFullPercentChange(bars, bars > batteryLifeInt, true);
    }

    public int BatteryBarsGet() => Mathf.Clamp(Mathf.CeilToInt(batteryLife / (100f / Mathf.Max(1, batteryBars)) - 0.001f), 0, batteryBars);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrainContinuous(float amount)
    {
        batteryLife = Mathf.Max(0f, batteryLife - amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveFullBar(int _bars)
    {
        batteryLife = Mathf.Max(0f, batteryLife - _bars * 100f / Mathf.Max(1, batteryBars));
        BatteryFullPercentChange(BatteryBarsGet(), false, true);
    }

    /// <summary>Moves up to _amount of charge from this battery into _target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TransferCharge(ItemBattery _target, float _amount)
    {
        if (!_target || _target.isUnchargable) return;
        float moved = Mathf.Min(_amount, batteryLife, 100f - _target.batteryLife);
        if (moved <= 0f) return;
        batteryLife -= moved;
        _target.batteryLife += moved;
    }

    public void ReceiveCharge(float chargeAmount)
    {
        if (isUnchargable) return;
        batteryLife = Mathf.Clamp(batteryLife + chargeAmount, 0f, 100f);
        int bars = BatteryBarsGet();
        if (bars != batteryLifeInt) BatteryFullPercentChange(bars, true, true);
    }

    public void SetBatteryLife(int _batteryLife)
    {
        batteryLife = Mathf.Clamp(_batteryLife, 0, 100);
        BatteryFullPercentChange(BatteryBarsGet(), false, false);
    }

    /// <summary>Sends the bar count and the exact charge to everyone.</summary>
    public void BatteryFullPercentChange(int _batteryLifeInt, bool charge, bool effects)
    {
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("BatteryFullPercentChangeRPC", RpcTarget.All, _batteryLifeInt, charge, batteryLife, effects);
        else BatteryFullPercentChangeRPC(_batteryLifeInt, charge, batteryLife, effects);
    }

    [PunRPC]
    public void BatteryFullPercentChangeRPC(int _batteryLifeInt, bool charge, float _batteryLife, bool effects, PhotonMessageInfo _info = default)
    {
        batteryLifeInt = _batteryLifeInt;
        batteryLife = _batteryLife;
    }

    public void BatteryToggle(bool toggle)
    {
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("BatteryToggleRPC", RpcTarget.All, toggle);
        else BatteryToggleRPC(toggle);
    }

    [PunRPC]
    public void BatteryToggleRPC(bool toggle, PhotonMessageInfo _info = default) { batteryActive = toggle; }
}

/// <summary>The on/off use of an item. Switching runs onToggle and remembers who switched it.</summary>
public class ItemToggle : MonoBehaviour
{
    public bool toggleState, disabled;
    public int playerTogglePhotonID;
    public UnityEvent onToggle = new UnityEvent();
    public PhotonView photonView;

    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        onToggle = ItemEvents.Owned(onToggle, gameObject);
    }

    /// <summary>The local player holding the item switches it with the Interact key.</summary>
    void Update()
    {
        PhysGrabber grabber = PhysGrabber.instance;
        PhysGrabObject body = grabber ? GetComponent<PhysGrabObject>() : null;
        if (!body || !body.playerGrabbing.Contains(grabber) || !InputManager.instance || !InputManager.instance.KeyDown(InputKey.Interact)) return;
        ToggleItem(!toggleState, grabber.playerAvatar && grabber.playerAvatar.photonView ? grabber.playerAvatar.photonView.ViewID : -1);
    }

    public void ToggleItem(bool toggle, int player = -1)
    {
        if (disabled) return;
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("ToggleItemRPC", RpcTarget.All, toggle, player);
        else ToggleItemLogic(toggle, player);
    }

    [PunRPC]
    public void ToggleItemRPC(bool toggle, int player, PhotonMessageInfo _info = default) { ToggleItemLogic(toggle, player); }

    public void ToggleItemLogic(bool toggle, int player)
    {
        toggleState = toggle;
        playerTogglePhotonID = player;
        if (onToggle != null) onToggle.Invoke();
    }
}

/// <summary>Helpers for the UnityEvents of item prefabs.</summary>
public static class ItemEvents
{
    /// <summary>
    /// Returns the event if every persistent target belongs to this object's hierarchy, else a fresh event (a copy of a
    /// prefab that still points at the prefab's components).
    /// </summary>
    public static UnityEvent Owned(UnityEvent e, GameObject owner)
    {
        if (e == null) return new UnityEvent();
        for (int i = 0; i < e.GetPersistentEventCount(); i++)
        {
            Component target = e.GetPersistentTarget(i) as Component;
            if (!target || !target.transform.IsChildOf(owner.transform.root)) return new UnityEvent();
        }
        return e;
    }

    /// <summary>Adds target.method as a persistent listener unless it is there already.</summary>
    public static void Listen(UnityEvent e, Object target, string method)
    {
        for (int i = 0; i < e.GetPersistentEventCount(); i++)
            if (e.GetPersistentTarget(i) == target && e.GetPersistentMethodName(i) == method) return;
        UnityEngine.StandIn.EventsHost.AddPersistentListener(e, target, method);
    }
}

/// <summary>Keeps the items bought and spawned in this run.</summary>
public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    public List<ItemAttributes> spawnedItems = new List<ItemAttributes>();

    void Awake() { instance = this; }
}

/// <summary>The shop: items put in the shopping list and their total cost (thousands).</summary>
public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public List<ItemAttributes> shoppingList = new List<ItemAttributes>();
    public int totalCost;

    void Awake() { instance = this; }

    public void ShoppingListUpdate()
    {
        shoppingList.RemoveAll(i => !i);
        totalCost = 0;
        foreach (ItemAttributes item in shoppingList) totalCost += item.value;
    }
}
