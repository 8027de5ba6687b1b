// Stand-in for the game's grab beam: PhysGrabber (aims from the camera, grabs a PhysGrabObject within grabRange,
// holds it with forces, releases it).
using System.Collections;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// One per avatar, on the avatar's root (it shares the avatar's PhotonView). Only the local one reads input.
/// Keep RayCheck/PhysGrabLogic in the IL shapes of host surface G5: RayCheck has two
/// Physics.Raycast(Vector3, Vector3, out RaycastHit, float, int, QueryTriggerInteraction) calls and two grabRange
/// reads in the order ray, read (followed by a conditional branch), read, ray; PhysGrabLogic reads grabRange once.
/// </summary>
public class PhysGrabber : MonoBehaviour
{
	public static PhysGrabber instance;

	public PlayerAvatar playerAvatar;
	public PhotonView photonView;
	public bool isLocal;
	public bool grabbed;
	public PhysGrabObject grabbedPhysGrabObject;
	public float grabRange = 4f;
	public float grabStrength = 1f;
	public float holdDistance = 2f;
	public float physGrabBeamOverCharge;
	public bool lateStartDone;
	public int grabMask = Physics.DefaultRaycastLayers;

	private Vector3 localGrabPosition;
	private float grabDisableTimer, overchargeDisableTimer, strengthOverride, strengthOverrideTimer;

	private void Awake()
	{
		if (!photonView) photonView = GetComponent<PhotonView>();
		if (!playerAvatar) playerAvatar = GetComponentInParent<PlayerAvatar>();
	}

	private void Start()
	{
		isLocal = !SemiFunc.IsMultiplayer() || (photonView && photonView.IsMine);
		if (isLocal) instance = this;
		StartCoroutine(LateStart());
	}

	private void OnDestroy()
	{
		if (grabbed) ReleaseObject(-1, 0f);
		if (instance == this) instance = null;
	}

	/// <summary>Finishes set-up after the avatar and the level are in place (observed by the upgrades readiness check).</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private IEnumerator LateStart()
	{
		while (!playerAvatar) { playerAvatar = GetComponentInParent<PlayerAvatar>(); if (!playerAvatar) yield return null; }
		yield return null;
		while (LevelGenerator.Instance && !LevelGenerator.Instance.Generated) yield return null;
		lateStartDone = true;
	}

	private void Update()
	{
		float dt = Time.deltaTime;
		grabDisableTimer = Mathf.Max(0f, grabDisableTimer - dt);
		overchargeDisableTimer = Mathf.Max(0f, overchargeDisableTimer - dt);
		strengthOverrideTimer = Mathf.Max(0f, strengthOverrideTimer - dt);
		if (!isLocal) return;
		if (!playerAvatar || playerAvatar.isDisabled || playerAvatar.isTumbling)
		{
			if (grabbed) ReleaseObject(-1, 0.2f);
			return;
		}
		InputManager input = InputManager.instance;
		bool hold = input && input.KeyHold(InputKey.Grab);
		// While a menu has the game's controls disabled the beam keeps what it holds (it neither lets go nor grabs).
		bool paused = input && input.disableControlsTimer > 0f;
		if (grabbed && (!grabbedPhysGrabObject || (!hold && !paused))) ReleaseObject(-1, 0.1f);
		else if (!grabbed && hold && grabDisableTimer <= 0f) RayCheck(true);
	}

	private void FixedUpdate()
	{
		if (grabbed) PhysGrabLogic();
	}

	private Vector3 ViewOrigin()
	{
		if (isLocal && Camera.main) return Camera.main.transform.position;
		if (isLocal && PlayerController.instance) return PlayerController.instance.EyePosition;
		return transform.position + Vector3.up * 1.6f;
	}

	private Vector3 ViewDirection()
	{
		if (isLocal && Camera.main) return Camera.main.transform.forward;
		if (isLocal && PlayerController.instance) return Quaternion.Euler(PlayerController.instance.aimPitch, PlayerController.instance.aimYaw, 0f) * Vector3.forward;
		return transform.forward;
	}

	/// <summary>Looks for a grabbable object under the crosshair; with _grab it starts holding it.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void RayCheck(bool _grab)
	{
		Vector3 origin = ViewOrigin();
		Vector3 direction = ViewDirection();
		RaycastHit hit;
		if (!Physics.Raycast(origin, direction, out hit, 10f, grabMask, QueryTriggerInteraction.Ignore)) return;
		PhysGrabObject target = hit.collider ? hit.collider.GetComponentInParent<PhysGrabObject>() : null;
		if (hit.distance > grabRange) target = null;
		if (!target || target.dead || !_grab || OwnBody(target)) return;
		RaycastHit blocker;
		Vector3 toCenter = target.centerPoint - origin;
		if (Physics.Raycast(origin, toCenter.normalized, out blocker, grabRange, grabMask, QueryTriggerInteraction.Ignore)
			&& blocker.collider && blocker.collider.GetComponentInParent<PhysGrabObject>() != target
			&& blocker.distance < toCenter.magnitude - 0.05f) return;
		StartGrab(target, hit.point, hit.distance);
	}

	private bool OwnBody(PhysGrabObject target)
	{
		return playerAvatar && ((playerAvatar.tumble && target.gameObject == playerAvatar.tumble.gameObject)
			|| (playerAvatar.playerDeathHead && target.gameObject == playerAvatar.playerDeathHead.gameObject));
	}

	private void StartGrab(PhysGrabObject target, Vector3 point, float distance)
	{
		grabbedPhysGrabObject = target;
		grabbed = true;
		holdDistance = Mathf.Clamp(distance, 1f, Mathf.Max(1f, grabRange));
		localGrabPosition = target.transform.InverseTransformPoint(point);
		physGrabBeamOverCharge = 0f;
		if (!target.playerGrabbing.Contains(this)) target.playerGrabbing.Add(this);
		target.grabbed = true;
	}

	/// <summary>Pulls the held object toward the point in front of the camera; lets go when it gets too far.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void PhysGrabLogic()
	{
		PhysGrabObject target = grabbedPhysGrabObject;
		if (!target || target.dead || !target.rb || !target.gameObject.activeInHierarchy) { ReleaseObject(-1, 0f); return; }
		Vector3 origin = ViewOrigin();
		Vector3 holdPoint = origin + ViewDirection() * holdDistance;
		Vector3 grabPoint = target.transform.TransformPoint(localGrabPosition);
		if (Vector3.Distance(origin, grabPoint) > grabRange + 2f) { ReleaseObject(-1, 0.5f); return; }
		float strength = strengthOverrideTimer > 0f ? strengthOverride : grabStrength;
		Rigidbody body = target.rb;
		if (!body.isKinematic)
		{
			Vector3 desired = (holdPoint - grabPoint) * 10f;
			body.AddForce(Vector3.ClampMagnitude(desired - body.linearVelocity, 30f * Mathf.Max(0.1f, strength)), ForceMode.VelocityChange);
		}
		bool heavy = body.mass > 4f * Mathf.Max(0.1f, strength);
		physGrabBeamOverCharge = overchargeDisableTimer > 0f || !heavy
			? Mathf.Max(0f, physGrabBeamOverCharge - Time.fixedDeltaTime)
			: physGrabBeamOverCharge + Time.fixedDeltaTime * 0.25f;
		if (physGrabBeamOverCharge >= 1f) { physGrabBeamOverCharge = 0f; ReleaseObject(-1, 2f); }
	}

	/// <summary>Lets go of the held object (-1: whatever is held) and blocks grabbing for a moment.</summary>
	public void ReleaseObject(int photonViewID, float _disableTimer)
	{
		PhysGrabObject target = grabbedPhysGrabObject;
		if (target && photonViewID != -1)
		{
			PhotonView view = target.GetComponent<PhotonView>();
			if (!view || view.ViewID != photonViewID) return;
		}
		grabDisableTimer = Mathf.Max(grabDisableTimer, _disableTimer);
		grabbed = false;
		grabbedPhysGrabObject = null;
		if (!target) return;
		target.playerGrabbing.Remove(this);
		target.grabbed = target.playerGrabbing.Count > 0;
	}

	public void OverrideGrabStrength(float strength, float time)
	{
		strengthOverride = strength;
		strengthOverrideTimer = Mathf.Max(strengthOverrideTimer, time);
	}

	public void OverrideOverchargeDisable(float time) { overchargeDisableTimer = Mathf.Max(overchargeDisableTimer, time); }

	/// <summary>Host helper: holds this object as if the beam had caught it.</summary>
	public void GrabObject(PhysGrabObject target)
	{
		if (!target) return;
		if (grabbed) ReleaseObject(-1, 0f);
		StartGrab(target, target.centerPoint, Vector3.Distance(ViewOrigin(), target.centerPoint));
	}
}
