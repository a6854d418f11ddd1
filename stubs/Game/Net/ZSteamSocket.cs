// Stand-in for the game's ZSteamSocket: only what src/ calls. Here it is an in-memory transport:
// two sockets made as a pair; Send queues the package bytes, UpdateAllSockets hands every queued
// package to the partner and measures bytes per second.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZSteamSocket : ISocket
{
    private static readonly List<ZSteamSocket> s_sockets = new List<ZSteamSocket>();
    private static int s_nextId;

    private Queue<byte[]> m_sendQueue = new Queue<byte[]>();
    private readonly Queue<byte[]> m_recvQueue = new Queue<byte[]>();
    private ZSteamSocket m_partner;
    private bool m_open = true;
    private readonly int m_id;
    // Round trip reported by GetConnectionQuality, in ms; tests may set it per socket.
    public int m_ping;
    // While set, queued packages stay queued (a link that has stopped draining); tests may set it.
    public bool m_stalled;
    private int m_sentThisSecond, m_recvThisSecond;
    private float m_sendRate, m_recvRate;
    private int m_rateSecond = -1;

    private ZSteamSocket()
    {
        m_id = ++s_nextId;
        s_sockets.Add(this);
    }

    public static void CreatePair(out ZSteamSocket a, out ZSteamSocket b)
    {
        a = new ZSteamSocket();
        b = new ZSteamSocket();
        a.m_partner = b;
        b.m_partner = a;
    }

    public bool IsConnected() => m_open && m_partner != null && m_partner.m_open;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Send(ZPackage pkg)
    {
        if (!IsConnected() || pkg.Size() == 0)
            return;
        m_sendQueue.Enqueue(pkg.GetArray());
    }

    public ZPackage Recv() => m_recvQueue.Count > 0 ? new ZPackage(m_recvQueue.Dequeue()) : null;

    public bool GotNewData() => m_recvQueue.Count > 0;

    public int GetSendQueueSize()
    {
        int bytes = 0;
        foreach (byte[] data in m_sendQueue)
            bytes += data.Length;
        return bytes;
    }

    public string GetEndPointString() => "memory:" + m_id;

    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        bool up = IsConnected();
        localQuality = up ? 1f : 0f;
        remoteQuality = up ? 1f : 0f;
        ping = m_ping;
        outByteSec = m_sendRate;
        inByteSec = m_recvRate;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateAllSockets()
    {
        int second = Mathf.FloorToInt(Time.time);
        for (int i = 0; i < s_sockets.Count; i++)
            s_sockets[i].RollRates(second);
        for (int i = 0; i < s_sockets.Count; i++)
            s_sockets[i].Flush();
    }

    // The reported rates are the byte counts of the last whole second of game time.
    private void RollRates(int second)
    {
        if (second == m_rateSecond)
            return;
        m_sendRate = second == m_rateSecond + 1 ? m_sentThisSecond : 0f;
        m_recvRate = second == m_rateSecond + 1 ? m_recvThisSecond : 0f;
        m_sentThisSecond = m_recvThisSecond = 0;
        m_rateSecond = second;
    }

    private void Flush()
    {
        while (m_sendQueue.Count > 0 && !m_stalled)
        {
            byte[] data = m_sendQueue.Dequeue();
            if (m_partner == null || !m_partner.m_open)
                continue;
            m_sentThisSecond += data.Length;
            m_partner.m_recvThisSecond += data.Length;
            m_partner.m_recvQueue.Enqueue(data);
        }
    }

    // Delivers what is already queued, then closes; the partner sees the connection gone.
    public void Close()
    {
        if (!m_open)
            return;
        Flush();
        m_open = false;
        s_sockets.Remove(this);
    }

    public void Dispose() => Close();
}
