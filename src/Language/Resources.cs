/*
 * Finds the languages built into the program by scanning the assembly's embedded resource names,
 * and pairs each matching one with its culture so that its strings can be opened as a stream
 * later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace LorriVo.Windows.Language
{
    /// <summary>A built-in language: its culture and the JSON file of its strings.</summary>
    internal sealed class ResourcesData
    {
        private readonly string _resourceName;

        public ResourcesData(CultureInfo culture, string resourceName)
        {
            Culture = culture;
            _resourceName = resourceName;
        }

        public CultureInfo Culture { get; }

        /// <summary>
        /// Each call opens a new stream on the resource, and the caller disposes it.
        /// </summary>
        public Stream OpenResourceStream() => Assembly.GetExecutingAssembly().GetManifestResourceStream(_resourceName)!;
    }

    /// <summary>The languages built into the program, one embedded CULTURE.json each.</summary>
    internal static class Resources
    {
        private const string Prefix = "LorriVo.Windows.Language.";

        public static IEnumerable<ResourcesData> GetLanguageResources()
        {
            foreach (string name in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                // Only names made of Prefix, a culture name and ".json" are taken, and 5 is the
                // length of ".json": "LorriVo.Windows.Language.en-US.json" gives the culture
                // "en-US".
                if (name.StartsWith(Prefix, StringComparison.Ordinal) && name.EndsWith(".json", StringComparison.Ordinal))
                    yield return new ResourcesData(CultureInfo.GetCultureInfo(name.Substring(Prefix.Length, name.Length - Prefix.Length - 5)), name);
            }
        }
    }
}
