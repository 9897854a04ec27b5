using System.Collections.Generic;
using LorriVo.Common.Threading;

namespace LorriVo.Windows.Scheduling.Utils
{
    /// <summary>
    /// Matches a whole console message against a pattern; named groups of a match go into the
    /// capture dictionary.
    /// </summary>
    internal interface IRegexMatcher
    {
        string Pattern { get; }

        bool IsMatch(ref LazyTinyRef<Dictionary<string, string>> captureDictLazy, string message);
    }
}
