// Stand-in for the game's network session (not the real game): one local session whose admin state
// the host sets, ZDOs that carry each object's synced state, the scene of prefabs and live instances,
// and the transform sync that writes the player's position for others.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GlobalKeys
{
    activeBosses
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }
    public bool m_isServer = true;
    public List<string> m_adminList = new List<string>();
    // What others get: whether the player's position shows on their maps.
    public bool m_publicReferencePosition;

    private void Awake() => instance = this;

    /// <summary>
    /// Only the server flag counts here; in the game a player on the admin list also counts.
    /// </summary>
    public bool LocalPlayerIsAdminOrHost() => m_isServer;

    public List<string> GetAdminList() => m_adminList;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPublicReferencePosition(bool pub) => m_publicReferencePosition = pub;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsReferencePositionPublic() => m_publicReferencePosition;
}

public struct PlatformUserID
{
    public string m_userID;

    public bool IsValid => !string.IsNullOrEmpty(m_userID);
}

public class UserInfo
{
    public static string LocalUserId = "Platform_76561190000000001";

    public PlatformUserID UserId { get; private set; }

    public static UserInfo GetLocalUser() => new UserInfo { UserId = new PlatformUserID { m_userID = LocalUserId } };
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDOExtraData
{
    public enum ConnectionType
    {
        None,
        SyncTransform
    }
}

public static class ZDOVars
{
    public static int s_velHash = ZSyncAnimation.GetHash("vel");
    public static int s_attachJointHash = ZSyncAnimation.GetHash("attachJoint");
    public static int s_bossCount = ZSyncAnimation.GetHash("bosscount");
    public static int s_landed = ZSyncAnimation.GetHash("landed");
}

public class ZDO
{
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> _connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    private Vector3 _position;

    public ZDOID m_uid;
    public long m_owner;

    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 pos) => _position = pos;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long id) => m_owner = id;

    public bool GetBool(int key, bool fallback) => _values.TryGetValue(key, out var v) && v is bool b ? b : fallback;
    public Vector3 GetVec3(int key, Vector3 fallback) => _values.TryGetValue(key, out var v) && v is Vector3 p ? p : fallback;
    public void Set(int key, bool value) => _values[key] = value;
    public void Set(int key, Vector3 value) => _values[key] = value;
    public void Set(int key, string value) => _values[key] = value;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) =>
        _connections.TryGetValue(type, out var id) ? id : ZDOID.None;

    public void UpdateConnection(ZDOExtraData.ConnectionType type, ZDOID id) => _connections[type] = id;
}

public class ZDOMan
{
    private readonly Dictionary<ZDOID, ZDO> _zdos = new Dictionary<ZDOID, ZDO>();
    private uint _nextId;

    public ZDOMan() => instance = this;

    public static ZDOMan instance { get; private set; }

    public static long GetSessionID() => 1001;

    public ZDO CreateNewZDO(Vector3 position, long owner)
    {
        var zdo = new ZDO { m_uid = new ZDOID(GetSessionID(), ++_nextId), m_owner = owner };
        zdo.SetPosition(position);
        _zdos[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => _zdos.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo) => _zdos.Remove(zdo.m_uid);

    public int Count => _zdos.Count;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDOID, ZNetView> _instances = new Dictionary<ZDOID, ZNetView>();

    private void Awake() => instance = this;

    public GameObject FindInstance(ZDOID id) => _instances.TryGetValue(id, out var view) && view ? view.gameObject : null;

    internal void AddInstance(ZNetView view) => _instances[view.GetZDO().m_uid] = view;

    internal void RemoveInstance(ZNetView view)
    {
        if (view.GetZDO() != null && _instances.TryGetValue(view.GetZDO().m_uid, out var found) && found == view)
            _instances.Remove(view.GetZDO().m_uid);
    }

    // The object leaves this peer's view; its ZDO stays in the world.
    public void Unload(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view)
            view.m_unloading = true;
        UnityEngine.Object.DestroyImmediate(go);
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    internal bool m_unloading;

    private void Awake()
    {
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, ZDOMan.GetSessionID());
        ZNetScene.instance.AddInstance(this);
    }

    private void OnDestroy()
    {
        if (m_zdo == null)
            return;
        ZNetScene.instance?.RemoveInstance(this);
        if (!m_unloading)
            ZDOMan.instance.DestroyZDO(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) == m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid())
            m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Destroy()
    {
        if (IsValid())
            ZDOMan.instance.DestroyZDO(m_zdo);
        UnityEngine.Object.Destroy(gameObject);
    }
}

// Each frame, for the owner, writes position, velocity and the attached parent into the ZDO when
// they changed since the cached values.
public class ZSyncTransform : MonoBehaviour
{
    private ZNetView m_nview;
    private Vector3 m_positionCached = Vector3.negativeInfinity;
    private Vector3 m_velocityCached = Vector3.negativeInfinity;
    private ZDOID m_tempParentCached;
    private Vector3 m_tempRelativePosCached = Vector3.negativeInfinity;
    private Quaternion m_tempRelativeRotCached = Quaternion.identity;
    private Vector3 m_tempRelativeVelCached = Vector3.negativeInfinity;
    private Vector3 m_lastPosition;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_lastPosition = transform.position;
    }

    private void LateUpdate()
    {
        if (m_nview.IsValid() && m_nview.IsOwner())
            OwnerSync();
        m_lastPosition = transform.position;
    }

    public void SyncNow()
    {
        if (m_nview.IsValid())
            OwnerSync();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OwnerSync()
    {
        ZDO zdo = m_nview.GetZDO();
        if (!zdo.IsOwner())
            return;
        Vector3 position = transform.position;
        Vector3 velocity = (position - m_lastPosition) / Time.deltaTime;
        var player = GetComponent<Player>();
        var parentView = player && player.m_attachBody ? player.m_attachBody.GetComponent<ZNetView>() : null;
        ZDOID parent = parentView && parentView.IsValid() ? parentView.GetZDO().m_uid : ZDOID.None;
        if (parent != m_tempParentCached)
        {
            m_tempParentCached = parent;
            zdo.UpdateConnection(ZDOExtraData.ConnectionType.SyncTransform, parent);
            zdo.Set(ZDOVars.s_attachJointHash, parent.IsNone() ? "" : "attach");
        }
        if (position != m_positionCached)
        {
            m_positionCached = position;
            zdo.SetPosition(position);
        }
        if (velocity != m_velocityCached)
        {
            m_velocityCached = velocity;
            zdo.Set(ZDOVars.s_velHash, velocity);
        }
    }
}
