/*
 * Harmony patch on ZDOMan.RPC_ZDOData that stops an older owner revision from overwriting a newer
 * one. The transpiler swaps two setter calls for SetRevision and SetOwner, which share the
 * s_refused flag. SetRevision decides, and SetOwner obeys on the very next owner set. Refused
 * object IDs collect during one RPC call; Prefix empties the list and Postfix re-sends those
 * objects to the peer that sent the update.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BelriRio
{
    /// <summary>
    /// Server side: in ZDOMan.RPC_ZDOData's newer-data branch, an update carrying an
    /// older owner revision than the object already has no longer sets its owner.
    /// The update's data is still applied. The sender is then sent the object again,
    /// so it learns the real owner.
    /// </summary>
    [HarmonyPatch]
    internal static class StaleOwnerGuard
    {
        internal static ConfigEntry<bool> ConfigOn;
        static bool s_refused;
        static int s_refusedCount, s_checked, s_resent;
        static float s_nextLog;
        static MethodInfo s_peerForceSend;
        static readonly List<ZDOID> s_refusedIds = new List<ZDOID>();
        /// <summary>
        /// Resolved once by reflection; when null, Postfix skips the re-send.
        /// </summary>
        static readonly MethodInfo s_findPeer = AccessTools.Method(typeof(ZDOMan), "FindPeer", new[] { typeof(ZRpc) });

        internal static void InitConfig(ConfigFile config)
        {
            ConfigOn = config.Bind("10 - Server Authority", "Stale Owner Guard", false,
                Cfg.Adv("A late update from a player who has already lost ownership of an object can no longer hand ownership back to them. The update's data is still applied; only its older owner is ignored. Correctness, not speed."));
        }

        static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(ZDOMan), "RPC_ZDOData");
        }

        // The second OwnerRevision set and the second SetOwnerInternal call are the
        // newer-data branch's; both are routed through this guard.
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // If either lookup fails, its counter stays 0 and the shape check below leaves the
            // method unchanged.
            MethodInfo revisionSetter = AccessTools.PropertySetter(typeof(ZDO), "OwnerRevision");
            MethodInfo ownerSetter = AccessTools.Method(typeof(ZDO), "SetOwnerInternal", new[] { typeof(long) });
            var code = new List<CodeInstruction>(instructions);
            int revisions = 0, owners = 0, revisionAt = -1, ownerAt = -1;
            for (int i = 0; i < code.Count; i++)
            {
                if (revisionSetter != null && code[i].Calls(revisionSetter))
                {
                    if (++revisions == 2) revisionAt = i;
                }
                else if (ownerSetter != null && code[i].Calls(ownerSetter))
                {
                    if (++owners == 2) ownerAt = i;
                }
            }
            // Nothing is patched unless there are exactly two of each and the owner call comes
            // after the revision set.
            if (revisions != 2 || owners != 2 || revisionAt < 0 || ownerAt < revisionAt)
            {
                LoggerOptions.LogWarning($"[StaleOwner] RPC_ZDOData does not look as expected ({revisions} OwnerRevision set(s), {owners} SetOwnerInternal call(s), 2 each expected); vanilla's code stays");
                return code;
            }
            // The instance setter had the ZDO and the new value on the stack, which match the
            // static helper's two parameters, so only the call itself changes. Labels move across
            // so jumps into these instructions still land.
            code[revisionAt] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(StaleOwnerGuard), nameof(SetRevision)))
                .WithLabels(code[revisionAt].ExtractLabels());
            code[ownerAt] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(StaleOwnerGuard), nameof(SetOwner)))
                .WithLabels(code[ownerAt].ExtractLabels());
            LoggerOptions.LogDebug("[StaleOwner] guard attached to RPC_ZDOData's newer-data branch");
            return code;
        }

        static void Prefix()
        {
            // Each RPC starts with an empty list, so IDs from an earlier call are never re-sent.
            s_refusedIds.Clear();
        }

        static void Postfix(ZDOMan __instance, ZRpc rpc)
        {
            if (s_refusedIds.Count == 0) return;
            try
            {
                object peer = s_findPeer?.Invoke(__instance, new object[] { rpc });
                if (peer != null)
                {
                    // The peer type is not referenced directly, so ForceSendZDO is looked up on
                    // its runtime type once and cached.
                    if (s_peerForceSend == null)
                        s_peerForceSend = AccessTools.Method(peer.GetType(), "ForceSendZDO", new[] { typeof(ZDOID) });
                    if (s_peerForceSend != null)
                    {
                        foreach (ZDOID id in s_refusedIds)
                        {
                            s_peerForceSend.Invoke(peer, new object[] { id });
                            s_resent++;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LoggerOptions.LogWarning("[StaleOwner] could not re-send the real owner to the sender: " + e.Message);
            }
            // Cleared after success and after failure alike, so a failed re-send is not retried.
            s_refusedIds.Clear();
        }

        static void SetRevision(ZDO zdo, ushort rev)
        {
            // Reset first so a refusal never carries over into a later update.
            s_refused = false;
            // Worked: the ZDO holds revision 5 and the update carries 4, so the revision stays 5,
            // the ID is queued and the paired owner set is skipped. With the setting off, every
            // revision is applied.
            if (ConfigOn != null && ConfigOn.Value && rev < zdo.OwnerRevision)
            {
                s_refused = true;
                s_refusedCount++;
                s_refusedIds.Add(zdo.m_uid);
                Report();
                return;
            }
            s_checked++;
            zdo.OwnerRevision = rev;
        }

        static void SetOwner(ZDO zdo, long owner)
        {
            // Consumes the flag set by the matching SetRevision; data written elsewhere in the
            // branch is unaffected.
            if (s_refused)
            {
                s_refused = false;
                return;
            }
            zdo.SetOwnerInternal(owner);
        }

        static void Report()
        {
            float now = Time.realtimeSinceStartup;
            if (now < s_nextLog) return;
            s_nextLog = now + 30f;
            LoggerOptions.LogDebug($"[StaleOwner] last 30 s: {s_refusedCount} ownership rollback(s) from older owner revisions refused, {s_resent} real owner(s) re-sent to the sender ({s_checked} newer-data update(s) took their owner normally)");
            s_refusedCount = 0;
            s_checked = 0;
            s_resent = 0;
        }
    }
}
