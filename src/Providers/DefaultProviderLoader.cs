/*
 * Finds provider instances in DLL files by reflection and keeps each one only if the
 * data-collection filter allows it, then applies the test whitelist and blacklist. It also builds
 * a map of provider availability from the "providers" section of the configuration.
 */
namespace IXVEVO.TouchpointAnalyticsClient.API.Providers
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using Commons;
    using Commons.LogWrapper;
    using Commons.Objects;
    using Commons.Providers;
    using Commons.Test;
    using Commons.Wrapper;
    using Newtonsoft.Json.Linq;

    /// <summary>
    ///   <para>
    ///     Loads dynamical providers from application's executable folder
    ///   </para>
    /// </summary>
    public class DefaultProviderLoader : DynamicTypeLoader<Provider>, IProviderLoader
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DefaultProviderLoader));

        private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(DefaultProviderLoader));

        /// <summary>
        /// Both lists are virtual so that a subclass can supply its own, and by default they come
        /// from the testing properties.
        /// </summary>
        protected virtual List<string> Whitelist
        {
            get
            {
                return TestingProperties.Instance.ProviderWhitelist;
            }
        }

        protected virtual List<string> Blacklist
        {
            get
            {
                return TestingProperties.Instance.ProviderBlacklist;
            }
        }

        /// <summary>
        /// Load providers from dll file
        /// </summary>
        /// <param name="fileName">dll file name</param>
        /// <returns>providers</returns>
        protected override List<Provider> LoadAssembliesFromDll(string fileName)
        {
            var providers = new List<Provider>();
            try
            {
                foreach (var exportedType in GetAssemblyExportedTypes(fileName))
                {
                    // Interfaces also carry the Abstract flag, so they are skipped together with
                    // abstract classes, which Activator could not create.
                    if ((exportedType.Attributes & TypeAttributes.Abstract) != TypeAttributes.Abstract)
                    {
                        try
                        {
                            // A type with no public parameterless constructor throws here and is
                            // only logged by the inner catch, so the scan goes on; a non-provider
                            // type gives null through the cast.
                            var instance = Activator.CreateInstance(exportedType) as Provider;
                            if (instance != null)
                            {
                                var providerDataCollector = 
                                new Commons.Model.ProviderDataCollector(instance.Name, new Commons.Objects.Attributes.DataClassKey(instance.DataClassKey));

                            // The filter writes its reasoning into the builder, which is logged on
                            // the next line whatever the result is.
                            bool isProviderAllowed = ProviderFilterFuncUtils.GetProviderAllowedToCollectData(providerDataCollector, LoadProvidersAvailFlags.Value, DeployerConsent, DeviceEnrolledLazyInit.Value, NonTechpulseDisableDCKey.Value,
                                ShouldCollect.Value, Deployers.Value, out StringBuilder console);
                            LOG.Debug(Convert.ToString(console));

                            LOG.Debug($"Load [{instance.Name}] Data Collection..?? :: [{isProviderAllowed}]");
                            if (!isProviderAllowed)
                            {
                                LOG.Debug($"Skip [" + instance.Name + "]....!!");
                                // Only this type is skipped; the loop goes on looking for another
                                // provider type in the same DLL.
                                continue;
                            }

                                var providerDataClassKey = instance.DataClassKey;

                                // A non-empty whitelist keeps only the listed data class keys,
                                // while a null or empty one lets every allowed provider through.
                                if (Whitelist != null && Whitelist.Count > 0)
                                {
                                    if (Whitelist.Contains(providerDataClassKey))
                                    {
                                        providers.Add(instance);
                                    }
                                }
                                else
                                {
                                    providers.Add(instance);
                                }

                                // The blacklist is checked after the whitelist, so a key on both
                                // lists is added and then removed.
                                if (Blacklist != null && Blacklist.Count > 0 && Blacklist.Contains(providerDataClassKey) && providers.Contains(instance))
                                {
                                    providers.Remove(instance);
                                }

                                // The scan stops at the first allowed provider, whether or not the
                                // lists kept it, so each DLL gives at most one provider.
                                break;
                            }
                        }
                        catch (Exception e)
                        {
                            LOG.Debug($"Error :: {e}");
                        }
                    }
                }
            }
            catch (Exception e)
            {          
                // Failures while reading the DLL's types end up here; they are logged and also
                // written as a Windows event, and the list collected so far is returned.
                var errorMessage = $"Failed loading types from file {fileName}: {e.ToString()}";
  
                LOG.ErrorFormat(errorMessage);
                _logManager.LogWindowsEventError(errorMessage, WindowsEventCodes.FailedLoadingFile);
            }

            return providers;
        }

        public sealed override ConcurrentDictionary<string, bool> GetProvidersAvailableValue()
        {
            ConcurrentDictionary<string, bool> availabledProvidersDict = new ConcurrentDictionary<string, bool>();

            var taConfig = _taConfig.Value.ReadObject("providers");
            if (taConfig != null)
            {
                foreach (var providerEntry in JObject.FromObject(taConfig))
                {
                    // Names are lowercased, so entries that differ only in case share one key and
                    // the last one wins; null or blank names are skipped.
                    var providerName = providerEntry.Key?.ToLower();
                    if (!string.IsNullOrWhiteSpace(providerName))
                    {
                        var jToken = providerEntry.Value;
                        // A null entry counts as unavailable.
                        var available = jToken != null && jToken.SelectJToken<bool>("available");
                        availabledProvidersDict[providerName] = available;
                    }
                }
            }
            return availabledProvidersDict;
        }

    }
}
