/*
 * Finds and builds accounting providers from the monengine4net configuration section. Each listed
 * type is created by reflection, then initialized with its configured name and parameters.
 */
using System;
using System.Configuration.Provider;
using System.Collections.Generic;
using System.Configuration;

namespace monengine4net
{

    public class MonengineManager
{
    /// <summary>
    /// The default provider is built lazily on the first read of Provider, unless something assigns
    /// it first.
    /// </summary>
    private static MonengineProviderBase provider_ = null;

    public static MonengineProviderBase Provider
    {
      get
      {
         if (provider_ == null)
         {
             ProviderSettingsCollection providers = ProviderConfig.GetProviderConfig().Providers;
             // The first configured entry is the default. When there is no config section, that
             // entry is the in-memory provider that ProviderConfig adds.
             ProviderSettings ps = providers[0]; // default provider for now
             provider_ = (MonengineProviderBase)Activator.CreateInstance(Type.GetType(ps.Type));
             provider_.Initialize(ps.Name, ps.Parameters);
         }
         return provider_;
      }
      set
      {
          provider_ = value;
      }
   }

   /// <summary>
   /// Builds a new instance on every call, and the name must match a configured entry.
   /// </summary>
   public static MonengineProviderBase GetProvider(String name)
{
        ProviderSettingsCollection providers = ProviderConfig.GetProviderConfig().Providers;
        ProviderSettings ps = providers[name];
        MonengineProviderBase provider = (MonengineProviderBase)Activator.CreateInstance(Type.GetType(ps.Type));
        provider.Initialize(ps.Name, ps.Parameters);
        return provider;
}


   public static IList<MonengineProviderBase> Providers
   {
      get
      {
         ProviderSettingsCollection providers = ProviderConfig.GetProviderConfig().Providers;
         List<MonengineProviderBase> list = new List< MonengineProviderBase >(providers.Count);
         // Each read creates new instances, so the list shares no objects with Provider.
         foreach (ProviderSettings ps in providers)
         {
                  MonengineProviderBase provider = (MonengineProviderBase)Activator.CreateInstance(Type.GetType(ps.Type));
             provider.Initialize(ps.Name, ps.Parameters);
             list.Add(provider);
         }
         return list;
      }
   }
}
}
