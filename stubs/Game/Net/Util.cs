// Stand-in for the game's small helpers (string hash, log, distance): only what src/ calls.
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same string gives the same hash in every process.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261u;
            for (int i = 0; i < str.Length; i++)
                h = (h ^ str[i]) * 16777619u;
            return (int)h;
        }
    }
}

public static class ZLog
{
    public static void Log(object o) => Debug.Log(o);
    public static void LogWarning(object o) => Debug.LogWarning(o);
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}
