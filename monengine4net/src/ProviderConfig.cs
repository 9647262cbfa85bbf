/*
 * Reads the monengine4net section that lists providers. When the application configuration has no
 * such section, it falls back to a single in-memory provider entry.
 */
using System;
using System.Configuration;

namespace monengine4net
{
    public class ProviderConfig : ConfigurationSection
    {
        public static ProviderConfig GetProviderConfig()
    {
       ProviderConfig sec = (ProviderConfig)ConfigurationManager.GetSection("monengine4net");
       // The fallback section is built in code and holds exactly one provider entry.
       if (sec == null)
       {
          sec = new ProviderConfig();
          ProviderSettings ps = new ProviderSettings();
          ps.Type = "monengine4net.Provider.MemoryMonengineProvider, monengine4net.MemoryMonengineProvider";
          ps.Name = "MemoryMonengineProvider";
          sec.Providers.Add(ps);
       }
       return sec;
    }

    /// <summary>
    /// Maps the section's providers element to the standard settings collection.
    /// </summary>
    [ConfigurationProperty("providers")]
    public ProviderSettingsCollection Providers
    {
        get
        {
            return (ProviderSettingsCollection)this["providers"];
        }
    }
}
}
