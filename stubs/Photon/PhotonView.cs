// Stand-in for PUN's PhotonView: view ids (owner's actor * MAX_VIEW_IDS + n) and ownership.
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        static readonly Dictionary<int, PhotonView> s_views = new Dictionary<int, PhotonView>();
        int _id, _owner = -1;
        bool _autoId;

        // Unique ids: a free one in the actor's block (actor 0 = room objects).
        internal static int AllocateId(int actor)
        {
            for (int n = 1; n < PhotonNetwork.MAX_VIEW_IDS; n++)
                if (Find(actor * PhotonNetwork.MAX_VIEW_IDS + n) == null) return actor * PhotonNetwork.MAX_VIEW_IDS + n;
            throw new System.InvalidOperationException($"no free view id for actor {actor}");
        }

        public int ViewID
        {
            get => _id;
            set
            {
                if (_id != 0 && s_views.TryGetValue(_id, out var v) && ReferenceEquals(v, this)) s_views.Remove(_id);
                _id = value;
                _autoId = false;
                if (value != 0) s_views[value] = this;
            }
        }

        // Owner actor; 0 = room object (the master's). Unset means the local player. Setting it
        // moves an automatically given id into that actor's block, as if that actor created it.
        public int OwnerActorNr
        {
            get => _owner < 0 ? PhotonNetwork.LocalPlayer.ActorNumber : _owner;
            set
            {
                _owner = value;
                if (_autoId && CreatorActorNr != value) { ViewID = AllocateId(value); _autoId = true; }
            }
        }

        public int CreatorActorNr => _id / PhotonNetwork.MAX_VIEW_IDS;
        public Player Owner => OwnerActorNr == 0 ? null
            : PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.GetPlayer(OwnerActorNr)
            : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber ? PhotonNetwork.LocalPlayer : null;
        public bool IsMine => OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        public static PhotonView Find(int viewID) => s_views.TryGetValue(viewID, out var v) && v != null ? v : null;

        // A view without an id, or a copy sharing a live view's id, gets a new one.
        void Awake()
        {
            if (_id == 0 || Find(_id) is PhotonView other && !ReferenceEquals(other, this)) { ViewID = AllocateId(OwnerActorNr); _autoId = true; }
            else ViewID = _id;
        }

        void OnDestroy() { if (s_views.TryGetValue(_id, out var v) && ReferenceEquals(v, this)) s_views.Remove(_id); }
    }
}
