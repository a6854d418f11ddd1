/*
 * Measures how long each other mod's Harmony prefix and postfix takes on a configured list of
 * methods. A postfix on ZNetScene.Update drives all of it. Every 30 seconds, or at once after a
 * config change, Scan resolves the names with Resolve and compares them with what is installed; if
 * anything differs, it strips all markers and calls Install for each method. Install wedges
 * numbered Pre/Post marker patches between the foreign patches in their real run order, and
 * MarkPre/MarkPost turn the timestamps at consecutive markers into per-patch tick sums on a shared
 * Target record. Every 10 seconds Report logs those sums per call and per second, and ResetCounts
 * starts the next window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BelriRio;

// Optional, default off. Testing only.
//
// Puts marker patches between the other mods' prefixes and postfixes on the configured methods,
// so the time between two markers is the cost of one patch, and once per interval logs how the
// method's time broke down.
[HarmonyPatch]
internal static class PatchTimer
{
    /// <summary>
    /// Both entries are bound in InitConfig, which must run before Tick can do anything; On treats
    /// a null entry as off.
    /// </summary>
    internal static ConfigEntry<bool> ConfigEnabled;
    internal static ConfigEntry<string> ConfigMethods;

    /// <summary>
    /// Harmony id that owns every marker; ForeignCount, Install and Labels tell markers from other
    /// mods' patches by comparing Patch.owner with it, and Remove unpatches by it.
    /// </summary>
    private const string MarkerId = "com.Fire.BelriRio.patchtimer";
    /// <summary>
    /// Install needs one more marker than there are foreign patches of a kind, and only Pre0..Pre47
    /// and Post0..Post47 exist, so at most 47 foreign prefixes and 47 foreign postfixes can be
    /// timed.
    /// </summary>
    const int MaxMarkers = 48;          // per kind; methods with more foreign patches are skipped
    const float ReportSeconds = 10f;
    const float RescanSeconds = 30f;

    static Harmony s_harmony;
    static bool s_installed;
    /// <summary>
    /// Methods skipped for too many patches or a failed install, mapped to their foreign patch
    /// count at that moment; Scan leaves them out while that count stays the same.
    /// </summary>
    static readonly Dictionary<MethodBase, int> s_tooMany = new();
    /// <summary>
    /// Installed methods keyed by the original MethodBase, which is also what each marker receives
    /// as __originalMethod, so this lookup is how a marker finds its counters.
    /// </summary>
    static readonly Dictionary<MethodBase, Target> s_targets = new();
    /// <summary>
    /// Each name is warned about once per config value: when the value changes, Scan clears
    /// s_warned so the same bad name warns again.
    /// </summary>
    static string s_warnedFor; // config value the warnings were about
    static readonly HashSet<string> s_warned = new();
    /// <summary>
    /// Rebuilt on each scan that goes on to install, only for the summary line.
    /// </summary>
    static readonly List<string> s_skipped = new();
    /// <summary>
    /// Set when Scan itself throws; only a change to the method list clears it, so toggling the
    /// timer off and on does not retry.
    /// </summary>
    static bool s_brokenThisSession;
    /// <summary>
    /// Both start at -1 so the first Tick scans at once and the first pass after an install opens a
    /// window instead of reporting a partial one.
    /// </summary>
    static float s_nextScan = -1f, s_nextReport = -1f;

    /// <summary>
    /// Case-insensitive lookup, so "Float" or "INT" also map; the mapped names are then compared
    /// case-sensitively with Type.Name.
    /// </summary>
    static readonly Dictionary<string, string> s_alias = new(StringComparer.OrdinalIgnoreCase)
    {
        { "float", "Single" }, { "int", "Int32" }, { "bool", "Boolean" }, { "string", "String" },
        { "long", "Int64" }, { "double", "Double" }, { "byte", "Byte" }, { "uint", "UInt32" },
        { "short", "Int16" }, { "ulong", "UInt64" }, { "object", "Object" },
    };

    // Harmony's own sort, when the installed version has it
    static readonly MethodInfo s_sort = AccessTools.Method("HarmonyLib.PatchFunctions:GetSortedPatchMethods");

    static Unity.Profiling.ProfilerMarker s_pm_PatchTimerTick;
    static bool s_pm_PatchTimerTick_ok;

    internal static void InitConfig(ConfigFile config)
    {
        ConfigEnabled = config.Bind("14 - Diagnostics", "Patch Timer", false,
            Cfg.Adv("Debug only: times every mod's patches on the methods below, one log line per method every 10 seconds (for testing).", null));
        ConfigMethods = config.Bind("14 - Diagnostics", "Patch Timer Methods", "VisEquipment.UpdateVisuals;VisEquipment.UpdateEquipmentVisuals;ZNet.Update",
            Cfg.Adv("Methods for the patch timer, as Type.Method separated by ';'. A method with overloads needs its parameter types, e.g. ZoneSystem.GetGroundHeight(Vector3). A name that is missing or ambiguous is skipped with a warning.", null));
        // Turning off unpatches at once; setting s_nextScan to 0 makes the next Tick rescan, which
        // installs when turning on.
        ConfigEnabled.SettingChanged += (_, __) =>
        {
            if (!ConfigEnabled.Value) Remove();
            s_nextScan = 0f;
        };
        ConfigMethods.SettingChanged += (_, __) =>
        {
            // A new list gets a fresh try even after a session-ending failure, and removing first
            // means the next Scan never sees the old targets as already installed.
            Remove();
            s_brokenThisSession = false;
            s_nextScan = 0f;
        };
    }

    /// <summary>
    /// Debug logging is required as well, because Report writes only at debug level.
    /// </summary>
    static bool On => ConfigEnabled != null && ConfigEnabled.Value && LoggerOptions.DebugEnabled;

    [HarmonyPatch(typeof(ZNetScene), "Update")]
    [HarmonyPostfix]
    static void Tick()
    {
        using (ObberioPm.Auto(ref s_pm_PatchTimerTick, ref s_pm_PatchTimerTick_ok, "OBBERIO PatchTimer.Tick"))
        {
            // Turning off either the config entry or debug logging removes all markers on the next
            // frame.
            if (!On) { if (s_installed) Remove(); return; }
            // Nothing is scanned or reported until there is a local player or this instance is a
            // server; the scan and report clocks just wait.
            if (!Player.m_localPlayer && !(ZNet.instance && ZNet.instance.IsServer())) return;
            float now = Time.realtimeSinceStartup;
            // Scan is cheap when nothing changed: it returns before touching any patch.
            if (now >= s_nextScan) { s_nextScan = now + RescanSeconds; Scan(); }
            if (s_installed && now >= s_nextReport)
            {
                // Right after an install s_nextReport is -1, so this pass only clears the counters
                // and opens a clean window without logging.
                if (s_nextReport > 0f) Report(now);
                s_nextReport = now + ReportSeconds;
                ResetCounts();
            }
        }
    }

    /// <summary>
    /// Every skip is listed in this scan's summary, but the warning is logged only the first time
    /// the name is seen for the current config value.
    /// </summary>
    static void Skip(string name, string why)
    {
        s_skipped.Add(name + " (" + why + ")");
        if (s_warned.Add(name)) LoggerOptions.LogWarning("[PatchTimer] '" + name + "' skipped: " + why);
    }

    /// <summary>
    /// By-ref parameter types carry a trailing '&amp;' (a float parameter passed by ref is named
    /// "Single&amp;"), stripped so ref and out parameters match a plain type name.
    /// </summary>
    static string ParamName(Type p)
    {
        string name = p.Name;
        return name.EndsWith("&") ? name[..^1] : name;
    }

    // "Type.Method" or "Type.Method(ParamType, ...)"; the parameter list tells overloads apart.
    // 'ref'/'out' in front is ignored, a namespaced parameter goes by its last part and the
    // C# aliases (int, float, ...) match the runtime names.
    static MethodBase Resolve(string s, out string why)
    {
        why = null;
        // Example: "ZoneSystem.GetGroundHeight(Vector3)" splits into target
        // "ZoneSystem.GetGroundHeight" and hint ["Vector3"]; "A.B(out float, UnityEngine.Vector3)"
        // gives ["Single", "Vector3"].
        int open = s.IndexOf('(');
        string target = open >= 0 ? s[..open].Trim() : s;
        string[] hint = null; // null when no list was written
        if (open >= 0)
        {
            int close = s.LastIndexOf(')');
            // LastIndexOf finds the final ')', so an entry with no ')' or with its only ')' before
            // the '(' fails here.
            if (close < open) { why = "no closing ')'"; return null; }
            string inner = s[(open + 1)..close].Trim();
            // "A.B()" yields an empty hint, which matches only a parameterless overload, whereas
            // no parentheses at all accepts any method whose name is unique.
            hint = inner.Length == 0 ? Array.Empty<string>()
                : inner.Split(',').Select(x =>
                {
                    var t = x.Trim();
                    if (t.StartsWith("out ")) t = t[4..].Trim();
                    else if (t.StartsWith("ref ")) t = t[4..].Trim();
                    int d = t.LastIndexOf('.');
                    if (d >= 0) t = t[(d + 1)..]; // a namespaced parameter goes by its last part
                    return s_alias.TryGetValue(t, out string full) ? full : t;
                }).ToArray();
        }
        // The last dot splits type from method, so "Ns.Type.Method" looks up type "Ns.Type"; no
        // dot or a leading dot fails.
        int dot = target.LastIndexOf('.');
        if (dot <= 0) { why = "not Type.Method"; return null; }
        var type = AccessTools.TypeByName(target[..dot]);
        if (type == null) { why = "type not found"; return null; }
        string method = target[(dot + 1)..];
        // Only methods declared on the type itself are searched, so an inherited method has to be
        // named on its declaring type.
        var overloads = AccessTools.GetDeclaredMethods(type).Where(m => m.Name == method).ToList();
        string Sig(MethodInfo m) => "(" + string.Join(", ", m.GetParameters()
            .Select(p => (p.IsOut ? "out " : p.ParameterType.IsByRef ? "ref " : "") + ParamName(p.ParameterType))) + ")";
        if (overloads.Count == 0) { why = "method not found"; return null; }
        if (hint == null)
        {
            if (overloads.Count == 1) return overloads[0];
            // The suggested fix reuses the first overload's signature with "out " dropped.
            why = $"ambiguous, {overloads.Count} overloads: {string.Join(" | ", overloads.Select(Sig))}; add the parameter types, e.g. {target}{Sig(overloads[0]).Replace("out ", "")}";
            return null;
        }
        var matching = overloads.Where(m =>
        {
            var ps = m.GetParameters();
            // Parameter names are compared in order and case-sensitively after ParamName strips
            // '&'; the hint entries already had ref/out and namespaces removed.
            return ps.Length == hint.Length && ps.Select(p => ParamName(p.ParameterType)).SequenceEqual(hint, StringComparer.Ordinal);
        }).ToList();
        if (matching.Count == 1) return matching[0];
        why = matching.Count == 0 ? "no overload matches; there are: " + string.Join(" | ", overloads.Select(Sig))
            : $"still ambiguous ({matching.Count} matches)";
        return null;
    }

    static void Scan()
    {
        if (s_brokenThisSession) return;
        try
        {
            string want = ConfigMethods.Value ?? "";
            if (s_warnedFor != want) { s_warnedFor = want; s_warned.Clear(); }
            s_skipped.Clear();
            var desired = new List<MethodBase>();
            // Empty entries from ";;" or a trailing ';' are dropped, and a method listed twice
            // resolves to the same MethodBase and is kept once.
            foreach (string raw in want.Split(';'))
            {
                string entry = raw.Trim();
                if (entry.Length == 0) continue;
                MethodBase m;
                try
                {
                    m = Resolve(entry, out string why);
                    if (m == null) { Skip(entry, why); continue; }
                }
                catch (Exception e) { Skip(entry, e.GetType().Name + ": " + e.Message); continue; }
                if (!desired.Contains(m)) desired.Add(m);
            }
            // a method skipped earlier stays skipped until its foreign patch count changes;
            // do not churn it forever.
            desired.RemoveAll(m => s_tooMany.TryGetValue(m, out int n) && n == ForeignCount(m));
            // Nothing is reinstalled when the same methods are wanted and none has gained or lost
            // a foreign patch since install; otherwise every marker is stripped and rebuilt, since
            // a changed patch list changes where markers must sit.
            if (desired.Count == s_targets.Count && !desired.Any(m => !s_targets.ContainsKey(m)
                || ForeignCount(m) != s_targets[m].PatchCount)) return;

            Remove();
            s_harmony ??= new Harmony(MarkerId);
            // Install registers the target before patching, so a failure partway leaves markers
            // and an entry that are undone here; recording the count in s_tooMany keeps later
            // scans from retrying until the method's patches change.
            foreach (var m in desired) try { Install(m); } catch (Exception e)
            {
                // remember so we don't reinstall and fail again on the next scan
                try { s_harmony.Unpatch(m, HarmonyPatchType.All, MarkerId); } catch { }
                s_targets.Remove(m); s_tooMany[m] = ForeignCount(m);
                Skip(Name(m), "install failed: " + e.Message);
            }
            // Set even when every method was skipped, so Tick's report branch then runs over an
            // empty s_targets.
            s_installed = true;
            s_nextReport = -1f;
            LoggerOptions.LogInfo($"[PatchTimer] timing {s_targets.Count} method(s): {string.Join(", ", s_targets.Values.Select(x => x.Name))}"
                + (s_skipped.Count > 0 ? "; skipped: " + string.Join(", ", s_skipped) : ""));
        }
        catch (Exception e)
        {
            // say so once and stand down for the session instead of producing noise
            LoggerOptions.LogWarning("[PatchTimer] install failed, timer stopped for this session (the cfg is left as it is): " + e.Message);
            Remove();
            s_brokenThisSession = true;
        }
    }

    /// <summary>
    /// Markers only ever add prefixes and postfixes, so every finalizer and transpiler counts as
    /// foreign; the sum serves as a change detector for Scan.
    /// </summary>
    static int ForeignCount(MethodBase m)
    {
        var info = Harmony.GetPatchInfo(m);
        if (info == null) return 0;
        return info.Prefixes.Count(x => x.owner != MarkerId) + info.Postfixes.Count(x => x.owner != MarkerId)
            + info.Finalizers.Count + info.Transpilers.Count;
    }

    static void Install(MethodBase m)
    {
        var info = Harmony.GetPatchInfo(m);
        // Foreign patches in the order Harmony will run them; the markers are placed relative to
        // this order.
        var prefixes = info == null ? new() : Sorted(m, info.Prefixes.Where(x => x.owner != MarkerId).ToArray());
        var postfixes = info == null ? new() : Sorted(m, info.Postfixes.Where(x => x.owner != MarkerId).ToArray());
        // N foreign patches need N+1 markers, one before the first and one after each; 47 prefixes
        // use exactly Pre0..Pre47, while 48 would need a Pre48 that does not exist.
        if (prefixes.Count + 1 > MaxMarkers || postfixes.Count + 1 > MaxMarkers)
        {
            LoggerOptions.LogDebug($"[PatchTimer] {Name(m)}: too many patches ({prefixes.Count}/{postfixes.Count}), skipped");
            s_tooMany[m] = ForeignCount(m);
            return;
        }

        var target = new Target { Method = m, Name = Name(m), PatchCount = ForeignCount(m) };
        if (info != null)
        {
            target.Finalizers = string.Join(", ", info.Finalizers.Select(Label));
            target.Transpilers = string.Join(", ", info.Transpilers.Select(Label));
        }
        // Registered before patching, so a marker that fires meanwhile finds the target but has
        // null tick arrays, which MarkPre and MarkPost ignore.
        s_targets[m] = target;
        // Marker i is asked to run after foreign prefix i-1 and before prefix i; the postfix loop
        // below does the same for postfixes.
        for (int i = 0; i <= prefixes.Count; i++)
            s_harmony.Patch(m,
                prefix: Marker("Pre", i, i == 0 ? null : prefixes[i - 1], i < prefixes.Count ? prefixes[i] : null, true),
                postfix: null, transpiler: null, finalizer: null);
        for (int i = 0; i <= postfixes.Count; i++)
            s_harmony.Patch(m,
                prefix: null,
                postfix: Marker("Post", i, i == 0 ? null : postfixes[i - 1], i < postfixes.Count ? postfixes[i] : null, false),
                transpiler: null, finalizer: null);

        // Placement is only requested through priority and before/after, so the real order is read
        // back after patching and labels are built from it; if a marker did not land between the
        // intended patches, the labels show what it actually encloses.
        info = Harmony.GetPatchInfo(m);
        target.PreLabel = Labels(Sorted(m, info.Prefixes.ToArray()), "Pre", out int pre);
        target.PostLabel = Labels(Sorted(m, info.Postfixes.ToArray()), "Post", out int post);
        // Arrays are sized by the markers actually found, so MarkPre and MarkPost ignore any
        // marker index beyond them.
        target.PreTicks = new double[pre];
        target.PostTicks = new double[post];
        // BodyTicks runs from the last pre marker to Post0, which covers the original method with
        // any transpilers applied.
        target.BodyLabel = "original (vanilla body" + (target.Transpilers.Length > 0 ? " + transpilers: " + target.Transpilers : "") + ")";

        // Skip(1) drops group 0, what ran before the first marker, which Report leaves out too.
        LoggerOptions.LogDebug($"[PatchTimer] {target.Name}: timing {prefixes.Count} prefix(es) and {postfixes.Count} postfix(es) of other mods; order "
            + "pre [" + string.Join(" | ", target.PreLabel.Skip(1)) + "] post [" + string.Join(" | ", target.PostLabel.Skip(1)) + "]"
            + (target.Finalizers.Length > 0 ? "; finalizers not timed: " + target.Finalizers : ""));
    }

    // in the order Harmony runs them: Harmony's own sort when the installed version has it,
    // else highest priority first, then patch order
    static List<Patch> Sorted(MethodBase m, Patch[] patches)
    {
        if (s_sort != null && patches.Length > 1)
        {
            try
            {
                // The sort returns patch methods; each is matched back to its Patch by PatchMethod
                // and removed from the pool so it maps once, and any patch the sort did not return
                // is appended at the end.
                var order = (List<MethodInfo>)s_sort.Invoke(null, new object[] { m, patches, false });
                var list = patches.ToList();
                var sorted = new List<Patch>();
                foreach (var mi in order)
                {
                    int i = list.FindIndex(p => p.PatchMethod == mi);
                    if (i >= 0) { sorted.Add(list[i]); list.RemoveAt(i); }
                }
                sorted.AddRange(list);
                return sorted;
            }
            catch { /* fall through */ }
        }
        // Example: priorities 400 (index 2), 800 (index 5) and 400 (index 1) sort to 800, then
        // 400/1, then 400/2.
        return patches.OrderByDescending(p => p.priority).ThenBy(p => p.index).ToList();
    }

    static HarmonyMethod Marker(string kind, int k, Patch prev, Patch next, bool prefix)
    {
        // The marker method is found by name, so kind "Pre" and k 3 give Pre3.
        var hm = new HarmonyMethod(AccessTools.Method(typeof(PatchTimer), kind + k));
        // Marker 0 gets one above Priority.First so it sorts ahead even of patches at First.
        if (k == 0)
        {
            // the first marker runs before everything else
            hm.priority = Priority.First + 1;
            if (next != null) hm.before = new[] { next.owner };
            return hm;
        }
        // A later marker takes the priority of the patch it follows, names that patch's owner in
        // 'after' and the next patch's owner in 'before'; when both patches share an owner,
        // 'before' is left out, and Labels reports where the marker really landed.
        hm.priority = prev.priority;
        hm.after = new[] { prev.owner };
        if (next != null && next.owner != prev.owner) hm.before = new[] { next.owner };
        return hm;
    }

    // The markers are the boundaries; what falls between marker k and k+1 is one patch.
    static string[] Labels(List<Patch> order, string kind, out int markers)
    {
        // groups[k] collects the foreign patches between marker k-1 and marker k, matching
        // PreTicks[k] or PostTicks[k]; order Pre0, A, Pre1, B, Pre2 gives ["(nothing)", "A", "B"]
        // and markers 3.
        var groups = new List<string>();
        var current = new List<string>();
        foreach (var p in order)
        {
            if (p.owner == MarkerId && p.PatchMethod.Name.StartsWith(kind))
            {
                groups.Add(current.Count == 0 ? "(nothing)" : string.Join(" + ", current));
                current.Clear();
            }
            else if (p.owner != MarkerId) current.Add(Label(p));
        }
        markers = groups.Count;
        if (current.Count > 0)
        {
            // Patches after the last marker have no closing marker: a prefix there is counted
            // inside the body interval, a postfix there falls outside every interval and outside
            // WholeTicks.
            groups[^1] += " (+ untimed after the last marker: " + string.Join(" + ", current) + ")";
        }
        return groups.ToArray();
    }

    /// <summary>
    /// Owner id, declaring type and method of a patch; "?" when the patch method has no declaring
    /// type.
    /// </summary>
    static string Label(Patch p) => p.owner + ":" + (p.PatchMethod.DeclaringType?.Name ?? "?") + "." + p.PatchMethod.Name;

    static string Name(MethodBase m) => m.DeclaringType.Name + "." + m.Name;

    static void Remove()
    {
        // UnpatchAll with this instance's Id removes only patches owned by MarkerId, which means
        // every marker on every method.
        if (s_harmony != null) try { s_harmony.UnpatchAll(s_harmony.Id); } catch (Exception e) { LoggerOptions.LogWarning("[PatchTimer] unpatch: " + e.Message); }
        // The counters go with the targets; the next install builds fresh Target objects.
        s_targets.Clear();
        s_installed = false;
    }

    static void MarkPre(MethodBase o, int k)
    {
        // Ignores calls on methods no longer installed and calls that arrive while Install has not
        // yet sized the arrays.
        if (o == null || !s_targets.TryGetValue(o, out var t) || t.PreTicks == null) return;
        long now = Stopwatch.GetTimestamp();
        // Pre0 opens a call: Start is kept for the whole time, and Last chains the intervals
        // between markers. A re-entrant call only deepens, so the outer call keeps its Start.
        if (k == 0) { if (++t.Depth == 1) { t.Start = now; t.Last = now; t.LastPre = 0; } return; }
        // Only the outermost call records intervals; a nested call's pre markers pass without
        // touching Last.
        if (t.Depth != 1 || k >= t.PreTicks.Length) return;
        // The gap since the previous marker is the cost of the patch between them: Pre1 at tick
        // 1200 after Pre0 at 1000 adds 200 to PreTicks[1].
        t.PreTicks[k] += now - t.Last;
        t.Last = now;
        t.LastPre = k;
    }

    static void MarkPost(MethodBase o, int k)
    {
        // Depth 0 means no Pre0 has opened a call, so stray post markers are ignored.
        if (o == null || !s_targets.TryGetValue(o, out var t) || t.PostTicks == null || t.Depth == 0) return;
        long now = Stopwatch.GetTimestamp();
        // A nested call only closes its level at its last post marker; its time falls into
        // whichever interval of the outer call contains it.
        if (t.Depth != 1) { if (k == t.PostTicks.Length - 1) t.Depth--; return; } // re-entrant call
        // Post0 closes the interval begun at the last pre marker: the original body plus any
        // prefix that ran after that marker.
        if (k == 0) t.BodyTicks += now - t.Last;
        else if (k < t.PostTicks.Length) t.PostTicks[k] += now - t.Last;
        else { t.Last = now; return; }
        t.Last = now;
        // The last post marker ends the call: Start 1000 and now 5000 add 4000 to WholeTicks and
        // count one call.
        if (k == t.PostTicks.Length - 1) { t.WholeTicks += now - t.Start; t.Calls++; t.Depth = 0; }
    }

    // Harmony passes the original method by parameter name
    static void Pre0(MethodBase __originalMethod) => MarkPre(__originalMethod, 0);
    /// <summary>
    /// k is fixed in each body and Marker looks these up by the name kind + k, so both kinds must
    /// run from 0 to MaxMarkers - 1.
    /// </summary>
    static void Pre1(MethodBase __originalMethod) => MarkPre(__originalMethod, 1);
    static void Pre2(MethodBase __originalMethod) => MarkPre(__originalMethod, 2);
    static void Pre3(MethodBase __originalMethod) => MarkPre(__originalMethod, 3);
    static void Pre4(MethodBase __originalMethod) => MarkPre(__originalMethod, 4);
    static void Pre5(MethodBase __originalMethod) => MarkPre(__originalMethod, 5);
    static void Pre6(MethodBase __originalMethod) => MarkPre(__originalMethod, 6);
    static void Pre7(MethodBase __originalMethod) => MarkPre(__originalMethod, 7);
    static void Pre8(MethodBase __originalMethod) => MarkPre(__originalMethod, 8);
    static void Pre9(MethodBase __originalMethod) => MarkPre(__originalMethod, 9);
    static void Pre10(MethodBase __originalMethod) => MarkPre(__originalMethod, 10);
    static void Pre11(MethodBase __originalMethod) => MarkPre(__originalMethod, 11);
    static void Pre12(MethodBase __originalMethod) => MarkPre(__originalMethod, 12);
    static void Pre13(MethodBase __originalMethod) => MarkPre(__originalMethod, 13);
    static void Pre14(MethodBase __originalMethod) => MarkPre(__originalMethod, 14);
    static void Pre15(MethodBase __originalMethod) => MarkPre(__originalMethod, 15);
    static void Pre16(MethodBase __originalMethod) => MarkPre(__originalMethod, 16);
    static void Pre17(MethodBase __originalMethod) => MarkPre(__originalMethod, 17);
    static void Pre18(MethodBase __originalMethod) => MarkPre(__originalMethod, 18);
    static void Pre19(MethodBase __originalMethod) => MarkPre(__originalMethod, 19);
    static void Pre20(MethodBase __originalMethod) => MarkPre(__originalMethod, 20);
    static void Pre21(MethodBase __originalMethod) => MarkPre(__originalMethod, 21);
    static void Pre22(MethodBase __originalMethod) => MarkPre(__originalMethod, 22);
    static void Pre23(MethodBase __originalMethod) => MarkPre(__originalMethod, 23);
    static void Pre24(MethodBase __originalMethod) => MarkPre(__originalMethod, 24);
    static void Pre25(MethodBase __originalMethod) => MarkPre(__originalMethod, 25);
    static void Pre26(MethodBase __originalMethod) => MarkPre(__originalMethod, 26);
    static void Pre27(MethodBase __originalMethod) => MarkPre(__originalMethod, 27);
    static void Pre28(MethodBase __originalMethod) => MarkPre(__originalMethod, 28);
    static void Pre29(MethodBase __originalMethod) => MarkPre(__originalMethod, 29);
    static void Pre30(MethodBase __originalMethod) => MarkPre(__originalMethod, 30);
    static void Pre31(MethodBase __originalMethod) => MarkPre(__originalMethod, 31);
    static void Pre32(MethodBase __originalMethod) => MarkPre(__originalMethod, 32);
    static void Pre33(MethodBase __originalMethod) => MarkPre(__originalMethod, 33);
    static void Pre34(MethodBase __originalMethod) => MarkPre(__originalMethod, 34);
    static void Pre35(MethodBase __originalMethod) => MarkPre(__originalMethod, 35);
    static void Pre36(MethodBase __originalMethod) => MarkPre(__originalMethod, 36);
    static void Pre37(MethodBase __originalMethod) => MarkPre(__originalMethod, 37);
    static void Pre38(MethodBase __originalMethod) => MarkPre(__originalMethod, 38);
    static void Pre39(MethodBase __originalMethod) => MarkPre(__originalMethod, 39);
    static void Pre40(MethodBase __originalMethod) => MarkPre(__originalMethod, 40);
    static void Pre41(MethodBase __originalMethod) => MarkPre(__originalMethod, 41);
    static void Pre42(MethodBase __originalMethod) => MarkPre(__originalMethod, 42);
    static void Pre43(MethodBase __originalMethod) => MarkPre(__originalMethod, 43);
    static void Pre44(MethodBase __originalMethod) => MarkPre(__originalMethod, 44);
    static void Pre45(MethodBase __originalMethod) => MarkPre(__originalMethod, 45);
    static void Pre46(MethodBase __originalMethod) => MarkPre(__originalMethod, 46);
    static void Pre47(MethodBase __originalMethod) => MarkPre(__originalMethod, 47);
    /// <summary>
    /// Post0 sorts first among postfixes, so its gap to the last pre marker is the body time.
    /// </summary>
    static void Post0(MethodBase __originalMethod) => MarkPost(__originalMethod, 0);
    static void Post1(MethodBase __originalMethod) => MarkPost(__originalMethod, 1);
    static void Post2(MethodBase __originalMethod) => MarkPost(__originalMethod, 2);
    static void Post3(MethodBase __originalMethod) => MarkPost(__originalMethod, 3);
    static void Post4(MethodBase __originalMethod) => MarkPost(__originalMethod, 4);
    static void Post5(MethodBase __originalMethod) => MarkPost(__originalMethod, 5);
    static void Post6(MethodBase __originalMethod) => MarkPost(__originalMethod, 6);
    static void Post7(MethodBase __originalMethod) => MarkPost(__originalMethod, 7);
    static void Post8(MethodBase __originalMethod) => MarkPost(__originalMethod, 8);
    static void Post9(MethodBase __originalMethod) => MarkPost(__originalMethod, 9);
    static void Post10(MethodBase __originalMethod) => MarkPost(__originalMethod, 10);
    static void Post11(MethodBase __originalMethod) => MarkPost(__originalMethod, 11);
    static void Post12(MethodBase __originalMethod) => MarkPost(__originalMethod, 12);
    static void Post13(MethodBase __originalMethod) => MarkPost(__originalMethod, 13);
    static void Post14(MethodBase __originalMethod) => MarkPost(__originalMethod, 14);
    static void Post15(MethodBase __originalMethod) => MarkPost(__originalMethod, 15);
    static void Post16(MethodBase __originalMethod) => MarkPost(__originalMethod, 16);
    static void Post17(MethodBase __originalMethod) => MarkPost(__originalMethod, 17);
    static void Post18(MethodBase __originalMethod) => MarkPost(__originalMethod, 18);
    static void Post19(MethodBase __originalMethod) => MarkPost(__originalMethod, 19);
    static void Post20(MethodBase __originalMethod) => MarkPost(__originalMethod, 20);
    static void Post21(MethodBase __originalMethod) => MarkPost(__originalMethod, 21);
    static void Post22(MethodBase __originalMethod) => MarkPost(__originalMethod, 22);
    static void Post23(MethodBase __originalMethod) => MarkPost(__originalMethod, 23);
    static void Post24(MethodBase __originalMethod) => MarkPost(__originalMethod, 24);
    static void Post25(MethodBase __originalMethod) => MarkPost(__originalMethod, 25);
    static void Post26(MethodBase __originalMethod) => MarkPost(__originalMethod, 26);
    static void Post27(MethodBase __originalMethod) => MarkPost(__originalMethod, 27);
    static void Post28(MethodBase __originalMethod) => MarkPost(__originalMethod, 28);
    static void Post29(MethodBase __originalMethod) => MarkPost(__originalMethod, 29);
    static void Post30(MethodBase __originalMethod) => MarkPost(__originalMethod, 30);
    static void Post31(MethodBase __originalMethod) => MarkPost(__originalMethod, 31);
    static void Post32(MethodBase __originalMethod) => MarkPost(__originalMethod, 32);
    static void Post33(MethodBase __originalMethod) => MarkPost(__originalMethod, 33);
    static void Post34(MethodBase __originalMethod) => MarkPost(__originalMethod, 34);
    static void Post35(MethodBase __originalMethod) => MarkPost(__originalMethod, 35);
    static void Post36(MethodBase __originalMethod) => MarkPost(__originalMethod, 36);
    static void Post37(MethodBase __originalMethod) => MarkPost(__originalMethod, 37);
    static void Post38(MethodBase __originalMethod) => MarkPost(__originalMethod, 38);
    static void Post39(MethodBase __originalMethod) => MarkPost(__originalMethod, 39);
    static void Post40(MethodBase __originalMethod) => MarkPost(__originalMethod, 40);
    static void Post41(MethodBase __originalMethod) => MarkPost(__originalMethod, 41);
    static void Post42(MethodBase __originalMethod) => MarkPost(__originalMethod, 42);
    static void Post43(MethodBase __originalMethod) => MarkPost(__originalMethod, 43);
    static void Post44(MethodBase __originalMethod) => MarkPost(__originalMethod, 44);
    static void Post45(MethodBase __originalMethod) => MarkPost(__originalMethod, 45);
    static void Post46(MethodBase __originalMethod) => MarkPost(__originalMethod, 46);
    static void Post47(MethodBase __originalMethod) => MarkPost(__originalMethod, 47);

    static void ResetCounts()
    {
        foreach (var t in s_targets.Values)
        {
            if (t.PreTicks != null) Array.Clear(t.PreTicks, 0, t.PreTicks.Length);
            if (t.PostTicks != null) Array.Clear(t.PostTicks, 0, t.PostTicks.Length);
            // Only the counters and the depth are cleared, so a call that threw before its last
            // post marker holds its depth for one window at most. Labels and array sizes stay as
            // installed.
            t.BodyTicks = t.WholeTicks = 0; t.Calls = 0; t.Depth = 0;
        }
    }

    static void Report(float now)
    {
        // The window began at s_nextReport - ReportSeconds, so a report due at 100 s that runs at
        // 100.3 s covers 10.3 s.
        double seconds = ReportSeconds + (now - s_nextReport);
        double ticksPerSecond = Stopwatch.Frequency;
        var sb = new StringBuilder(1024);
        foreach (var t in s_targets.Values)
        {
            // Methods with no completed outer call in the window are left out, which also avoids
            // dividing by zero calls.
            if (t.PreTicks == null || t.Calls == 0) continue;
            var lines = new List<KeyValuePair<string, double>>();
            // Index 0 is skipped for both kinds, since it holds only what ran before the first
            // marker.
            for (int k = 1; k < t.PreTicks.Length; k++) lines.Add(new("prefix " + t.PreLabel[k], t.PreTicks[k]));
            lines.Add(new(t.BodyLabel, t.BodyTicks));
            for (int k = 1; k < t.PostTicks.Length; k++) lines.Add(new("postfix " + t.PostLabel[k], t.PostTicks[k]));
            // Largest total first, so the most expensive patch leads the line.
            lines.Sort((a, b) => b.Value.CompareTo(a.Value));
            // With Stopwatch.Frequency 10,000,000, 5,000,000 ticks over 10 s and 1000 calls give
            // 50.00 ms/s and 500.0 µs/call.
            sb.Clear().Append("[PatchTimer] ").Append(t.Name).Append(' ').Append(seconds.ToString("0")).Append(" s: ")
              .Append(t.Calls).Append(" calls, whole ").Append((t.WholeTicks * 1000 / ticksPerSecond / seconds).ToString("0.00"))
              .Append(" ms/s (").Append((t.WholeTicks * 1e6 / ticksPerSecond / t.Calls).ToString("0.0")).Append(" µs/call)");
            foreach (var line in lines) sb.Append(" | ").Append(line.Key).Append(' ').Append((line.Value * 1e6 / ticksPerSecond / t.Calls).ToString("0.0"))
                .Append(" µs/call ").Append((line.Value * 1000 / ticksPerSecond / seconds).ToString("0.00")).Append(" ms/s");
            LoggerOptions.LogDebug(sb.ToString());
        }
    }

    /// <summary>
    /// Per-method record shared by Install, the markers, ResetCounts and Report; a reinstall
    /// replaces it with a new one.
    /// </summary>
    private sealed class Target
    {
        internal MethodBase Method;
        internal string Name;
        /// <summary>
        /// ForeignCount at install time; Scan compares it with the current count to spot patches
        /// added or removed since.
        /// </summary>
        internal int PatchCount;
        internal string[] PreLabel;
        internal string[] PostLabel;
        internal string BodyLabel;
        /// <summary>
        /// Index k holds ticks between markers k-1 and k; index 0 stays zero.
        /// </summary>
        internal double[] PreTicks;
        internal double[] PostTicks;
        internal double BodyTicks;
        internal double WholeTicks;
        /// <summary>
        /// Timestamp of the previous marker in the current outer call; each marker charges now
        /// minus Last to its slot and moves Last forward.
        /// </summary>
        internal long Last;
        internal long Start;
        /// <summary>
        /// Number of nested calls currently open; 0 means none.
        /// </summary>
        internal int Depth;
        internal int LastPre;
        internal int Calls;
        /// <summary>
        /// Labels of foreign finalizers and transpilers for the log lines; empty when there are
        /// none.
        /// </summary>
        internal string Finalizers = "";
        internal string Transpilers = "";
    }
}
