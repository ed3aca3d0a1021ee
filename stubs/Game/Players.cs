/*
 * Stand-in for the game's player classes (assembly Assembly-CSharp): PlayerAvatar with its vision
 * point and pupil override, PlayerHealth keeping the eye override last asked for and for how long,
 * and the cosmetics classes whose setup methods a plugin follows. Overrides run out in Update.
 */
using Photon.Pun;
using UnityEngine;

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;

    public bool isLocal;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerVisionTarget PlayerVisionTarget;

    public float pupilSizeMultiplier = 1f;
    public float pupilSizeOverrideTimer;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        playerHealth = GetComponent<PlayerHealth>();
        PlayerVisionTarget = GetComponentInChildren<PlayerVisionTarget>();
    }

    private void Update()
    {
        if (pupilSizeOverrideTimer > 0f)
        {
            pupilSizeOverrideTimer -= Time.deltaTime;
            if (pupilSizeOverrideTimer <= 0f)
            {
                pupilSizeMultiplier = 1f;
            }
        }
    }

    public void OverridePupilSize(float _multiplier, int _prio, float _springSpeedIn, float _springDampIn, float _springSpeedOut, float _springDampOut, float _time = 0.1f)
    {
        pupilSizeMultiplier = _multiplier;
        pupilSizeOverrideTimer = _time;
    }
}

public class PlayerHealth : MonoBehaviour
{
    public enum EyeOverrideState
    {
        None,
        EyeRED,
        EyeGREEN,
        EyeLOVE,
        EyeCeilingEye,
        EyeINVERTED
    }

    public EyeOverrideState eyeOverrideState;
    public float eyeOverrideTimer;

    private void Update()
    {
        if (eyeOverrideTimer > 0f)
        {
            eyeOverrideTimer -= Time.deltaTime;
            if (eyeOverrideTimer <= 0f)
            {
                eyeOverrideState = EyeOverrideState.None;
            }
        }
    }

    public void EyeMaterialOverride(EyeOverrideState _state, float _time, int _priority)
    {
        eyeOverrideState = _state;
        eyeOverrideTimer = _time;
    }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public class PlayerCosmetics : MonoBehaviour
{
    public PlayerAvatarVisuals playerAvatarVisuals;

    /// <summary>
    /// How often the cosmetics were set up, for a host to see.
    /// </summary>
    public int setups;

    public void PlayerMaterialSetup()
    {
        setups++;
    }

    public void SetupColorsLogic()
    {
        setups++;
    }
}
