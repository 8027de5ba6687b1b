// Stand-in for the game's networked player avatar: PlayerAvatar (spawn, death, revive, loading acknowledgement,
// voice link, movement sync) and PlayerAvatarCollision (the avatar's hit volume).
using System.Collections;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// One per player in a level. The local one follows the PlayerController's body; remote ones follow what
/// OnPhotonSerializeView receives. Stream order (write and read): position (Vector3), rotation (Quaternion),
/// isMoving (bool), InputDirectionRaw (Vector3), InputAnalogAmount (float), clientPhysRiding (bool),
/// isTumbling (bool), playerPing (int).
/// Parts are wired in Awake from the hierarchy (see GameStandIn.PlayerBuilder): PhotonView, PlayerHealth,
/// PhysGrabber, PlayerCosmetics and RoomVolumeCheck on the root; PlayerAvatarVisuals below it; the tumble body
/// and the death head start as children and are detached in Start.
/// </summary>
public class PlayerAvatar : MonoBehaviour, IPunObservable
{
	public static PlayerAvatar instance;

	public PhotonView photonView;
	public string steamID = "";
	public string playerName = "";
	public PlayerHealth playerHealth;
	public PhysGrabber physGrabber;
	public PlayerTumble tumble;
	public PlayerDeathHead playerDeathHead;
	public PlayerCosmetics playerCosmetics;
	public PlayerAvatarVisuals playerAvatarVisuals;
	public PlayerVoiceChat voiceChat;
	public RoomVolumeCheck RoomVolumeCheck;

	public bool isLocal;
	public bool spawned;
	public bool isDisabled;
	public bool deadSet;
	public bool spectating;
	public bool isTumbling;
	public bool isMoving;
	public bool levelAnimationCompleted;
	public bool outroStarted;
	public bool outroDone;
	public Vector3 spawnPosition;
	public Quaternion spawnRotation = Quaternion.identity;
	public bool spawnDebug;
	public int voiceChatPhotonViewID;
	public int voiceChatOwnerActorNumber;
	public int playerPing;
	public Vector3 clientPosition;
	public Quaternion clientRotation = Quaternion.identity;
	public bool clientPhysRiding;
	public Vector3 InputDirectionRaw;
	public float InputAnalogAmount;
	public float enemyInvestigateDisableTimer;
	public int deathEnemyIndex = -1;

	private bool started, received, loadingAckSent;

	public bool EnemyInvestigateDisabled => enemyInvestigateDisableTimer > 0f;

	private void Awake()
	{
		if (!photonView) photonView = GetComponent<PhotonView>();
		if (!playerHealth) playerHealth = GetComponentInChildren<PlayerHealth>(true);
		if (!physGrabber) physGrabber = GetComponentInChildren<PhysGrabber>(true);
		if (!playerCosmetics) playerCosmetics = GetComponent<PlayerCosmetics>();
		if (!playerAvatarVisuals) playerAvatarVisuals = GetComponentInChildren<PlayerAvatarVisuals>(true);
		if (!tumble) tumble = GetComponentInChildren<PlayerTumble>(true);
		if (!playerDeathHead) playerDeathHead = GetComponentInChildren<PlayerDeathHead>(true);
		if (!RoomVolumeCheck) RoomVolumeCheck = GetComponentInChildren<RoomVolumeCheck>(true);
		if (playerHealth) playerHealth.playerAvatar = this;
		if (physGrabber) physGrabber.playerAvatar = this;
		if (tumble) tumble.playerAvatar = this;
		if (playerDeathHead) playerDeathHead.playerAvatar = this;
		if (playerAvatarVisuals) { playerAvatarVisuals.playerAvatar = this; if (playerCosmetics) playerAvatarVisuals.playerCosmetics = playerCosmetics; }
		if (playerCosmetics && playerAvatarVisuals) playerCosmetics.playerAvatarVisuals = playerAvatarVisuals;
		foreach (PlayerAvatarCollision part in GetComponentsInChildren<PlayerAvatarCollision>(true)) part.PlayerAvatar = this;
		if (photonView && !photonView.ObservedComponents.Contains(this)) photonView.ObservedComponents.Add(this);
		clientPosition = transform.position;
		clientRotation = transform.rotation;
	}

	/// <summary>Registers the avatar and, once the level is generated, has the host place it.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Start()
	{
		started = true;
		isLocal = !SemiFunc.IsMultiplayer() || (photonView && photonView.IsMine);
		if (isLocal) instance = this;
		if (isLocal && playerDeathHead) playerDeathHead.Setup();
		IdentityFromNetwork();
		DetachBody(tumble ? tumble.transform : null);
		DetachBody(playerDeathHead ? playerDeathHead.transform : null);
		if (isLocal && playerAvatarVisuals) playerAvatarVisuals.SetLocalLayer();
		if (GameDirector.instance && !GameDirector.instance.PlayerList.Contains(this)) GameDirector.instance.PlayerList.Add(this);
		if (isLocal && PlayerController.instance)
		{
			PlayerController.instance.playerAvatarScript = this;
			transform.position = PlayerController.instance.transform.position;
		}
		LevelGenerator level = LevelGenerator.Instance;
		if (level && level.Generated && SemiFunc.IsMasterClientOrSingleplayer()) level.PlayerSpawn();
	}

	private void DetachBody(Transform body)
	{
		if (!body || body.parent == null) return;
		body.SetParent(null, true);
		body.gameObject.SetActive(false);
	}

	/// <summary>Fills the Steam id and name from the Photon owner (or the Steam client) when they were not given.</summary>
	private void IdentityFromNetwork()
	{
		Photon.Realtime.Player owner = photonView && SemiFunc.IsMultiplayer() ? photonView.Owner : null;
		if (string.IsNullOrEmpty(steamID))
		{
			if (owner != null && !string.IsNullOrEmpty(owner.UserId)) steamID = owner.UserId;
			else if (isLocal && Steamworks.SteamClient.IsValid) steamID = Steamworks.SteamClient.SteamId.Value.ToString();
			else steamID = "7656119" + (owner != null ? owner.ActorNumber : 0).ToString("D10");
		}
		if (string.IsNullOrEmpty(playerName))
		{
			if (owner != null && !string.IsNullOrEmpty(owner.NickName)) playerName = owner.NickName;
			else if (isLocal && Steamworks.SteamClient.IsValid) playerName = Steamworks.SteamClient.Name;
			else playerName = "Player";
		}
		AddToStatsManager();
	}

	private void AddToStatsManager()
	{
		StatsManager stats = StatsManager.instance;
		if (!stats || string.IsNullOrEmpty(steamID)) return;
		stats.PlayerAdd(steamID, playerName);
	}

	/// <summary>Registers a player whose Steam id the statistics do not know yet (late joiners).</summary>
	public void AddToStatsManagerForced(string _playerName, string _steamID)
	{
		if (!string.IsNullOrEmpty(_playerName)) playerName = _playerName;
		if (!string.IsNullOrEmpty(_steamID)) steamID = _steamID;
		AddToStatsManager();
	}

	private void OnDestroy()
	{
		if (instance == this) instance = null;
		if (GameDirector.instance) GameDirector.instance.PlayerList.Remove(this);
		if (tumble && tumble.transform.parent == null) Destroy(tumble.gameObject);
		if (playerDeathHead && playerDeathHead.transform.parent == null) Destroy(playerDeathHead.gameObject);
	}

	private void Update()
	{
		float dt = Time.deltaTime;
		enemyInvestigateDisableTimer = Mathf.Max(0f, enemyInvestigateDisableTimer - dt);
		if (!started) return;
		if (isLocal)
		{
			PlayerController controller = PlayerController.instance;
			if (isTumbling && tumble && tumble.physGrabObject)
			{
				transform.position = tumble.transform.position;
				if (controller) controller.TeleportTo(tumble.transform.position, transform.rotation);
			}
			else if (controller && !isDisabled)
			{
				transform.position = controller.transform.position;
				transform.rotation = Quaternion.Euler(0f, controller.aimYaw, 0f);
				isMoving = controller.moving;
				InputDirectionRaw = controller.InputDirection;
				InputAnalogAmount = controller.moving ? 1f : 0f;
			}
			if (!controller || isDisabled) { isMoving = false; InputAnalogAmount = 0f; InputDirectionRaw = Vector3.zero; }
			clientPosition = transform.position;
			clientRotation = transform.rotation;
			if (SemiFunc.IsMultiplayer()) playerPing = PhotonNetwork.GetPing();
			LoadingAckFallback();
		}
		else if (received && !isDisabled)
		{
			float blend = 1f - Mathf.Exp(-15f * dt);
			transform.position = Vector3.Lerp(transform.position, clientPosition, blend);
			transform.rotation = Quaternion.Slerp(transform.rotation, clientRotation, blend);
		}
		if (isTumbling && tumble && !isLocal) transform.position = tumble.transform.position;
	}

	/// <summary>Without any loading screen (LoadingUI) to report the end of its animation, the local player acknowledges on its own.</summary>
	private void LoadingAckFallback()
	{
		if (loadingAckSent || levelAnimationCompleted || !spawned || LoadingUI.instance) return;
		LevelGenerator level = LevelGenerator.Instance;
		if (!level || !level.Generated) return;
		loadingAckSent = true;
		LoadingLevelAnimationCompleted();
	}

	// ---------------------------------------------------------------- spawn

	/// <summary>Places the avatar (host side); every client moves it through SpawnRPC.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Spawn(Vector3 position, Quaternion rotation, bool debug)
	{
		spawnPosition = position;
		spawnRotation = rotation;
		spawnDebug = debug;
		if (SemiFunc.IsMultiplayer()) photonView.RPC("SpawnRPC", RpcTarget.All, position, rotation, debug);
		else SpawnRPC(position, rotation, debug, default(PhotonMessageInfo));
	}

	[PunRPC]
	public void SpawnRPC(Vector3 position, Quaternion rotation, bool debug, PhotonMessageInfo _info)
	{
		spawnPosition = position;
		spawnRotation = rotation;
		spawnDebug = debug;
		transform.position = position;
		transform.rotation = rotation;
		clientPosition = position;
		clientRotation = rotation;
		spawned = true;
		if (isLocal && PlayerController.instance) PlayerController.instance.TeleportTo(position, rotation);
	}

	// ---------------------------------------------------------------- death and revive

	/// <summary>Kills the player everywhere (enemyIndex -1: not an enemy).</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void PlayerDeath(int enemyIndex)
	{
		if (deadSet) return;
		if (SemiFunc.IsMultiplayer()) photonView.RPC("PlayerDeathRPC", RpcTarget.All, enemyIndex);
		else PlayerDeathRPC(enemyIndex, default(PhotonMessageInfo));
	}

	[PunRPC]
	public void PlayerDeathRPC(int enemyIndex, PhotonMessageInfo _info)
	{
		if (deadSet) return;
		deadSet = true;
		isDisabled = true;
		deathEnemyIndex = enemyIndex;
		if (playerHealth) playerHealth.health = 0;
		if (tumble && tumble.isTumbling) tumble.TumbleApply(false);
		if (physGrabber) physGrabber.ReleaseObject(-1, 1f);
		if (playerAvatarVisuals) playerAvatarVisuals.SetVisible(false);
		if (playerDeathHead) playerDeathHead.Trigger(transform.position + Vector3.up * 1.4f);
		if (isLocal)
		{
			spectating = true;
			if (PlayerController.instance) PlayerController.instance.SetFrozen(true);
			if (Inventory.instance) Inventory.instance.ForceUnequip();
		}
	}

	/// <summary>Brings a dead player back where the head lies (host side).</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Revive(bool _revivedByTruck)
	{
		if (!deadSet && !isDisabled) return;
		if (SemiFunc.IsMultiplayer()) photonView.RPC("ReviveRPC", RpcTarget.All, _revivedByTruck);
		else ReviveRPC(_revivedByTruck, default(PhotonMessageInfo));
	}

	[PunRPC]
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ReviveRPC(bool _revivedByTruck, PhotonMessageInfo _info)
	{
		if (!deadSet && !isDisabled) return;
		Vector3 position = playerDeathHead && playerDeathHead.triggered ? playerDeathHead.transform.position + Vector3.up * 0.1f : transform.position;
		deadSet = false;
		isDisabled = false;
		spectating = false;
		if (playerHealth) playerHealth.health = _revivedByTruck ? playerHealth.maxHealth : Mathf.Max(1, playerHealth.maxHealth / 4);
		if (playerDeathHead) playerDeathHead.Hide();
		if (playerAvatarVisuals) playerAvatarVisuals.SetVisible(true);
		transform.position = position;
		clientPosition = position;
		if (isLocal && PlayerController.instance)
		{
			PlayerController.instance.SetFrozen(false);
			PlayerController.instance.TeleportTo(position, transform.rotation);
		}
	}

	// ---------------------------------------------------------------- level flow

	/// <summary>Called when the local loading screen finishes: tells everyone this player sees the level.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void LoadingLevelAnimationCompleted()
	{
		loadingAckSent = true;
		if (SemiFunc.IsMultiplayer()) photonView.RPC("LoadingLevelAnimationCompletedRPC", RpcTarget.All);
		else LoadingLevelAnimationCompletedRPC(default(PhotonMessageInfo));
	}

	[PunRPC]
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void LoadingLevelAnimationCompletedRPC(PhotonMessageInfo _info)
	{
		levelAnimationCompleted = true;
	}

	/// <summary>Starts the end-of-level outro for this player (host side).</summary>
	public void OutroStart()
	{
		if (SemiFunc.IsMultiplayer()) photonView.RPC("OutroStartRPC", RpcTarget.All);
		else OutroStartRPC(default(PhotonMessageInfo));
	}

	[PunRPC]
	public void OutroStartRPC(PhotonMessageInfo _info)
	{
		if (outroStarted) return;
		outroStarted = true;
		if (isActiveAndEnabled) StartCoroutine(Outro());
		else outroDone = true;
	}

	private IEnumerator Outro()
	{
		yield return new WaitForSeconds(1f);
		outroDone = true;
	}

	/// <summary>Links this avatar to the voice object its owner created.</summary>
	[PunRPC]
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void UpdateMyPlayerVoiceChat(int photonViewID, PhotonMessageInfo _info)
	{
		voiceChatPhotonViewID = photonViewID;
		voiceChatOwnerActorNumber = _info.Sender != null ? _info.Sender.ActorNumber
			: photonView && photonView.Owner != null ? photonView.OwnerActorNr : 0;
		PhotonView view = photonViewID > 0 ? PhotonView.Find(photonViewID) : null;
		PlayerVoiceChat voice = view ? view.GetComponent<PlayerVoiceChat>() : null;
		if (voice) { voiceChat = voice; voice.playerAvatar = this; }
	}

	/// <summary>Remote tumble changes arrive through the avatar's view.</summary>
	[PunRPC]
	public void TumbleSetRPC(bool _isTumbling, bool _playerInput, PhotonMessageInfo _info)
	{
		if (tumble) tumble.TumbleApply(_isTumbling);
	}

	public void OverrideDisableEnemyInvestigate(float time)
	{
		enemyInvestigateDisableTimer = Mathf.Max(enemyInvestigateDisableTimer, time);
	}

	// ---------------------------------------------------------------- network sync

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
	{
		if (stream.IsWriting)
		{
			stream.SendNext(transform.position);
			stream.SendNext(transform.rotation);
			stream.SendNext(isMoving);
			stream.SendNext(InputDirectionRaw);
			stream.SendNext(InputAnalogAmount);
			stream.SendNext(clientPhysRiding);
			stream.SendNext(isTumbling);
			stream.SendNext(playerPing);
			return;
		}
		received = true;
		clientPosition = (Vector3)stream.ReceiveNext();
		clientRotation = (Quaternion)stream.ReceiveNext();
		isMoving = (bool)stream.ReceiveNext();
		InputDirectionRaw = (Vector3)stream.ReceiveNext();
		InputAnalogAmount = (float)stream.ReceiveNext();
		clientPhysRiding = (bool)stream.ReceiveNext();
		isTumbling = (bool)stream.ReceiveNext();
		playerPing = (int)stream.ReceiveNext();
	}
}

/// <summary>The avatar's hit volume (a trigger), so rays and overlaps can find the player it belongs to.</summary>
public class PlayerAvatarCollision : MonoBehaviour
{
	public PlayerAvatar PlayerAvatar;

	private void Awake()
	{
		if (!PlayerAvatar) PlayerAvatar = GetComponentInParent<PlayerAvatar>();
	}
}
