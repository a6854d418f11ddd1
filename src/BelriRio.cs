/*
 * Loads the mod. Awake stores the instance, the logger, a Harmony owner and the main thread id,
 * then binds every feature's settings and hooks the few settings that switch features live. It
 * then walks this assembly and attaches each [HarmonyPatch] class on its own, rolling a failed
 * class back so the rest still attach. The order is fixed: every setting exists before any class
 * is patched, and the summary and TmlGuard's coroutine come last, once every class has attached or
 * been rolled back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace BelriRio
{
    /// <summary>
    /// The host reads this attribute to identify the plug-in. The GUID also names the Harmony
    /// instance made in Awake, whose patches are the ones this mod owns and rolls back.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class BelriRio : BaseUnityPlugin
    {
        public const string PluginGuid = "renmeRel.BelriRio";
        public const string PluginName = "OBBERIO";
        public const string PluginVersion = "1.6.112";

        /// <summary>
        /// Set once in Awake; it stays null until the host has created the plug-in.
        /// </summary>
        internal static BelriRio Instance;
        internal static ManualLogSource Log;
        // Owns every attribute patch of this mod; SelfCost times the patches of this Id.
        internal static Harmony Harmony;

        /// <summary>
        /// Bound in BindConfig during Awake and null until then, so nothing may read them before
        /// the plug-in has awoken.
        /// </summary>
        public static ConfigEntry<bool> ConfigEnableServerAuthority;
        public static ConfigEntry<bool> ConfigEnableServerOwnership;
        public static ConfigEntry<bool> ConfigEnableServerOwnershipSelective;
        public static ConfigEntry<bool> ConfigEnableWNTServerOptimization;
        public static ConfigEntry<bool> ConfigServerPiecesOnlyWhereSimulated;
        public static ConfigEntry<bool> ConfigServerEventQueue;
        /// <summary>
        /// Its acceptable range clamps it to 0–50, so a file value of 80 is read as 50.
        /// </summary>
        public static ConfigEntry<int> ConfigServerInstantiationBudgetMs;
        public static ConfigEntry<bool> ConfigEventQueueSelfCheck;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Harmony = new Harmony(PluginGuid);
            // Owner-safe server writes act only on this thread.
            OwnerSafeRevisions.MainThreadId = Thread.CurrentThread.ManagedThreadId;

            // Every entry is bound before any class is patched: Prepare methods and prefixes read theirs.
            BindConfig(Config);
            // Each feature binds its own entries into the one shared ConfigFile. Binding the same
            // section and key twice gives back the entry already bound, so two classes naming one
            // key share one value.
            LoggerOptions.InitConfig(Config);
            AllocationSiteCensus.InitConfig(Config);
            CreatureOwnership.InitConfig(Config);
            KinematicSweepOwner.InitConfig(Config);
            DisconnectSweep.InitConfig(Config);
            FeastRedraw.InitConfig(Config);
            FightHandoff.InitConfig(Config);
            FightNet.InitConfig(Config);
            GhostOwner.InitConfig(Config);
            HandshakeSafety.InitConfig(Config);
            IdleCreatureDeadband.InitConfig(Config);
            LagFairParry.InitConfig(Config);
            MapPinJump.InitConfig(Config);
            NetLegCensus.InitConfig(Config);
            Api.ObberioApi.InitConfig(Config);
            ObberioBudget.InitConfig(Config);
            ObberioVersionGate.InitConfig(Config);
            OwnerSafeRevisions.InitConfig(Config);
            OwnershipSteady.InitConfig(Config);
            PatchTimer.InitConfig(Config);
            PeerStalls.InitConfig(Config);
            PickupClaimGuard.InitConfig(Config);
            PortalAhead.InitConfig(Config);
            ResourceOwnership.InitConfig(Config);
            RpcArgumentList.InitConfig(Config);
            RpcTypedInvoke.InitConfig(Config);
            SelfCost.InitConfig(Config);
            SendLater.InitConfig(Config);
            SendZdoPackagePool.InitConfig(Config);
            ServerAuthorityPatches.InitConfig(Config);
            ServerSimCeiling.InitConfig(Config);
            ServerSweep.InitConfig(Config);
            StaleOwnerGuard.InitConfig(Config);
            TerrainRebuildSpread.InitConfig(Config);
            TerrainRebuildSpread.MigrateDefault(Config);
            TransformWriteRate.InitConfig(Config);
            // It is handed TransformWriteRate's settings, so it must come after that class's
            // InitConfig.
            ZSyncHookGate.Init(TransformWriteRate.ConfigEnabled, TransformWriteRate.ConfigPrefabs, TransformWriteRate.ConfigWritesPerSecond, RemoteMotion.ConfigSendStamps);
            // The entries as bound, before another plug-in can swap them.
            TmlGuard.Capture();

            // KinematicSweepOwner attaches through its own Apply, before the class walk below.
            KinematicSweepOwner.Apply(Harmony);
            // These hooks switch features on or off while the game runs. An entry's event fires
            // only when its value really changes, so setting the same value again does nothing.
            // SendLater is only cleared on turning off, because AttachAtStart decides at start
            // whether it attaches at all.
            KinematicSweepOwner.Enabled.SettingChanged += (s, e) => KinematicSweepOwner.ApplyLive(KinematicSweepOwner.Enabled.Value);
            SelfCost.ConfigEnabled.SettingChanged += (s, e) => SelfCost.ApplyLive(SelfCost.ConfigEnabled.Value);
            DisconnectSweep.ConfigEnabled.SettingChanged += (s, e) => DisconnectSweep.ApplyLive(DisconnectSweep.ConfigEnabled.Value);
            SendLater.ConfigEnabled.SettingChanged += (s, e) => { if (!SendLater.ConfigEnabled.Value) SendLater.ClearLive(); };

            // Runs after every setting is bound, because AttachAtStart decides from those values.
            PatchClasses();
            FightHandoff.MarkAttached();
            // Uses the same rule AttachAtStart applied to the ServerSweep class, so NoteAttached
            // is called in exactly the sessions where the class walk tried to attach it.
            if (ServerSweep.ShouldAttach())
                ServerSweep.NoteAttached();
            PatchSafety.Summary();
            // Started last, on this MonoBehaviour, so Unity stops it if the plug-in's object is
            // destroyed.
            StartCoroutine(TmlGuard.Run(this));
        }

        private static void BindConfig(ConfigFile config)
        {
            // Of these entries only the wear skip defaults to on; the server-authority switches
            // start off.
            ConfigEnableServerAuthority = config.Bind("10 - Server Authority", "Server-Side Simulation", false,
                Cfg.Basic("Dedicated server: the server creates the objects around every connected player, as a player's game does around itself, so that it can run them itself."));
            ConfigEnableServerOwnership = config.Bind("10 - Server Authority", "Server Ownership", false,
                Cfg.Basic("Dedicated server, with Server-Side Simulation: the server keeps the objects it simulates (creatures, ships, carts) instead of handing them to a player."));
            ConfigEnableServerOwnershipSelective = config.Bind("10 - Server Authority", "Selective Ownership", false,
                Cfg.Adv("With Server Ownership: the server keeps only the objects its selective rule picks; the rest go to players as usual."));
            ConfigEnableWNTServerOptimization = config.Bind("09 - Dedicated Server", "Skip Wear On Invulnerable Pieces", true,
                Cfg.Adv("Dedicated server: building pieces that no damage type can hurt skip their wear update, which would only rewrite the same values."));
            ConfigServerPiecesOnlyWhereSimulated = config.Bind("10 - Server Authority", "Server Builds Pieces Only Where It Simulates", false,
                Cfg.Adv("With Server-Side Simulation: the server builds pieces only near what it simulates (creatures, ships, kept areas); elsewhere pieces stay data only."));
            ConfigServerEventQueue = config.Bind("10 - Server Authority", "Server Event-Driven Create Queue", false,
                Cfg.Adv("With Server-Side Simulation: the server pass creates objects from one queue fed by world changes instead of walking every nearby object each pass."));
            ConfigServerInstantiationBudgetMs = config.Bind("10 - Server Authority", "Server Instantiation Budget Ms", 4,
                Cfg.Adv("Milliseconds per server pass for creating objects from the create queue; 0 turns the queue off.", new AcceptableValueRange<int>(0, 50)));
            ConfigEventQueueSelfCheck = config.Bind("14 - Diagnostics", "Server Event Queue Self Check", false,
                Cfg.Adv("For checking only: every 10 s the create queue compares its set with a full walk and logs any difference."));
        }

        // One class at a time, nested classes included: a class that fails is rolled back alone.
        private static void PatchClasses()
        {
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(BelriRio).Assembly))
            {
                // IsDefined with false looks only at the attribute on the type itself, not one
                // inherited from a base class. AttachAtStart then keeps out classes whose keys
                // were off at start.
                if (!type.IsDefined(typeof(HarmonyPatch), false) || !AttachAtStart(type))
                    continue;
                try
                {
                    // Patch returns the original methods it patched, and PatchSafety records them.
                    List<MethodInfo> patched = Harmony.CreateClassProcessor(type).Patch();
                    PatchSafety.NoteAttached(patched);
                }
                catch (Exception e)
                {
                    // Only this class's patches are removed; classes attached earlier keep theirs,
                    // and the loop goes on to the next class. The message shows the inner
                    // exception when there is one, since the outer one may only wrap the cause.
                    int removed = PatchSafety.RollBack(Harmony, type);
                    LoggerOptions.LogWarning("[PatchSafety] " + type.Name + " could not attach and is off this session (" + removed + " patch(es) rolled back): " + (e.InnerException ?? e).Message);
                }
            }
        }

        // Classes whose settings are read at start attach only when a key is on at start.
        private static bool AttachAtStart(Type type)
        {
            // Example: with every FightNet key off at start, FightNet is not patched this session,
            // and turning a key on later does not attach it, because the walk runs once in Awake.
            if (type == typeof(FightNet))
                return FightNet.AnyKeyOn;
            if (type == typeof(ServerSweep))
                return ServerSweep.ShouldAttach();
            if (type == typeof(SendLater))
                return SendLater.KeyOnAtStart;
            return true;
        }
    }
}
