// Stand-in for the game's ZNet: only what src/ calls. A world's connection hub: its peers and
// their handshake, the periodic data players and server exchange, and the object sync step.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorDisconnected
    }

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    private const float c_PeriodicInterval = 0.25f;
    private const float c_PlayerListInterval = 2f;
    private const float c_SaveInterval = 1800f;

    public static ZNet instance;

    // Set by the world driver before the ZNet component is added (Awake reads them).
    private static bool s_nextIsServer;
    private static bool s_nextIsDedicated;
    private static string s_nextName = "player";

    private bool m_isServer;
    private bool m_isDedicated;
    private string m_playerName;
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private SimulationDistance m_simulationDistance = SimulationDistance.GetSimulationDistance(SimulationDistance.DefaultLevel);
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    // Where this world stands when it has no local player.
    public Vector3 m_referencePosition = Vector3.zero;
    public bool m_publicReferencePosition;
    private ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    private bool m_isShutDown;
    private float m_periodicTimer;
    private float m_playerListTimer;
    private float m_saveTimer;
    public int m_saveCount;

    internal static void Configure(bool server, bool dedicated, string playerName)
    {
        s_nextIsServer = server;
        s_nextIsDedicated = dedicated;
        s_nextName = playerName;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_isServer = s_nextIsServer;
        m_isDedicated = s_nextIsServer && s_nextIsDedicated;
        m_playerName = s_nextName;
        m_zdoMan = new ZDOMan();
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_routedRpc.SetUID(m_zdoMan.m_sessionID);
        if (m_isServer)
        {
            m_zdoMan.Load();
            m_zdoMan.LoadChunks();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        ZLog.Log("ZNet: " + m_playerName + (m_isDedicated ? " started as a dedicated server" : m_isServer ? " started as a host" : " started as a client") + ", uid " + GetUID());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (!m_isShutDown)
            Shutdown();
        if (instance == this)
            instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        // Nothing is written to disk here, whereas the game's server saves the world as part of
        // shutting down.
        m_isShutDown = true;
        foreach (ZNetPeer peer in new List<ZNetPeer>(m_peers))
            Disconnect(peer);
        m_zdoMan?.ShutDown();
        m_players.Clear();
        if (!m_isServer)
            m_connectionStatus = ConnectionStatus.None;
    }

    // ---- connections

    // Client: joins the server at the other end of the socket.
    public void Connect(ISocket socket)
    {
        m_connectionStatus = ConnectionStatus.Connecting;
        OnNewConnection(new ZNetPeer(socket, true));
    }

    // Server: takes a player connecting through the socket.
    public void Accept(ISocket socket)
    {
        OnNewConnection(new ZNetPeer(socket, false));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        ZRpc rpc = peer.m_rpc;
        rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        rpc.Register("Disconnect", RPC_Disconnect);
        if (m_isServer)
        {
            rpc.Register<Vector3, bool>("RefPos", RPC_RefPos);
            rpc.Register<ZPackage>("ServerSyncedPlayerData", RPC_ServerSyncedPlayerData);
            rpc.Register("RequestValidSimulationDistance", RPC_RequestValidSimulationDistance);
        }
        else
        {
            rpc.Register<ZPackage>("PlayerList", RPC_PlayerList);
            rpc.Register<int, int, bool>("ValidSimulationDistance", RPC_ValidSimulationDistance);
            SendPeerInfo(rpc);
        }
    }

    private void SendPeerInfo(ZRpc rpc)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(GetUID());
        pkg.Write(m_playerName);
        pkg.Write(GetReferencePosition());
        pkg.Write(LocalCharacterID());
        rpc.Invoke("PeerInfo", pkg);
    }

    // The other side's identity: the server answers with its own, then both treat the peer as ready.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null)
            return;
        long uid = pkg.ReadLong();
        string name = pkg.ReadString();
        Vector3 refPos = pkg.ReadVector3();
        ZDOID characterID = pkg.ReadZDOID();
        // A zero uid is the only rejection; unlike the game, there is no version, password or ban
        // check before the peer is made ready.
        if (uid == 0L)
            return;
        bool wasReady = peer.IsReady();
        peer.m_uid = uid;
        peer.m_playerName = name;
        peer.m_refPos = refPos;
        peer.m_characterID = characterID;
        // A repeated peer info only replaces the identity.
        if (wasReady)
            return;
        if (m_isServer)
            SendPeerInfo(rpc);
        m_zdoMan.AddPeer(peer);
        m_routedRpc.AddPeer(peer);
        if (m_isServer)
        {
            SendPlayerList();
        }
        else
        {
            m_connectionStatus = ConnectionStatus.Connected;
            rpc.Invoke("RequestValidSimulationDistance");
        }
        ZLog.Log("ZNet: " + (m_isServer ? "player " : "server ") + name + " (" + uid + ") is ready");
    }

    private void RPC_Disconnect(ZRpc rpc)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null)
            Disconnect(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer))
            return;
        if (peer.IsReady())
        {
            m_routedRpc.RemovePeer(peer);
            m_zdoMan.RemovePeer(peer);
        }
        peer.Dispose();
        ZLog.Log("ZNet: disconnected " + (string.IsNullOrEmpty(peer.m_playerName) ? peer.m_socket.GetEndPointString() : peer.m_playerName));
        if (m_isServer)
            SendPlayerList();
        else if (peer.m_server)
            m_connectionStatus = ConnectionStatus.ErrorDisconnected;
    }

    // ---- periodic player data

    private void RPC_RefPos(ZRpc rpc, Vector3 refPos, bool publicRefPos)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null)
            return;
        peer.m_refPos = refPos;
        peer.m_publicRefPos = publicRefPos;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_ServerSyncedPlayerData(ZRpc rpc, ZPackage data)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null)
            return;
        peer.m_characterID = data.ReadZDOID();
        peer.m_publicRefPos = data.ReadBool();
    }

    // Server: gives the joining player its own simulation distance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestValidSimulationDistance(ZRpc rpc)
    {
        SimulationDistance sd = m_simulationDistance;
        rpc.Invoke("ValidSimulationDistance", sd.NearSimulationDistance, sd.TotalSimulationDistance, sd.IsClassic);
    }

    private void RPC_ValidSimulationDistance(ZRpc rpc, int near, int total, bool isClassic)
    {
        SetSimulationDistance(new SimulationDistance(near, total, isClassic));
    }

    public SimulationDistance GetSimulationDistance() => m_simulationDistance;

    private void SetSimulationDistance(SimulationDistance sd)
    {
        m_simulationDistance = sd;
        ZoneSystem zones = ZoneSystem.instance;
        if (zones != null)
        {
            zones.m_activeArea = sd.NearSimulationDistance;
            zones.m_activeDistantArea = Mathf.Max(0, sd.TotalSimulationDistance - sd.NearSimulationDistance);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendPlayerList()
    {
        m_players.Clear();
        if (!m_isDedicated)
        {
            m_players.Add(new PlayerInfo
            {
                m_name = m_playerName,
                m_characterID = LocalCharacterID(),
                m_publicPosition = m_publicReferencePosition,
                m_position = m_publicReferencePosition ? GetReferencePosition() : Vector3.zero
            });
        }
        foreach (ZNetPeer peer in m_peers)
        {
            if (!peer.IsReady())
                continue;
            m_players.Add(new PlayerInfo
            {
                m_name = peer.m_playerName,
                m_characterID = peer.m_characterID,
                m_publicPosition = peer.m_publicRefPos,
                m_position = peer.m_publicRefPos ? peer.m_refPos : Vector3.zero
            });
        }
        ZPackage pkg = new ZPackage();
        pkg.Write(m_players.Count);
        foreach (PlayerInfo p in m_players)
        {
            pkg.Write(p.m_name);
            pkg.Write(p.m_characterID);
            pkg.Write(p.m_publicPosition);
            pkg.Write(p.m_position);
        }
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady())
                peer.m_rpc.Invoke("PlayerList", pkg);
    }

    private void RPC_PlayerList(ZRpc rpc, ZPackage pkg)
    {
        m_players.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            m_players.Add(new PlayerInfo
            {
                m_name = pkg.ReadString(),
                m_characterID = pkg.ReadZDOID(),
                m_publicPosition = pkg.ReadBool(),
                m_position = pkg.ReadVector3()
            });
        }
    }

    // Client: where it stands and which character it plays; server: the player list.
    private void SendPeriodicData(float dt)
    {
        m_periodicTimer += dt;
        if (m_periodicTimer < c_PeriodicInterval)
            return;
        m_periodicTimer = 0f;
        if (m_isServer)
        {
            m_playerListTimer += c_PeriodicInterval;
            if (m_playerListTimer >= c_PlayerListInterval)
            {
                m_playerListTimer = 0f;
                SendPlayerList();
            }
            return;
        }
        ZNetPeer server = GetServerPeer();
        if (server == null || !server.IsReady())
            return;
        server.m_rpc.Invoke("RefPos", GetReferencePosition(), m_publicReferencePosition);
        ZPackage data = new ZPackage();
        data.Write(LocalCharacterID());
        data.Write(m_publicReferencePosition);
        server.m_rpc.Invoke("ServerSyncedPlayerData", data);
    }

    // ---- the frame step

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        float dt = Time.deltaTime;
        ZSteamSocket.UpdateAllSockets();
        ZPlayFabSocket.UpdateAllSockets();
        UpdatePeers(dt);
        SendPeriodicData(dt);
        m_zdoMan.Update(dt);
        UpdateSave(dt);
    }

    // Reads what each peer sent and drops peers whose connection is gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePeers(float dt)
    {
        foreach (ZNetPeer peer in new List<ZNetPeer>(m_peers))
        {
            if (!m_peers.Contains(peer))
                continue;
            peer.m_rpc.Update();
            if (m_peers.Contains(peer) && !peer.m_socket.IsConnected())
                Disconnect(peer);
        }
    }

    // A stand-in world has no save file; the server only counts its periodic saves.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSave(float dt)
    {
        if (!m_isServer)
            return;
        m_saveTimer += dt;
        if (m_saveTimer < c_SaveInterval)
            return;
        m_saveTimer = 0f;
        m_saveCount++;
        ZLog.Log("ZNet: world save " + m_saveCount + " (" + m_zdoMan.m_objectsByID.Count + " objects, nothing written)");
    }

    // ---- queries

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public long GetUID() => m_zdoMan.m_sessionID;
    public List<ZNetPeer> GetPeers() => m_peers;

    public List<ZNetPeer> GetConnectedPeers()
    {
        List<ZNetPeer> ready = new List<ZNetPeer>(m_peers.Count);
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady())
                ready.Add(peer);
        return ready;
    }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_uid == uid)
                return peer;
        return null;
    }

    public ZNetPeer GetPeer(ZRpc rpc)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_rpc == rpc)
                return peer;
        return null;
    }

    public ZNetPeer GetServerPeer()
    {
        if (m_isServer)
            return null;
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_server)
                return peer;
        return null;
    }

    public ZRpc GetServerRPC() => GetServerPeer()?.m_rpc;

    public static ConnectionStatus GetConnectionStatus()
    {
        if (instance == null)
            return ConnectionStatus.None;
        if (instance.m_isServer)
            return ConnectionStatus.Connected;
        ZNetPeer server = instance.GetServerPeer();
        if (server != null && server.IsReady())
            return ConnectionStatus.Connected;
        return server != null ? ConnectionStatus.Connecting : instance.m_connectionStatus;
    }

    public Vector3 GetReferencePosition()
    {
        Player player = Player.m_localPlayer;
        return player != null ? player.transform.position : m_referencePosition;
    }

    private static ZDOID LocalCharacterID()
    {
        Player player = Player.m_localPlayer;
        return player != null ? player.GetZDOID() : ZDOID.None;
    }
}
