/*
 * Resolves theme ids to custom themes loaded from JSON files, and caches each successful load in a
 * process-wide singleton.
 */
using System.Collections.Generic;

using ConcreteUI;
using ConcreteUI.Theme;

namespace LorriVo.Windows.GUI.Theme
{
    internal sealed class CustomThemeProvider : IThemeProvider
    {
        private static readonly CustomThemeProvider _instance = new CustomThemeProvider();
        public static CustomThemeProvider Instance => _instance;

        private readonly Dictionary<string, IThemeContext> _themeDict = new Dictionary<string, IThemeContext>();

        private CustomThemeProvider()
        {
        }

        public bool TryGetTheme(string themeId, out IThemeContext theme)
        {
            // Null ids and ids starting with "#", the prefix of the built-in "#dark" and "#light"
            // themes, are never looked up. A failed load is not cached, so it is retried on the
            // next call.
            if (themeId is null || (themeId.Length > 0 && themeId[0] == '#'))
            {
                theme = null;
                return false;
            }
            Dictionary<string, IThemeContext> themeDict = _themeDict;
            if (themeDict.TryGetValue(themeId, out theme))
            {
                return true;
            }
            if (CustomThemeContext.TryLoadTheme($"./Themes/{themeId}.json", out CustomThemeContext context))
            {
                theme = context;
                themeDict[themeId] = theme;
                return true;
            }
            return false;
        }
    }
}
