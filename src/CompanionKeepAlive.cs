/*
 * Turns registered keep-alive areas and homesteads into one flat list of positions. Each server
 * frame, Tick runs the guard in Watch, then Refresh recomputes every area's and homestead's state
 * text and rebuilds Points and the counters from scratch. Add, Remove, AddHome, RemoveHome and
 * ApplySettings also call Refresh, so states and Points are current as soon as they return. All of
 * it is static state without locking, shared by outside callers and the per-frame pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace BelriRio
{
    // The areas the server keeps alive where no player stands: positions other mods register (a
    // companion's, null while it has none) and player homesteads. Points lists what is kept alive
    // now; the server pass and the create queue take each point as a source. Only the server keeps
    // areas alive; ApplySettings sets the rules, with the defaults below until then.
    internal static class CompanionKeepAlive
    {
        internal const int DefaultMaxAreas = 8;
        internal const int DefaultIdleMinutes = 10;
        internal const float DefaultHoldMs = 100f;
        internal const float DefaultSettleMs = 50f;
        internal const float DefaultMemHoldPercent = 90f;
        internal const float DefaultMemHoldMinGB = 2f;
        internal const float DefaultMemSettlePercent = 80f;
        internal const int DefaultHomeMax = 16;
        internal const int DefaultHomesPerOwner = 2;
        // An area that moves less than this between two looks has not moved.
        private const float MoveMetres = 1f;

        /// <summary>
        /// Pinned areas never go idle and exempt ones are never held. Seen, Last and MovedAt track
        /// movement for the idle rule, and State holds the text from the last Refresh.
        /// </summary>
        private sealed class Area
        {
            internal string Id;
            internal Func<Vector3?> Where;
            internal ZDOID Zdo;
            internal bool Pinned, Exempt, Held, Seen;
            internal Vector3 Last;
            internal float MovedAt;
            internal string State;
        }

        /// <summary>
        /// Zone is the key, so two homesteads never share a zone. Zones counts the zones this
        /// homestead covered in the last Refresh.
        /// </summary>
        private sealed class Home
        {
            internal Vector3 Centre;
            internal Vector2s Zone;
            internal long Owner;
            internal int Radius, Zones;
            internal string State;
        }

        private static readonly List<Area> s_areas = new List<Area>();     // in registration order: the first ones fill the cap
        private static readonly List<Home> s_homes = new List<Home>();
        /// <summary>
        /// Cleared and refilled by every Refresh, areas first and homestead zone centres after. The
        /// same zone centre can appear twice when the radii of two homesteads overlap.
        /// </summary>
        internal static readonly List<Vector3> Points = new List<Vector3>();

        private static bool s_on = true, s_homeOn = true;
        private static int s_max = DefaultMaxAreas, s_idleMinutes = DefaultIdleMinutes;
        private static float s_holdMs = DefaultHoldMs, s_settleMs = DefaultSettleMs;
        private static float s_memHoldPercent = DefaultMemHoldPercent, s_memHoldMinGB = DefaultMemHoldMinGB, s_memSettlePercent = DefaultMemSettlePercent;
        private static int s_homeMax = DefaultHomeMax, s_homesPerOwner = DefaultHomesPerOwner;

        private static int s_active, s_homesActive, s_homeZones;
        private static bool s_holding;
        private static string s_guard = "open";
        private static float s_memPercent, s_memGB, s_memNext;

        internal static int Active => s_active;
        internal static int Registered => s_areas.Count;
        internal static int Cap => s_max;
        internal static string Guard => s_guard;
        // Homesteads are kept where the server runs its own simulation.
        internal static bool HomesteadsAvailable => s_homeOn && s_homeMax > 0 && ServerAuthorityPatches.SimulationActive;

        /// <summary>
        /// Negative caps become 0, and a cap of 0 leaves no area or homestead active. An
        /// idleMinutes of 0 or less means areas never go idle, and a holdMs or memHoldPercent of 0
        /// turns that guard rule off. Refresh runs at the end so a lowered cap applies at once.
        /// </summary>
        internal static void ApplySettings(bool companionOn, int maxAreas, int idleMinutes, float holdMs, float settleMs, float memHoldPercent, float memHoldMinGB, float memSettlePercent, bool homeOn, int homeMax, int homesPerOwner)
        {
            s_on = companionOn;
            s_max = Math.Max(0, maxAreas);
            s_idleMinutes = idleMinutes;
            s_holdMs = holdMs;
            s_settleMs = settleMs;
            s_memHoldPercent = memHoldPercent;
            s_memHoldMinGB = memHoldMinGB;
            s_memSettlePercent = memSettlePercent;
            s_homeOn = homeOn;
            s_homeMax = Math.Max(0, homeMax);
            s_homesPerOwner = Math.Max(0, homesPerOwner);
            LoggerOptions.LogInfo("[KeepAlive] settings: keep-alive areas " + (companionOn ? "on, at most " + s_max + ", idle after " + (idleMinutes > 0 ? idleMinutes + " min" : "never") : "off")
                + "; new areas held over " + holdMs.ToString("0") + " ms a frame or " + memHoldPercent.ToString("0") + "% memory (from " + memHoldMinGB.ToString("0.#") + " GB), resumed under "
                + settleMs.ToString("0") + " ms and " + memSettlePercent.ToString("0") + "%; homesteads " + (homeOn ? "on, at most " + s_homeMax + ", " + s_homesPerOwner + " per owner" : "off"));
            Refresh();
        }

        // ---- keep-alive areas

        internal static bool Add(string id, Func<Vector3?> where, ZDOID zdo, bool pinned = false, bool exempt = false)
        {
            // Refusals are checked in this order and only the first one is reported. Ids are
            // compared exactly, case included.
            string refused = string.IsNullOrEmpty(id) ? "the id is empty"
                : where == null ? "no position was given"
                : Find(id) != null ? "'" + id + "' is already registered" : null;
            if (refused != null)
            {
                LoggerOptions.LogWarning("[KeepAlive] keep-alive area refused: " + refused);
                return false;
            }
            // Exempt areas are never held; the others wait while the guard holds.
            s_areas.Add(new Area { Id = id, Where = where, Zdo = zdo, Pinned = pinned, Exempt = exempt, Held = s_holding && !exempt });
            Refresh();
            LoggerOptions.LogDebug("[KeepAlive] area '" + id + "' registered" + (pinned ? " (pinned)" : "") + (exempt ? " (exempt)" : "") + ": " + StateOf(id));
            return true;
        }

        internal static bool Remove(string id)
        {
            Area area = Find(id);
            if (area == null)
                return false;
            // Later areas move up one place, so an area that was over the cap can become active in
            // this Refresh.
            s_areas.Remove(area);
            Refresh();
            LoggerOptions.LogDebug("[KeepAlive] area '" + id + "' removed");
            return true;
        }

        internal static string StateOf(string id)
        {
            Area area = Find(id);
            return area != null ? area.State : "not registered";
        }

        private static Area Find(string id)
        {
            foreach (Area a in s_areas)
                if (a.Id == id)
                    return a;
            return null;
        }

        // Whether a point kept alive now lies within nearZones of the sector.
        internal static bool Covers(Vector2s sector, int nearZones)
        {
            foreach (Vector3 p in Points)
                if (SimDistance.ZoneInRadius(ObberioRing.Sector(p), sector, nearZones, false))
                    return true;
            return false;
        }

        // ---- homesteads: one per zone, kept alive over every zone their radius covers

        internal static string AddHome(Vector3 centre, long ownerPlayerId, int radiusZones, out bool added)
        {
            added = false;
            Vector2s zone = ZoneSystem.GetZone(centre);
            int owned = 0;
            foreach (Home h in s_homes)
                if (h.Owner == ownerPlayerId)
                    owned++;
            // Every registered homestead of the owner is counted, active or over the cap. Example:
            // with two per owner, an owner who already has two is refused even if one of them is
            // over the cap. The total cap also counts registered homesteads, not active ones.
            string refused = !s_homeOn ? "homesteads are off"
                : radiusZones < 0 ? "the radius is below 0"
                : FindHome(centre) != null ? "a homestead already stands in zone " + zone.x + "," + zone.y
                : owned >= s_homesPerOwner ? "owner " + ownerPlayerId + " already has " + owned + " of " + s_homesPerOwner + " homestead(s)"
                : s_homes.Count >= s_homeMax ? "the cap of " + s_homeMax + " homestead(s) is reached" : null;
            if (refused != null)
            {
                LoggerOptions.LogWarning("[KeepAlive] homestead refused: " + refused);
                return "refused: " + refused;
            }
            Home home = new Home { Centre = centre, Zone = zone, Owner = ownerPlayerId, Radius = radiusZones };
            s_homes.Add(home);
            added = true;
            Refresh();
            LoggerOptions.LogDebug("[KeepAlive] homestead of " + ownerPlayerId + " in zone " + zone.x + "," + zone.y + " registered: " + home.State);
            // The returned text is the state Refresh just gave it, so a homestead added on a
            // client comes back as not on the server.
            return home.State;
        }

        internal static bool RemoveHome(Vector3 centre)
        {
            Home home = FindHome(centre);
            if (home == null)
                return false;
            s_homes.Remove(home);
            Refresh();
            return true;
        }

        internal static string HomeState(Vector3 centre)
        {
            Home home = FindHome(centre);
            return home != null ? home.State : "not registered";
        }

        internal static void HomeCounts(out int active, out int registered, out int cap, out int zones)
        {
            active = s_homesActive;
            registered = s_homes.Count;
            cap = s_homeMax;
            zones = s_homeZones;
        }

        /// <summary>
        /// Looks up by the zone that holds the point, not by the exact centre, so any point in that
        /// zone finds, reports on or removes the homestead.
        /// </summary>
        private static Home FindHome(Vector3 centre)
        {
            Vector2s zone = ZoneSystem.GetZone(centre);
            foreach (Home h in s_homes)
                if (h.Zone.x == zone.x && h.Zone.y == zone.y)
                    return h;
            return null;
        }

        // ---- every frame on the server

        internal static void Tick()
        {
            // On a client only the Refresh calls from the register methods run, and they leave
            // Points empty.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            // Watch runs first, so areas the guard releases become active in the Refresh of the
            // same frame.
            Watch();
            Refresh();
        }

        // The guard: holds new areas while a frame takes over holdMs or memory is over its limits,
        // and lets them go once frames are under settleMs and memory under memSettlePercent.
        private static void Watch()
        {
            float frameMs = Time.unscaledDeltaTime * 1000f;
            float now = Time.unscaledTime;
            if (now >= s_memNext)
            {
                s_memNext = now + 1f;
                // WorkingSet64 is in bytes and systemMemorySize is in megabytes. Example: 6 GB
                // used of 16384 MB gives 6144 / 16384, so 37.5%. A total of 0 gives 0%, and then
                // the memory rule never trips.
                long used = Process.GetCurrentProcess().WorkingSet64;
                s_memGB = used / (1024f * 1024f * 1024f);
                int totalMb = SystemInfo.systemMemorySize;
                s_memPercent = totalMb > 0 ? used * 100f / (totalMb * 1024f * 1024f) : 0f;
            }
            bool memRule = s_memHoldPercent > 0f;
            if (!s_holding)
            {
                // The memory rule needs both the percentage and the size floor. On a 2 GB host at
                // 95%, only 1.9 GB is used, which is below the default 2 GB floor, so nothing is
                // held.
                string why = s_holdMs > 0f && frameMs > s_holdMs ? "frame " + frameMs.ToString("0") + " ms over " + s_holdMs.ToString("0") + " ms"
                    : memRule && s_memPercent >= s_memHoldPercent && s_memGB >= s_memHoldMinGB ? "memory " + s_memPercent.ToString("0") + "% over " + s_memHoldPercent.ToString("0") + "%"
                    : null;
                if (why == null)
                    return;
                // Holding only sets the flag: areas already active stay active, and only areas
                // added later wait.
                s_holding = true;
                s_guard = "holding new areas: " + why;
                LoggerOptions.LogInfo("[KeepAlive] guard " + s_guard);
                return;
            }
            // Release needs frames under settleMs and memory under its settle percentage; the size
            // floor is not checked here. The gap to the hold limits (100 against 50 ms by default)
            // keeps the guard from flipping on every frame. With holdMs at 0, frame time is
            // ignored here too.
            if ((s_holdMs > 0f && frameMs >= s_settleMs) || (memRule && s_memPercent >= s_memSettlePercent))
                return;
            int held = 0;
            foreach (Area a in s_areas)
            {
                if (a.Held)
                    held++;
                a.Held = false;
            }
            s_holding = false;
            s_guard = "open";
            LoggerOptions.LogInfo("[KeepAlive] guard settled: " + held + " held area(s) resume");
        }

        // Each area's and home's state, and the points kept alive now.
        private static void Refresh()
        {
            bool server = ZNet.instance != null && ZNet.instance.IsServer();
            float now = Time.time;
            Points.Clear();
            s_active = 0;
            // Areas are judged in registration order, and only active ones use up the cap.
            // Example: with a cap of 2 and areas A (idle), B and C, both B and C are active.
            foreach (Area a in s_areas)
                a.State = AreaState(a, server, now);
            s_homesActive = 0;
            s_homeZones = 0;
            for (int i = 0; i < s_homes.Count; i++)
            {
                Home h = s_homes[i];
                // Which homesteads are over the cap depends on their place in the list. If 16 are
                // registered and the cap is then lowered to 10, the last 6 stay registered but
                // inactive.
                h.State = !s_homeOn ? "off" : !server ? "not on the server" : i >= s_homeMax ? "over the cap" : "active";
                h.Zones = 0;
                if (h.State != "active")
                    continue;
                s_homesActive++;
                // Walks the square of side 2×Radius+1 around the home zone and keeps the zones
                // that ZoneInRadius accepts; a radius of 0 leaves only the home zone as a
                // candidate. Each kept zone adds its zone position to Points.
                for (int y = h.Zone.y - h.Radius; y <= h.Zone.y + h.Radius; y++)
                    for (int x = h.Zone.x - h.Radius; x <= h.Zone.x + h.Radius; x++)
                    {
                        Vector2s z = new Vector2s(x, y);
                        if (!SimDistance.ZoneInRadius(h.Zone, z, h.Radius, false))
                            continue;
                        h.Zones++;
                        Points.Add(ZoneSystem.GetZonePos(z));
                    }
                s_homeZones += h.Zones;
            }
        }

        private static string AreaState(Area a, bool server, float now)
        {
            // Off, off-server and held areas return before their callback is called. An area held
            // from its registration is first seen, and its idle clock started, only once it is
            // released.
            if (!s_on)
                return "off";
            if (!server)
                return "not on the server";
            if (a.Held)
                return "held by the guard";
            Vector3? where;
            try
            {
                where = a.Where();
            }
            catch (Exception e)
            {
                return "its position failed: " + e.Message;
            }
            // Without a position of its own, the area follows its object while that is known.
            if (where == null && !a.Zdo.IsNone() && ZDOMan.instance != null)
                where = ZDOMan.instance.GetZDO(a.Zdo)?.GetPosition();
            if (where == null)
                return "no position";
            Vector3 p = where.Value;
            // The first sighting, or a move of over 1 m, restarts the idle clock; comparing
            // squared lengths saves a square root.
            if (!a.Seen || (p - a.Last).sqrMagnitude > MoveMetres * MoveMetres)
            {
                a.Seen = true;
                a.Last = p;
                a.MovedAt = now;
            }
            // Idle time is counted in scaled game time, unlike the guard's unscaled frame time.
            // With the default 10 minutes, an unpinned area goes idle after 600 s without moving
            // over 1 m. It leaves Points but stays registered, and comes back once it moves.
            if (!a.Pinned && s_idleMinutes > 0 && now - a.MovedAt >= s_idleMinutes * 60f)
                return "idle";
            // Checked after idle, so idle areas leave their slot to later ones; a cap of 0 makes
            // every area over the cap.
            if (s_active >= s_max)
                return "over the cap";
            s_active++;
            Points.Add(p);
            return "active";
        }
    }
}
