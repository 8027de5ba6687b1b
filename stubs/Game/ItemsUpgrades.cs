// Stand-in for the game's upgrade consumables: ItemUpgrade and one upgrade component per player upgrade kind.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// A consumable: switched on (ItemToggle.onToggle → PlayerUpgrade) it runs upgradeEvent once for the player who
/// switched it, marks itself done and the master destroys it.
/// </summary>
public class ItemUpgrade : MonoBehaviour
{
    public bool isPlayerUpgrade = true;
    public bool upgradeDone;
    public UnityEvent upgradeEvent = new UnityEvent();
    public ItemToggle itemToggle;
    public PhysGrabObject physGrabObject;

    void Awake()
    {
        upgradeEvent = ItemEvents.Owned(upgradeEvent, gameObject);
        Wire();
    }

    void Start() { Wire(); }

    void Wire()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        itemToggle = GetComponent<ItemToggle>();
        if (itemToggle) ItemEvents.Listen(itemToggle.onToggle, this, nameof(PlayerUpgrade));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerUpgrade()
    {
        if (upgradeDone || !itemToggle || !itemToggle.toggleState) return;
        if (isPlayerUpgrade && upgradeEvent != null) upgradeEvent.Invoke();
        upgradeDone = true;
        if (physGrabObject && SemiFunc.IsMasterClientOrSingleplayer()) physGrabObject.DestroyPhysGrabObject();
    }
}

/// <summary>Base of the upgrade components: registers Upgrade as the persistent listener of ItemUpgrade.upgradeEvent.</summary>
public abstract class ItemUpgradeEffect : MonoBehaviour
{
    public ItemToggle itemToggle;

    void Awake() { Wire(); }
    void Start() { Wire(); }

    void Wire()
    {
        itemToggle = GetComponent<ItemToggle>();
        ItemUpgrade upgrade = GetComponent<ItemUpgrade>();
        if (upgrade) ItemEvents.Listen(upgrade.upgradeEvent, this, "Upgrade");
    }
}

/// <summary>Gives the player who used the item one level of health.</summary>
public class ItemUpgradePlayerHealth : ItemUpgradeEffect
{
    public void Upgrade() { PunManager.instance.UpgradePlayerHealth(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID)), 1); }
}

/// <summary>Gives the player who used the item one level of stamina.</summary>
public class ItemUpgradePlayerEnergy : ItemUpgradeEffect
{
    public void Upgrade() { PunManager.instance.UpgradePlayerEnergy(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID)), 1); }
}

/// <summary>Gives the player who used the item one level of extra jumps.</summary>
public class ItemUpgradePlayerExtraJump : ItemUpgradeEffect
{
    public void Upgrade() { PunManager.instance.UpgradePlayerExtraJump(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID)), 1); }
}

/// <summary>Gives the player who used the item one level of sprint speed.</summary>
public class ItemUpgradePlayerSprintSpeed : ItemUpgradeEffect
{
    public void Upgrade() { PunManager.instance.UpgradePlayerSprintSpeed(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID)), 1); }
}

/// <summary>Gives the player who used the item one level of grab strength.</summary>
public class ItemUpgradePlayerGrabStrength : ItemUpgradeEffect
{
    public void Upgrade() { PunManager.instance.UpgradePlayerGrabStrength(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID)), 1); }
}

/// <summary>Gives the player who used the item one level of grab range.</summary>
public class ItemUpgradePlayerGrabRange : ItemUpgradeEffect
{
    public void Upgrade() { PunManager.instance.UpgradePlayerGrabRange(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID)), 1); }
}

/// <summary>Gives the player who used the item one level of throw strength.</summary>
public class ItemUpgradePlayerGrabThrow : ItemUpgradeEffect
{
    public void Upgrade() { PunManager.instance.UpgradePlayerThrowStrength(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID)), 1); }
}

/// <summary>Gives the player who used the item one level of tumble launch.</summary>
public class ItemUpgradePlayerTumbleLaunch : ItemUpgradeEffect
{
    public void Upgrade() { PunManager.instance.UpgradePlayerTumbleLaunch(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID)), 1); }
}

/// <summary>Gives the player who used the item one level of tumble climb.</summary>
public class ItemUpgradePlayerTumbleClimb : ItemUpgradeEffect
{
    public void Upgrade() { PunManager.instance.UpgradePlayerTumbleClimb(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID)), 1); }
}

/// <summary>Gives the player who used the item one level of tumble wings.</summary>
public class ItemUpgradePlayerTumbleWings : ItemUpgradeEffect
{
    public void Upgrade() { PunManager.instance.UpgradePlayerTumbleWings(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID)), 1); }
}

/// <summary>Gives the player who used the item one level of crouch rest.</summary>
public class ItemUpgradePlayerCrouchRest : ItemUpgradeEffect
{
    public void Upgrade() { PunManager.instance.UpgradePlayerCrouchRest(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID)), 1); }
}

/// <summary>Gives the player who used the item one level of death head battery.</summary>
public class ItemUpgradeDeathHeadBattery : ItemUpgradeEffect
{
    public void Upgrade() { PunManager.instance.UpgradeDeathHeadBattery(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID)), 1); }
}

/// <summary>Gives the player who used the item one level of map player count.</summary>
public class ItemUpgradeMapPlayerCount : ItemUpgradeEffect
{
    public void Upgrade() { PunManager.instance.UpgradeMapPlayerCount(SemiFunc.PlayerGetSteamID(SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID)), 1); }
}
