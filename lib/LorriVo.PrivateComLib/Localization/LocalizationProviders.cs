using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorriVo.PrivateComLib.Localization
{
    /// <summary>
    /// The texts of one language, by key.
    /// </summary>
    public interface ILocalizationProvider
    {
        CultureInfo Culture { get; }

        /// <summary>The text of <paramref name="key"/>, or the key itself when there is none.</summary>
        string this[string key] { get; }

        /// <summary>The text of <paramref name="key"/> with <paramref name="args"/> put into its
        /// placeholders.</summary>
        string this[string key, params object?[] args] { get; }

        bool TryGetValue(string key, out string value);
    }

    /// <summary>
    /// A language read from a JSON object of key → text (nested objects give dotted keys).
    /// </summary>
    public sealed class FileLocalizationProvider : ILocalizationProvider
    {
        private Dictionary<string, string> _texts = new Dictionary<string, string>();

        public FileLocalizationProvider(CultureInfo culture) => Culture = culture;

        public CultureInfo Culture { get; }

        /// <summary>Reads the texts from the stream <paramref name="openStream"/> gives.</summary>
        public void Initialize(Func<Stream> openStream)
        {
            var texts = new Dictionary<string, string>();
            using (Stream stream = openStream())
            {
                if (JsonNode.Parse(stream) is JsonObject root)
                    Flatten(root, string.Empty, texts);
            }
            _texts = texts;
        }

        private static void Flatten(JsonObject obj, string prefix, Dictionary<string, string> texts)
        {
            foreach (var pair in obj)
            {
                string key = prefix + pair.Key;
                if (pair.Value is JsonObject child)
                    Flatten(child, key + ".", texts);
                else if (pair.Value is JsonValue value && value.TryGetValue(out string? text))
                    texts[key] = text!;
            }
        }

        public string this[string key] => TryGetValue(key, out string value) ? value : key;

        public string this[string key, params object?[] args] => string.Format(this[key], args);

        public bool TryGetValue(string key, out string value)
        {
            if (_texts.TryGetValue(key, out string? text))
            {
                value = text;
                return true;
            }
            value = key;
            return false;
        }
    }

    /// <summary>
    /// The languages the program has, and the one it shows.
    /// </summary>
    public static class LocalizationProviders
    {
        private static readonly object _syncLock = new object();
        private static readonly List<ILocalizationProvider> _providers = new List<ILocalizationProvider>();
        private static CultureInfo? _currentCulture;

        /// <summary>The cultures of the registered languages, in the order they were registered.</summary>
        public static CultureInfo[] Cultures
        {
            get
            {
                lock (_syncLock)
                    return _providers.Select(provider => provider.Culture).ToArray();
            }
        }

        /// <summary>Whether a language was chosen, rather than following the system's.</summary>
        public static bool IsForced => _currentCulture is not null;

        /// <summary>The language chosen, or the system's when none was.</summary>
        public static CultureInfo CurrentCulture
        {
            get => _currentCulture ?? CultureInfo.CurrentUICulture;
            set => _currentCulture = value;
        }

        /// <summary>Registers each language file (NAME.json, NAME being a culture such as en-US)
        /// in <paramref name="folder"/>, in place of any language of the same culture.</summary>
        public static void RegisterProviders(string folder)
        {
            if (!Directory.Exists(folder))
                return;
            foreach (string file in Directory.GetFiles(folder, "*.json"))
            {
                CultureInfo culture;
                try
                {
                    culture = CultureInfo.GetCultureInfo(Path.GetFileNameWithoutExtension(file));
                }
                catch (CultureNotFoundException)
                {
                    continue;
                }
                var provider = new FileLocalizationProvider(culture);
                try
                {
                    provider.Initialize(() => File.OpenRead(file));
                }
                catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
                {
                    continue;
                }
                RegisterProvider(provider, true);
            }
        }

        /// <summary>Registers <paramref name="provider"/>; when its culture is taken, it replaces
        /// the registered one only with <paramref name="overwrite"/>. True when it was registered.</summary>
        public static bool RegisterProvider(ILocalizationProvider provider, bool overwrite)
        {
            lock (_syncLock)
            {
                int index = _providers.FindIndex(p => p.Culture.Name == provider.Culture.Name);
                if (index < 0)
                {
                    _providers.Add(provider);
                    return true;
                }
                if (!overwrite)
                    return false;
                _providers[index] = provider;
                return true;
            }
        }

        /// <summary>The registered culture nearest to <paramref name="culture"/>: the same one,
        /// else one of its parents, else English, else the first registered.</summary>
        public static CultureInfo FindCultureInfo(CultureInfo culture) => FindProvider(culture)?.Culture ?? culture;

        private static ILocalizationProvider? FindProvider(CultureInfo culture)
        {
            lock (_syncLock)
            {
                for (CultureInfo current = culture; !string.IsNullOrEmpty(current.Name); current = current.Parent)
                {
                    ILocalizationProvider? found = _providers.Find(p => p.Culture.Name == current.Name)
                        ?? _providers.Find(p => p.Culture.Parent.Name == current.Name);
                    if (found is not null)
                        return found;
                }
                return _providers.Find(p => p.Culture.TwoLetterISOLanguageName == "en") ?? _providers.FirstOrDefault();
            }
        }

        /// <summary>The language of <see cref="CurrentCulture"/> (or the nearest one).</summary>
        public static ILocalizationProvider GetCurrentProvider()
            => FindProvider(CurrentCulture) ?? throw new InvalidOperationException("No language is registered.");
    }
}
