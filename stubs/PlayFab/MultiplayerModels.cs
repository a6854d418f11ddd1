// Stand-in for the host's PlayFab: only what src/ calls.
using System.Collections.Generic;

namespace PlayFab.MultiplayerModels
{
    public class EntityKey
    {
        public string Id;
        public string Type;
    }

    public class LobbySummary
    {
        public EntityKey Owner;
    }

    public class FindLobbiesResult
    {
        public List<LobbySummary> Lobbies;
    }
}
