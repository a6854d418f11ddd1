/*
 * Looks up a ring-world API by reflection on first use and, when its sectors are switched on,
 * routes zone, zone-difference and distance questions through it. Otherwise each answer comes from
 * vanilla zones, straight component differences or the flat x/z distance; gravity falls back to
 * Vector3.down whenever its own method is unbound or fails. Binding happens once per process for
 * the four sector members and separately for the gravity method. Every call into the API is
 * wrapped so that an exception falls back to the vanilla answer, and the on/off state is re-read
 * at most every 250 ms.
 */
using UnityEngine;

namespace BelriRio
{
    // The ring world's sectors, seen through its API by reflection, with no
    // reference to the ring DLL and no copy of its math. When it is absent,
    // the vanilla zones and flat distances are used.
    internal static class ObberioRing
    {
        /// <summary>
        /// A custom delegate is needed because the bound method has an out parameter, which Func
        /// cannot express.
        /// </summary>
        private delegate bool TryUp(Vector3 pos, out Vector3 up);

        // Bound from any loaded assembly that has VerdantsAscent.FatApi.
        private static bool s_looked;
        private static System.Func<bool> s_on;
        private static System.Func<Vector3, Vector2s> s_zone;
        private static System.Func<Vector2s, Vector2s, Vector2s> s_delta;
        private static System.Func<Vector3, Vector3, float> s_dist;
        private static bool s_onCached;

        /// <summary>
        /// Runs once. It stops at the first assembly that defines the type and binds nothing unless
        /// all four members are found. If creating a delegate throws midway, all four are cleared,
        /// so s_on is only ever set together with the other three.
        /// </summary>
        private static void Look()
        {
            if (s_looked) return;
            s_looked = true;
            try
            {
                foreach (var a in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    var t = a.GetType("VerdantsAscent.FatApi", false);
                    if (t == null) continue;
                    var on = t.GetProperty("HaloZonesOn", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetGetMethod();
                    var zone = t.GetMethod("HaloZone", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new[] { typeof(Vector3) }, null);
                    var delta = t.GetMethod("HaloZoneDelta", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new[] { typeof(Vector2s), typeof(Vector2s) }, null);
                    var dist = t.GetMethod("HaloSurfaceDistance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new[] { typeof(Vector3), typeof(Vector3) }, null);
                    if (on == null || zone == null || delta == null || dist == null) break;
                    s_on = (System.Func<bool>)System.Delegate.CreateDelegate(typeof(System.Func<bool>), on);
                    s_zone = (System.Func<Vector3, Vector2s>)System.Delegate.CreateDelegate(typeof(System.Func<Vector3, Vector2s>), zone);
                    s_delta = (System.Func<Vector2s, Vector2s, Vector2s>)System.Delegate.CreateDelegate(typeof(System.Func<Vector2s, Vector2s, Vector2s>), delta);
                    s_dist = (System.Func<Vector3, Vector3, float>)System.Delegate.CreateDelegate(typeof(System.Func<Vector3, Vector3, float>), dist);
                    LoggerOptions.LogInfo("[OBBERIO halo] bound FAT's ring object sectors (FatApi.HaloZone / HaloZoneDelta / HaloSurfaceDistance)");
                    break;
                }
            }
            catch (System.Exception) { s_on = null; s_zone = null; s_delta = null; s_dist = null; }
        }

        internal static bool On
        {
            get
            {
                // The answer is cached for 250 ms.
                int now = System.Environment.TickCount;
                // s_onAt starts at int.MinValue to force the first read; otherwise a value
                // computed at tick 1000 is reused at 1200 and re-read at 1250.
                if (now - s_onAt < 250 && s_onAt != int.MinValue) return s_onCached;
                Look();
                bool v = false;
                // A throwing or unbound toggle counts as off, so On can only be true when all four
                // delegates were bound.
                if (s_on != null) { try { v = s_on(); } catch (System.Exception) { v = false; } }
                s_onCached = v; s_onAt = now;
                return v;
            }
        }

        // The surface normal: away from its gravity direction.
        internal static Vector3 Up(Vector3 p) { return -Down(p); }

        // Vanilla's zone whenever the ring is off, its own sector when on.
        internal static Vector2s Sector(Vector3 p)
        {
            if (!On) return ZoneSystem.GetZone(p);
            try { return s_zone(p); } catch (System.Exception) { return ZoneSystem.GetZone(p); }
        }

        internal static Vector2s Delta(Vector2s a, Vector2s b)
        {
            // Without the ring the delta is a plain difference, b minus a: a=(2,3) and b=(5,1)
            // give (3,-2).
            if (!On) return new Vector2s(b.x - a.x, b.y - a.y);
            try { return s_delta(a, b); } catch (System.Exception) { return new Vector2s(b.x - a.x, b.y - a.y); }
        }

        // Gravity direction.
        private static bool s_upLooked;
        private static TryUp s_tryUp;
        internal static Vector3 Down(Vector3 p)
        {
            // Unlike Look, this keeps searching past assemblies that lack the method, and it does
            // not depend on On.
            if (!s_upLooked)
            {
                s_upLooked = true;
                try
                {
                    foreach (var a in System.AppDomain.CurrentDomain.GetAssemblies())
                    {
                        var t = a.GetType("VerdantsAscent.FatApi", false);
                        var m = t?.GetMethod("HaloTryGetUp", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new[] { typeof(Vector3), typeof(Vector3).MakeByRefType() }, null);
                        if (m == null) continue;
                        s_tryUp = (TryUp)System.Delegate.CreateDelegate(typeof(TryUp), m);
                        break;
                    }
                }
                catch (System.Exception) { s_tryUp = null; }
            }
            if (s_tryUp == null) return Vector3.down;
            // The ring's up is negated; a false result, a throw or no binding all give
            // Vector3.down.
            try { Vector3 u; return s_tryUp(p, out u) ? -u : Vector3.down; }
            catch (System.Exception) { return Vector3.down; }
        }

        // Squared distance for the priority sort: the ring's surface distance
        // when the ring is on, otherwise the flat x/z distance.
        internal static float PriorityDistanceSqr(Vector3 a, Vector3 b)
        {
            return PriorityDistanceSqr(a, b, On);
        }

        /// <summary>
        /// Taking ringOn as a parameter lets a caller read On once for many pairs. If the ring
        /// distance throws, including when it was never bound, the flat distance is used: (0,5,0)
        /// and (3,9,4) give 9+16=25, with height ignored.
        /// </summary>
        internal static float PriorityDistanceSqr(Vector3 a, Vector3 b, bool ringOn)
        {
            if (ringOn)
            {
                try { float d = s_dist(a, b); return d * d; }
                catch (System.Exception) { }
            }
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// int.MinValue means On has never been read.
        /// </summary>
        private static int s_onAt = int.MinValue;
    }
}
