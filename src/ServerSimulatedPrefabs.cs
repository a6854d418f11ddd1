using System.Collections.Generic;
using UnityEngine;

namespace BelriRio
{
    // The prefabs the server simulates (characters, ships and carts; players run on their own
    // machines), read once from the loaded prefabs, less those other mods leave out.
    internal static class ServerSimulatedPrefabs
    {
        private static readonly HashSet<int> s_simulated = new HashSet<int>();
        private static readonly HashSet<int> s_excluded = new HashSet<int>();

        internal static bool IsBuilt { get; private set; }

        internal static void Build(ZNetScene scene)
        {
            if (IsBuilt || scene == null)
                return;
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null)
                    continue;
                bool creature = prefab.GetComponent<Character>() != null && prefab.GetComponent<Player>() == null;
                if (creature || prefab.GetComponent<Ship>() != null || prefab.GetComponent<Vagon>() != null)
                    s_simulated.Add(prefab.name.GetStableHashCode());
            }
            IsBuilt = true;
            LoggerOptions.LogDebug("[SSS] " + s_simulated.Count + " prefab(s) the server simulates (characters, ships, carts) of " + scene.m_prefabs.Count);
        }

        internal static bool IsSimulatedPrefab(int prefabHash) => s_simulated.Contains(prefabHash) && !s_excluded.Contains(prefabHash);

        // True when the prefab was not left out already.
        internal static bool Exclude(string prefabName)
        {
            return !string.IsNullOrEmpty(prefabName) && s_excluded.Add(prefabName.GetStableHashCode());
        }

        internal static bool IsExcluded(int prefabHash) => s_excluded.Contains(prefabHash);
    }
}
