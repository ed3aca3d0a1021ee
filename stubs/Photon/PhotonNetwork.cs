/*
 * Stand-in for Photon PUN's networking. There is no network: this machine stands for every player.
 * A host sets whether it is the master client (true, as offline); PhotonView.RPC calls the named
 * method at once on the components of the view's GameObject, and PhotonNetwork.Destroy destroys the
 * object.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
        AllBuffered,
        OthersBuffered,
        AllViaServer,
        AllBufferedViaServer
    }

    public static class PhotonNetwork
    {
        public static bool IsMasterClient { get; set; } = true;

        public static void Destroy(GameObject targetGo) => Object.Destroy(targetGo);
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (MonoBehaviour component in GetComponents())
            {
                MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method != null && method.GetParameters().Length == parameters.Length)
                {
                    method.Invoke(component, parameters);
                }
            }
        }

        private MonoBehaviour[] GetComponents() => gameObject.GetComponentsInChildren<MonoBehaviour>(true).Where(c => c.gameObject == gameObject).ToArray();
    }
}
