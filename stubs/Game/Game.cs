/*
 * Stand-in for the game's own managers and helpers (assembly Assembly-CSharp): GameManager,
 * SemiFunc, SpringQuaternion, RoundDirector, AssetManager and ChatManager, with the names and types
 * the plugins use and plain bodies that a patch can change and a host can see. A host sets
 * GameManager.instance.gameMode to 1 for multiplayer and PhotonNetwork.IsMasterClient for the role.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public static GameManager instance;

    /// <summary>
    /// 0 single player, 1 multiplayer.
    /// </summary>
    public int gameMode;

    private void Awake()
    {
        instance = this;
    }

    public static bool Multiplayer() => instance != null && instance.gameMode == 1;
}

public enum InputKey
{
    Jump,
    Expression1,
    Expression2,
    Expression3,
    Expression4,
    Expression5,
    Expression6
}

public class SpringQuaternion
{
    public float speed = 10f;
    public float damping = 0.5f;
    public Quaternion lastRotation = Quaternion.identity;
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => GameManager.Multiplayer();

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    public static List<PlayerAvatar> PlayerGetList() => Object.FindObjectsOfType<PlayerAvatar>().ToList();

    /// <summary>
    /// Eases the spring's rotation toward the target by speed x deltaTime of the way each call.
    /// </summary>
    public static Quaternion SpringQuaternionGet(SpringQuaternion attributes, Quaternion targetRotation, float deltaTime = -1f)
    {
        float dt = deltaTime < 0f ? Time.deltaTime : deltaTime;
        attributes.lastRotation = Quaternion.Slerp(attributes.lastRotation, targetRotation, Mathf.Clamp01(attributes.speed * dt));
        return attributes.lastRotation;
    }

    /// <summary>
    /// False while the chat box takes typing.
    /// </summary>
    public static bool NoTextInputsActive() => ChatManager.instance == null || !ChatManager.instance.chatActive;

    public static bool InputDown(InputKey key) => Input.GetKeyDown(KeyFor(key));

    public static bool InputHold(InputKey key) => Input.GetKey(KeyFor(key));

    /// <summary>
    /// Expression1..6 read the number keys 1..6.
    /// </summary>
    private static KeyCode KeyFor(InputKey key) => key == InputKey.Jump ? KeyCode.Space : KeyCode.Alpha1 + (key - InputKey.Expression1);
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public List<GameObject> dollarHaulList = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;

    /// <summary>
    /// Where each impact effect was played, for a host to count.
    /// </summary>
    public List<Vector3> impactEffects = new List<Vector3>();

    private void Awake()
    {
        instance = this;
    }

    public void PhysImpactEffect(Vector3 position)
    {
        impactEffects.Add(position);
    }
}

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;
    public bool chatActive;
    public List<string> sentMessages = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    public void ForceSendMessage(string _message)
    {
        sentMessages.Add(_message);
    }
}
