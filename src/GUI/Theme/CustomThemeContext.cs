/*
 * Loads a custom UI theme from a JSON file and serves its color and brush factories by lowercase
 * key. Loading runs in two passes over the same JSON. The first pass reads literal colors from the
 * "default" section and from each "overrides" entry whose target materials are usable, then builds
 * the context. A built-in "#dark" or "#light" theme then fills in the keys the file left out. The
 * second pass resolves "$name" references against that filled context, or against references
 * resolved earlier in the same pass, and writes the results over the context's entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

using ConcreteUI;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Theme;
using ConcreteUI.Utils;

using LorriVo.Common.Collections;

using static LorriVo.Common.Extensions.StringExtensions;

namespace LorriVo.Windows.GUI.Theme
{
    internal sealed class CustomThemeContext : IThemeContext
    {
        /// <summary>
        /// Keys read from JSON are lowercased by the readers, and TryGet lookups lowercase their
        /// argument. TrySetColorFactory and TrySetBrushFactory store the key exactly as given.
        /// </summary>
        private readonly Dictionary<string, IThemedColorFactory> _colors;
        private readonly Dictionary<string, IThemedBrushFactory> _brushes;
        private readonly bool _isDarkTheme;
        private readonly string _themeId;
        private readonly WindowMaterial _preferredMaterial;
        /// <summary>
        /// The only mutable field, so that a font taken from the base theme can be filled in after
        /// construction.
        /// </summary>
        private string _fontName;

        public bool IsDarkTheme => _isDarkTheme;

        public string FontName
        {
            get => _fontName;
            set => _fontName = value;
        }
        public string ThemeId => _themeId;
        public WindowMaterial PreferredMaterial => _preferredMaterial;

        /// <summary>
        /// Each builder is built once here into an immutable factory. The builders stay with the
        /// caller, which later clears them and reuses them for the reference pass.
        /// </summary>
        private CustomThemeContext(string themeId, string fontName, WindowMaterial preferredMaterial, bool isDarkTheme,
            Dictionary<string, ThemedColorFactory.Builder> colorBuilders,
            Dictionary<string, ThemedBrushFactory.Builder> brushBuilders)
        {
            _isDarkTheme = isDarkTheme;
            _themeId = themeId;
            _preferredMaterial = preferredMaterial;
            _fontName = fontName;
            _colors = colorBuilders.Select(val => new KeyValuePair<string, IThemedColorFactory>(val.Key, val.Value.Build())).
                ToDictionary(val => val.Key, val => val.Value);
            _brushes = brushBuilders.Select(val => new KeyValuePair<string, IThemedBrushFactory>(val.Key, val.Value.Build())).
                ToDictionary(val => val.Key, val => val.Value);
        }

        /// <summary>
        /// New dictionaries are made, so setting entries on the clone leaves the original's maps
        /// unchanged. The factory values themselves are the same references.
        /// </summary>
        private CustomThemeContext(CustomThemeContext original)
        {
            _isDarkTheme = original._isDarkTheme;
            _themeId = original._themeId;
            _preferredMaterial = original._preferredMaterial;
            _fontName = original._fontName;
            _colors = original._colors.ToDictionary(val => val.Key, val => val.Value);
            _brushes = original._brushes.ToDictionary(val => val.Key, val => val.Value);
        }

        /// <summary>
        /// Any exception thrown while reading, parsing or building, for example a missing file or
        /// malformed JSON, is turned into a false result with a null context.
        /// </summary>
        public static bool TryLoadTheme(string path, out CustomThemeContext context)
        {
            try
            {
                return TryLoadThemeCore(path, out context);
            }
            catch (Exception)
            {
                context = null;
                return false;
            }
        }

        private static bool TryLoadJsonObject(string path, out JsonObject obj)
        {
            using FileStream fileStream = File.OpenRead(path);
            // A valid JSON document whose root is an array or a scalar is rejected here, without
            // an exception.
            if (JsonNode.Parse(fileStream) is not JsonObject rawObj)
            {
                obj = null;
                return false;
            }
            obj = rawObj;
            return true;
        }

        private static bool TryLoadThemeCore(string path, out CustomThemeContext context)
        {
            if (!TryLoadJsonObject(path, out JsonObject obj))
            {
                context = null;
                return false;
            }

            bool isDarkTheme;
            WindowMaterial preferredMaterial;
            string fontName = null;
            // "is_dark_theme" is checked before "isDarkTheme", so when both are present the
            // snake_case key wins. When neither is present the theme counts as light.
            if (obj.TryGetPropertyValue("is_dark_theme", out JsonNode token) && token is JsonValue value)
            {
                isDarkTheme = value.GetValue<bool>();
            }
            else if (obj.TryGetPropertyValue("isDarkTheme", out token) && token is JsonValue value2)
            {
                isDarkTheme = value2.GetValue<bool>();
            }
            else
            {
                isDarkTheme = false;
            }

            // GetWindowMaterialById maps unknown names to WindowMaterial.Default and does no OS
            // check, unlike the override targets parsed by TryGetWindowMaterialById.
            if (obj.TryGetPropertyValue("prefer_blur", out JsonNode blurToken) && blurToken is JsonValue)
            {
                preferredMaterial = GetWindowMaterialById(blurToken.GetValue<string>());
            }
            else
            {
                preferredMaterial = WindowMaterial.Default;
            }

            Dictionary<string, ThemedColorFactory.Builder> colorBuilders = new Dictionary<string, ThemedColorFactory.Builder>();
            Dictionary<string, ThemedBrushFactory.Builder> brushBuilders = new Dictionary<string, ThemedBrushFactory.Builder>();
            // In the first pass the default section creates builders only for literal colors,
            // because TryReadThemeColor skips "$" references.
            if (obj.TryGetPropertyValue("default", out token) && token is JsonObject defaultThemeObj)
            {
                ReadTheme(defaultThemeObj, colorBuilders, brushBuilders, WindowMaterial.Default, ref fontName);
            }
            // An override entry without a "target_blur" array, or whose targets are all unknown or
            // unavailable on this system, is skipped entirely. Each remaining target gets the same
            // values as a variant.
            if (obj.TryGetPropertyValue("overrides", out token) && token is JsonArray overridesRoot)
            {
                foreach (JsonNode node in overridesRoot)
                {
                    if (node is JsonObject overridesObj && overridesObj.TryGetPropertyValue("target_blur", out JsonNode arrayToken)
                        && arrayToken is JsonArray array)
                    {
                        WindowMaterial[] targetMaterials = GetTargetMaterials(array);
                        if (targetMaterials.Length != 0)
                        {
                            foreach (WindowMaterial targetMaterial in targetMaterials)
                            {
                                ReadTheme(overridesObj, colorBuilders, brushBuilders, targetMaterial, ref fontName);
                            }
                        }
                    }
                }
            }

            // The theme id is the file name alone; for example "./Themes/ocean.json" gives
            // "ocean".
            context = new CustomThemeContext(Path.GetFileNameWithoutExtension(path), fontName, preferredMaterial,
                isDarkTheme, colorBuilders, brushBuilders);
            // The dictionaries are emptied so the reference pass below collects only builders for
            // "$" entries. Otherwise the literal builders would be rebuilt over themselves.
            colorBuilders.Clear();
            brushBuilders.Clear();
            // With overrides false, keys the file already defined are meant to keep the file's
            // factories, and only keys the file lacks come from the base. That holds if the base
            // fills in through this class's TrySetColorFactory and TrySetBrushFactory.
            if (ThemeManager.TryGetThemeContext(isDarkTheme ? "#dark" : "#light", out IThemeContext baseContext))
            {
                baseContext.BuildContextForAnother(context, false);
                // A "font" from the file takes priority. The base theme's font is used only when
                // no section gave one.
                context.FontName ??= baseContext.FontName;
            }

            // References run after the base fill, so "$name" can point at a key the file never
            // defines literally, such as one inherited from "#dark".
            ApplyThemeReferences(context, obj, colorBuilders, brushBuilders);
            // Indexer assignment overwrites any factory under the same key, whether it came from
            // the base theme or from the first pass.
            foreach (var colorKvp in colorBuilders)
            {
                context._colors[colorKvp.Key] = colorKvp.Value.Build();
            }
            foreach (var brushKvp in brushBuilders)
            {
                context._brushes[brushKvp.Key] = brushKvp.Value.Build();
            }
            return true;
        }

        private static void ApplyThemeReferences(CustomThemeContext context, JsonObject jsonObject,
            Dictionary<string, ThemedColorFactory.Builder> colorBuilders,
            Dictionary<string, ThemedBrushFactory.Builder> brushBuilders)
        {
            if (jsonObject.TryGetPropertyValue("default", out JsonNode token) && token is JsonObject defaultThemeObj)
            {
                // WindowMaterial.Default marks a base entry: the default section creates new
                // reference builders instead of adding variants.
                ApplyThemeReferences(context, defaultThemeObj, colorBuilders, brushBuilders, WindowMaterial.Default);
            }
            if (jsonObject.TryGetPropertyValue("overrides", out token) && token is JsonArray overridesRoot)
            {
                foreach (JsonNode node in overridesRoot)
                {
                    if (node is JsonObject overridesObj && overridesObj.TryGetPropertyValue("target_blur", out JsonNode arrayToken)
                        && arrayToken is JsonArray array)
                    {
                        WindowMaterial[] targetMaterials = GetTargetMaterials(array);
                        if (targetMaterials.Length != 0)
                        {
                            foreach (WindowMaterial targetMaterial in targetMaterials)
                            {
                                ApplyThemeReferences(context, overridesObj, colorBuilders, brushBuilders, targetMaterial);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// fontName is shared across all sections and every target material, so the last "font"
        /// read wins. Overrides are read after the default section, so their font wins over the
        /// default one.
        /// </summary>
        private static void ReadTheme(JsonObject jsonObject, Dictionary<string, ThemedColorFactory.Builder> colorBuilders,
            Dictionary<string, ThemedBrushFactory.Builder> brushBuilders, WindowMaterial material, ref string fontName)
        {
            if (jsonObject.TryGetPropertyValue("font", out JsonNode token) && token is JsonValue value)
            {
                fontName = value.GetValue<string>();
            }
            if (jsonObject.TryGetPropertyValue("colors", out token) && token is JsonObject colorsObj)
            {
                ReadColorSection(colorsObj, colorBuilders, material);
            }
            if (jsonObject.TryGetPropertyValue("brushes", out token) && token is JsonObject brushesObj)
            {
                ReadBrushSection(brushesObj, brushBuilders, material);
            }
        }

        private static void ReadColorSection(JsonObject jsonObject, Dictionary<string, ThemedColorFactory.Builder> colorBuilders,
            WindowMaterial material)
        {
            foreach(var kvp in jsonObject)
            {
                if (!TryReadThemeColor(kvp.Value, out D2D1ColorF d2dColor))
                {
                    continue;
                }
                string key = kvp.Key.ToLowerAscii();
                // The default material marks a base entry, and the first value for a key is kept.
                // An override only adds a variant to a key that the default section already
                // defined as a literal color; other keys are ignored.
                if (material == WindowMaterial.Default)
                {
                    if (!colorBuilders.ContainsKey(key))
                    {
                        colorBuilders.Add(key, ThemedColorFactory.CreateBuilder(d2dColor));
                    }
                }
                else
                {
                    if (colorBuilders.TryGetValue(key, out ThemedColorFactory.Builder builder))
                    {
                        builder.WithVariant(material, d2dColor);
                    }
                }
            }
        }

        private static void ReadBrushSection(JsonObject jsonObject, Dictionary<string, ThemedBrushFactory.Builder> brushBuilders,
            WindowMaterial material)
        {
            foreach (var kvp in jsonObject)
            {
                if (!TryReadThemeColor(kvp.Value, out D2D1ColorF d2dColor))
                {
                    continue;
                }
                string key = kvp.Key.ToLowerAscii();
                if (material == WindowMaterial.Default)
                {
                    if (!brushBuilders.ContainsKey(key))
                    {
                        brushBuilders.Add(key, ThemedBrushFactory.CreateBuilder(d2dColor));
                    }
                }
                else
                {
                    if (brushBuilders.TryGetValue(key, out ThemedBrushFactory.Builder builder))
                    {
                        builder.WithVariant(material, d2dColor);
                    }
                }
            }
        }

        private static void ApplyThemeReferences(CustomThemeContext context, JsonObject jsonObject,
            Dictionary<string, ThemedColorFactory.Builder> colorBuilders,
            Dictionary<string, ThemedBrushFactory.Builder> brushBuilders,
            WindowMaterial material)
        {
            if (jsonObject.TryGetPropertyValue("colors", out JsonNode token) && token is JsonObject colorsObj)
            {
                ApplyColorSectionReferences(context, colorsObj, colorBuilders, material);
            }
            if (jsonObject.TryGetPropertyValue("brushes", out token) && token is JsonObject brushesObj)
            {
                ApplyBrushSectionReferences(context, brushesObj, brushBuilders, material);
            }
        }

        /// <summary>
        /// Handles only string values starting with "$". An entry in an override applies only when
        /// the same key got a reference builder from the default section in this pass. Lookups try
        /// the built context first, then builders created earlier in this pass, so a reference to
        /// another reference works only if that one is listed earlier.
        /// </summary>
        private static void ApplyColorSectionReferences(CustomThemeContext context, JsonObject jsonObject,
            Dictionary<string, ThemedColorFactory.Builder> colorBuilders, WindowMaterial material)
        {
            foreach (var kvp in jsonObject)
            {
                string key = kvp.Key.ToLowerAscii();
                if (kvp.Value is not JsonValue value || value.GetValueKind() != System.Text.Json.JsonValueKind.String)
                {
                    continue;
                }
                string nodeName = value.GetValue<string>();
                // Plain color strings were already handled by ReadColorSection, so only "$"
                // strings remain. For example "$accent" becomes a lookup of "accent".
                if (nodeName is null || nodeName.Length <= 0 || nodeName[0] != '$')
                {
                    continue;
                }
                nodeName = nodeName.Substring(1);
                ThemedColorFactory.Builder builder;
                // A null builder signals that this is a default entry. A new builder is added
                // below instead of a variant.
                if (material == WindowMaterial.Default)
                {
                    builder = null;
                }
                else
                {
                    if (!colorBuilders.TryGetValue(key, out builder))
                    {
                        continue;
                    }
                }
                // The base builder is made from the whole referenced factory. A variant takes only
                // the color that factory gives for this material.
                if (context.TryGetColorFactory(nodeName, out IThemedColorFactory factory))
                {
                    if (builder is null)
                    {
                        colorBuilders.Add(key, ThemedColorFactory.CreateBuilder(factory));
                    }
                    else
                    {
                        builder.WithVariant(material, factory.CreateColorByMaterial(material));
                    }
                    continue;
                }
                // This lookup uses nodeName without lowercasing, unlike the context lookup above,
                // so it matches only when the referenced name is already lowercase.
                if (colorBuilders.TryGetValue(nodeName, out ThemedColorFactory.Builder builderTarget))
                {
                    if (builder is null)
                    {
                        colorBuilders.Add(key, builderTarget.Clone());
                    }
                    else
                    {
                        // The referenced builder's color for this material is copied as the
                        // variant.
                        builder.WithVariant(material, builderTarget[material]);
                    }
                    continue;
                }
            }
        }

        /// <summary>
        /// Mirrors ApplyColorSectionReferences, except that a variant stores the whole referenced
        /// brush factory rather than a single color.
        /// </summary>
        private static void ApplyBrushSectionReferences(CustomThemeContext context, JsonObject jsonObject,
            Dictionary<string, ThemedBrushFactory.Builder> brushBuilders, WindowMaterial material)
        {
            foreach (var kvp in jsonObject)
            {
                string key = kvp.Key.ToLowerAscii();
                if (kvp.Value is not JsonValue value || value.GetValueKind() != System.Text.Json.JsonValueKind.String)
                {
                    continue;
                }
                string nodeName = value.GetValue<string>();
                if (nodeName is null || nodeName.Length <= 0 || nodeName[0] != '$')
                {
                    continue;
                }
                nodeName = nodeName.Substring(1);
                ThemedBrushFactory.Builder builder;
                if (material == WindowMaterial.Default)
                {
                    builder = null;
                }
                else
                {
                    if (!brushBuilders.TryGetValue(key, out builder))
                    {
                        continue;
                    }
                }
                if (context.TryGetBrushFactory(nodeName, out IThemedBrushFactory factory))
                {
                    if (builder is null)
                    {
                        brushBuilders.Add(key, ThemedBrushFactory.CreateBuilder(factory));
                    }
                    else
                    {
                        builder.WithVariant(material, factory);
                    }
                    continue;
                }
                if (brushBuilders.TryGetValue(nodeName, out ThemedBrushFactory.Builder builderTarget))
                {
                    if (builder is null)
                    {
                        brushBuilders.Add(key, builderTarget.Clone());
                    }
                    else
                    {
                        builder.WithVariant(material, builderTarget[material]);
                    }
                    continue;
                }
            }
        }

        /// <summary>
        /// Copies every entry into another context. With overrides false, the other context keeps
        /// its own entries and only missing keys are added.
        /// </summary>
        public void BuildContextForAnother(IThemeContext other, bool overrides)
        {
            foreach (var kvp in _colors)
            {
                other.TrySetColorFactory(kvp.Key, kvp.Value, overrides);
            }
            foreach (var kvp in _brushes)
            {
                other.TrySetBrushFactory(kvp.Key, kvp.Value, overrides);
            }
        }

        public IThemeContext Clone()
        {
            return new CustomThemeContext(this);
        }

        /// <summary>
        /// Lowercasing makes lookups case-insensitive against keys read from JSON.
        /// </summary>
        public bool TryGetColorFactory(string node, out IThemedColorFactory colorFactory)
        {
            return _colors.TryGetValue(node.ToLowerAscii(), out colorFactory);
        }

        public bool TryGetBrushFactory(string node, out IThemedBrushFactory brushFactory)
        {
            return _brushes.TryGetValue(node.ToLowerAscii(), out brushFactory);
        }

        /// <summary>
        /// Returns true when the factory was stored. It returns false only when overrides is false
        /// and the key already exists.
        /// </summary>
        public bool TrySetColorFactory(string node, IThemedColorFactory colorFactory, bool overrides)
        {
            Dictionary<string, IThemedColorFactory> colors = _colors;
            if (overrides || !colors.ContainsKey(node))
            {
                colors[node] = colorFactory;
                return true;
            }
            return false;
        }

        public bool TrySetBrushFactory(string node, IThemedBrushFactory colorFactory, bool overrides)
        {
            Dictionary<string, IThemedBrushFactory> brushes = _brushes;
            if (overrides || !brushes.ContainsKey(node))
            {
                brushes[node] = colorFactory;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Several names map to one material. For example "aero" and "fluent_integrated" both give
        /// Integrated here, whatever the running Windows version.
        /// </summary>
        private static WindowMaterial GetWindowMaterialById(string id)
        {
            return (id.ToLowerAscii()) switch
            {
                "mica_alt" => WindowMaterial.MicaAlt,
                "mica" => WindowMaterial.Mica,
                "acrylic" => WindowMaterial.Acrylic,
                "gaussian" or "legacy_blur" => WindowMaterial.Gaussian,
                "aero" or "integrated" or "modern_integrated" or "fluent_integrated" => WindowMaterial.Integrated,
                "none" => WindowMaterial.None,
                _ => WindowMaterial.Default,
            };
        }

        /// <summary>
        /// Accepts either a color string or an object with r, g, b and a channels. Any other JSON
        /// kind yields false.
        /// </summary>
        private static bool TryReadThemeColor(JsonNode token, out D2D1ColorF color)
        {
            if (token is JsonValue value)
            {
                string valueStr = value.ToString();
                // Strings starting with "$" are rejected so that references are left for the
                // second pass instead of failing color parsing.
                if (string.IsNullOrWhiteSpace(valueStr) || (valueStr.Length > 0 && valueStr[0] == '$'))
                {
                    color = default;
                    return false;
                }
                try
                {
                    // ColorTranslator.FromHtml throws on text it cannot parse. That entry is
                    // skipped rather than failing the whole theme.
                    color = (D2D1ColorF)System.Drawing.ColorTranslator.FromHtml(valueStr);
                }
                catch (Exception)
                {
                    color = default;
                    return false;
                }
                return true;
            }
            if (token is JsonObject obj)
            {
                // Missing channels default to 0, and alpha defaults to 255. Values are clamped to
                // 0–255; for example {"r":300,"g":-5,"b":128} gives r 255, g 0, b 128, a 255.
                static long GetByte(JsonNode node, long defaultValue = 0)
                {
                    long result = (node as JsonValue)?.GetValue<long>() ?? defaultValue;
                    result = result > 0 ? result : 0;
                    return result < 255 ? result : 255;
                }
                byte r = (byte)GetByte(obj["r"]);
                byte g = (byte)GetByte(obj["g"]);
                byte b = (byte)GetByte(obj["b"]);
                byte a = (byte)GetByte(obj["a"], 255);
                color = (D2D1ColorF)System.Drawing.Color.FromArgb(a, r, g, b);
                return true;
            }
            color = default;
            return false;
        }

        /// <summary>
        /// Keeps only known material names that SystemHelper reports as available. Non-string items
        /// are dropped. The result can be empty, and duplicates are kept.
        /// </summary>
        private static WindowMaterial[] GetTargetMaterials(JsonArray array)
        {
            WindowMaterial[] availableMaterials = SystemHelper.GetAvailableMaterials();
            UnwrappableList<WindowMaterial> resultList = new UnwrappableList<WindowMaterial>(0);
            foreach (JsonNode node in array)
            {
                if (node is not JsonValue value)
                {
                    continue;
                }
                if (value.GetValueKind() != System.Text.Json.JsonValueKind.String)
                {
                    continue;
                }
                if (!TryGetWindowMaterialById(value.GetValue<string>(), out WindowMaterial material))
                {
                    continue;
                }
                if (Array.IndexOf(availableMaterials, material) < 0)
                {
                    continue;
                }
                resultList.Add(material);
            }
            return resultList.ToArray();
        }

        /// <summary>
        /// Unlike GetWindowMaterialById, unknown names return false. The version-specific names for
        /// Integrated succeed only on the matching Windows version.
        /// </summary>
        private static bool TryGetWindowMaterialById(string id, out WindowMaterial material)
        {
            switch (id.ToLowerAscii())
            {
                case "mica_alt":
                    material = WindowMaterial.MicaAlt;
                    return true;
                case "mica":
                    material = WindowMaterial.Mica;
                    return true;
                case "acrylic":
                    material = WindowMaterial.Acrylic;
                    return true;
                case "gaussian" or "legacy_blur":
                    material = WindowMaterial.Gaussian;
                    return true;
                case "integrated":
                    material = WindowMaterial.Integrated;
                    return true;
                case "aero":
                    material = WindowMaterial.Integrated;
                    // On other versions the material is still set, but false makes
                    // GetTargetMaterials drop it.
                    return SystemHelper.IsWindows7() || SystemHelper.IsWindows8();
                case "modern_integrated":
                    material = WindowMaterial.Integrated;
                    return SystemHelper.IsWindows10();
                case "fluent_integrated":
                    material = WindowMaterial.Integrated;
                    return SystemHelper.IsWindows11();
                case "none":
                    material = WindowMaterial.None;
                    return true;
                default:
                    material = WindowMaterial.Default;
                    return false;
            }
        }
    }
}
