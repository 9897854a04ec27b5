/*
 * Tests whether a pattern matches an entire message and, if it does, records group values into a
 * lazily created dictionary. An SRM regex check runs first to reject non-matches. Only after it
 * passes does the built-in Regex, compiled with explicit capture, run the match again to get group
 * values. Both regexes are built on first use, and any exception from either one counts as no
 * match.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using LorriVo.Common.Threading;

namespace LorriVo.Windows.Scheduling.Utils
{
    internal sealed class CapturingRegexMatcher : IRegexMatcher
    {
        private readonly string _pattern;
        private readonly LazyTiny<Regex> _slowRegexLazy;
        private readonly LazyTiny<Microsoft.SRM.Regex> _fastRegexLazy;

        public CapturingRegexMatcher(string pattern)
        {
            _pattern = pattern;
            _fastRegexLazy = new LazyTiny<Microsoft.SRM.Regex>(CreateSRMRegex, LazyThreadSafetyMode.PublicationOnly);
            _slowRegexLazy = new LazyTiny<Regex>(CreateBuiltinRegex, LazyThreadSafetyMode.PublicationOnly);
        }

        public string Pattern => _pattern;

        public bool IsMatch(ref LazyTinyRef<Dictionary<string, string>> captureDictLazy, string message)
        {
            try
            {
                if (!_fastRegexLazy.Value.IsMatch(message, 0, -1))
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
            Match match;
            try
            {
                match = _slowRegexLazy.Value.Match(message);
            }
            catch (Exception)
            {
                return false;
            }
            // The whole message must be covered: pattern "ab" on "xab" matches at index 1 and is
            // rejected.
            if (!match.Success || match.Index != 0 || match.Length != message.Length)
                return false;
            Dictionary<string, string> captureDict = captureDictLazy.Value;
            // With ExplicitCapture only named groups are captured, plus group "0", whose value
            // here is the whole message.
            foreach (object item in match.Groups)
            {
                if (item is Group group)
                    captureDict[group.Name] = group.Value;
            }
            return true;
        }

        private Microsoft.SRM.Regex CreateSRMRegex()
        {
            return new Microsoft.SRM.Regex(Pattern, Microsoft.SRM.RegexOptions.Vectorize);
        }

        private Regex CreateBuiltinRegex()
        {
            return new Regex(Pattern, RegexOptions.ExplicitCapture | RegexOptions.Compiled);
        }
    }
}
