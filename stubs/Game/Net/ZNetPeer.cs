// Stand-in for the game's ZNetPeer: only what src/ calls. One connection: its socket, its rpc and
// what the other side told about itself.
using UnityEngine;

public class ZNetPeer
{
    public ISocket m_socket;
    public ZRpc m_rpc;
    public bool m_server;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos = Vector3.zero;
    public bool m_publicRefPos;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    // Ready once the other side's peer info has arrived.
    public bool IsReady() => m_uid != 0L;

    public Vector3 GetRefPos() => m_refPos;

    public void Dispose()
    {
        m_socket.Dispose();
        m_rpc.Dispose();
    }
}
