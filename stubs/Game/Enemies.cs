/*
 * Stand-in for the game's enemy classes (assembly Assembly-CSharp): the shared enemy components
 * (Enemy, vision, investigate, jump, grounded, nav agent, rigidbody, health), the beam's
 * HurtCollider, the clown (EnemyBeamer) and its visual class EnemyBeamerAnim. Members the plugins
 * reach by reflection stay private. Plain bodies: the nav agent walks toward its destination at its
 * current speed, timers count down, and EnemyBeamer's Update runs its state, then RotationLogic,
 * VerticalAimLogic and LaserLogic.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;

public class Enemy : MonoBehaviour
{
    public bool stunned;

    public bool IsStunned() => stunned;
}

public class EnemyVision : MonoBehaviour
{
    public float VisionDistance = 12f;
    public float VisionDistanceClose = 4f;
    public float VisionDistanceCloseCrouch = 2f;
    public float VisionDotStanding = 0.6f;
    public float VisionDotCrouch = 0.7f;
    public float VisionDotCrawl = 0.8f;
    public float PhysObjectVisionDot = 0.6f;

    private PlayerAvatar onVisionTriggeredPlayer;

    internal PlayerAvatar TriggeredPlayer => onVisionTriggeredPlayer;

    /// <summary>
    /// For hosts: the enemy sees the player, and its OnVision runs.
    /// </summary>
    public void VisionTrigger(PlayerAvatar player)
    {
        onVisionTriggeredPlayer = player;
        SendMessage("OnVision");
    }
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public float rangeMultiplier = 1f;
}

public class EnemyJump : MonoBehaviour
{
    public float surfaceJumpForceUp = 5f;
    public float surfaceJumpForceSide = 2f;
    private bool jumping;
}

public class EnemyGrounded : MonoBehaviour
{
    private bool grounded = true;
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent = 100;
    public bool dead;
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed = 3f;
    public float DefaultAcceleration = 8f;

    /// <summary>
    /// The speed and acceleration in use: the defaults, or an override while it lasts.
    /// </summary>
    public float speed;
    public float acceleration;
    public Vector3 destination;
    public bool hasPath;

    private Vector3 AgentVelocity;
    private float overrideTimer;
    private float stopTimer;

    private void Awake()
    {
        speed = DefaultSpeed;
        acceleration = DefaultAcceleration;
    }

    private void Update()
    {
        if (overrideTimer > 0f)
        {
            overrideTimer -= Time.deltaTime;
        }
        else
        {
            speed = DefaultSpeed;
            acceleration = DefaultAcceleration;
        }

        if (stopTimer > 0f)
        {
            stopTimer -= Time.deltaTime;
        }

        Vector3 toDestination = destination - transform.position;
        toDestination.y = 0f;
        AgentVelocity = hasPath && stopTimer <= 0f && toDestination.magnitude > 0.05f ? toDestination.normalized * speed : Vector3.zero;
        transform.position += AgentVelocity * Time.deltaTime;
    }

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        this.speed = speed;
        this.acceleration = acceleration;
        overrideTimer = time;
    }

    public void SetDestination(Vector3 position)
    {
        destination = position;
        hasPath = true;
    }

    public void ResetPath()
    {
        hasPath = false;
    }

    public void Warp(Vector3 position, bool keepPath = false)
    {
        transform.position = position;
    }

    public void Stop(float time)
    {
        stopTimer = time;
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    public float positionSpeedIdle = 1f;
    public float positionSpeedChase = 2f;
    public float rotationSpeedIdle = 1f;
    public float rotationSpeedChase = 2f;

    /// <summary>
    /// The follow speed and lerp an override asked for, and for how long.
    /// </summary>
    public float overrideFollowPositionSpeed;
    public float overrideFollowPositionLerp;
    public float overrideFollowPositionTimer;
    public int jumpImpulses;

    private Rigidbody rb;
    private bool grabbed;
    private float teleportedTimer;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
    }

    private void Update()
    {
        if (overrideFollowPositionTimer > 0f)
        {
            overrideFollowPositionTimer -= Time.deltaTime;
        }
    }

    public void OverrideFollowPosition(float time, float speed, float lerp = -1f)
    {
        overrideFollowPositionTimer = time;
        overrideFollowPositionSpeed = speed;
        overrideFollowPositionLerp = lerp;
    }

    public void JumpImpulse()
    {
        jumpImpulses++;
    }
}

public class HurtCollider : MonoBehaviour
{
    public float playerHitForce = 10f;
    public float playerTumbleForce = 5f;
    public float playerTumbleTorque = 2f;
}

public class EnemyBeamer : MonoBehaviour
{
    public enum State
    {
        Spawn,
        Idle,
        Roam,
        Investigate,
        Seek,
        MeleeStart,
        AttackStart,
        Attack,
        AttackEnd,
        Leave
    }

    public State currentState = State.Idle;
    public Transform bottomTransform;
    public Transform aimVerticalTransform;
    public Transform laserStartTransform;
    public Transform laserRayTransform;
    public SpringQuaternion horizontalRotationSpring = new SpringQuaternion();

    /// <summary>
    /// True while the beam is out, for a host to see.
    /// </summary>
    public bool laserActive;

    private Enemy enemy;
    private PhotonView photonView;
    private bool stateImpulse = true;
    private float stateTimer;
    private PlayerAvatar playerTarget;
    private Vector3 seekDestination;
    private Vector3 meleeTarget;
    private bool meleePlayer;
    private float laserRange = 5f;
    private float laserCooldown;
    private float stunCooldown;
    private Quaternion horizontalRotationTarget = Quaternion.identity;
    private Quaternion aimHorizontalTarget = Quaternion.identity;
    private float aimHorizontalResult;
    private float aimHorizontalLerp;
    private Quaternion aimVerticalTarget = Quaternion.identity;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        photonView = GetComponent<PhotonView>();
    }

    public void OnSpawn()
    {
        UpdateState(State.Spawn);
    }

    private void Update()
    {
        if (laserCooldown > 0f)
        {
            laserCooldown -= Time.deltaTime;
        }

        if (stunCooldown > 0f)
        {
            stunCooldown -= Time.deltaTime;
        }

        switch (currentState)
        {
            case State.AttackStart:
                StateAttackStart();
                break;
            case State.Attack:
                StateAttack();
                break;
            case State.AttackEnd:
                StateAttackEnd();
                break;
            case State.Spawn:
                UpdateState(State.Idle);
                break;
        }

        RotationLogic();
        VerticalAimLogic();
        LaserLogic();
    }

    private void UpdateState(State state)
    {
        currentState = state;
        stateImpulse = true;
    }

    private void StateAttackStart()
    {
        TimedState(1f, State.Attack);
    }

    private void StateAttack()
    {
        TimedState(2f, State.AttackEnd);
    }

    private void StateAttackEnd()
    {
        if (TimedState(0.5f, State.Seek))
        {
            laserCooldown = 3f;
        }
    }

    /// <summary>
    /// Sets the timer on the state's first frame and moves on when it runs out; true then.
    /// </summary>
    private bool TimedState(float seconds, State next)
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = seconds;
        }

        stateTimer -= Time.deltaTime;
        if (stateTimer > 0f)
        {
            return false;
        }

        UpdateState(next);
        return true;
    }

    /// <summary>
    /// Kicks a player within 2 m, else beams when the laser is ready, else seeks.
    /// </summary>
    private void OnVision()
    {
        if (currentState != State.Idle && currentState != State.Roam && currentState != State.Seek &&
            currentState != State.Investigate && currentState != State.Leave)
        {
            return;
        }

        PlayerAvatar seen = GetComponent<EnemyVision>()?.TriggeredPlayer;
        if (seen == null)
        {
            return;
        }

        playerTarget = seen;
        if (Vector3.Distance(seen.transform.position, transform.position) < 2f)
        {
            meleeTarget = seen.transform.position;
            meleePlayer = true;
            UpdateState(State.MeleeStart);
        }
        else if (laserCooldown <= 0f)
        {
            UpdateState(State.AttackStart);
        }
        else
        {
            seekDestination = seen.transform.position;
            UpdateState(State.Seek);
        }
    }

    private void RotationLogic()
    {
        transform.rotation = SemiFunc.SpringQuaternionGet(horizontalRotationSpring, horizontalRotationTarget);
    }

    private void VerticalAimLogic()
    {
        if (aimVerticalTransform != null)
        {
            aimVerticalTransform.localRotation = aimVerticalTarget;
        }
    }

    private void LaserLogic()
    {
        laserActive = currentState == State.Attack;
    }

    private void UpdatePlayerTargetRPC(int _photonViewID)
    {
        playerTarget = SemiFunc.PlayerGetList().FirstOrDefault(p => p.photonView != null && p.photonView.ViewID == _photonViewID);
    }
}

public class EnemyBeamerAnim : MonoBehaviour
{
    public Animator animator;

    /// <summary>
    /// The time this visual has stepped through, for a host to see.
    /// </summary>
    public float animationTime;

    private void Awake()
    {
        animator = GetComponent<Animator>();
    }

    private void Update()
    {
        animationTime += Time.deltaTime;
    }
}
