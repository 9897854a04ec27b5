/*
 * Decides whether a pattern matches an entire message using only the SRM regex, and leaves the
 * capture dictionary it is passed untouched. The regex is built once on first use, and errors
 * during construction or matching count as no match.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using LorriVo.Common.Threading;

namespace LorriVo.Windows.Scheduling.Utils
{
    internal sealed class NoCapturingRegexMatcher : IRegexMatcher
    {
        private readonly string _pattern;
        private readonly LazyTiny<Microsoft.SRM.Regex> _regexLazy;

        public NoCapturingRegexMatcher(string pattern)
        {
            _pattern = pattern;
            _regexLazy = new LazyTiny<Microsoft.SRM.Regex>(CreateSRMRegex, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        public string Pattern => _pattern;

        public bool IsMatch(ref LazyTinyRef<Dictionary<string, string>> captureDictLazy, string message)
        {
            List<Microsoft.SRM.Match> matches;
            try
            {
                matches = _regexLazy.Value.Matches(message, 1, 0, -1);
            }
            catch (Exception)
            {
                return false;
            }
            if (matches == null || matches.Count < 1)
                return false;
            // The first match must start at 0 and span the whole message; for a 5-character
            // message it needs index 0 and length 5.
            Microsoft.SRM.Match match = matches[0];
            if (match.Index == 0)
                return match.Length == message.Length;
            return false;
        }

        private Microsoft.SRM.Regex CreateSRMRegex()
        {
            return new Microsoft.SRM.Regex(Pattern, Microsoft.SRM.RegexOptions.Vectorize);
        }
    }
}
