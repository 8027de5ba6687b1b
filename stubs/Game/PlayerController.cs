// Stand-in for the game's local player controller: PlayerController (rigidbody walking, sprint/crouch/slide/jump
// with energy, camera aim), PlayerCollisionGrounded (ground probe) and PlayerCollisionController (fall tracking).
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The local player's physics body. It lives on its own GameObject (Rigidbody + collider), separate from the
/// networked PlayerAvatar, which follows it. Keep the IL of FixedUpdate/Update in the shapes documented in the
/// host surface (G6): exactly five AddForce/AddRelativeForce(Vector3, ForceMode) calls in FixedUpdate, and the
/// crouch/sprint/slide/toggle statements written as they are below.
/// </summary>
public class PlayerController : MonoBehaviour
{
	public static PlayerController instance;

	public PlayerAvatar playerAvatarScript;
	public Rigidbody rb;
	public Collider col;
	public PlayerCollisionController CollisionController;
	public PlayerCollisionGrounded CollisionGrounded;

	public float MoveSpeed = 3f;
	public float SprintSpeed = 5.5f;
	public float CrouchSpeed = 1.6f;
	public float MoveAcceleration = 40f;
	public float AirControl = 0.3f;
	public float JumpForce = 5f;
	public float SlideForce = 4f;
	public float SlideTime = 0.6f;
	public float FallGravity = 6f;
	public float EyeHeight = 1.6f;
	public float CrouchEyeHeight = 1f;
	/// <summary>When true (default) the main camera is placed at the player's eyes every LateUpdate.</summary>
	public bool cameraFollow = true;

	public bool Crouching;
	public bool sprinting;
	public bool CanSlide;
	public bool moving;
	public bool DebugEnergy;
	public bool toggleSprint;
	public bool toggleCrouch;
	public float EnergyStart = 40f;
	public float EnergyCurrent = 40f;
	public float EnergySprintDrain = 4f;
	public float EnergyRegen = 6f;
	public float EnergyRegenCrouched = 10f;
	public float SprintDrainTimer;
	public int JumpExtra;
	public int JumpExtraCurrent;
	public Vector3 InputDirection;
	public float aimYaw;
	public float aimPitch;
	public bool lateStartDone;

	private bool jumpRequested;
	private float slideTimer;
	private float speedMultiplier = 1f, speedMaximum = -1f, speedOverrideTimer;
	private Vector3 platformVelocity;
	private float platformTimer;

	private void Awake()
	{
		instance = this;
		if (!rb) rb = GetComponent<Rigidbody>();
		if (!col) col = GetComponent<Collider>();
		if (!CollisionController) CollisionController = GetComponentInChildren<PlayerCollisionController>(true);
		if (!CollisionGrounded) CollisionGrounded = GetComponentInChildren<PlayerCollisionGrounded>(true);
		aimYaw = transform.eulerAngles.y;
	}

	private void Start()
	{
		if (!playerAvatarScript) playerAvatarScript = PlayerAvatar.instance;
		StartCoroutine(LateStart());
	}

	private void OnDestroy() { if (instance == this) instance = null; }

	/// <summary>Finishes set-up once the local avatar exists (the upgrades readiness check observes its completion).</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private IEnumerator LateStart()
	{
		while (!playerAvatarScript)
		{
			playerAvatarScript = PlayerAvatar.instance;
			if (!playerAvatarScript) yield return null;
		}
		yield return null;
		EnergyCurrent = EnergyStart;
		JumpExtraCurrent = JumpExtra;
		lateStartDone = true;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Update()
	{
		if (!playerAvatarScript) playerAvatarScript = PlayerAvatar.instance;
		float dt = Time.deltaTime;
		speedOverrideTimer = Mathf.Max(0f, speedOverrideTimer - dt);
		platformTimer = Mathf.Max(0f, platformTimer - dt);
		InputManager input = InputManager.instance;
		if (!input) return;
		if (input.toggleCrouchSetting && input.KeyDown(InputKey.Crouch))
		{
			toggleCrouch = !toggleCrouch;
			if (toggleCrouch) toggleSprint = false;
		}
		if (input.toggleSprintSetting && input.KeyDown(InputKey.Sprint))
		{
			toggleSprint = !toggleSprint;
			if (toggleSprint) toggleCrouch = false;
		}
		if (input.KeyDown(InputKey.Jump) && rb && !rb.isKinematic)
		{
			if (CollisionGrounded && CollisionGrounded.Grounded) jumpRequested = true;
			else if (JumpExtraCurrent > 0) { JumpExtraCurrent--; jumpRequested = true; }
		}
		Vector2 look = input.GetAim();
		aimYaw = Mathf.Repeat(aimYaw + look.x, 360f);
		aimPitch = Mathf.Clamp(aimPitch - look.y, -85f, 85f);
		transform.rotation = Quaternion.Euler(0f, aimYaw, 0f);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void FixedUpdate()
	{
		if (!rb || rb.isKinematic) return;
		float dt = Time.fixedDeltaTime;
		InputManager input = InputManager.instance;
		Vector2 move = input ? input.GetMovement() : Vector2.zero;
		moving = move.sqrMagnitude > 0.01f;
		bool sprintInput = toggleSprint || (input && input.KeyHold(InputKey.Sprint));
		bool crouchInput = toggleCrouch || (input && input.KeyHold(InputKey.Crouch));
		bool grounded = !CollisionGrounded || CollisionGrounded.Grounded;
		if (grounded) JumpExtraCurrent = Mathf.Max(JumpExtraCurrent, JumpExtra);
		Vector3 forward = Quaternion.Euler(0f, aimYaw, 0f) * Vector3.forward;
		Vector3 right = Quaternion.Euler(0f, aimYaw, 0f) * Vector3.right;

		// Sprint needs movement, no crouch and at least one point of energy.
		sprinting = false;
		if (sprintInput && moving && !Crouching && EnergyCurrent >= 1f) sprinting = true;

		// Crouching stops a sprint; crouching out of a sprint slides once.
		if (crouchInput)
		{
			if (!Crouching && CanSlide && sprinting && grounded)
			{
				rb.AddForce(forward * SlideForce, ForceMode.Impulse);
				CanSlide = false;
				slideTimer = SlideTime;
			}
			Crouching = true;
			sprinting = false;
		}
		else Crouching = false;
		if (sprinting) CanSlide = true;

		// Energy: sprinting drains it in small steps, resting refills it (faster while crouched).
		if (sprinting)
		{
			float drain = DebugEnergy ? 0f : EnergySprintDrain;
			SprintDrainTimer += dt;
			if (SprintDrainTimer >= 0.1f)
			{
				EnergyCurrent = Mathf.Max(0f, EnergyCurrent - drain * SprintDrainTimer);
				SprintDrainTimer = 0f;
			}
		}
		else
		{
			SprintDrainTimer = 0f;
			if (EnergyCurrent < EnergyStart) EnergyCurrent = Mathf.Min(EnergyStart, EnergyCurrent + (Crouching ? EnergyRegenCrouched : EnergyRegen) * dt);
		}

		// Walking: a velocity change toward the wished horizontal velocity, limited by the acceleration.
		float speed = Crouching ? CrouchSpeed : sprinting ? SprintSpeed : MoveSpeed;
		if (speedOverrideTimer > 0f)
		{
			speed *= speedMultiplier;
			if (speedMaximum > 0f) speed = Mathf.Min(speed, speedMaximum);
		}
		Vector3 wish = (forward * move.y + right * move.x) * speed;
		InputDirection = moving ? wish.normalized : Vector3.zero;
		Vector3 velocity = rb.linearVelocity;
		Vector3 horizontal = new Vector3(velocity.x, 0f, velocity.z);
		Vector3 carried = platformTimer > 0f ? new Vector3(platformVelocity.x, 0f, platformVelocity.z) : Vector3.zero;
		if (!moving && platformTimer > 0f) PlatformCarryIdle();
		else if (slideTimer <= 0f)
		{
			Vector3 change = Vector3.ClampMagnitude(wish + carried - horizontal, MoveAcceleration * (grounded ? 1f : AirControl) * dt);
			rb.AddForce(change, ForceMode.VelocityChange);
		}

		// Jump (requested in Update, where extra jumps are spent).
		if (jumpRequested)
		{
			jumpRequested = false;
			rb.linearVelocity = new Vector3(rb.linearVelocity.x, 0f, rb.linearVelocity.z);
			rb.AddForce(Vector3.up * JumpForce * rb.mass, ForceMode.Impulse);
		}

		// Heavier fall, and the push that carries a slide forward.
		if (!grounded && rb.linearVelocity.y < 0f) rb.AddForce(Vector3.down * FallGravity, ForceMode.Acceleration);
		if (slideTimer > 0f)
		{
			slideTimer -= dt;
			rb.AddRelativeForce(Vector3.forward * SlideForce * slideTimer, ForceMode.Acceleration);
		}
	}

	/// <summary>Standing still on a moving platform: take its horizontal velocity.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void PlatformCarryIdle()
	{
		Vector3 velocity = rb.linearVelocity;
		rb.linearVelocity = new Vector3(platformVelocity.x, velocity.y, platformVelocity.z);
	}

	private void LateUpdate()
	{
		if (instance != this || !cameraFollow) return;
		Camera camera = Camera.main;
		if (!camera) return;
		camera.transform.position = EyePosition;
		camera.transform.rotation = Quaternion.Euler(aimPitch, aimYaw, 0f);
	}

	public Vector3 EyePosition => transform.position + Vector3.up * (Crouching ? CrouchEyeHeight : EyeHeight);

	/// <summary>Multiplies the walking speeds for a while; a positive maximum caps the result.</summary>
	public void OverrideSpeed(float _speedMulti, float _time, float _maxSpeed)
	{
		speedMultiplier = _speedMulti;
		speedMaximum = _maxSpeed;
		speedOverrideTimer = Mathf.Max(speedOverrideTimer, _time);
	}

	/// <summary>The player stands on something moving with this velocity (renewed every frame by the carrier).</summary>
	public void OverridePlatformVelocity(Vector3 _velocity)
	{
		platformVelocity = _velocity;
		platformTimer = 0.1f;
	}

	/// <summary>Turns the view toward a world point (host helper and used by spawns).</summary>
	public void AimAt(Vector3 point)
	{
		Vector3 direction = point - EyePosition;
		if (direction.sqrMagnitude < 0.0001f) return;
		aimYaw = Mathf.Repeat(Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, 360f);
		aimPitch = Mathf.Clamp(-Mathf.Atan2(direction.y, new Vector2(direction.x, direction.z).magnitude) * Mathf.Rad2Deg, -85f, 85f);
		transform.rotation = Quaternion.Euler(0f, aimYaw, 0f);
		LateUpdate();
	}

	/// <summary>Moves the body at once (spawn, revive, teleports) and clears its motion.</summary>
	public void TeleportTo(Vector3 position, Quaternion rotation)
	{
		transform.position = position;
		aimYaw = rotation.eulerAngles.y;
		transform.rotation = Quaternion.Euler(0f, aimYaw, 0f);
		if (rb)
		{
			rb.position = position;
			if (!rb.isKinematic) rb.linearVelocity = Vector3.zero;
		}
		if (CollisionController) CollisionController.ResetFall();
	}

	/// <summary>Freezes (dead, tumbling, spectating) or frees the body.</summary>
	public void SetFrozen(bool frozen)
	{
		if (!rb) return;
		if (frozen && !rb.isKinematic) rb.linearVelocity = Vector3.zero;
		rb.isKinematic = frozen;
		// A frozen body leaves the world to the tumble body / death head, so it must not push them.
		if (col) col.enabled = !frozen;
		jumpRequested = false;
		sprinting = false;
	}
}

/// <summary>Ground probe under the player's feet; runs before the controller each physics step.</summary>
[DefaultExecutionOrder(-100)]
public class PlayerCollisionGrounded : MonoBehaviour
{
	public bool Grounded;
	public float probeDistance = 0.35f;
	private PlayerController controller;

	private void Awake() { controller = GetComponentInParent<PlayerController>(); }

	private void FixedUpdate()
	{
		if (!controller) controller = GetComponentInParent<PlayerController>();
		Transform body = controller ? controller.transform : transform;
		Vector3 origin = body.position + Vector3.up * 0.2f;
		Grounded = false;
		foreach (RaycastHit hit in Physics.RaycastAll(origin, Vector3.down, probeDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
		{
			if (!hit.collider || hit.collider.transform.IsChildOf(body)) continue;
			if (controller && controller.playerAvatarScript && hit.collider.transform.IsChildOf(controller.playerAvatarScript.transform)) continue;
			Grounded = true;
			break;
		}
	}
}

/// <summary>Tracks how far the player has fallen since leaving the ground.</summary>
[DefaultExecutionOrder(-90)]
public class PlayerCollisionController : MonoBehaviour
{
	public float fallDistance;
	private float peak;
	private bool airborne;
	private PlayerController controller;

	private void Awake() { controller = GetComponentInParent<PlayerController>(); }

	public void ResetFall() { fallDistance = 0f; airborne = false; }

	private void FixedUpdate()
	{
		if (!controller) controller = GetComponentInParent<PlayerController>();
		Transform body = controller ? controller.transform : transform;
		bool grounded = controller && controller.CollisionGrounded ? controller.CollisionGrounded.Grounded : true;
		float height = body.position.y;
		if (grounded) { fallDistance = 0f; airborne = false; return; }
		if (!airborne) { airborne = true; peak = height; }
		peak = Mathf.Max(peak, height);
		fallDistance = Mathf.Max(0f, peak - height);
	}
}
