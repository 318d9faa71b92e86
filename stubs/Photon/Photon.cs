/*
 * Stand-in for the network library's Photon.Pun, which cannot be had here. This client is alone in
 * its room, so it is the master client there: an RPC sent to All, AllViaServer or MasterClient
 * reaches this client at once, where it calls each [PunRPC] method of that name on the components
 * of the view's object. The host sets each view's ViewID and IsMine, and whether the client is in a
 * room.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public enum RpcTarget { All, AllViaServer, MasterClient }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        public bool IsMine { get; set; }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                foreach (MethodInfo method in behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name == methodName && method.IsDefined(typeof(PunRPC))) method.Invoke(behaviour, parameters);
                }
            }
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public static class PhotonNetwork
    {
        public static bool InRoom { get; set; }
        public static bool IsMasterClient => InRoom;
    }
}
