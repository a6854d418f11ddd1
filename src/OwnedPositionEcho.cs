using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BelriRio;

// When a write arrives, ZDOMan can move an object on this machine to
// the position that write carries, whether or not this machine owns
// it. With two machines disagreeing about where an object is, neither
// side corrects the other.
//
// So while this machine owns the object, its position is put straight
// back after the arriving write has run: the ZDO takes the position
// of the transform again, and so does the ZSyncTransform cache behind
// it, which is what the world will draw next.
//
// Only while this machine owns the object; otherwise the move is what
// the other machine wants. And only while a write is arriving, so
// moving an object yourself is unaffected.
[HarmonyPatch]
internal static class OwnedPositionEcho
{
    /// <summary>
    /// Set only between the prefix and finalizer of RPC_ZDOData, so positions written outside an
    /// arriving write are never recorded.
    /// </summary>
    private static bool s_receiving;
    /// <summary>
    /// One entry per recorded move, so the same ZDO can appear twice if one write moves it twice.
    /// </summary>
    private static readonly List<KeyValuePair<ZDO, ZNetView>> s_moved =
        new List<KeyValuePair<ZDO, ZNetView>>();
    private static float s_nextLog;
    private const float LogIntervalSeconds = 10f;
    internal static long Restored;

    [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
    [HarmonyPrefix]
    private static void Receive_Prefix() { s_receiving = true; }

    // Runs after the write completes, so each position it changed has
    // already been moved here. Putting each value straight back before
    // the world reads it again.
    [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
    [HarmonyFinalizer]
    private static void Receive_Finalizer()
    {
        // Cleared before the loop, because the InternalSetPosition call below runs the postfix
        // again, and it must not add to s_moved while the loop walks it.
        s_receiving = false;
        if (s_moved.Count == 0)
            return;
        for (int i = 0; i < s_moved.Count; i++)
        {
            ZDO zdo = s_moved[i].Key;
            ZNetView view = s_moved[i].Value;
            // Skips a view destroyed since, one now showing another ZDO, or an object whose
            // ownership the write itself took away.
            if (view == null || view.GetZDO() != zdo || !zdo.IsOwner())
                continue;
            Vector3 shouldBe = view.transform.position;
            Vector3 isAt = zdo.GetPosition();
            // A second entry for the same ZDO lands here, as the first already put it back.
            if (shouldBe == isAt)
                continue; // it ended where it was meant to
            zdo.InternalSetPosition(shouldBe);
            ZSyncTransform sync = view.GetComponent<ZSyncTransform>();
            if (sync != null)
                sync.m_positionCached = shouldBe;
            Restored++;
            // At most one log line every 10 seconds; Restored still counts every put-back.
            if (Time.unscaledTime >= s_nextLog)
            {
                s_nextLog = Time.unscaledTime + LogIntervalSeconds;
                LoggerOptions.LogDebug(
                    $"[OwnedPositionEcho] received data moved an object this client owns ({view.gameObject.name}) to ({isAt.x:0}, {isAt.z:0}), " +
                    $"{Vector3.Distance(isAt, shouldBe):0} m from where it is; put back to ({shouldBe.x:0}, {shouldBe.z:0}) ({Restored} so far)");
            }
        }
        s_moved.Clear();
    }

    [HarmonyPatch(typeof(ZDO), "InternalSetPosition")]
    [HarmonyPrefix]
    private static void SetPosition_Prefix(ZDO __instance, out Vector3 __state)
    {
        // Outside an arriving write the stored value is unused, since the postfix returns first.
        __state = s_receiving ? __instance.GetPosition() : default;
    }

    [HarmonyPatch(typeof(ZDO), "InternalSetPosition")]
    [HarmonyPostfix]
    private static void SetPosition_Postfix(ZDO __instance, Vector3 __state)
    {
        // Only a real change to an owned object counts; a write that leaves the position as it was
        // is not recorded.
        if (!s_receiving || !__instance.IsOwner() ||
            __instance.GetPosition() == __state)
            return;
        ZNetScene scene = ZNetScene.instance;
        ZNetView view = scene != null ? scene.FindInstance(__instance) : null;
        if (view == null || view.GetComponent<ZSyncTransform>() == null)
            return; // no transform to pull it back every frame
        s_moved.Add(new KeyValuePair<ZDO, ZNetView>(__instance, view));
    }
}
