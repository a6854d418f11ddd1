/*
 * Adds a console command that checks tamed creatures survive a round trip. "start" records the
 * network ids of tamed creatures within 40 m of the local player, measured horizontally, and any
 * later call compares the creatures near the player with that record. Both runs count creatures
 * standing more than a metre below the ground and print each one's height. The remembered set
 * lives in a static field between calls.
 */
using HarmonyLib;

namespace BelriRio;

[HarmonyPatch]
internal static class TameCheck
{
    private static bool s_added;
    private static readonly System.Collections.Generic.HashSet<ZDOID> s_start = new();

    private const float Radius = 40f;
    private const float UnderLimit = 1f;

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    [HarmonyPostfix]
    private static void AddCommand()
    {
        // The postfix runs on every terminal initialisation, so the flag keeps the command from
        // being registered twice.
        if (s_added)
        {
            return;
        }
        s_added = true;
        new Terminal.ConsoleCommand("obberio_tamecheck",
            "[OBBERIO] obberio_tamecheck start|check - remember the tamed creatures within 40 m, " +
            "then check they are all back and not under the terrain.",
            args => Run(args.Context, args.Length > 1 && args[1] == "start"));
    }

    private static void Run(Terminal? t, bool start)
    {
        void Say(string s)
        {
            LoggerOptions.LogDebug("[TameCheck] " + s);
            t?.AddString("[TameCheck] " + s);
        }
        Player? me = Player.m_localPlayer;
        if (me == null)
        {
            Say("no local player");
            return;
        }
        System.Collections.Generic.HashSet<ZDOID> found = new();
        System.Collections.Generic.List<string> described = new();
        int under = 0;
        // Distance is horizontal only, so a creature that has sunk below the terrain still counts
        // as within range.
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || !c.IsTamed() || c.GetZDOID().IsNone())
            {
                continue;
            }
            UnityEngine.Vector3 p = c.transform.position;
            if (Utils.DistanceXZ(p, me.transform.position) > Radius)
            {
                continue;
            }
            bool hasGround = ZoneSystem.instance.GetGroundHeight(p, out float g);
            // A creature is under only when a ground height was found and it is more than
            // UnderLimit below it; with ground at 30.0, y 28.5 is under but y 29.2 is not.
            bool hidden = hasGround && p.y < g - UnderLimit;
            if (hidden)
            {
                under++;
            }
            found.Add(c.GetZDOID());
            described.Add($"{c.name.Replace("(Clone)", "")} y {p.y:F1} ground {(hasGround ? g.ToString("F1") : "?")}{(hidden ? " UNDER" : "")}");
        }
        string detail = string.Join("; ", described);
        if (start)
        {
            s_start.Clear();
            s_start.UnionWith(found);
            Say($"start: {found.Count} tamed within {Radius:F0} m, {under} under the terrain: {detail}");
            return;
        }
        int missing = System.Linq.Enumerable.Count(s_start, id => !found.Contains(id));
        // Creatures found now but absent at start do not affect the verdict, and a check with an
        // empty start list never passes.
        bool pass = s_start.Count > 0 && missing == 0 && under == 0;
        Say((pass ? "PASS"
            : s_start.Count == 0 ? "NO VERDICT, no start list or no tames in it" : "FAIL") +
            $": {s_start.Count} at start, {missing} missing, {found.Count} here, {under} under the terrain: {detail}");
    }
}
