// Stand-in for the game's player parts: PlayerHealth (hurt, heal, invincibility, death), PlayerTumble (the
// ragdoll body), PlayerDeathHead (the grabbable head left by a dead player) and PlayerVoiceChat (voice object).
using System.Collections;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>Health of one player; the owner applies damage and tells the others (UpdateHealthRPC).</summary>
public class PlayerHealth : MonoBehaviour
{
	public PlayerAvatar playerAvatar;
	public PhotonView photonView;
	public int health = 100;
	public int maxHealth = 100;
	public float invincibleTimer;
	public bool hurtEffect, healEffect;

	private void Awake()
	{
		if (!photonView) photonView = GetComponent<PhotonView>();
		if (!playerAvatar) playerAvatar = GetComponentInParent<PlayerAvatar>();
	}

	private void Update() { invincibleTimer = Mathf.Max(0f, invincibleTimer - Time.deltaTime); }

	private bool Owned => !SemiFunc.IsMultiplayer() || (photonView && photonView.IsMine);

	public void InvincibleSet(float time) { invincibleTimer = Mathf.Max(invincibleTimer, time); }

	/// <summary>Damages the owner's player; with saving grace a big hit leaves 1 health instead of killing.</summary>
	public void Hurt(int damage, bool savingGrace, int enemyIndex)
	{
		int after = Owned ? HealthAfterHurt(damage, savingGrace) : -1;
		if (after < 0) return;
		health = after;
		hurtEffect = true;
		Sync(true, false);
		if (health <= 0 && playerAvatar) playerAvatar.PlayerDeath(enemyIndex);
	}

	/// <summary>The health a hit leaves, as the owner applies it (-1: the hit is ignored).</summary>
	internal int HealthAfterHurt(int damage, bool savingGrace)
	{
		if (damage <= 0 || invincibleTimer > 0f || health <= 0) return -1;
		if (playerAvatar && (playerAvatar.deadSet || playerAvatar.isDisabled)) return -1;
		int after = Mathf.Max(0, health - damage);
		return savingGrace && after <= 0 && health > 5 ? 1 : after;
	}

	/// <summary>Damage dealt to this player by someone else (usually the host); the owner applies it.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex)
	{
		if (SemiFunc.IsMultiplayer()) photonView.RPC("HurtOtherRPC", RpcTarget.All, damage, hurtPosition, savingGrace, enemyIndex);
		else Hurt(damage, savingGrace, enemyIndex);
	}

	[PunRPC]
	public void HurtOtherRPC(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, PhotonMessageInfo _info)
	{
		if (Owned) Hurt(damage, savingGrace, enemyIndex);
	}

	public void Heal(int amount, bool effect)
	{
		if (amount <= 0 || health <= 0 || (playerAvatar && playerAvatar.deadSet)) return;
		health = Mathf.Min(maxHealth, health + amount);
		healEffect = effect;
		Sync(false, effect);
	}

	/// <summary>Heals this player from any client; every copy applies it and the owner confirms the value.</summary>
	public void HealOther(int amount, bool effect)
	{
		if (SemiFunc.IsMultiplayer()) photonView.RPC("HealOtherRPC", RpcTarget.All, amount, effect);
		else Heal(amount, effect);
	}

	[PunRPC]
	public void HealOtherRPC(int amount, bool effect, PhotonMessageInfo _info) { Heal(amount, effect); }

	[PunRPC]
	public void UpdateHealthRPC(int healthNew, int healthMax, bool effect, bool hurt, PhotonMessageInfo _info)
	{
		maxHealth = healthMax;
		health = Mathf.Clamp(healthNew, 0, healthMax);
		if (effect) { if (hurt) hurtEffect = true; else healEffect = true; }
	}

	private void Sync(bool hurt, bool effect)
	{
		if (SemiFunc.IsMultiplayer() && photonView && photonView.IsMine)
			photonView.RPC("UpdateHealthRPC", RpcTarget.Others, health, maxHealth, effect || hurt, hurt);
	}
}

/// <summary>
/// The player's ragdoll: a PhysGrabObject with a rigidbody, inactive until the player tumbles. While tumbling the
/// avatar (and the local controller) follow this body.
/// </summary>
public class PlayerTumble : MonoBehaviour
{
	public PlayerAvatar playerAvatar;
	public PhysGrabObject physGrabObject;
	public bool setup;
	public bool isTumbling;
	public float tumbleOverrideTimer;

	private void Awake()
	{
		if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
		if (!playerAvatar) playerAvatar = GetComponentInParent<PlayerAvatar>();
		setup = physGrabObject;
		PlayerBodies.MarkPlayer(physGrabObject);
	}

	private void Update()
	{
		tumbleOverrideTimer = Mathf.Max(0f, tumbleOverrideTimer - Time.deltaTime);
		if (!isTumbling || !playerAvatar || !playerAvatar.isLocal || tumbleOverrideTimer > 0f) return;
		if (InputManager.instance && (InputManager.instance.KeyDown(InputKey.Jump) || InputManager.instance.KeyDown(InputKey.Tumble)))
			TumbleSet(false, true, false);
	}

	/// <summary>Starts or ends tumbling; _instant ends it without waiting for the body to settle.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void TumbleSet(bool _isTumbling, bool _playerInput, bool _instant)
	{
		if (isTumbling == _isTumbling) return;
		TumbleApply(_isTumbling);
		if (SemiFunc.IsMultiplayer() && playerAvatar && playerAvatar.photonView && playerAvatar.photonView.ViewID > 0)
			playerAvatar.photonView.RPC("TumbleSetRPC", RpcTarget.Others, _isTumbling, _playerInput);
	}

	/// <summary>Keeps the tumble going for at least this long.</summary>
	public void TumbleOverrideTime(float time)
	{
		tumbleOverrideTimer = Mathf.Max(tumbleOverrideTimer, time);
		if (!isTumbling) TumbleApply(true);
	}

	public void TumbleApply(bool tumbling)
	{
		if (isTumbling == tumbling) return;
		isTumbling = tumbling;
		PlayerAvatar avatar = playerAvatar;
		if (avatar) avatar.isTumbling = tumbling;
		Rigidbody body = physGrabObject ? physGrabObject.rb : GetComponent<Rigidbody>();
		PlayerController controller = avatar && avatar.isLocal ? PlayerController.instance : null;
		if (tumbling)
		{
			if (avatar) { transform.position = avatar.transform.position + Vector3.up * 0.9f; transform.rotation = avatar.transform.rotation; }
			gameObject.SetActive(true);
			if (body)
			{
				body.position = transform.position;
				body.isKinematic = false;
				body.linearVelocity = controller && controller.rb ? controller.rb.linearVelocity : Vector3.zero;
			}
			if (controller) controller.SetFrozen(true);
			if (avatar && avatar.playerAvatarVisuals) avatar.playerAvatarVisuals.SetVisible(false);
		}
		else
		{
			Vector3 feet = transform.position - Vector3.up * 0.5f;
			if (body) { body.linearVelocity = Vector3.zero; body.isKinematic = true; }
			gameObject.SetActive(false);
			if (avatar && !avatar.deadSet)
			{
				avatar.transform.position = feet;
				avatar.clientPosition = feet;
				if (avatar.playerAvatarVisuals) avatar.playerAvatarVisuals.SetVisible(true);
			}
			if (controller && avatar && !avatar.deadSet)
			{
				controller.SetFrozen(false);
				controller.TeleportTo(feet, avatar.transform.rotation);
			}
		}
	}
}

/// <summary>The head a dead player leaves behind; others can grab it and carry it to revive the player.</summary>
public class PlayerDeathHead : MonoBehaviour
{
	public PlayerAvatar playerAvatar;
	public PhysGrabObject physGrabObject;
	public PlayerCosmetics playerCosmetics;
	public bool setup;
	public bool triggered;
	public float inTruckTimer;

	private void Awake()
	{
		if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
		if (!playerCosmetics) playerCosmetics = GetComponent<PlayerCosmetics>();
		if (!playerAvatar) playerAvatar = GetComponentInParent<PlayerAvatar>();
		PlayerBodies.MarkPlayer(physGrabObject);
	}

	/// <summary>Set up once its player is in the level: the local player's at once, another player's once its client reports
	/// its avatar spawned in the loaded level (LevelGenerator.PlayerSpawnedRPC).</summary>
	internal void Setup() { setup = physGrabObject; }

	/// <summary>Shows the head at the given point, wearing the player's current look.</summary>
	public void Trigger(Vector3 position)
	{
		triggered = true;
		transform.position = position;
		gameObject.SetActive(true);
		Rigidbody body = physGrabObject ? physGrabObject.rb : GetComponent<Rigidbody>();
		if (body) { body.position = position; body.isKinematic = false; body.linearVelocity = Vector3.zero; }
		if (playerCosmetics && playerAvatar && playerAvatar.playerCosmetics)
		{
			playerCosmetics.SetupCosmetics(false, true, new System.Collections.Generic.List<int>(playerAvatar.playerCosmetics.cosmeticEquippedRaw));
			playerCosmetics.SetupColors(false, (int[])playerAvatar.playerCosmetics.colorsEquipped.Clone());
		}
	}

	/// <summary>A head brought into the truck revives its player after a moment (host side).</summary>
	private void Update()
	{
		bool inTruck = triggered && physGrabObject && physGrabObject.roomVolumeCheck && physGrabObject.roomVolumeCheck.inTruck;
		inTruckTimer = inTruck ? inTruckTimer + Time.deltaTime : 0f;
		if (inTruckTimer >= 1f && playerAvatar && playerAvatar.deadSet && SemiFunc.IsMasterClientOrSingleplayer())
		{
			inTruckTimer = 0f;
			playerAvatar.Revive(true);
		}
	}

	public void Hide()
	{
		triggered = false;
		Rigidbody body = physGrabObject ? physGrabObject.rb : GetComponent<Rigidbody>();
		if (body) { body.linearVelocity = Vector3.zero; body.isKinematic = true; }
		gameObject.SetActive(false);
	}
}

/// <summary>The voice object of one player (own PhotonView); its owner announces it to the avatar.</summary>
public class PlayerVoiceChat : MonoBehaviour
{
	public PhotonView photonView;
	public PlayerAvatar playerAvatar;
	public bool isTalking;
	public float loudness;

	private void Awake() { if (!photonView) photonView = GetComponent<PhotonView>(); }

	private void Start() { StartCoroutine(Announce()); }

	private IEnumerator Announce()
	{
		bool multiplayer = SemiFunc.IsMultiplayer();
		if (multiplayer && (!photonView || !photonView.IsMine)) yield break;
		float deadline = Time.time + 30f;
		while (!PlayerAvatar.instance && Time.time < deadline) yield return null;
		PlayerAvatar avatar = PlayerAvatar.instance;
		if (!avatar) yield break;
		if (multiplayer) avatar.photonView.RPC("UpdateMyPlayerVoiceChat", RpcTarget.AllBuffered, photonView.ViewID);
		else
		{
			avatar.UpdateMyPlayerVoiceChat(photonView ? photonView.ViewID : 0, default(PhotonMessageInfo));
			avatar.voiceChat = this;
			playerAvatar = avatar;
		}
	}

	private void Update()
	{
		loudness = isTalking ? Mathf.MoveTowards(loudness, 1f, Time.deltaTime * 4f) : Mathf.MoveTowards(loudness, 0f, Time.deltaTime * 4f);
	}
}

/// <summary>Small helpers for the physics bodies that belong to players.</summary>
internal static class PlayerBodies
{
	/// <summary>Flags a PhysGrabObject as a player's body.</summary>
	internal static void MarkPlayer(PhysGrabObject body)
	{
		if (body) body.isPlayer = true;
	}
}
