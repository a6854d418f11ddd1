using BepInEx.Configuration;
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;

namespace BelriRio;

// When a feast owned by another peer is eaten from, the eat RPC can arrive before the new stack.
// The feast then keeps drawing the old portion count.
// Fix: remember each feast another peer eats from. Once that feast's ZDO reports a new
// DataRevision, redraw it with Feast.UpdateVisual. Each watch lasts at most WatchSeconds after the
// eat; if the DataRevision has not changed by then, the feast is dropped from the watch.
[HarmonyPatch]
internal static class FeastRedraw
{
    internal static ConfigEntry<bool> ConfigEnabled = null!;

    private const float WatchSeconds = 10f;
    private static readonly Dictionary<Feast, Watch> s_watch = new();
    private static readonly List<Feast> s_done = new(); // reused tick-completion list
    private static int s_fixed;     // proof counters: redraws that changed the drawn count vs redraws
    private static int s_same;      //   that simply raced late but drew the right count
    private static bool s_proofLogged;
    private static ProfilerMarker s_pm_FeastTick; private static bool s_pm_FeastTick_ok;

    internal static void InitConfig(ConfigFile config)
    {
        ConfigEnabled = config.Bind("02 - Client Performance", "Redraw Feasts When Their Stack Arrives", true,
            Cfg.Adv("When someone eats from a feast that another peer (e.g. the server) owns, the feast is redrawn again once the new portion count arrives, so it never keeps showing the old number of portions."));
    }

    // ---- Detection: a remote eat on a feast owned by someone else ----

    [HarmonyPatch(typeof(Feast), "RPC_OnEat")]
    [HarmonyPostfix]
    private static void OnEat(Feast __instance)
    {
        if (ConfigEnabled == null || !ConfigEnabled.Value || __instance == null) return;
        ZNetView nv = __instance.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid() || nv.IsOwner()) return; // owner: drew it already
        // Re-eating from a watched feast replaces its entry, so the revision, drawn count and 10 s
        // window restart from the latest eat.
        s_watch[__instance] = new Watch { Rev = nv.GetZDO().DataRevision, Drawn = __instance.GetStack(),
            Until = Time.time + WatchSeconds };
    }

    [HarmonyPatch(typeof(ZNet), "Update")]
    [HarmonyPostfix]
    private static void Tick()
    {
        using (ObberioPm.Auto(ref s_pm_FeastTick, ref s_pm_FeastTick_ok, "OBBERIO FeastRedraw.Tick"))
        {
        if (s_watch.Count == 0) return;
        float now = Time.time;
        // The list is shared across frames to avoid a per-tick allocation, so it must be cleared
        // before each pass.
        s_done.Clear();
        foreach (KeyValuePair<Feast, Watch> kv in s_watch)
        {
            Feast f = kv.Key;
            Watch w = kv.Value;
            ZNetView nv = f != null ? f.GetComponent<ZNetView>() : null;
            // A destroyed feast compares equal to null under Unity's equality, so it also lands
            // here and leaves the watch.
            if (nv == null || !nv.IsValid()) { s_done.Add(f); continue; }
            // Any revision change ends the watch, even one that did not touch the stack.
            if (nv.GetZDO().DataRevision != w.Rev)
            {
                // The new data arrived; UpdateVisual re-reads the stack and redraws the feast.
                int redrawn = f.GetStack(); // what we're redrawing to (after the change landed)
                f.UpdateVisual();
                if (redrawn != w.Drawn) { s_fixed++; Proof(f, w.Drawn, redrawn); }
                else s_same++;
                s_done.Add(f);
            }
            else if (now > w.Until)
            {
                s_done.Add(f); // nothing changed within the watch window
            }
        }
        // Removal happens after the loop because changing a Dictionary while enumerating it throws
        // InvalidOperationException.
        foreach (Feast f in s_done) s_watch.Remove(f);
        }
    }

    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    [HarmonyPostfix]
    private static void AddCommand()
    {
        // InitTerminal can run more than once, and the command must be registered only once.
        if (s_cmdAdded) return;
        s_cmdAdded = true;
        new Terminal.ConsoleCommand("obberio_feast_eat_test", "[F5 test] [OBBERIO] obberio_feast_eat_test [n] - eat n times (default 3) from the nearest feast within 6 m via vanilla Interact; checks the stack drops and the drawn feast parts match it after each bite (FeastRedraw).", eatArgs =>
        {
            if (BelriRio.Instance != null)
            {
                // A missing or non-numeric count gives 3; numbers are clamped, so "25" gives 10
                // and "0" gives 1.
                int bites = eatArgs.Length > 1 && int.TryParse(eatArgs[1], out int b) ? Mathf.Clamp(b, 1, 10) : 3;
                BelriRio.Instance.StartCoroutine(EatTest(eatArgs.Context, bites));
            }
        }, true);
    }
    private static bool s_cmdAdded;

    private static bool PartsMatch(Feast f)
    {
        float pct = f.GetStackPercentige(); // same thresholds UpdateVisual uses for the meat parts
        foreach (Feast.FeastLevel lvl in f.m_feastParts)
        {
            // Each part must be shown exactly when the percentage is at or above its threshold.
            if (lvl.m_onAboveEquals != null && lvl.m_onAboveEquals.activeSelf != (pct >= lvl.m_threshold)) return false;
            // The below-part shows only within [m_thresholdBelowMax, m_threshold); null parts are
            // skipped.
            if (lvl.m_onBelow != null && lvl.m_onBelow.activeSelf != (pct < lvl.m_threshold && pct >= lvl.m_thresholdBelowMax)) return false;
        }
        return true;
    }

    private static void Proof(Feast f, int drawn, int stack)
    {
        string msg = $"[FeastRedraw] '{f.name}' redrawn with {stack} portion(s): the eat RPC arrived before the stack (it drew {drawn}); {s_fixed} corrected, {s_same} already right";
        if (!s_proofLogged)
        {
            s_proofLogged = true;
            LoggerOptions.LogDebug(msg);
        }
        else LoggerOptions.LogDebug(msg);
    }

    // ----- /obberio_feast_eat_test (F5 group): eat a few times from the nearest feast via vanilla
    // Interact, verifying after each bite that the feast's stack dropped by exactly one AND the
    // meat parts it draws match the new stack.
    private static IEnumerator EatTest(Terminal t, int bites)
    {
        void Report(string s) { LoggerOptions.LogDebug($"[FeastEatTest] {s}"); t?.AddString("[FeastEatTest] " + s); }

        float start = Time.realtimeSinceStartup;
        int pass = 0, fail = 0, skip = 0;
        Report("BEGIN");
        Player p = Player.m_localPlayer;
        Feast best = null;
        // Starting at 6 keeps only feasts strictly closer than 6 m, then the nearest of them.
        float bestDist = 6f;
        if (p != null) foreach (Feast f in Object.FindObjectsOfType<Feast>())
            { float d = Vector3.Distance(f.transform.position, p.transform.position); if (d < bestDist) { bestDist = d; best = f; } }
        ZNetView nv = best != null ? best.GetComponent<ZNetView>() : null;
        if (nv == null || !nv.IsValid())
        {
            Report("1/1 setup FAIL - no player or no feast within 6 m"); Report($"END FAIL: 0 pass, 1 fail, 0 skip in {Time.realtimeSinceStartup - start:0} s"); yield break;
        }
        long owner = nv.GetZDO().GetOwner();
        Report($"feast '{best.name}' at {bestDist:0.0} m, stack {best.GetStack()}, owner {owner} ({(owner == ZDOMan.GetSessionID() ? "THIS client: no race possible" : "another peer")}), redraw fix {(ConfigEnabled != null && ConfigEnabled.Value ? "ON" : "OFF")}");
        for (int i = 1; i <= bites; i++)
        {
            int before = best.GetStack();
            // An empty feast ends the run: that bite counts as a skip, the remaining ones are not counted.
            if (before <= 0) { skip++; Report($"{i}/{bites} bite SKIP - the feast is empty"); break; }
            p.ClearFood(); // full food slots would block the bite
            bool started = best.Interact(p, false, false);
            yield return new WaitForSeconds(3f); // let the eat and the stack update arrive
            int after = best.GetStack();
            bool partsOk = PartsMatch(best);
            bool ok = started && after == before - 1 && partsOk;
            if (ok) pass++; else fail++;
            Report($"{i}/{bites} bite {(ok ? "PASS" : "FAIL")} - interact {started}, stack {before} -> {after}, drawn parts {(partsOk ? "match the stack" : "STALE")}; redraws corrected so far {s_fixed}");
        }
        // A run passes only if at least one bite passed, so a feast empty from the start reports
        // FAIL.
        Report($"END {(fail == 0 && pass > 0 ? "PASS" : "FAIL")}: {pass} pass, {fail} fail, {skip} skip in {Time.realtimeSinceStartup - start:0} s");
    }

    private struct Watch { public uint Rev; public int Drawn; public float Until; }
}
