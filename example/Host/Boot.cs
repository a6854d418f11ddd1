using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Host
{
    // BepInEx's part and no more: the plug-in is created as the chainloader would create it, with
    // its config in its own BepInEx/config folder, and the stand-in world is started in a mode.
    public static class Boot
    {
        // The other mods' plug-ins (stand-ins of the APIs the plug-in reaches by reflection), loaded
        // before any plug-in starts, as the chainloader loads every plug-in folder.
        private static readonly System.Type[] s_otherMods = { typeof(Ebm.EbmApi), typeof(VerdantsAscent.FatApi), typeof(FiresFixes.Api.FixesApi) };

        public static BelriRio.BelriRio LoadPlugin(string root)
        {
            foreach (System.Type api in s_otherMods)
                RuntimeHelpers.RunClassConstructor(api.TypeHandle);
            Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
            GameObject manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            // AddComponent runs the plug-in's Awake, as the engine does.
            BelriRio.BelriRio plugin = manager.AddComponent<BelriRio.BelriRio>();
            Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            return plugin;
        }

        // "dedicated", "host" or "client" (a client joined to a dedicated server in this process);
        // returns the world whose console takes the typed commands.
        public static World StartWorld(string mode)
        {
            switch (mode)
            {
                case "host":
                    return World.StartHost();
                case "client":
                    World server = World.StartDedicated();
                    return World.StartClient(server);
                default:
                    return World.StartDedicated();
            }
        }
    }
}
