// Stand-in for PUN's PhotonNetwork: offline by default, or one local room with silent other actors.
// This process is actor 1 and master client; events whose target includes it arrive at
// once (synchronously).
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Photon.Pun
{
    public struct PhotonMessageInfo
    {
        public Player Sender { get; }
        public PhotonView photonView { get; }
        public PhotonMessageInfo(Player sender, PhotonView view) { Sender = sender; photonView = view; }
    }

    public static class PhotonNetwork
    {
        public const int MAX_VIEW_IDS = 1000;
        static readonly List<object> s_targets = new List<object>();
        static Player s_local = new Player(1, "Player 1", true);

        public static bool OfflineMode { get; set; } = true;
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => OfflineMode || (InRoom && LocalPlayer.IsMasterClient);
        public static Player LocalPlayer => s_local;

        // Stand-in hook: one room here; actor 1 is this process (master), 2..players are silent.
        public static void CreateLocalRoom(int players)
        {
            OfflineMode = false;
            CurrentRoom = new Room("LocalRoom");
            CurrentRoom.Players[1] = s_local;
            for (int a = 2; a <= players; a++) CurrentRoom.Players[a] = new Player(a, "Player " + a, false);
        }

        // Stand-in hook: back to offline, no callback targets.
        public static void ResetStandIn()
        {
            OfflineMode = true;
            CurrentRoom = null;
            s_local = new Player(1, "Player 1", true);
            s_targets.Clear();
        }

        // Stand-in hook: an event as if actor senderActorNr had raised it.
        public static void SimulateEvent(byte code, object content, int senderActorNr)
        {
            var ev = new EventData { Code = code, CustomData = content, Sender = senderActorNr };
            foreach (object t in s_targets.ToArray())
                if (t is IOnEventCallback cb && !(t is Object o && o == null)) cb.OnEvent(ev);
        }

        public static void AddCallbackTarget(object target) { if (!s_targets.Contains(target)) s_targets.Add(target); }
        public static void RemoveCallbackTarget(object target) => s_targets.Remove(target);

        // This process is always master, so only Others (or target actors without actor 1) miss it.
        internal static bool ReachesMe(bool others, int[] targetActors)
            => targetActors != null ? targetActors.Contains(s_local.ActorNumber) : !others;

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!OfflineMode && !InRoom) return false;
            var o = raiseEventOptions ?? RaiseEventOptions.Default;
            if (ReachesMe(o.Receivers == ReceiverGroup.Others, o.TargetActors))
                SimulateEvent(eventCode, eventContent, s_local.ActorNumber);
            return true;
        }

        // The prefab comes from Resources; its views become room objects with new ids.
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            GameObject prefab = IsMasterClient ? Resources.Load<GameObject>(prefabName) : null;
            if (prefab == null) { Console.Out.WriteLine($"[Error: PUN] InstantiateRoomObject '{prefabName}' failed (not master or no such prefab)"); return null; }
            GameObject go = Object.Instantiate(prefab, position, rotation);
            foreach (PhotonView v in go.GetComponentsInChildren<PhotonView>(true))
            {
                v.ViewID = 0;
                v.OwnerActorNr = 0;
                v.ViewID = PhotonView.AllocateId(0);
            }
            return go;
        }

        public static void Destroy(GameObject targetGo) => Object.Destroy(targetGo);
    }
}
