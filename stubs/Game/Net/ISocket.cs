// Stand-in for the game's ISocket: only what src/ calls, plus what the in-memory transport needs.
public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    int GetSendQueueSize();
    void Dispose();
    bool GotNewData();
    void Close();
    string GetEndPointString();
    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
}
