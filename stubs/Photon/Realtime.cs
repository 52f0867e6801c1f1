// Stand-in for Photon Realtime and ExitGames types: players, the room, event options and event data.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal { get; }
        public bool IsMasterClient => PhotonNetwork.CurrentRoom == null ? IsLocal : PhotonNetwork.CurrentRoom.MasterClientId == ActorNumber;

        public Player(int actorNumber, string nickName, bool isLocal)
        {
            ActorNumber = actorNumber; NickName = nickName; IsLocal = isLocal;
        }

        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public class Room
    {
        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        /// <summary>
        /// Fixed at 1 in this stub; in Photon the master client id follows whichever player is
        /// master and changes when that player leaves.
        /// </summary>
        public int MasterClientId { get; } = 1;
        public Room(string name) => Name = name;
        public Player GetPlayer(int id) => Players.TryGetValue(id, out var p) ? p : null;
    }

    public enum ReceiverGroup { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }
}

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable, SendUnreliable;
    }
}
