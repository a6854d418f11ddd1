/*
 * Registers a console command whose postfix-added handler starts the `Run` coroutine on the plugin
 * instance. `Run` places the test carts and their building pieces, collecting every spawned object
 * in one list. It makes the carts kinematic and waits two seconds. It then lowers two carts with
 * `Sink` so that a wheel sits a set depth under the terrain. After one fixed update it calls
 * Floating's private `TerrainCheck` on each cart and compares the height change with the expected
 * outcome. Results go through `Say` to the log and the console, and the same list drives the final
 * removal.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BelriRio
{
    /// <summary>Console command <c>obberio_cartsnap_test</c>: spawns six vanilla Cart ships around the
    /// player (on a floor two meters up, wedged between two walls, on a ramp, below the ground
    /// against a wall, and two with a wheel pushed 0.3 m and 0.7 m into bare terrain), runs
    /// Floating's own terrain check on each, and reports which got pushed up. Kinematic carts,
    /// two seconds of settling, then everything is removed.</summary>
    [HarmonyPatch]
    internal static class CartSnapTest
    {
        /// <summary>
        /// The postfix runs on every call to `InitTerminal`; this flag lets only the first call
        /// register the command.
        /// </summary>
        private static bool s_added;

        [HarmonyPatch(typeof(Terminal), "InitTerminal"), HarmonyPostfix]
        private static void AddCommand()
        {
            if (s_added) return; s_added = true;
            // The handler does nothing when `BelriRio.Instance` is null, because the coroutine
            // needs a `MonoBehaviour` to run on.
            new Terminal.ConsoleCommand("obberio_cartsnap_test",
                "[F5 test] [OBBERIO] obberio_cartsnap_test - carts on a floor 2 m up / hung 90 deg between walls / on a ramp / below ground against a wall / a wheel 0.3 m into terrain must NOT be pushed up; a wheel 0.7 m into terrain must be (Kestrel: half a meter). Spawns 6 kinematic carts, runs each one's push-up check, removes everything.",
                (Terminal.ConsoleEventArgs args) => { if (BelriRio.Instance != null) BelriRio.Instance.StartCoroutine(Run(args.Context)); }, true, false);
        }

        /// <summary>
        /// Terrain height at the x/z of `p`; every case position is derived from it, so each setup
        /// is relative to the local ground.
        /// </summary>
        internal static float Ground(Vector3 p) { return ZoneSystem.instance.GetGroundHeight(p); }

        /// <summary>
        /// Each spawned object goes into `made`, which is the only record the cleanup loop at the
        /// end walks.
        /// </summary>
        private static GameObject Place(string prefab, Vector3 at, Quaternion rot, List<GameObject> made, ZNetScene scene)
        {
            GameObject go = Object.Instantiate(scene.GetPrefab(prefab), at, rot);
            made.Add(go);
            return go;
        }

        /// <summary>
        /// One test cart: its expected outcome, and `Y0`, its height taken just before the check
        /// runs.
        /// </summary>
        private sealed class Case
        {
            internal string Name; internal GameObject Cart; internal bool ShouldMove; internal float Y0;
        }

        private static IEnumerator Run(Terminal t)
        {
            Player player = Player.m_localPlayer; ZNetScene scene = ZNetScene.instance;
            float start = Time.realtimeSinceStartup; List<GameObject> made = new List<GameObject>();
            Say(t, "BEGIN");
            // Only the Cart prefab is checked up front; the piece prefabs are looked up by name
            // when they are placed.
            if (player == null || scene == null || scene.GetPrefab("Cart") == null)
            {
                Say(t, "1/1 setup FAIL - no player / scene / Cart prefab");
                Say(t, "END FAIL: 0 pass, 1 fail, 0 skip in 0 s"); yield break;
            }
            List<Case> cases = new List<Case>();
            // Forward is flattened and normalized so the layout stays level even when the player
            // looks up or down; `Cross(up, fwd)` is the horizontal right. Example: fwd (0,0,1)
            // gives right (1,0,0).
            Vector3 fwd = player.transform.forward; fwd.y = 0f; fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            // The cases sit in a row 8 m ahead of the player, at -8, -3, +2 and +7 m along right;
            // the two terrain cases sit at +12 m right, one 6 m further ahead and one 6 m back.
            Vector3 p0 = player.transform.position + fwd * 8f;
            Vector3 p0g = p0 - right * 8f; p0g.y = Ground(p0g) + 2f;    // floor slab up in the air
            Place("wood_floor", p0g, Quaternion.identity, made, scene);
            cases.Add(new Case { Name = "on a wood floor 2 m up", Cart = Place("Cart", p0g + Vector3.up * 0.6f, Quaternion.LookRotation(fwd), made, scene), ShouldMove = false });
            Vector3 p1 = p0 - right * 3f; p1.y = Ground(p1) + 1.2f;     // two walls, cart rotated so its frame hangs between them
            Place("wood_wall", p1 + right * 0.9f + Vector3.up * 0.3f, Quaternion.LookRotation(right), made, scene);
            Place("wood_wall", p1 - right * 0.9f + Vector3.up * 0.3f, Quaternion.LookRotation(right), made, scene);
            // Rolling the cart 90 degrees about its own forward axis stands it on its side, so its
            // frame spans the 1.8 m gap between the two walls.
            cases.Add(new Case { Name = "rotated 90 deg, wedged between two walls", Cart = Place("Cart", p1, Quaternion.LookRotation(fwd) * Quaternion.Euler(0f, 0f, 90f), made, scene), ShouldMove = false });
            Vector3 p2 = p0 + right * 2f; p2.y = Ground(p2) + 0.1f;     // on a ramp
            Place("wood_stair", p2, Quaternion.LookRotation(fwd), made, scene);
            cases.Add(new Case { Name = "on a ramp", Cart = Place("Cart", p2 + Vector3.up * 1.4f, Quaternion.LookRotation(fwd), made, scene), ShouldMove = false });
            Vector3 p3 = p0 + right * 7f; p3.y = Ground(p3) - 2f;       // below ground, aligned against a wall
            Place("wood_wall", p3 + fwd * 1.2f, Quaternion.LookRotation(fwd), made, scene);
            cases.Add(new Case { Name = "below ground, wedged against a wall", Cart = Place("Cart", p3, Quaternion.LookRotation(fwd), made, scene), ShouldMove = false });
            // The 0.5 m start height is only provisional; `Sink` later sets the real wheel depth
            // for this case and the next.
            Vector3 p4 = p0 + right * 12f + fwd * 6f; p4.y = Ground(p4) + 0.5f;  // a wheel 0.3 m into bare terrain: must not be pushed
            Case c4 = new Case { Name = "a wheel 0.3 m into bare terrain", Cart = Place("Cart", p4, Quaternion.LookRotation(fwd), made, scene), ShouldMove = false };
            Vector3 p5 = p0 + right * 12f - fwd * 6f; p5.y = Ground(p5) + 0.5f;  // a wheel 0.7 m into bare terrain: must be pushed up
            Case c5 = new Case { Name = "a wheel 0.7 m into bare terrain", Cart = Place("Cart", p5, Quaternion.LookRotation(fwd), made, scene), ShouldMove = true };
            cases.Add(c4); cases.Add(c5);
            // Kinematic bodies keep physics from moving the carts during the wait, so any height
            // change measured later comes from `TerrainCheck` alone.
            foreach (Case c in cases) { Rigidbody rb = c.Cart.GetComponent<Rigidbody>(); if (rb != null) rb.isKinematic = true; }
            yield return new WaitForSeconds(2f);
            // Sinking after the wait acts on the carts' final positions.
            Sink(c4.Cart, 0.3f);
            Sink(c5.Cart, 0.7f);
            yield return new WaitForFixedUpdate();
            // `TerrainCheck` is not public, so it is looked up by name; if the lookup returns
            // null, every case reports FAIL.
            MethodInfo terrainCheck = AccessTools.Method(typeof(Floating), "TerrainCheck");
            int pass = 0, fail = 0, n = 0;
            foreach (Case c in cases)
            {
                Floating f = c.Cart != null ? c.Cart.GetComponent<Floating>() : null;
                if (f == null || terrainCheck == null)
                {
                    fail++; Say(t, string.Format("{0}/{1} {2} FAIL - no Floating on the Cart", ++n, cases.Count, c.Name)); continue;
                }
                // The baseline is read right before the single invoke, so `dy` reflects only that
                // one call.
                c.Y0 = c.Cart.transform.position.y;
                terrainCheck.Invoke(f, null);
                // A move counts when it exceeds 5 cm either way. Example: dy 0.72 is "moved" and
                // passes for the 0.7 m case; dy 0.02 on a floor cart is "not moved" and passes.
                float dy = c.Cart.transform.position.y - c.Y0; bool moved = Mathf.Abs(dy) > 0.05f; bool ok = moved == c.ShouldMove;
                if (ok) pass++; else fail++;
                Say(t, string.Format("{0}/{1} {2} {3} - {4} (expected {5})", ++n, cases.Count, c.Name, ok ? "PASS" : "FAIL", moved ? string.Format("pushed up {0:0.0} m", dy) : "not moved", c.ShouldMove ? "pushed up" : "not moved"));
            }
            // Cleanup runs whatever the results were.
            foreach (GameObject go in made)
            {
                if (go == null) continue;
                ZNetView view = go.GetComponent<ZNetView>();    // claim ownership first so the destroy stands
                // Objects without a valid `ZNetView` are removed locally with `Object.Destroy`.
                if (view != null && view.IsValid()) { view.ClaimOwnership(); scene.Destroy(go); }
                else Object.Destroy(go);
            }
            // The skip count is always reported as 0; the elapsed time includes the two-second
            // wait.
            Say(t, string.Format("END {0}: {1} pass, {2} fail, 0 skip in {3:0} s (spawned pieces and carts removed)", fail == 0 ? "PASS" : "FAIL", pass, fail, Time.realtimeSinceStartup - start));
        }

        /// <summary>
        /// Moves the whole cart vertically so its deepest wheel ends exactly `depth` below the
        /// ground under it, and no wheel ends any deeper. Example: ground 10, depth 0.3, wheel
        /// bottoms 10.4 and 10.6 give -0.7 and -0.9; the maximum, -0.7, lowers the cart so the
        /// wheels sit at 9.7 (0.3 m under) and 9.9.
        /// </summary>
        private static void Sink(GameObject cartGo, float depth)
        {
            Vagon cart = cartGo != null ? cartGo.GetComponent<Vagon>() : null;
            if (cart == null || cart.m_wheels == null) return;
            float farthest = float.MinValue;
            foreach (Rigidbody rb in cart.m_wheels)
            {
                if (rb == null) continue;
                float bottom = float.MaxValue;
                foreach (Collider c in rb.GetComponentsInChildren<Collider>())
                    if (c != null && !c.isTrigger) bottom = Mathf.Min(bottom, c.bounds.min.y);
                // A wheel with no solid collider falls back to its rigidbody's position.
                if (bottom == float.MaxValue) bottom = rb.position.y;
                // Ground is sampled under the wheel's body position, not under the lowest point of
                // its collider.
                farthest = Mathf.Max(farthest, ZoneSystem.instance.GetGroundHeight(rb.position) - depth - bottom);
            }
            // With no usable wheels, the cart is left where it is.
            if (farthest == float.MinValue) return;
            cartGo.transform.position += Vector3.up * farthest;
            Rigidbody hull = cartGo.GetComponent<Rigidbody>();
            // The hull body and `SyncTransforms` carry the moved transform into physics, so the
            // next queries see the colliders at their new place.
            if (hull != null) hull.position = cartGo.transform.position;
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Every line goes to the debug log; it is also shown in the console when a terminal is
        /// given.
        /// </summary>
        private static void Say(Terminal t, string s) { LoggerOptions.LogDebug("[CartSnapTest] " + s); if (t != null) t.AddString("[CartSnapTest] " + s); }
    }
}
