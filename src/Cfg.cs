using BepInEx.Configuration;

namespace BelriRio
{
    // Mod Configuration Manager reads these fields off each entry's ConfigDescription tags.
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public bool? IsAdvanced;
        public int? Order;
    }

    internal static class Cfg
    {
        /// <summary>
        /// No tags, so the Configuration Manager shows the entry with its defaults.
        /// </summary>
        internal static ConfigDescription Basic(string text, AcceptableValueBase? range = null)
        {
            return new ConfigDescription(text, range);
        }

        // Marked advanced for the Configuration Manager.
        internal static ConfigDescription Adv(string text, AcceptableValueBase? range = null)
        {
            // Only IsAdvanced is set; the other fields stay null.
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdvanced = true });
        }

        // Not shown in the Configuration Manager; still in the config file.
        internal static ConfigDescription Hidden(string text, AcceptableValueBase? range = null)
        {
            // Only Browsable is set; the entry is still bound and saved.
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { Browsable = false });
        }
    }
}
