// Stand-in for the game's player: the controller with its walk, sprint, jump, slide and crouch, the avatar
// with its visuals and health.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public class CollisionGrounded : MonoBehaviour
{
    public bool Grounded;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public Rigidbody rb;
    public Collider col;
    public GameObject cameraGameObject;
    public PlayerAvatar playerAvatarScript;
    public CollisionGrounded CollisionGrounded;
    /// <summary>W/A/S/D turned with the look.</summary>
    public Vector3 InputDirection;
    public float MoveSpeed = 3f, SprintSpeed = 6f, JumpForce = 5f;
    public int JumpExtra;
    public bool Sliding, Crawling;
    public Vector3 SlideDirection, SlideDirectionCurrent;
    public float SlideTime = 1f, SlideDecay = 5f;
    int jumpsLeft;
    float slideTimer, crouchTimer, antiGravityTimer;

    void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        rb = GetComponent<Rigidbody>();
        col = GetComponent<Collider>();
        playerAvatarScript = GetComponent<PlayerAvatar>();
        CollisionGrounded = GetComponent<CollisionGrounded>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        Keyboard kb = Keyboard.current;
        bool grounded = CollisionGrounded.Grounded =
            Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, out _, 0.2f, ~0, QueryTriggerInteraction.Ignore);
        Vector3 input = new Vector3((kb[Key.D].isPressed ? 1f : 0f) - (kb[Key.A].isPressed ? 1f : 0f), 0f,
            (kb[Key.W].isPressed ? 1f : 0f) - (kb[Key.S].isPressed ? 1f : 0f));
        InputDirection = (transform.rotation * input).normalized;
        bool sprinting = kb[Key.LeftShift].isPressed;
        if (crouchTimer > 0f) crouchTimer -= dt;
        Crawling = crouchTimer > 0f || (kb[Key.LeftCtrl].isPressed && !sprinting);
        if (antiGravityTimer > 0f) antiGravityTimer -= dt;
        rb.useGravity = antiGravityTimer <= 0f;

        Vector3 v = rb.linearVelocity;
        if (!Sliding && sprinting && grounded && kb[Key.LeftCtrl].wasPressedThisFixedStep && InputDirection != Vector3.zero)
        {
            Sliding = true;
            slideTimer = SlideTime;
            SlideDirection = SlideDirectionCurrent = InputDirection * SprintSpeed;
        }
        Vector3 flat;
        if (Sliding)
        {
            // The slide carries its own velocity, which decays over SlideTime.
            SlideDirectionCurrent = Vector3.MoveTowards(SlideDirectionCurrent, Vector3.zero, SlideDecay * dt);
            flat = SlideDirectionCurrent;
            slideTimer -= dt;
            if (slideTimer <= 0f) Sliding = false;
        }
        else flat = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), InputDirection * (sprinting ? SprintSpeed : MoveSpeed), 40f * dt);
        v.x = flat.x;
        v.z = flat.z;
        if (SemiFunc.InputDown(InputKey.Jump))
        {
            if (grounded) { v.y = JumpForce; jumpsLeft = JumpExtra; }
            else if (jumpsLeft > 0) { v.y = JumpForce; jumpsLeft--; }
        }
        rb.linearVelocity = v;
    }

    void Update()
    {
        // Escape frees or locks the cursor.
        if (!Keyboard.current[Key.Escape].wasPressedThisFrame) return;
        Cursor.lockState = Cursor.lockState == CursorLockMode.Locked ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = Cursor.lockState != CursorLockMode.Locked;
    }

    /// <summary>Keeps the player crouched for the given seconds.</summary>
    public void CrouchOverride(float time) { crouchTimer = Math.Max(crouchTimer, time); }

    /// <summary>Turns gravity off for the given seconds.</summary>
    public void AntiGravity(float time)
    {
        antiGravityTimer = Math.Max(antiGravityTimer, time);
        rb.useGravity = false;
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool deadSet, isDisabled, isTumbling, spectating;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerHealth playerHealth;

    void Awake() { instance = this; }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    float showSelfTimer;
    /// <summary>The local player's own body is shown (it is hidden in first person).</summary>
    public bool showingSelf => showSelfTimer > 0f;
    public void ShowSelfOverride(float time) { showSelfTimer = time; }
    void Update() { if (showSelfTimer > 0f) showSelfTimer -= Time.deltaTime; }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;

    /// <summary>Lowers health; at 0 the player is dead. With keepAlive the player is left at 1.</summary>
    public void Hurt(int damage, bool keepAlive, int enemyIndex, bool byEnemy)
    {
        if (health <= 0) return;
        health = Math.Max(keepAlive ? 1 : 0, health - damage);
        if (health == 0) GetComponent<PlayerAvatar>().deadSet = true;
    }
}
