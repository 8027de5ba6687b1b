// Stand-in for the game's inventory: Inventory (the local player's slot bar), InventorySpot (one slot of the HUD)
// and ItemEquippable (an item that can be stored in a slot and taken out again).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;

/// <summary>The local player's slot bar. GetAllSpots returns the live list (mods may add or remove slots).</summary>
public class Inventory : MonoBehaviour
{
	public static Inventory instance;
	public List<InventorySpot> inventorySpots = new List<InventorySpot>();

	private void Awake()
	{
		instance = this;
		if (inventorySpots.Count == 0)
		{
			inventorySpots.AddRange(GetComponentsInChildren<InventorySpot>(true));
			inventorySpots.Sort((a, b) => a.inventorySpotIndex.CompareTo(b.inventorySpotIndex));
		}
	}

	private void OnDestroy() { if (instance == this) instance = null; }

	public List<InventorySpot> GetAllSpots() => inventorySpots;

	public InventorySpot GetSpotByIndex(int index)
	{
		foreach (InventorySpot spot in inventorySpots) if (spot && spot.inventorySpotIndex == index) return spot;
		return null;
	}

	/// <summary>Empties every slot (the player died): the items drop where the player is.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ForceUnequip()
	{
		foreach (InventorySpot spot in inventorySpots)
			if (spot && spot.CurrentItem) spot.CurrentItem.ForceUnequip();
	}
}

/// <summary>One slot of the inventory bar: number key = HandleInput (store what is held / take the stored item out).</summary>
public class InventorySpot : MonoBehaviour
{
	public int inventorySpotIndex;
	public TextMeshProUGUI noItem;
	public ItemEquippable CurrentItem;

	private void Awake() { if (!noItem) noItem = GetComponentInChildren<TextMeshProUGUI>(true); }

	public bool IsOccupied() => CurrentItem;

	private void Update()
	{
		if (inventorySpotIndex > 2 || !InputManager.instance) return;
		if (InputManager.instance.KeyDown(InputKey.Inventory1 + inventorySpotIndex)) HandleInput();
	}

	private void HandleInput()
	{
		PlayerAvatar player = PlayerAvatar.instance;
		if (!player || player.isDisabled) return;
		if (IsOccupied()) { CurrentItem.RequestUnequip(); return; }
		PhysGrabber grabber = player.physGrabber;
		PhysGrabObject held = grabber ? grabber.grabbedPhysGrabObject : null;
		ItemEquippable item = held ? held.GetComponent<ItemEquippable>() : null;
		if (item) item.RequestEquip(inventorySpotIndex, grabber.photonView ? grabber.photonView.ViewID : 0);
	}

	public void EquipItem(ItemEquippable item)
	{
		CurrentItem = item;
		if (noItem) noItem.gameObject.SetActive(false);
	}

	public void UnequipItem()
	{
		CurrentItem = null;
		if (noItem) noItem.gameObject.SetActive(true);
	}
}

/// <summary>
/// An item that fits in a slot. Requests go to the host, which confirms to everyone (UpdateEquipRPC). An equipped
/// item is hidden, kinematic and carried along with its owner; unequipping puts it back in front of the owner.
/// </summary>
public class ItemEquippable : MonoBehaviour
{
	public PhotonView photonView;
	public bool isEquipped;
	public int equippedSpot = -1;
	public int ownerPlayerId;
	public PlayerAvatar ownerAvatar;

	private PhysGrabObject physGrabObject;

	private void Awake()
	{
		if (!photonView) photonView = GetComponent<PhotonView>();
		physGrabObject = GetComponent<PhysGrabObject>();
	}

	public bool IsEquipped() => isEquipped;

	public PlayerAvatar GetOwnerPlayerAvatar() => isEquipped ? ownerAvatar : null;

	/// <summary>Asks to store this item in a slot of the player whose grabber has this view id.</summary>
	public void RequestEquip(int spot, int physGrabberPhotonViewID)
	{
		if (SemiFunc.IsMasterClientOrSingleplayer()) RequestEquipRPC(spot, physGrabberPhotonViewID, default(PhotonMessageInfo));
		else photonView.RPC("RequestEquipRPC", RpcTarget.MasterClient, spot, physGrabberPhotonViewID);
	}

	public void RequestUnequip()
	{
		if (SemiFunc.IsMasterClientOrSingleplayer()) RequestUnequipRPC(default(PhotonMessageInfo));
		else photonView.RPC("RequestUnequipRPC", RpcTarget.MasterClient);
	}

	[PunRPC]
	public void RequestEquipRPC(int spot, int physGrabberPhotonViewID, PhotonMessageInfo _info)
	{
		if (isEquipped || !SemiFunc.IsMasterClientOrSingleplayer()) return;
		Send(true, spot, physGrabberPhotonViewID);
	}

	[PunRPC]
	public void RequestUnequipRPC(PhotonMessageInfo _info)
	{
		if (!isEquipped || !SemiFunc.IsMasterClientOrSingleplayer()) return;
		Send(false, equippedSpot, ownerPlayerId);
	}

	private void Send(bool equip, int spot, int owner)
	{
		if (SemiFunc.IsMultiplayer() && photonView && photonView.ViewID > 0) photonView.RPC("UpdateEquipRPC", RpcTarget.All, equip, spot, owner);
		else UpdateEquipRPC(equip, spot, owner, default(PhotonMessageInfo));
	}

	[PunRPC]
	public void UpdateEquipRPC(bool equip, int spot, int physGrabberPhotonViewID, PhotonMessageInfo _info)
	{
		PlayerAvatar owner = equip ? FindOwner(physGrabberPhotonViewID) : ownerAvatar;
		if (equip)
		{
			isEquipped = true;
			equippedSpot = spot;
			ownerPlayerId = physGrabberPhotonViewID;
			ownerAvatar = owner;
			if (owner && owner.physGrabber && owner.physGrabber.grabbedPhysGrabObject == physGrabObject) owner.physGrabber.ReleaseObject(-1, 0.2f);
			SetStored(true);
			if (owner && owner.isLocal && Inventory.instance)
			{
				InventorySpot slot = Inventory.instance.GetSpotByIndex(spot);
				if (slot) slot.EquipItem(this);
			}
			RecordStats(owner, spot, true);
		}
		else
		{
			int oldSpot = equippedSpot;
			isEquipped = false;
			equippedSpot = -1;
			ownerPlayerId = 0;
			ownerAvatar = null;
			if (owner)
			{
				Vector3 front = owner.transform.position + owner.transform.forward * 1f + Vector3.up * 1f;
				if (physGrabObject) physGrabObject.Teleport(front, transform.rotation);
				else transform.position = front;
			}
			SetStored(false);
			if (owner && owner.isLocal && Inventory.instance)
			{
				InventorySpot slot = Inventory.instance.GetSpotByIndex(oldSpot);
				if (slot && slot.CurrentItem == this) slot.UnequipItem();
			}
			RecordStats(owner, oldSpot, false);
		}
	}

	/// <summary>Drops the item without asking the host (the owner died).</summary>
	public void ForceUnequip()
	{
		if (!isEquipped) return;
		UpdateEquipRPC(false, equippedSpot, ownerPlayerId, default(PhotonMessageInfo));
	}

	private static PlayerAvatar FindOwner(int viewId)
	{
		if (GameDirector.instance)
			foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
				if (avatar && avatar.physGrabber && avatar.physGrabber.photonView && avatar.physGrabber.photonView.ViewID == viewId && viewId != 0) return avatar;
		PhotonView view = viewId > 0 ? PhotonView.Find(viewId) : null;
		PlayerAvatar found = view ? view.GetComponentInParent<PlayerAvatar>() : null;
		return found ? found : PlayerAvatar.instance;
	}

	/// <summary>The host keeps the first three slots of every player in the statistics (item name hash, -1 = empty).</summary>
	private void RecordStats(PlayerAvatar owner, int spot, bool equip)
	{
		StatsManager stats = StatsManager.instance;
		if (!stats || !owner || spot < 0 || spot > 2 || !SemiFunc.IsMasterClientOrSingleplayer()) return;
		string id = SemiFunc.PlayerGetSteamID(owner);
		if (string.IsNullOrEmpty(id)) return;
		Dictionary<string, int> slots = spot == 0 ? stats.playerInventorySpot1 : spot == 1 ? stats.playerInventorySpot2 : stats.playerInventorySpot3;
		if (slots == null) return;
		slots[id] = equip ? ItemKey().GetHashCode() : -1;
	}

	/// <summary>The key the statistics know the item by: its instance name ("Name/n"), else its dictionary key.</summary>
	private string ItemKey()
	{
		ItemAttributes attributes = GetComponent<ItemAttributes>();
		if (attributes && !string.IsNullOrEmpty(attributes.instanceName)) return attributes.instanceName;
		if (attributes && attributes.item) return !string.IsNullOrEmpty(attributes.item.itemAssetName) ? attributes.item.itemAssetName : attributes.item.name;
		return name;
	}

	private void SetStored(bool stored)
	{
		foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = !stored;
		foreach (Collider collider in GetComponentsInChildren<Collider>(true)) collider.enabled = !stored;
		Rigidbody body = physGrabObject ? physGrabObject.rb : GetComponent<Rigidbody>();
		if (body && !body.isKinematic) body.linearVelocity = Vector3.zero;
		// While stored the body is held kinematic through the object's own override (renewed in Update),
		// so it returns to its own state once the item is out again.
		if (stored && physGrabObject) physGrabObject.OverrideKinematic(0.2f);
	}

	private void Update()
	{
		if (!isEquipped) return;
		if (physGrabObject) physGrabObject.OverrideKinematic(0.2f);
		if (!ownerAvatar) return;
		Vector3 carried = ownerAvatar.transform.position + Vector3.up * 1f;
		if (physGrabObject) physGrabObject.Teleport(carried, transform.rotation);
		else transform.position = carried;
	}
}
