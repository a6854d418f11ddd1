using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace BelriRio
{
    // Every patch attempt is recorded here, so a method that moved between game updates costs that one patch class
    // and nothing else, and says so in the log.
    internal static class PatchSafety
    {
        private static int s_attached;
        private static int s_methods;
        private static readonly List<string> s_failed = new List<string>();

        internal static void NoteAttached(List<MethodInfo> patched)
        {
            // Counts classes; game methods are counted separately, and a null list adds none.
            s_attached++;
            if (patched != null)
                s_methods += patched.Count;
        }

        // A class whose patches do not all land is removed again entirely. Half of the work is worse than none of
        // it: a prefix that returns a value makes the method above it skip running, which is a game defect on its own.
        internal static int RollBack(Harmony harmony, Type type)
        {
            // Nested patch classes are listed as Outer.Inner, so two with the same inner name stay
            // apart in the summary.
            s_failed.Add(type.DeclaringType != null ? type.DeclaringType.Name + "." + type.Name : type.Name);
            int removed = 0;
            try
            {
                // Copied first, because each Unpatch changes the set of patched methods while that
                // set is being walked.
                foreach (MethodBase method in new List<MethodBase>(harmony.GetPatchedMethods()))
                {
                    Patches info = Harmony.GetPatchInfo(method);
                    if (info == null)
                        continue;
                    // All four kinds are checked, so a class that added a transpiler before
                    // failing loses it as well.
                    removed += Undo(harmony, method, info.Prefixes, type);
                    removed += Undo(harmony, method, info.Postfixes, type);
                    removed += Undo(harmony, method, info.Transpilers, type);
                    removed += Undo(harmony, method, info.Finalizers, type);
                }
            }
            catch (Exception e)
            {
                // A partial roll-back is logged but not thrown; the returned count covers what was
                // removed before the failure.
                LoggerOptions.LogDebug("[PatchSafety] roll-back of " + type.Name + " incomplete: " + e.Message);
            }

            return removed;
        }

        // Once, at the end: the per-class lines say which failed, this says how much of the work landed.
        internal static void Summary()
        {
            if (s_failed.Count == 0)
                LoggerOptions.LogInfo($"[PatchSafety] {s_attached} OBBERIO patch class(es) attached, {s_methods} game method(s) patched, none failed.");
            else
                LoggerOptions.LogWarning($"[PatchSafety] {s_attached} OBBERIO patch class(es) attached, {s_methods} game method(s) patched; {s_failed.Count} could not attach and are off this session (each rolled back, the rest work): {string.Join(", ", s_failed)}");
        }

        private static int Undo(Harmony harmony, MethodBase original, IEnumerable<Patch> patches, Type type)
        {
            if (patches == null)
                return 0;
            List<MethodInfo> ours = new List<MethodInfo>();
            foreach (Patch p in patches)
                if (p != null && p.owner == harmony.Id && p.PatchMethod != null && p.PatchMethod.DeclaringType == type)
                    ours.Add(p.PatchMethod);
            // Matches are collected before any Unpatch call, so removal never runs while the patch
            // list is being walked.
            foreach (MethodInfo m in ours)
                harmony.Unpatch(original, m);
            return ours.Count;
        }
    }
}
