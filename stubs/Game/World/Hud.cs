// Stand-in for the game's screen side (Game and its player profile, GameCamera, Hud, MessageHud,
// Minimap): only what src/ calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerProfile
{
    private static readonly System.Random s_idRng = new System.Random(20240612);

    private readonly string m_playerName;
    // The player's own id, apart from the peer id of the session it plays in.
    private readonly long m_playerID = s_idRng.NextInt64(1L, long.MaxValue);

    public PlayerProfile(string name) => m_playerName = name;

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private PlayerProfile m_playerProfile;

    // The profile is named after the world it plays in.
    private void Awake()
    {
        instance = this;
        m_playerProfile = new PlayerProfile(StandInEngine.Current.Name);
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Vector3 m_offset = new Vector3(0f, 2f, -4f);

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    // Follows the local player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player != null)
            transform.SetPositionAndRotation(player.transform.position + player.transform.rotation * m_offset, player.transform.rotation);
    }
}

public class Hud : MonoBehaviour
{
    public static bool s_userHidden;

    public static bool IsUserHidden() => s_userHidden;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;
    public MessageType m_lastType;
    public string m_lastMessage;
    public int m_messageCount;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    // Keeps the last message where a reader can see it, and logs it.
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool skipIfQueued = false, bool logMessage = false)
    {
        m_lastType = type;
        m_lastMessage = amount > 0 ? text + " x" + amount : text;
        m_messageCount++;
        Debug.Log("[MessageHud " + type + "] " + m_lastMessage);
    }
}

public class Minimap : MonoBehaviour
{
    public class PinData
    {
        public string m_name;
        public Vector3 m_pos;
    }

    private const float c_PinSpeed = 200f;

    public static Minimap instance;
    public List<PinData> m_playerPins = new List<PinData>();
    public List<ZNet.PlayerInfo> m_tempPlayerInfo = new List<ZNet.PlayerInfo>();
    public bool m_pinUpdateRequired;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    // Pins changed last frame are drawn now, then moved on.
    private void Update()
    {
        m_pinUpdateRequired = false;
        UpdatePlayerPins(Time.deltaTime);
    }

    // One pin per other player with a public position, sliding toward where the player list puts it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlayerPins(float dt)
    {
        m_tempPlayerInfo.Clear();
        ZDOID me = Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
        if (ZNet.instance != null)
            foreach (ZNet.PlayerInfo info in ZNet.instance.m_players)
                if (info.m_publicPosition && (me.IsNone() || info.m_characterID != me))
                    m_tempPlayerInfo.Add(info);
        if (m_playerPins.Count != m_tempPlayerInfo.Count)
        {
            m_playerPins.Clear();
            foreach (ZNet.PlayerInfo info in m_tempPlayerInfo)
                m_playerPins.Add(new PinData { m_name = info.m_name, m_pos = info.m_position });
            m_pinUpdateRequired = true;
        }
        for (int i = 0; i < m_tempPlayerInfo.Count; i++)
        {
            PinData pin = m_playerPins[i];
            pin.m_name = m_tempPlayerInfo[i].m_name;
            Vector3 to = Vector3.MoveTowards(pin.m_pos, m_tempPlayerInfo[i].m_position, c_PinSpeed * dt);
            if (to != pin.m_pos)
            {
                pin.m_pos = to;
                m_pinUpdateRequired = true;
            }
        }
    }
}
