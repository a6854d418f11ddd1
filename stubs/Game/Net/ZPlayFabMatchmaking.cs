// Stand-in for the game's ZPlayFabMatchmaking: only what src/ calls. The join-code check of a
// registered server: a lobby found for the code makes the code valid; otherwise the check is
// scheduled again while retries remain, and the server is unregistered after that.
using System.Runtime.CompilerServices;
using PlayFab.MultiplayerModels;

public class ZPlayFabMatchmaking
{
    public int m_retries = 3;
    public bool m_registered = true;
    public bool m_joinCodeValid;
    public string m_lobbyOwnerId;
    public int m_scheduledChecks;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCheckJoinCodeSuccess(FindLobbiesResult result)
    {
        if (result.Lobbies.Count > 0)
        {
            m_lobbyOwnerId = result.Lobbies[0].Owner.Id;
            m_joinCodeValid = true;
            return;
        }
        if (m_retries > 0)
        {
            m_retries--;
            ScheduleJoinCodeCheck();
        }
        else
        {
            UnregisterServer();
        }
    }

    public void ScheduleJoinCodeCheck() => m_scheduledChecks++;

    public void UnregisterServer()
    {
        m_registered = false;
        m_joinCodeValid = false;
    }
}
