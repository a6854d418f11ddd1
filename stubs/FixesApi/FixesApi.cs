// Stand-in for another mod's API, which OBBERIO reaches by reflection (FarIdleHandoff.cs): only the
// three members it calls. It records what it is handed, so a test or a user can see it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FiresFixes.Api
{
    public static class FixesApi
    {
        // Per registering mod: whether a position is kept alive (its far idle creatures tick on).
        public static readonly Dictionary<string, Func<Vector3, bool>> KeepAlives = new Dictionary<string, Func<Vector3, bool>>();
        // Per registering mod: which creatures keep full speed.
        public static readonly Dictionary<string, Func<Character, bool>> CreatureSkips = new Dictionary<string, Func<Character, bool>>();

        public static void RegisterAreaKeepAlive(string owner, Func<Vector3, bool> keepAlive)
        {
            KeepAlives[owner] = keepAlive;
        }

        public static bool RegisterCreatureSkip(string owner, Func<Character, bool> keepFullSpeed)
        {
            if (string.IsNullOrEmpty(owner) || keepFullSpeed == null)
                return false;
            CreatureSkips[owner] = keepFullSpeed;
            return true;
        }

        public static bool UnregisterCreatureSkip(string owner) => owner != null && CreatureSkips.Remove(owner);
    }
}
