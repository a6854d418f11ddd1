using HarmonyLib;

namespace BelriRio
{
    // The game's simulation distance as this process runs it, read from ZNet as ServerSimCeiling does.
    internal static class SimDistance
    {
        private static readonly AccessTools.FieldRef<ZNet, SimulationDistance> s_sd = AccessTools.FieldRefAccess<ZNet, SimulationDistance>("m_simulationDistance");

        // This process's simulation distance, or null outside a world.
        private static SimulationDistance Current()
        {
            return ZNet.instance != null ? s_sd(ZNet.instance) : null;
        }

        // The near simulation radius in zones; 0 outside a world.
        internal static int Near()
        {
            SimulationDistance sd = Current();
            return sd != null ? sd.NearSimulationDistance : 0;
        }

        // The zone test the game's ZoneSystem makes; nothing lies in any area outside a world.
        internal static bool ZoneInRadius(Vector2s centre, Vector2s zone, int radius, bool total)
        {
            ZoneSystem zones = ZoneSystem.instance;
            return zones != null && zones.ZonesWithinRadius(centre, zone, radius, total);
        }

        // The simulation distance with its near area widened to zoneRadius; the distant ring keeps
        // its width. A radius within the near area gives the distance itself.
        internal static SimulationDistance Widened(int zoneRadius)
        {
            SimulationDistance sd = Current() ?? new SimulationDistance(0);
            int near = sd.NearSimulationDistance;
            if (zoneRadius <= near)
                return sd;
            return new SimulationDistance(zoneRadius, sd.TotalSimulationDistance + zoneRadius - near, sd.IsClassic);
        }
    }
}
