/*
 * The Transpiler swaps the two parameterless ZPackage constructions in ZDOMan.SendZDOs for calls
 * to Outer and Nested. While the setting is on, each call clears and returns its own static
 * package; while it is off, each returns a new one. The setting is read on every call, so a change
 * takes effect on the next send. Patching is skipped entirely unless exactly two such
 * constructions are found.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;

namespace BelriRio
{
    // Reusing the two packages ZDOMan.SendZDOs builds for a connection skips the garbage
    // it rebuilds on every send, on clients and servers.
    [HarmonyPatch]
    internal static class SendZdoPackagePool
    {
        internal static ConfigEntry<bool> ConfigEnabled = null!;

        internal static void InitConfig(ConfigFile config)
        {
            ConfigEnabled = config.Bind("02 - Client Performance", "Reuse ZDO Send Packages", true,
                Cfg.Adv("Sending objects to other players reuses two buffers instead of creating new ones on every send, "
                    + "on clients and servers. Less garbage; the data sent is the same."));
        }

        /// <summary>
        /// Index 0 serves the first construction site and index 1 the second, so clearing one
        /// package never clears the other. Each keeps its last contents until it is next rented.
        /// </summary>
        private static readonly ZPackage[] s_kept = { new ZPackage(), new ZPackage() };

        private static ZPackage Outer() => Rent(0);
        private static ZPackage Nested() => Rent(1);

        private static ZPackage Rent(int i)
        {
            if (!ConfigEnabled.Value)
            {
                return new ZPackage();
            }
            s_kept[i].Clear();
            return s_kept[i];
        }

        // Replace the two `new ZPackage()` with calls that hand each site its own kept buffer.
        [HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            ConstructorInfo ctor = AccessTools.Constructor(typeof(ZPackage), new System.Type[0]);
            MethodInfo[] repl =
            {
                AccessTools.Method(typeof(SendZdoPackagePool), nameof(Outer)),
                AccessTools.Method(typeof(SendZdoPackagePool), nameof(Nested))
            };
            List<CodeInstruction> list = new List<CodeInstruction>(code);

            int wanted = 0;
            foreach (CodeInstruction instruction in list)
            {
                if (instruction.opcode == OpCodes.Newobj && instruction.operand is ConstructorInfo c && c == ctor)
                {
                    wanted++;
                }
            }
            // The swap is all or nothing, so any other count leaves SendZDOs as it was.
            if (wanted != 2)
            {
                LoggerOptions.LogWarning("[SendZdoPackagePool] ZDOMan.SendZDOs creates " + wanted
                    + " packages where 2 were expected: game update? Reuse is off this session.");
                return list;
            }

            int changed = 0;
            foreach (CodeInstruction instruction in list)
            {
                if (instruction.opcode == OpCodes.Newobj && instruction.operand is ConstructorInfo c && c == ctor)
                {
                    instruction.opcode = OpCodes.Call;
                    // Replacements are assigned in instruction order: the first match gets Outer
                    // and the second gets Nested.
                    instruction.operand = repl[changed++];
                }
            }
            return list;
        }
    }
}
