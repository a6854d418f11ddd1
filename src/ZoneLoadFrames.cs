/*
 * Measures, for each rendered frame, the time spent creating objects, updating zones and removing
 * objects, along with per-prefab creation times and GC counts, and turns a frame's record into a
 * log line. Harmony prefix and postfix pairs time only the outermost call of each method, using
 * depth counters and start timestamps. They add the elapsed milliseconds to the record for the
 * current frame. Two Frame records alternate, so the record for the frame just ended stays
 * readable while the new one fills. Timing happens only with debug logging on and away from a
 * dedicated server.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace BelriRio;

[HarmonyPatch]
internal static class ZoneLoadFrames
{
    /// <summary>
    /// Totals for one frame; Gc0 to Gc2 hold the collection counts at reset, so Describe can report
    /// how many collections happened since.
    /// </summary>
    internal sealed class Frame
    {
        internal int Number;
        internal double CreateMs;
        internal double ZoneMs;
        internal double RemoveMs;
        internal double NetMs;
        internal int Created;
        internal int Gc0;
        internal int Gc1;
        internal int Gc2;
        internal readonly Dictionary<int, double> PrefabMs = new Dictionary<int, double>();
        internal readonly Dictionary<int, int> PrefabCount = new Dictionary<int, int>();

        internal void Reset(int n)
        {
            Number = n;
            CreateMs = ZoneMs = RemoveMs = NetMs = 0;
            Created = 0;
            PrefabMs.Clear();
            PrefabCount.Clear();
            Gc0 = System.GC.CollectionCount(0);
            Gc1 = System.GC.CollectionCount(1);
            Gc2 = System.GC.CollectionCount(2);
        }
    }

    private static readonly Frame s_a = new Frame();
    private static readonly Frame s_b = new Frame();
    private static Frame s_cur = s_a;
    private static Frame s_prev = s_b;

    /// <summary>
    /// The first read in a new frame swaps the two records and resets the one holding the older
    /// frame, so the record of the last frame read becomes Previous.
    /// </summary>
    internal static Frame Current
    {
        get
        {
            int n = UnityEngine.Time.frameCount;
            if (s_cur.Number != n)
            {
                Frame t = s_prev;
                s_prev = s_cur;
                s_cur = t;
                s_cur.Reset(n);
            }
            return s_cur;
        }
    }

    /// <summary>
    /// Null unless the other record is for the immediately preceding frame; if Current was last
    /// read in frame 100 and next read in 102, Previous is null at 102.
    /// </summary>
    internal static Frame? Previous
    {
        get => s_prev.Number == UnityEngine.Time.frameCount - 1 ? s_prev : null;
    }

    private static bool On => LoggerOptions.DebugEnabled && !ServerClientUtils.ZNetIsDedicated();

    private static long s_createOne;
    private static long s_zone;
    /// <summary>
    /// The depth counters make nested or recursive calls share one timer, started by the outermost
    /// call.
    /// </summary>
    private static int s_createOneDepth;
    private static int s_zoneDepth;

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void OnePre()
    {
        if (On && s_createOneDepth++ == 0)
        {
            s_createOne = System.Diagnostics.Stopwatch.GetTimestamp();
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject))]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void OnePost(ZDO zdo, UnityEngine.GameObject __result)
    {
        if (!On)
        {
            // With timing off, the depth is reset so that a later switch on starts from the
            // outermost level.
            s_createOneDepth = 0;
            return;
        }
        if (--s_createOneDepth > 0)
        {
            return;
        }
        s_createOneDepth = 0;
        // A zero start means timing was switched on after the outermost prefix ran, so no duration
        // is recorded.
        if (s_createOne == 0 || zdo == null)
        {
            return;
        }
        double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - s_createOne) * 1000.0 /
            System.Diagnostics.Stopwatch.Frequency;
        s_createOne = 0;
        Frame f = Current;
        // Keyed by the object's prefab hash; Created counts only calls that returned an object,
        // while PrefabCount counts every timed call.
        int prefab = zdo.GetPrefab();
        f.PrefabMs.TryGetValue(prefab, out double t);
        f.PrefabMs[prefab] = t + ms;
        f.PrefabCount.TryGetValue(prefab, out int n);
        f.PrefabCount[prefab] = n + 1;
        if (__result != null)
        {
            f.Created++;
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Update))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void ZonePre() => Begin(ref s_zoneDepth, ref s_zone);

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Update))]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void ZonePost()
    {
        double ms = End(ref s_zoneDepth, ref s_zone);
        if (ms > 0)
        {
            Current.ZoneMs += ms;
        }
    }

    private static long s_create;
    private static long s_remove;
    private static int s_createDepth;
    private static int s_removeDepth;

    [HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void CreatePre() => Begin(ref s_createDepth, ref s_create);

    [HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void CreatePost() => AddCreate(End(ref s_createDepth, ref s_create));

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void RemovePre() => Begin(ref s_removeDepth, ref s_remove);

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects))]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void RemovePost() => AddRemove(End(ref s_removeDepth, ref s_remove));

    /// <summary>
    /// The prefix and postfix halves of an outermost-call timer for ZoneSystem.Update,
    /// CreateObjects and RemoveObjects.
    /// End returns the elapsed ms, or 0 when this call is not timed.
    /// </summary>
    private static void Begin(ref int depth, ref long start)
    {
        if (On && depth++ == 0)
        {
            start = System.Diagnostics.Stopwatch.GetTimestamp();
        }
    }

    /// <summary>
    /// Assumes Begin ran for the same call; a zero start gives 0 rather than a time measured from
    /// an unset timestamp.
    /// </summary>
    private static double End(ref int depth, ref long start)
    {
        if (!On)
        {
            depth = 0;
            return 0;
        }
        if (--depth > 0)
        {
            return 0;
        }
        depth = 0;
        double ms = start != 0
            ? (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0 / System.Diagnostics.Stopwatch.Frequency
            : 0;
        start = 0;
        return ms;
    }

    internal static void AddCreate(double ms)
    {
        if (On)
        {
            Current.CreateMs += ms;
        }
    }

    internal static void AddRemove(double ms)
    {
        if (On)
        {
            Current.RemoveMs += ms;
        }
    }

    internal static void AddNet(double ms)
    {
        if (On)
        {
            Current.NetMs += ms;
        }
    }

    /// <summary>
    /// Lists the ten prefabs with the most creation time, named through ZNetScene when possible and
    /// by hash otherwise. The GC figures count collections from the frame's reset up to this call.
    /// The remainder is frameMs minus the four timed totals, clamped at 0; 40 ms with 25 ms timed
    /// leaves 15 ms.
    /// </summary>
    internal static string Describe(Frame f, float frameMs)
    {
        System.Text.StringBuilder top = new();
        foreach (KeyValuePair<int, double> kv in System.Linq.Enumerable.Take(
            System.Linq.Enumerable.OrderByDescending(f.PrefabMs, kv => kv.Value), 10))
        {
            UnityEngine.GameObject? p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(kv.Key) : null;
            f.PrefabCount.TryGetValue(kv.Key, out int n);
            top.Append($"{(p != null ? p.name : kv.Key.ToString())} x{n} {kv.Value:0.0} ms, ");
        }
        string topStr = top.Length > 0 ? "; top: " + top.ToString().TrimEnd(' ', ',') : "";
        int gc0 = System.GC.CollectionCount(0) - f.Gc0;
        int gc1 = System.GC.CollectionCount(1) - f.Gc1;
        int gc2 = System.GC.CollectionCount(2) - f.Gc2;
        double named = f.CreateMs + f.ZoneMs + f.RemoveMs + f.NetMs;
        return $"frame {f.Number}: CreateObjects {f.CreateMs:0.0} ms ({f.Created} made{topStr}), " +
            $"ZoneSystem.Update {f.ZoneMs:0.0} ms, " +
            $"RemoveObjects {f.RemoveMs:0.0} ms, ZNet.Update {f.NetMs:0.0} ms, " +
            $"GC gen0/1/2 +{gc0}/+{gc1}/+{gc2} (to now), " +
            $"not in those {System.Math.Max(0.0, frameMs - named):0.0} ms (rendering, physics, other mods, GC)";
    }
}
