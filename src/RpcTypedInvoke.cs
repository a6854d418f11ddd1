/*
 * The Transpiler rewrites each interface Invoke(value, pkg) call in the three target methods, so
 * that Run is tried first and the original call runs only when Run returns false. For the handler
 * object's runtime type, Run fetches a cached Shape: the m_action field, a generic caller D1–D4 or
 * R1–R6 matching its arity, and the delegate's parameter types. It reads the values into one
 * shared list, checks them with Fits, and calls the delegate through the typed caller. A mismatch
 * rewinds the package and refuses that handler method for good. Every outcome is tallied in s_fast
 * or s_vanilla, which Census reports.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;

namespace BelriRio
{
    // The three handler call sites call the handler's delegate directly instead of the
    // reflection Invoke, only when the values read from the package fit the handler's
    // parameters; anything else keeps vanilla's call.
    [HarmonyPatch]
    internal static class RpcTypedInvoke
    {
        internal static ConfigEntry<bool> ConfigEnabled = null!;
        /// <summary>
        /// True only while Run reads values. It is cleared before the handler is called, so a Run
        /// nested inside that read falls back to the original call.
        /// </summary>
        private static bool s_busy;
        private static int s_fast;
        private static int s_vanilla;

        internal static void InitConfig(ConfigFile config)
        {
            ConfigEnabled = config.Bind("02 - Client Performance", "Call RPC Handlers Directly", false,
                Cfg.Adv("Network messages are handed to their handler by a direct call instead of the slower reflection call. "
                    + "The values passed are the same. Off until proven on a test server."));
        }

        /// <summary>
        /// One per runtime handler type: the field holding the delegate, the caller for its arity,
        /// and its Invoke parameter types, including the leading ZRpc or long.
        /// </summary>
        private sealed class Shape
        {
            internal FieldInfo Action = null!;
            internal Caller Call = null!;
            internal Type[] Params = null!;
        }

        private delegate void Caller(Delegate action, List<object> args);

        // Refusals are per method and never retried.
        private static readonly HashSet<MethodInfo> s_refused = new HashSet<MethodInfo>();
        /// <summary>
        /// A null Shape is cached as well, so a type found unusable is never inspected again.
        /// </summary>
        private static readonly Dictionary<Type, Shape> s_shapes = new Dictionary<Type, Shape>();
        /// <summary>
        /// Caches GetParameters per handler method; these arrays drive ZRpc.Deserialize on each
        /// call.
        /// </summary>
        private static readonly Dictionary<MethodInfo, ParameterInfo[]> s_params = new Dictionary<MethodInfo, ParameterInfo[]>();
        private static readonly List<object> s_args = new List<object>(8);

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ZRpc), "HandlePackage");
            yield return AccessTools.Method(typeof(ZRoutedRpc), "HandleRoutedRPC");
            yield return AccessTools.Method(typeof(ZNetView), "HandleRoutedRPC");
        }

        // instance.Invoke(value, pkg) -> if (!Run(instance, value, pkg)) instance.Invoke(value, pkg),
        // then the nop the branch lands on.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, ILGenerator il,
            MethodBase original)
        {
            MethodInfo hook = AccessTools.Method(typeof(RpcTypedInvoke), nameof(Run));
            List<CodeInstruction> list = new List<CodeInstruction>(code);
            int n = 0;

            for (int i = 0; i < list.Count; i++)
            {
                // Only a callvirt to an interface method named Invoke qualifies; the next checks
                // narrow it to RpcMethodBase or RoutedMethodBase with a (value, ZPackage)
                // signature.
                if (list[i].opcode != OpCodes.Callvirt || !(list[i].operand is MethodInfo call) || call.Name != "Invoke")
                {
                    continue;
                }
                Type? iface = call.DeclaringType;
                if (iface == null || !iface.IsInterface)
                {
                    continue;
                }

                bool rpc = iface.Name == "RpcMethodBase";
                bool routed = iface.Name == "RoutedMethodBase";
                if (!rpc && !routed)
                {
                    continue;
                }

                ParameterInfo[] ip = call.GetParameters();
                if (ip.Length != 2 || ip[1].ParameterType != typeof(ZPackage))
                {
                    continue;
                }

                // Each site gets its own locals, because the three stacked operands are needed
                // twice: once for Run and once for the original call.
                LocalBuilder instance = il.DeclareLocal(iface);
                LocalBuilder value = il.DeclareLocal(ip[0].ParameterType);
                LocalBuilder pkg = il.DeclareLocal(typeof(ZPackage));
                Label done = il.DefineLabel();

                // A value-type first argument is boxed for Run.
                CodeInstruction oldCall = list[i];
                // The operands are popped in reverse order (package, value, instance) and then
                // pushed again for Run.
                List<CodeInstruction> repl = new List<CodeInstruction>
                {
                    new CodeInstruction(OpCodes.Stloc, pkg),     // stack: instance, value
                    new CodeInstruction(OpCodes.Stloc, value),   // stack: instance
                    new CodeInstruction(OpCodes.Stloc, instance),
                    new CodeInstruction(OpCodes.Ldloc, instance),
                    new CodeInstruction(OpCodes.Ldloc, value)
                };
                if (ip[0].ParameterType.IsValueType)
                {
                    repl.Add(new CodeInstruction(OpCodes.Box, ip[0].ParameterType));
                }
                repl.Add(new CodeInstruction(OpCodes.Ldloc, pkg));
                repl.Add(new CodeInstruction(OpCodes.Call, hook));
                // When Run returns true, the branch skips the original callvirt; both paths meet
                // at the landing nop.
                repl.Add(new CodeInstruction(OpCodes.Brtrue, done));
                repl.Add(new CodeInstruction(OpCodes.Ldloc, instance));
                repl.Add(new CodeInstruction(OpCodes.Ldloc, value));
                repl.Add(new CodeInstruction(OpCodes.Ldloc, pkg));
                repl.Add(new CodeInstruction(OpCodes.Callvirt, call));
                CodeInstruction landing = new CodeInstruction(OpCodes.Nop);
                landing.labels.Add(done);
                repl.Add(landing);
                // The old call's labels and exception blocks move to the first new instruction, so
                // jumps that targeted the call still land at the start of the replacement.
                repl[0].labels.AddRange(oldCall.labels);
                repl[0].blocks.AddRange(oldCall.blocks);

                list.RemoveAt(i);
                list.InsertRange(i, repl);
                // Skipping past the inserted block keeps the loop from matching the re-emitted
                // callvirt Invoke, which would otherwise be rewritten again and again.
                i += repl.Count - 1;
                n++;
            }

            // With no match, the method is returned unchanged and every call there stays the
            // original one.
            if (n == 0)
            {
                LoggerOptions.LogWarning("[RpcTypedInvoke] " + original.DeclaringType!.Name + "." + original.Name
                    + ": no handler call found; game update? Direct calls are off there.");
            }
            return list;
        }

        // True: the typed delegate is called. False: vanilla makes this call, so the
        // message means exactly what it always did, including the throw.
        private static bool Run(object? method, object first, ZPackage pkg)
        {
            // Any early false here has read nothing from the package, so the original call sees it
            // untouched.
            if (!ConfigEnabled.Value || s_busy || method == null)
            {
                s_vanilla++;
                return false;
            }

            Shape? shape = ShapeOf(method.GetType());
            if (shape == null)
            {
                s_vanilla++;
                return false;
            }
            // An m_action value that is null, or not a delegate, also falls back.
            if (!(shape.Action.GetValue(method) is Delegate action))
            {
                s_vanilla++;
                return false;
            }

            MethodInfo m = action.Method;
            if (s_refused.Contains(m))
            {
                s_vanilla++;
                return false;
            }
            if (!s_params.TryGetValue(m, out ParameterInfo[]? ps))
            {
                s_params[m] = ps = m.GetParameters();
            }

            List<object> args = s_args;
            // The package position is saved before reading so it can be restored if the values are
            // rejected.
            int mark = pkg.GetPos();
            s_busy = true;
            try
            {
                args.Clear();
                args.Add(first);
                // Starting from the caller value already in the list, the package values for the
                // handler's parameters are appended.
                ZRpc.Deserialize(ps, pkg, ref args);
            }
            finally
            {
                s_busy = false;
            }

            // The values are checked against the field's delegate signature, which is the type the
            // typed caller casts to.
            if (!Fits(shape.Params, args, out string why))
            {
                // The values were already taken from the package; rewind for vanilla.
                pkg.SetPos(mark);
                // Once refused, a handler method never reaches the read step again, so its package
                // is read only by the original call.
                s_refused.Add(m);
                LoggerOptions.LogWarning("[RpcTypedInvoke] " + m.DeclaringType?.Name + "." + m.Name + ": " + why
                    + "; vanilla's call runs this RPC from now on.");
                s_vanilla++;
                return false;
            }

            s_fast++;
            shape.Call(action, args);
            return true;
        }

        /// <summary>
        /// Only generic types from the game's assembly are accepted: a ZRpc-nested RpcMethod with
        /// up to 4 type arguments, or a top-level RoutedMethod with up to 6, each having m_action.
        /// For example, RoutedMethod&lt;int, string&gt; yields R2&lt;int, string&gt; and expects 3
        /// delegate parameters (long, int, string). Any reflection failure is logged and cached as
        /// null.
        /// </summary>
        private static Shape? ShapeOf(Type t)
        {
            if (s_shapes.TryGetValue(t, out Shape? got))
            {
                return got;
            }

            Shape? shape = null;
            try
            {
                if (t.IsGenericType && t.Assembly == typeof(ZNet).Assembly)
                {
                    Type[] a = t.GetGenericArguments();
                    string def = t.GetGenericTypeDefinition().Name;
                    bool rpc = t.DeclaringType == typeof(ZRpc) && def.StartsWith("RpcMethod`") && a.Length <= 4;
                    bool routed = t.DeclaringType == null && def.StartsWith("RoutedMethod`") && a.Length <= 6;
                    FieldInfo? fi = AccessTools.Field(t, "m_action");
                    if ((rpc || routed) && fi != null)
                    {
                        // The caller's name is built from the kind and arity, such as "D3" or
                        // "R5", and MakeGenericMethod binds the type arguments.
                        MethodInfo hook = AccessTools.Method(typeof(RpcTypedInvoke), (rpc ? "D" : "R") + a.Length)!;
                        Caller call = (Caller)Delegate.CreateDelegate(typeof(Caller), hook.MakeGenericMethod(a));
                        ParameterInfo[]? ps = fi.FieldType.GetMethod("Invoke")?.GetParameters();
                        // The delegate must take one parameter more than there are type arguments,
                        // to hold the leading ZRpc or long.
                        if (ps == null || ps.Length != a.Length + 1)
                        {
                            throw new InvalidOperationException("delegate " + fi.FieldType.Name + " has "
                                + (ps == null ? -1 : ps.Length) + " parameters");
                        }
                        Type[] want = new Type[ps.Length];
                        for (int i = 0; i < ps.Length; i++)
                        {
                            want[i] = ps[i].ParameterType;
                        }
                        shape = new Shape { Action = fi, Call = call, Params = want };
                    }
                }
            }
            catch (Exception e)
            {
                LoggerOptions.LogWarning("[RpcTypedInvoke] " + t.Name + ": no direct call (" + e.GetType().Name
                    + "); vanilla runs it.");
                shape = null;
            }
            s_shapes[t] = shape;
            return shape;
        }

        // Each casts the stored delegate to its field's type and the values to the handler's parameter types.
        private static void D1<A>(Delegate d, List<object> a) => ((Action<ZRpc, A>)d)((ZRpc)a[0], (A)a[1]);
        private static void D2<A, B>(Delegate d, List<object> a) => ((Action<ZRpc, A, B>)d)((ZRpc)a[0], (A)a[1], (B)a[2]);
        private static void D3<A, B, C>(Delegate d, List<object> a) => ((Action<ZRpc, A, B, C>)d)((ZRpc)a[0], (A)a[1], (B)a[2], (C)a[3]);
        /// <summary>
        /// From four values upward, the game's own nested Method delegate types are used instead of
        /// Action.
        /// </summary>
        private static void D4<A, B, C, E>(Delegate d, List<object> a) => ((ZRpc.RpcMethod<A, B, C, E>.Method)d)((ZRpc)a[0], (A)a[1], (B)a[2], (C)a[3], (E)a[4]);
        private static void R1<A>(Delegate d, List<object> a) => ((Action<long, A>)d)((long)a[0], (A)a[1]);
        private static void R2<A, B>(Delegate d, List<object> a) => ((Action<long, A, B>)d)((long)a[0], (A)a[1], (B)a[2]);
        private static void R3<A, B, C>(Delegate d, List<object> a) => ((Action<long, A, B, C>)d)((long)a[0], (A)a[1], (B)a[2], (C)a[3]);
        private static void R4<A, B, C, E>(Delegate d, List<object> a) => ((RoutedMethod<A, B, C, E>.Method)d)((long)a[0], (A)a[1], (B)a[2], (C)a[3], (E)a[4]);
        private static void R5<A, B, C, E, F>(Delegate d, List<object> a) => ((RoutedMethod<A, B, C, E, F>.Method)d)((long)a[0], (A)a[1], (B)a[2], (C)a[3], (E)a[4], (F)a[5]);
        private static void R6<A, B, C, E, F, G>(Delegate d, List<object> a) => ((RoutedMethod<A, B, C, E, F, G>.Method)d)((long)a[0], (A)a[1], (B)a[2], (C)a[3], (E)a[4], (F)a[5], (G)a[6]);

        // A null fits any parameter but a value type's.
        private static bool Fits(Type[] want, List<object> args, out string why)
        {
            why = null!;
            if (args.Count != want.Length)
            {
                why = args.Count + " values for " + want.Length + " parameters";
                return false;
            }
            for (int i = 0; i < want.Length; i++)
            {
                object v = args[i];
                if (v == null ? want[i].IsValueType : !want[i].IsInstanceOfType(v))
                {
                    why = "value " + i + " is " + (v == null ? "null" : v.GetType().Name)
                        + ", parameter is " + want[i].Name;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Both counters only grow; they are never reset.
        /// </summary>
        internal static string Census() => "RPC direct calls " + s_fast + ", vanilla " + s_vanilla;
    }
}
