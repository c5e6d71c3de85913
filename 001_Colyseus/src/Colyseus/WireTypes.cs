using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zalritor.Net.Colyseus.Wire
{
    // =====================================================================
    // Wire shapes for the Colyseus-backed Photon provider.
    //
    // Field names and types must match the messages handled by the server.
    // =====================================================================

    // ---- 3D math types put on the wire. ----

    /// <summary>A 3-space vector (x, y, z).</summary>
    [Serializable] public struct Vec3
    {
        public float x, y, z;
        public static Vec3 From(Vector3 v) => new Vec3 { x = v.x, y = v.y, z = v.z };
        public Vector3 ToUnity() => new Vector3(x, y, z);
    }

    /// <summary>A quaternion (x, y, z, w).</summary>
    [Serializable] public struct Quat
    {
        public float x, y, z, w;
        public static Quat From(Quaternion q) => new Quat { x = q.x, y = q.y, z = q.z, w = q.w };
        public Quaternion ToUnity() => new Quaternion(x, y, z, w);
    }

    // =====================================================================
    // CLIENT -> SERVER
    // =====================================================================

    /// <summary>view.instantiate.</summary>
    [Serializable] public class InstantiateOut
    {
        public string          prefabName;
        public Vec3            position;
        public Quat            rotation;
        public object          data;   // instantiation data (null if absent)
    }

    /// <summary>view.destroy. viewId only.</summary>
    [Serializable] public class DestroyOut { public int viewId; }

    /// <summary>view.rpc.</summary>
    [Serializable] public class RpcOut
    {
        public int       viewId;
        public string    methodName;
        public string    target;
        public int?      targetActorId;   // null when not directed at a specific actor
        public object[]  args;
    }

    /// <summary>view.stream. Payload is the opaque base64 string from StreamSerializer.</summary>
    [Serializable] public class StreamOut
    {
        public int    viewId;
        public string payload;   // base64(UTF-8(JSON array of tagged values))
    }

    /// <summary>room.setProps. Dictionary with string keys.</summary>
    [Serializable] public class SetRoomPropsOut
    {
        public Dictionary<string, object> props;
    }

    /// <summary>room.setPlayerProps. actorId targets a specific player.</summary>
    [Serializable] public class SetPlayerPropsOut
    {
        public int                        actorId;
        public Dictionary<string, object> props;
    }

    /// <summary>game.event.raise.</summary>
    [Serializable] public class RaiseEventOut
    {
        public int    code;
        public object content;
        public string target;
        public bool   cache;
    }

    /// <summary>view.transferOwnership.</summary>
    [Serializable] public class TransferOwnershipOut
    {
        public int viewId;
        public int newOwnerActorId;
    }

    /// <summary>net.ping. Empty; the server answers `pong`.</summary>
    [Serializable] public class PingOut { }

    // =====================================================================
    // SERVER -> CLIENT
    // =====================================================================

    /// <summary>net.welcome.</summary>
    [Serializable] public class WelcomeIn
    {
        public int                        actorNumber;       // this joiner's actor id
        public bool                       isMaster;
        public Dictionary<string, object> roomProps;
        public int                        maxPlayers;
        public RosterEntry[]              roster;
        public int?                       master;            // actorId of the master client
        public ViewBacklogEntry[]         viewBacklog;
        public CachedEventIn[]            cachedEvents;
    }

    /// <summary>One slot in welcome.roster.</summary>
    [Serializable] public class RosterEntry
    {
        public int                        actorId;
        public string                     sessionId;
        public string                     nickname;
        public Dictionary<string, object> props;
    }

    /// <summary>net.roster.</summary>
    [Serializable] public class RosterIn
    {
        public RosterEntry[] players;
        public int?          master;
        public int           playerCount;
    }

    /// <summary>net.roomState.</summary>
    [Serializable] public class RoomStateIn
    {
        public Dictionary<string, object> props;
    }

    /// <summary>One historical view inside welcome.viewBacklog.</summary>
    [Serializable] public class ViewBacklogEntry
    {
        public int    viewId;
        public int    ownerActorId;
        public string prefabName;
        public Vec3   position;
        public Quat   rotation;
        public object data;
    }

    /// <summary>view.spawn.</summary>
    [Serializable] public class SpawnIn
    {
        public int    viewId;
        public int    ownerActorId;
        public string prefabName;
        public Vec3   position;
        public Quat   rotation;
        public object data;
    }

    /// <summary>view.despawn.</summary>
    [Serializable] public class DespawnIn { public int viewId; }

    /// <summary>view.exec (RPC fan-out).</summary>
    [Serializable] public class RpcIn
    {
        public int      viewId;
        public string   methodName;
        public object[] args;
        public int      senderActorId;
    }

    /// <summary>view.stream (broadcast of state-stream payload).</summary>
    [Serializable] public class StreamIn
    {
        public int    viewId;
        public string payload;          // opaque base64, unchanged from the sender
        public int    senderActorId;
    }

    /// <summary>Entry in welcome.cachedEvents.</summary>
    [Serializable] public class CachedEventIn
    {
        public int    code;
        public object content;
        public int    senderActorId;
    }

    /// <summary>game.event.</summary>
    [Serializable] public class EventIn
    {
        public int    code;
        public object content;
        public int    senderActorId;
    }

    /// <summary>view.ownership.</summary>
    [Serializable] public class OwnershipIn
    {
        public int viewId;
        public int newOwnerActorId;
    }

    /// <summary>net.masterSwitched.</summary>
    [Serializable] public class MasterSwitchedIn { public int newMasterActorId; }
}
