/*
 * Gives Unity components a lazily cached PhotonView lookup and a set of empty virtual callbacks
 * for connection, lobby, room, player, instantiation, serialization and property-change events.
 * Subclasses override only the callbacks they need, and the rest do nothing. PunBehaviour adds
 * nothing and inherits all of this unchanged.
 */
using Photon;

namespace Photon {
    public class PhotonMonoBehaviour : UnityEngine.MonoBehaviour {
        /// <summary>
        /// GetComponent runs only while the cache is null, so a missing PhotonView is looked up
        /// again on every read, and Unity's null comparison on a destroyed component also forces a
        /// fresh lookup.
        /// </summary>
        public PhotonView photonView {
            get {
                if (_photonView == null) {
                    _photonView = GetComponent<PhotonView>();
                }
                return _photonView;
            }
        }

        private PhotonView _photonView;

        public virtual void OnConnectedToMaster() {
        }

        public virtual void OnConnectedToPhoton() {
        }

        public virtual void OnDisconnectedFromPhoton() {
        }

        public virtual void OnFailedToConnectToPhoton(DisconnectCause cause) {
        }

        public virtual void OnConnectionFail(DisconnectCause cause) {
        }

        public virtual void OnJoinedLobby() {
        }

        public virtual void OnLeftLobby() {
        }

        public virtual void OnReceivedRoomListUpdate() {
        }

        public virtual void OnCreatedRoom() {
        }

        public virtual void OnPhotonCreateRoomFailed(object[] codeAndMsg) {
        }

        public virtual void OnJoinedRoom() {
        }

        public virtual void OnPhotonJoinRoomFailed(object[] codeAndMsg) {
        }

        public virtual void OnPhotonRandomJoinFailed(object[] codeAndMsg) {
        }

        public virtual void OnLeftRoom() {
        }

        public virtual void OnPhotonPlayerConnected(PhotonPlayer player) {
        }

        public virtual void OnPhotonPlayerDisconnected(PhotonPlayer player) {
        }

        public virtual void OnMasterClientSwitched(PhotonPlayer newMaster) {
        }

        public virtual void OnPhotonInstantiate(PhotonMessageInfo info) {
        }

        public virtual void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info) {
        }

        public virtual void OnPhotonCustomRoomPropertiesChanged(ExitGames.Client.Photon.Hashtable changedProps) {
        }

        public virtual void OnPhotonPlayerPropertiesChanged(object[] playerAndUpdatedProps) {
        }
    }

    /// <summary>
    /// Adds no members, so deriving from it behaves exactly like deriving from PhotonMonoBehaviour.
    /// </summary>
    public class PunBehaviour : PhotonMonoBehaviour {
    }
}
