/*
 * Stand-in for the game's valuables and items (assembly Assembly-CSharp): ValuableObject with its
 * dollar value, the enemy orb (EnemyValuable), PhysGrabObject, PhysGrabObjectImpactDetector with
 * its RPCs, and the item types that protect an orb (ItemOrb, ItemOrbIndestructible, ItemDrone,
 * ItemDroneIndestructible). Plain bodies: an impact breaks (destroys) an orb that nothing protects,
 * protection timers count down, and effect calls are counted for a host.
 */
using System.Collections.Generic;
using UnityEngine;

public class ValuableObject : MonoBehaviour
{
    private float dollarValueOriginal = 100f;
    private float dollarValueCurrent = 100f;
    private bool dollarValueSet;

    /// <summary>
    /// For hosts: the orb's current value.
    /// </summary>
    public float DollarValue
    {
        get => dollarValueCurrent;
        set => DollarValueSetRPC(value);
    }

    private void DollarValueSetRPC(float value)
    {
        dollarValueOriginal = value;
        dollarValueCurrent = value;
        dollarValueSet = true;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PlayerAvatar> playerGrabbing = new List<PlayerAvatar>();
    public bool grabbed;
    public bool grabbedLocal;
    public bool dead;
    public Vector3 centerPoint;

    /// <summary>
    /// How long an override keeps the object unbreakable, and the electricity effects made.
    /// </summary>
    public float overrideIndestructibleTimer;
    public int deathPitEffects;

    private void Update()
    {
        centerPoint = transform.position;
        if (overrideIndestructibleTimer > 0f)
        {
            overrideIndestructibleTimer -= Time.deltaTime;
        }
    }

    public void OverrideIndestructible(float time = 0.1f)
    {
        overrideIndestructibleTimer = time;
    }

    public void DeathPitEffectCreate()
    {
        deathPitEffects++;
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool destroyDisable;

    /// <summary>
    /// The impacts this detector handled, for a host to count.
    /// </summary>
    public int impactsHandled;

    private float indestructibleSpawnTimer;
    private bool isIndestructible;

    private void Update()
    {
        if (indestructibleSpawnTimer > 0f)
        {
            indestructibleSpawnTimer -= Time.deltaTime;
        }
    }

    private void OnCollisionStay(Collision collision)
    {
        impactsHandled++;
        PhysGrabObject physGrabObject = GetComponent<PhysGrabObject>();
        bool protectedNow = destroyDisable || isIndestructible || indestructibleSpawnTimer > 0f ||
            (physGrabObject != null && physGrabObject.overrideIndestructibleTimer > 0f);
        if (!protectedNow)
        {
            if (physGrabObject != null)
            {
                physGrabObject.dead = true;
            }

            Destroy(gameObject);
        }
    }

    private void ImpactEffectRPC(Vector3 position)
    {
        if (AssetManager.instance != null)
        {
            AssetManager.instance.PhysImpactEffect(position);
        }
    }
}

public class EnemyValuable : MonoBehaviour
{
    public MeshRenderer outerMeshRenderer;
    public float fresnelPowerIndestructible = 2f;
    public Color fresnelColorIndestructible = new Color(0.4f, 0.8f, 1f, 1f);

    private Material outerMaterial;
    private float indestructibleTimer;
    private float indestructibleLerp;

    private void Start()
    {
        outerMeshRenderer = GetComponentInChildren<MeshRenderer>();
    }

    /// <summary>
    /// When the indestructible timer runs out, the orb's impact detector may break it again.
    /// </summary>
    private void Update()
    {
        if (indestructibleTimer > 0f)
        {
            indestructibleTimer -= Time.deltaTime;
            indestructibleLerp = Mathf.Clamp01(indestructibleLerp + Time.deltaTime);
            if (indestructibleTimer <= 0f)
            {
                GetComponent<PhysGrabObjectImpactDetector>().destroyDisable = false;
            }
        }
    }
}

public class ItemOrb : MonoBehaviour
{
    public bool itemActive;
    public List<PhysGrabObject> objectAffected = new List<PhysGrabObject>();
}

public class ItemOrbIndestructible : MonoBehaviour
{
    private ItemOrb itemOrb;
}

public class ItemDrone : MonoBehaviour
{
    public bool itemActivated;
    public bool magnetActive;
    public PhysGrabObject magnetTargetPhysGrabObject;
}

public class ItemDroneIndestructible : MonoBehaviour
{
    private ItemDrone itemDrone;
}
