/*
 * Base for loaders that scan a folder's DLLs for instances of T. LoadProviders lists every .dll in
 * Folder and lets the subclass's LoadAssembliesFromDll decide what each file yields. The facts a
 * subclass filters by (availability flags, enrollment, disabled keys, opt-in, deployers) are
 * wrapped in Lazy, so each is read at most once per loader, on first use. Deployer consent is
 * instead read again on every access.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Providers
{
    /// <summary>
    /// Loads instances of T from every DLL in a folder (the application's folder unless Folder is
    /// set), with the facts the loading filter needs read once per loader.
    /// </summary>
    public abstract class DynamicTypeLoader<T>
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DynamicTypeLoader<T>));

        protected readonly Lazy<TaConfigurationFile> _taConfig = new Lazy<TaConfigurationFile>(() => TaConfigurationFile.Instance);

        protected DynamicTypeLoader()
        {
            // Set here rather than inline because it binds the virtual GetProvidersAvailableValue,
            // which an initializer cannot reference. A subclass override supplies the flags.
            LoadProvidersAvailFlags = new Lazy<ConcurrentDictionary<string, bool>>(GetProvidersAvailableValue);
        }

        /// <summary>
        /// Set it before LoadProviders to scan another folder. Only the folder's top level is
        /// searched.
        /// </summary>
        public string Folder { get; set; } = AppDomain.CurrentDomain.BaseDirectory;

        protected Lazy<ConcurrentDictionary<string, bool>> LoadProvidersAvailFlags { get; private set; }

        protected OwnerShipUtils.ConsentEnum DeployerConsent
        {
            get { return TaInstallerUtils.HasDeployerConsent; }
        }

        protected Lazy<bool> DeviceEnrolledLazyInit { get; } = new Lazy<bool>(() => DaasHelper.DeviceIsEnrolled);

        /// <summary>Data class keys not collected on devices that are not enrolled ("providers.nonEnrolledDisabledKeys").</summary>
        protected Lazy<List<string>> NonTechpulseDisableDCKey { get; } = new Lazy<List<string>>(() => TaConfigurationFile.Instance.ReadList<string>("providers.nonEnrolledDisabledKeys"));

        protected Lazy<bool> ShouldCollect { get; } = new Lazy<bool>(() => ConsentHelper.OptedIn);

        protected Lazy<List<string>> Deployers { get; } = new Lazy<List<string>>(TaInstallerUtils.GetDeployersValueInToLower);

        public virtual ConcurrentDictionary<string, bool> GetProvidersAvailableValue()
        {
            // Empty by default, so no provider is marked unavailable.
            return new ConcurrentDictionary<string, bool>();
        }

        protected abstract List<T> LoadAssembliesFromDll(string fileName);

        protected virtual IEnumerable<Type> GetAssemblyExportedTypes(string fileName)
        {
            // LoadFrom keeps the assembly loaded in the app domain, and GetExportedTypes lists
            // only public types.
            return Assembly.LoadFrom(fileName).GetExportedTypes();
        }

        public List<T> LoadProviders()
        {
            var loaded = new List<T>();
            // A missing Folder makes GetFiles throw. An exception from any one DLL ends the whole
            // scan and returns nothing.
            foreach (var file in Directory.GetFiles(Folder, "*.dll"))
            {
                LOG.DebugFormat("Looking for providers in {0}", file);
                loaded.AddRange(LoadAssembliesFromDll(file));
            }
            return loaded;
        }
    }
}
