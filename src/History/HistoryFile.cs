/*
 * Creates history caches, each kept as a JSON file named after a provider or a given name inside
 * the history folder and handed to the SerializedCache base with its item type, identifier and
 * size limit.
 */
namespace IXVEVO.TouchpointAnalyticsClient.API.History
{
    using System;
    using System.IO;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Commons;
    using Commons.LogWrapper;
    using Commons.Objects;
    using Commons.Properties;
    using Providers.HPApps;

    internal class HistoryFile : SerializedCache
    {
        /// <summary>
        /// Protected so that callers go through the two factory methods below, while derived types
        /// such as the facade returned for one provider type can still call it.
        /// </summary>
        protected HistoryFile(string path, Type itemType, string identifier, int maxFileSize)
            : base(path, itemType, identifier, maxFileSize)
        {
        }

        public static HistoryFile FileForProvider(Provider provider, int maxFileSize = 10485760)
        {
            // This provider type gets a facade instead of a plain file, and only the size limit is
            // passed on to it.
            if (provider is HPAppsProvider)
            {
                return new HPAppsHistoryFileFacade(maxFileSize);
            }
            // The provider's Name serves as both file stem and cache identifier, so a provider
            // named Battery maps to Battery.json in the history folder.
            return new HistoryFile(Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder, $"{provider.Name}.json"), provider.DataClassType, provider.Name, maxFileSize);
        }

        /// <summary>
        /// Získá soubor pro načtení/uložení dat.
        /// </summary>
        /// <param name="name">Název souboru.</param>
        /// <param name="type">Typ uložených dat.</param>
        /// <param name="maxFileSize">Maximální velikost souboru.</param>
        /// <returns>Soubor pro načtení/uložení dat.</returns>
        public static HistoryFile FileForNameAndType(string name, Type type, int maxFileSize = 10485760)
        {
            return new HistoryFile(Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder, $"{name}.json"), type, name, maxFileSize);
        }
    }
}
