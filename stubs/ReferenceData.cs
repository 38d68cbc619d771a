// Stand-in for the platform's reference data (Fenlalio.ReferenceData and its client caches), which
// is not served here: the countries and catalog categories listed in ReferenceData.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Fenlalio.ReferenceData.Entities.Core;

namespace Fenlalio.ReferenceData.Entities.Core
{
    public class LocationRefData
    {
        public string Code { get; set; }
        public int Version { get; set; }
        public string Norm { get; set; }
    }

    public class CategoryRefData
    {
        public string Code { get; set; }
        public int Version { get; set; }
        public string Norm { get; set; }
    }
}

namespace AlneDex.ReferenceData.Entities.Client.Helpers
{
    /// <summary>
    /// The countries of ReferenceData.xml.
    /// </summary>
    public class LocationRefDataCache
    {
        public static readonly LocationRefDataCache Instance = new LocationRefDataCache();

        private readonly List<LocationRefData> locations = ReferenceDataFile.Elements("Location")
            .Select(e => new LocationRefData() { Code = (string)e.Attribute("Code"), Version = (int)e.Attribute("Version"), Norm = (string)e.Attribute("Norm") })
            .ToList();

        /// <summary>
        /// The country with that code, or null.
        /// </summary>
        public LocationRefData GetByCountryCode(string countryCode)
        {
            return locations.FirstOrDefault(l => l.Code == countryCode);
        }
    }

    /// <summary>
    /// The catalog categories of ReferenceData.xml, in all their versions.
    /// </summary>
    public class CategoryRefDataCache
    {
        public static readonly CategoryRefDataCache Instance = new CategoryRefDataCache();

        private readonly List<CategoryRefData> categories = ReferenceDataFile.Elements("Category")
            .Select(e => new CategoryRefData() { Code = (string)e.Attribute("Code"), Version = (int)e.Attribute("Version"), Norm = (string)e.Attribute("Norm") })
            .ToList();

        /// <summary>
        /// Of the categories with that code and norm, the one of the highest version, or null.
        /// </summary>
        public CategoryRefData GetCurrentCatalogVersion(string categoryCode, string norm)
        {
            return categories.Where(c => c.Code == categoryCode && c.Norm == norm).OrderByDescending(c => c.Version).FirstOrDefault();
        }
    }

    internal static class ReferenceDataFile
    {
        internal static IEnumerable<XElement> Elements(string name)
        {
            return XDocument.Load(Path.Combine(AppContext.BaseDirectory, "ReferenceData.xml")).Root.Elements(name);
        }
    }
}
