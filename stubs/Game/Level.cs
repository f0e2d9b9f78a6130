// Stand-in for the game's run state, level generation and enemies.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

public enum InputKey { Jump }

public static class SemiFunc
{
    /// <summary>The run's state, set by the host. The local game is always the host.</summary>
    public static bool mainMenu, menuLevel, arena, multiplayer;
    public static bool IsMainMenu() => mainMenu;
    public static bool MenuLevel() => menuLevel;
    public static bool RunIsLevel() => !mainMenu && !menuLevel && !arena;
    public static bool RunIsArena() => arena;
    public static bool IsMultiplayer() => multiplayer;
    /// <summary>Read from FixedUpdate: Space went down since the last fixed step.</summary>
    public static bool InputDown(InputKey key) => Keyboard.current[Key.Space].wasPressedThisFixedStep;
    public static bool InputHold(InputKey key) => Keyboard.current[Key.Space].isPressed;
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;

    void Awake() { Instance = this; }

    static void Box(string name, Vector3 center, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
    }

    /// <summary>
    /// Replaces every object not kept by DontDestroyOnLoad with the one fixed level: the floor (top at y 0),
    /// a 1 m ledge whose face is 3 m ahead of the spawn, a 3 m wall beside it, the level points, the
    /// enemies beside them (not in the main menu) and the player at the origin facing +z.
    /// </summary>
    public static void Generate()
    {
        Engine.LoadScene();
        var gen = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f));
        Box("Ledge", new Vector3(0f, 0.5f, 3.75f), new Vector3(3f, 1f, 1.5f));
        Box("Wall", new Vector3(2.25f, 1.5f, 0f), new Vector3(0.5f, 3f, 4f));
        Vector3[] points = { new Vector3(0f, 0f, -12f), new Vector3(30f, 0f, 5f), new Vector3(-40f, 0f, 20f),
            new Vector3(0f, 0f, -60f), new Vector3(100f, 0f, 100f), new Vector3(-150f, 0f, 30f) };
        var spots = new List<Vector3>();
        for (int i = 0; i < points.Length; i++)
        {
            var lp = new GameObject("Level Point " + i).AddComponent<LevelPoint>();
            lp.transform.position = points[i];
            lp.Truck = i == 3;
            if (!lp.Truck) spots.Add(points[i]);
        }
        if (!SemiFunc.mainMenu)
        {
            var director = new GameObject("Enemy Director").AddComponent<EnemyDirector>();
            director.AmountSetup();
            for (int i = 0; i < director.enemyListCurrent.Count; i++)
                Enemy(director.enemyListCurrent[i].name, spots[i % spots.Count] + new Vector3(3f + i / spots.Count * 2f, 0f, 0f));
        }
        Player();
        Cursor.lockState = SemiFunc.mainMenu ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = SemiFunc.mainMenu;
        gen.Generated = true;
    }

    static void Enemy(string name, Vector3 pos)
    {
        var go = new GameObject(name);
        go.transform.position = pos;
        var col = go.AddComponent<CapsuleCollider>();
        col.center = new Vector3(0f, 1f, 0f);
        col.radius = 0.4f;
        go.AddComponent<EnemyHealth>();
        go.AddComponent<NavMeshAgent>();
        go.AddComponent<EnemyNavMeshAgent>();
    }

    static void Player()
    {
        var p = new GameObject("Player");
        p.AddComponent<Rigidbody>();
        var cap = p.AddComponent<CapsuleCollider>();
        cap.center = new Vector3(0f, 0.9f, 0f);
        cap.radius = 0.4f;
        cap.height = 1.8f;
        p.AddComponent<CollisionGrounded>();
        var avatar = p.AddComponent<PlayerAvatar>();
        avatar.playerHealth = p.AddComponent<PlayerHealth>();
        avatar.playerAvatarVisuals = p.AddComponent<PlayerAvatarVisuals>();
        // The camera rig at head height: the main camera, without the local player's own layer, and a
        // second game camera at the same spot.
        var rig = new GameObject("Camera Rig");
        rig.transform.SetParent(p.transform, false);
        rig.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        var main = new GameObject("Main Camera") { tag = "MainCamera" };
        main.transform.SetParent(rig.transform, false);
        main.AddComponent<Camera>().cullingMask = ~(1 << LayerMask.NameToLayer("PlayerVisualsLocal"));
        var second = new GameObject("Top Camera");
        second.transform.SetParent(main.transform, false);
        second.AddComponent<Camera>().cullingMask = 1 << LayerMask.NameToLayer("UI");
        p.AddComponent<PlayerController>().cameraGameObject = rig;
    }
}

public class EnemySetup
{
    public string name;
}

public class EnemyDirector : MonoBehaviour
{
    public int totalAmount;
    public List<EnemySetup> enemyListCurrent = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty1 = Setups("Scout", "Drifter");
    public List<EnemySetup> enemiesDifficulty2 = Setups("Stalker", "Hound");
    public List<EnemySetup> enemiesDifficulty3 = Setups("Brute");

    static List<EnemySetup> Setups(params string[] names) => new List<EnemySetup>(System.Array.ConvertAll(names, n => new EnemySetup { name = n }));

    /// <summary>The level's roster: six picks, three easy, two middling and one hard.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        totalAmount = 6;
        enemyListCurrent.Clear();
        for (int i = 0; i < 3; i++) PickEnemies(enemiesDifficulty1);
        for (int i = 0; i < 2; i++) PickEnemies(enemiesDifficulty2);
        PickEnemies(enemiesDifficulty3);
    }

    void PickEnemies(List<EnemySetup> list) => enemyListCurrent.Add(list[Random.Range(0, list.Count)]);
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;

    public void Hurt(int damage, Vector3 hurtDirection)
    {
        health -= damage;
        if (health <= 0) Destroy(gameObject);
    }
}

/// <summary>Drives the enemy's navmesh agent: its walk every frame, its chase while a player is within 10 m.</summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
    public float WalkSpeed = 2.5f, WalkAcceleration = 6f, ChaseSpeed = 4.5f, ChaseAcceleration = 12f;
    float overrideTimer;

    void Awake() { Agent = GetComponent<NavMeshAgent>(); }

    void Update()
    {
        UpdateAgent(WalkSpeed, WalkAcceleration);
        PlayerController pc = PlayerController.instance;
        if (pc == null || Vector3.Distance(pc.transform.position, transform.position) >= 10f) return;
        OverrideAgent(ChaseSpeed, ChaseAcceleration, 0.5f);
        Agent.SetDestination(pc.transform.position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAgent(float speed, float acceleration)
    {
        if (overrideTimer > 0f) { overrideTimer -= Time.deltaTime; return; }
        Agent.speed = speed;
        Agent.acceleration = acceleration;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OverrideAgent(float speed, float acceleration, float time)
    {
        overrideTimer = time;
        Agent.speed = speed;
        Agent.acceleration = acceleration;
    }
}
