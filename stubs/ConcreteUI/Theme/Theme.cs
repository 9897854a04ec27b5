// Stand-in for ConcreteUI's theme system: named colours and brushes, each with a default and a
// variant per window material, grouped in theme contexts that providers hand out.
using System;
using System.Collections.Generic;
using System.Linq;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Graphics.Native.Direct2D.Brushes;

namespace ConcreteUI
{
    /// <summary>What shows through a window's background.</summary>
    public enum WindowMaterial : byte
    {
        Default,
        None,
        Gaussian,
        Integrated,
        Acrylic,
        Mica,
        MicaAlt,
        TabbedWithAutomatic,
        TabbedWithDark,
        TabbedWithLight,
    }
}

namespace ConcreteUI.Theme
{
    public interface IThemedColorFactory
    {
        D2D1ColorF CreateDefaultColor();

        /// <summary>The colour for <paramref name="material"/>, or the default where it has no variant.</summary>
        D2D1ColorF CreateColorByMaterial(WindowMaterial material);

        IEnumerable<WindowMaterial> GetVariants();
    }

    public interface IThemedBrushFactory
    {
        D2D1Brush CreateDefaultBrush();

        D2D1Brush CreateBrushByMaterial(WindowMaterial material);

        IEnumerable<WindowMaterial> GetVariants();
    }

    public sealed class ThemedColorFactory : IThemedColorFactory
    {
        private readonly D2D1ColorF _default;
        private readonly Dictionary<WindowMaterial, D2D1ColorF> _variants;

        private ThemedColorFactory(D2D1ColorF defaultColor, Dictionary<WindowMaterial, D2D1ColorF> variants)
        {
            _default = defaultColor;
            _variants = variants;
        }

        public static IThemedColorFactory FromColor(D2D1ColorF color) => new ThemedColorFactory(color, new Dictionary<WindowMaterial, D2D1ColorF>());

        public static Builder CreateBuilder(D2D1ColorF defaultColor) => new Builder(defaultColor);

        /// <summary>A builder that starts with the default and the variants of <paramref name="factory"/>.</summary>
        public static Builder CreateBuilder(IThemedColorFactory factory)
        {
            var builder = new Builder(factory.CreateDefaultColor());
            foreach (WindowMaterial material in factory.GetVariants())
                builder.WithVariant(material, factory.CreateColorByMaterial(material));
            return builder;
        }

        public D2D1ColorF CreateDefaultColor() => _default;

        public D2D1ColorF CreateColorByMaterial(WindowMaterial material) => _variants.TryGetValue(material, out D2D1ColorF color) ? color : _default;

        public IEnumerable<WindowMaterial> GetVariants() => _variants.Keys;

        public sealed class Builder
        {
            private D2D1ColorF _default;
            private readonly Dictionary<WindowMaterial, D2D1ColorF> _variants = new Dictionary<WindowMaterial, D2D1ColorF>();

            internal Builder(D2D1ColorF defaultColor) => _default = defaultColor;

            /// <summary>The colour for <paramref name="material"/> (Default sets the default).</summary>
            public D2D1ColorF this[WindowMaterial material]
            {
                get => material != WindowMaterial.Default && _variants.TryGetValue(material, out D2D1ColorF color) ? color : _default;
                set => WithVariant(material, value);
            }

            public Builder WithVariant(WindowMaterial material, D2D1ColorF color)
            {
                if (material == WindowMaterial.Default)
                    _default = color;
                else
                    _variants[material] = color;
                return this;
            }

            public Builder Clone()
            {
                var clone = new Builder(_default);
                foreach (var pair in _variants)
                    clone._variants[pair.Key] = pair.Value;
                return clone;
            }

            public IThemedColorFactory Build() => new ThemedColorFactory(_default, new Dictionary<WindowMaterial, D2D1ColorF>(_variants));
        }
    }

    public sealed class ThemedBrushFactory : IThemedBrushFactory
    {
        private readonly IThemedColorFactory _colors;

        private ThemedBrushFactory(IThemedColorFactory colors) => _colors = colors;

        public static IThemedBrushFactory FromColor(D2D1ColorF color) => new ThemedBrushFactory(ThemedColorFactory.FromColor(color));

        public static IThemedBrushFactory FromColorFactory(IThemedColorFactory factory) => new ThemedBrushFactory(factory);

        /// <summary>The brushes of <paramref name="factory"/> with their red, green and blue scaled by
        /// <paramref name="ratio"/> (and kept from 0 to 1).</summary>
        public static IThemedBrushFactory AmplifiedFrom(IThemedBrushFactory factory, float ratio)
        {
            D2D1ColorF Amplify(D2D1Brush brush)
            {
                D2D1ColorF color = (D2D1ColorF)brush.GetPaintColor();
                brush.Dispose();
                return new D2D1ColorF(Math.Min(1f, color.R * ratio), Math.Min(1f, color.G * ratio), Math.Min(1f, color.B * ratio), color.A);
            }
            var builder = new Builder(Amplify(factory.CreateDefaultBrush()));
            foreach (WindowMaterial material in factory.GetVariants())
                builder.WithVariant(material, Amplify(factory.CreateBrushByMaterial(material)));
            return builder.Build();
        }

        public static Builder CreateBuilder(D2D1ColorF defaultColor) => new Builder(defaultColor);

        public static Builder CreateBuilder(IThemedBrushFactory factory)
        {
            var builder = new Builder((D2D1ColorF)factory.CreateDefaultBrush().GetPaintColor());
            foreach (WindowMaterial material in factory.GetVariants())
                builder.WithVariant(material, (D2D1ColorF)factory.CreateBrushByMaterial(material).GetPaintColor());
            return builder;
        }

        public D2D1Brush CreateDefaultBrush() => new D2D1SolidColorBrush(_colors.CreateDefaultColor());

        public D2D1Brush CreateBrushByMaterial(WindowMaterial material) => new D2D1SolidColorBrush(_colors.CreateColorByMaterial(material));

        public IEnumerable<WindowMaterial> GetVariants() => _colors.GetVariants();

        public sealed class Builder
        {
            private readonly ThemedColorFactory.Builder _colors;

            internal Builder(D2D1ColorF defaultColor) => _colors = ThemedColorFactory.CreateBuilder(defaultColor);

            private Builder(ThemedColorFactory.Builder colors) => _colors = colors;

            public D2D1ColorF this[WindowMaterial material]
            {
                get => _colors[material];
                set => _colors[material] = value;
            }

            public Builder WithVariant(WindowMaterial material, D2D1ColorF color)
            {
                _colors.WithVariant(material, color);
                return this;
            }

            /// <summary>Takes the brush <paramref name="factory"/> gives for <paramref name="material"/>.</summary>
            public Builder WithVariant(WindowMaterial material, IThemedBrushFactory factory)
            {
                using D2D1Brush brush = factory.CreateBrushByMaterial(material);
                return WithVariant(material, (D2D1ColorF)brush.GetPaintColor());
            }

            public Builder Clone() => new Builder(_colors.Clone());

            public IThemedBrushFactory Build() => new ThemedBrushFactory(_colors.Build());
        }
    }

    /// <summary>A set of named colours and brushes (keys are lower case) and a font.</summary>
    public interface IThemeContext
    {
        string FontName { get; set; }

        bool IsDarkTheme { get; }

        IThemeContext Clone();

        bool TryGetColorFactory(string node, out IThemedColorFactory colorFactory);

        bool TryGetBrushFactory(string node, out IThemedBrushFactory brushFactory);

        bool TrySetColorFactory(string node, IThemedColorFactory colorFactory, bool overrides);

        bool TrySetBrushFactory(string node, IThemedBrushFactory brushFactory, bool overrides);

        /// <summary>Puts this context's entries into <paramref name="other"/>.</summary>
        void BuildContextForAnother(IThemeContext other, bool overrides);
    }

    /// <summary>A context that more entries can be added to by generators, which are run against
    /// each context made from it.</summary>
    public interface IExtendableThemeContext : IThemeContext
    {
        void RegisterColorFactoryGenerator(Func<IThemeContext, IEnumerable<KeyValuePair<string, IThemedColorFactory>>> generator);

        void RegisterBrushFactoryGenerator(Func<IThemeContext, IEnumerable<KeyValuePair<string, IThemedBrushFactory>>> generator);
    }

    public interface IThemeProvider
    {
        bool TryGetTheme(string themeId, out IThemeContext theme);
    }

    /// <summary>What an element reads its brushes and colours from, for the current theme and
    /// window material.</summary>
    public interface IThemeResourceProvider
    {
        IThemeContext ThemeContext { get; }

        WindowMaterial Material { get; }

        string FontName { get; }

        bool TryGetBrush(string node, out D2D1Brush brush);

        bool TryGetColor(string node, out D2D1ColorF color);
    }

    /// <summary>The resources of a theme context for one material.</summary>
    public sealed class ThemeResourceProvider : IThemeResourceProvider
    {
        public ThemeResourceProvider(IThemeContext context, WindowMaterial material)
        {
            ThemeContext = context;
            Material = material;
        }

        public IThemeContext ThemeContext { get; }

        public WindowMaterial Material { get; }

        public string FontName => ThemeContext.FontName;

        public bool TryGetBrush(string node, out D2D1Brush brush)
        {
            if (ThemeContext.TryGetBrushFactory(node.ToLowerInvariant(), out IThemedBrushFactory factory))
            {
                brush = factory.CreateBrushByMaterial(Material);
                return true;
            }
            brush = null!;
            return false;
        }

        public bool TryGetColor(string node, out D2D1ColorF color)
        {
            if (ThemeContext.TryGetColorFactory(node.ToLowerInvariant(), out IThemedColorFactory factory))
            {
                color = factory.CreateColorByMaterial(Material);
                return true;
            }
            color = default;
            return false;
        }
    }

    /// <summary>Resources looked up under another key prefix first: a key starting with
    /// <c>from</c> is looked for under <c>to</c> instead, and in the original provider when it is
    /// not found there.</summary>
    public sealed class RedirectedThemeResourceProvider : IThemeResourceProvider
    {
        private readonly IThemeResourceProvider _original;
        private readonly string _from;
        private readonly string _to;

        public RedirectedThemeResourceProvider(IThemeResourceProvider original, string from, string to)
        {
            _original = original;
            _from = from.ToLowerInvariant();
            _to = to.ToLowerInvariant();
        }

        public IThemeContext ThemeContext => _original.ThemeContext;

        public WindowMaterial Material => _original.Material;

        public string FontName => _original.FontName;

        private string Redirect(string node)
        {
            string lower = node.ToLowerInvariant();
            return lower.StartsWith(_from, StringComparison.Ordinal) ? _to + lower.Substring(_from.Length) : lower;
        }

        public bool TryGetBrush(string node, out D2D1Brush brush) => _original.TryGetBrush(Redirect(node), out brush) || _original.TryGetBrush(node, out brush);

        public bool TryGetColor(string node, out D2D1ColorF color) => _original.TryGetColor(Redirect(node), out color) || _original.TryGetColor(node, out color);
    }

    /// <summary>A theme context held in dictionaries; generators registered on it add entries to it
    /// and to every clone.</summary>
    public class ThemeContext : IExtendableThemeContext
    {
        private readonly Dictionary<string, IThemedColorFactory> _colors;
        private readonly Dictionary<string, IThemedBrushFactory> _brushes;
        private readonly List<Func<IThemeContext, IEnumerable<KeyValuePair<string, IThemedColorFactory>>>> _colorGenerators = new List<Func<IThemeContext, IEnumerable<KeyValuePair<string, IThemedColorFactory>>>>();
        private readonly List<Func<IThemeContext, IEnumerable<KeyValuePair<string, IThemedBrushFactory>>>> _brushGenerators = new List<Func<IThemeContext, IEnumerable<KeyValuePair<string, IThemedBrushFactory>>>>();

        public ThemeContext(string fontName, bool isDarkTheme, IEnumerable<KeyValuePair<string, IThemedColorFactory>> colors, IEnumerable<KeyValuePair<string, IThemedBrushFactory>> brushes)
        {
            FontName = fontName;
            IsDarkTheme = isDarkTheme;
            _colors = colors.ToDictionary(pair => pair.Key.ToLowerInvariant(), pair => pair.Value);
            _brushes = brushes.ToDictionary(pair => pair.Key.ToLowerInvariant(), pair => pair.Value);
        }

        public string FontName { get; set; }

        public bool IsDarkTheme { get; }

        public IThemeContext Clone()
        {
            var clone = new ThemeContext(FontName, IsDarkTheme, _colors, _brushes);
            clone._colorGenerators.AddRange(_colorGenerators);
            clone._brushGenerators.AddRange(_brushGenerators);
            return clone;
        }

        public bool TryGetColorFactory(string node, out IThemedColorFactory colorFactory) => _colors.TryGetValue(node.ToLowerInvariant(), out colorFactory!);

        public bool TryGetBrushFactory(string node, out IThemedBrushFactory brushFactory) => _brushes.TryGetValue(node.ToLowerInvariant(), out brushFactory!);

        public bool TrySetColorFactory(string node, IThemedColorFactory colorFactory, bool overrides)
        {
            if (!overrides && _colors.ContainsKey(node))
                return false;
            _colors[node] = colorFactory;
            return true;
        }

        public bool TrySetBrushFactory(string node, IThemedBrushFactory brushFactory, bool overrides)
        {
            if (!overrides && _brushes.ContainsKey(node))
                return false;
            _brushes[node] = brushFactory;
            return true;
        }

        public void BuildContextForAnother(IThemeContext other, bool overrides)
        {
            foreach (var pair in _colors)
                other.TrySetColorFactory(pair.Key, pair.Value, overrides);
            foreach (var pair in _brushes)
                other.TrySetBrushFactory(pair.Key, pair.Value, overrides);
            // The generators run against the other context, so their lookups see its entries.
            foreach (var generator in _colorGenerators)
            {
                foreach (var pair in generator(other))
                    other.TrySetColorFactory(pair.Key, pair.Value, overrides);
            }
            foreach (var generator in _brushGenerators)
            {
                foreach (var pair in generator(other))
                    other.TrySetBrushFactory(pair.Key, pair.Value, overrides);
            }
        }

        public void RegisterColorFactoryGenerator(Func<IThemeContext, IEnumerable<KeyValuePair<string, IThemedColorFactory>>> generator)
        {
            _colorGenerators.Add(generator);
            foreach (var pair in generator(this))
                _colors[pair.Key] = pair.Value;
        }

        public void RegisterBrushFactoryGenerator(Func<IThemeContext, IEnumerable<KeyValuePair<string, IThemedBrushFactory>>> generator)
        {
            _brushGenerators.Add(generator);
            foreach (var pair in generator(this))
                _brushes[pair.Key] = pair.Value;
        }
    }
}
