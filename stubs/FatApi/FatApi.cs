// Stand-in for the ring world mod's API: only the members OBBERIO reaches by reflection. Its ring
// is plain: the game's 64 m zones on x/z, with x wrapping around after RingSectors sectors. The
// last call is recorded, so a test or a user can see what was handed over.
using UnityEngine;

namespace VerdantsAscent
{
    public static class FatApi
    {
        public const float SectorSize = 64f;
        public const int RingSectors = 100;

        // Off until a test or user turns the ring on.
        public static bool HaloZonesOn { get; set; }
        public static string LastCall { get; private set; }

        public static Vector2s HaloZone(Vector3 pos)
        {
            LastCall = "HaloZone " + pos;
            return new Vector2s(Wrap(Mathf.FloorToInt(pos.x / SectorSize + 0.5f)), Mathf.FloorToInt(pos.z / SectorSize + 0.5f));
        }

        // b - a, the short way round the ring on x.
        public static Vector2s HaloZoneDelta(Vector2s a, Vector2s b)
        {
            LastCall = "HaloZoneDelta " + a + " " + b;
            int dx = Wrap(b.x - a.x);
            return new Vector2s(dx > RingSectors / 2 ? dx - RingSectors : dx, b.y - a.y);
        }

        public static float HaloSurfaceDistance(Vector3 a, Vector3 b)
        {
            LastCall = "HaloSurfaceDistance " + a + " " + b;
            float around = RingSectors * SectorSize;
            float dx = Mathf.Abs(a.x - b.x) % around;
            dx = Mathf.Min(dx, around - dx);
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        public static bool HaloTryGetUp(Vector3 pos, out Vector3 up)
        {
            LastCall = "HaloTryGetUp " + pos;
            up = Vector3.up;
            return HaloZonesOn;
        }

        private static int Wrap(int x) => ((x % RingSectors) + RingSectors) % RingSectors;
    }
}
