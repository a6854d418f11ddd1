// Stand-in for the host's BepInEx chainloader: only what src/ calls. The host adds the plug-ins it loads.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
