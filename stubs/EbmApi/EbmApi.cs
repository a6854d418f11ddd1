// Stand-in for EBM's API (the other mod OBBERIO passes distant prefab registrations to): only the
// members OBBERIO calls by reflection. Each call is recorded, so a test or a user can see it.
using System.Collections.Generic;

namespace Ebm
{
    public static class EbmApi
    {
        // One line per call, in order: "RegisterDistantPrefab Rock 300".
        public static readonly List<string> Calls = new List<string>();

        public static void RegisterDistantPrefab(string prefab, float maxMeters) => Record("RegisterDistantPrefab " + prefab + " " + maxMeters);

        public static void UnregisterDistantPrefab(string prefab) => Record("UnregisterDistantPrefab " + prefab);

        public static void RefreshDistantPrefabs() => Record("RefreshDistantPrefabs");

        private static void Record(string call)
        {
            lock (Calls) Calls.Add(call);
        }
    }
}
